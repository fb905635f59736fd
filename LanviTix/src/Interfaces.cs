/*
 * Delegates for the events that IEJDriver implementations raise.
 */
namespace LanviTix
{
    public delegate void SendToEJServerHandler(byte[] MyMessage);

    public delegate void DriverCrashHandler();
}
