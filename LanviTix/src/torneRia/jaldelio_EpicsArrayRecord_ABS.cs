/*
 * Base type whose only member is an overridable Dispose that does nothing.
 */
namespace torneRia
{   
    public class jaldelio_EpicsArrayRecord_ABS
    {
        public virtual void Dispose()
        {
        }
    }
}
