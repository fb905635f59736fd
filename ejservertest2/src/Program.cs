/*
 * Sets up a server with two scan variables and a scan command, starts serving and scanning, then
 * never returns.
 */
using EpicsJecket;

namespace ejserver_test2
{
    public class Program
    {
        static void Main(string[] args)
        {
            EJServer es = new EJServer("test", false, 0, (byte)0, EJServer.Reply_to.ANY_CLIENTS);
            es.addScanVarible("p1", 1, 0, -1);
            es.addScanVarible("p2", 2, 0, -1);
            es.ScanCmd = "scan!!!";

            es.StartServer();
            es.StartScan();

            // The empty loop keeps Main running after StartScan returns.
            while (true)
            {
            }
        }
    }
}
