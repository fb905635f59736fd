using System;
using System.Text;
using System.Threading;

namespace EJServer_driver;

public class EJDriver
{
    public delegate void ListenerHandler();

    public delegate void MSGArrivedHandler(byte[] MyMessage);

    public delegate int OutMSGHandler(byte[] MyMessage);

    public delegate void SendToEJServerHandler(byte[] MyMessage);

    private const int OUTMSG_TIMEOUT = 50;

    private bool IsByte;
    private int CMDLen;
    private byte CMDEnd;
    public SendToEJServerHandler SendtoEJServer;

    private Thread ListenerThread;
    private MSGArrivedHandler MsgArrived = null;
    private ListenerHandler MyListener = null;
    private OutMSGHandler OutMSG = null;

    public EJDriver(bool isByte, int len, byte end, object IniObj)
    {
        OutMSG = Out_msg; //Function to send outbound messages
        MsgArrived = MessageArrived; //Function to receive inbound messages
    }

    public void IinDriver(SendToEJServerHandler SendtoEJS)
    {
        SendtoEJServer = SendtoEJS;
        StartListener();
    }

    public void StopDriver()
    {
        // Before IinDriver there is no listener to stop.
        if (ListenerThread != null)
            ListenerThread.Suspend();
        return;
    }

    public int Send_msg(string message_str)
    {
        var tmpmsg = Proc_msg(message_str);
        // The call runs on a thread-pool thread; waiting at most OUTMSG_TIMEOUT (50 ms) bounds how
        // long the caller blocks, and -1 reports a timeout while the send may still complete
        // later.
        var MyHandler = OutMSG.BeginInvoke(tmpmsg, null, null);

        if (MyHandler.AsyncWaitHandle.WaitOne(OUTMSG_TIMEOUT, false))
            return OutMSG.EndInvoke(MyHandler);

        return -1;
    }

    public int Send_msg(byte[] message_byte)
    {
        var tmpmsg = Proc_msg(message_byte);
        var MyHandler = OutMSG.BeginInvoke(tmpmsg, null, null);

        if (MyHandler.AsyncWaitHandle.WaitOne(OUTMSG_TIMEOUT, false))
            return OutMSG.EndInvoke(MyHandler);
        return -1;
    }

    // function to proc out bound messges
    private static byte[] Proc_msg(string messager_str)
    {
        // ASCII encoding turns any character outside its range into '?'.
        var enc = Encoding.ASCII;
        return enc.GetBytes(messager_str); // store string bytes
    }

    private static byte[] Proc_msg(byte[] messager_byte)
    {
        return messager_byte;
    }

    // Function to send signals (or simulated data)  
    private static int Out_msg(byte[] MyMessage)
    {
        var enc = Encoding.ASCII;
        var MyPrintableMessage = enc.GetString(MyMessage);

        // The printed line ends with the decoded character count, e.g. "ABC" prints as "ABC3".
        Console.WriteLine(MyPrintableMessage + MyPrintableMessage.Length);
        return 0;
    }

    //function to proc bytes from inbound messages 
    private static byte[] Proc_MSG_In(byte[] myMessage)
    {
        return myMessage;
    }

    // Function to receive messages from signal (or simulate signals in this example):
    private void MessageArrived(byte[] MyMessage)
    {
        // Lines read before IinDriver sets the callback are dropped.
        if (SendtoEJServer != null)
            SendtoEJServer(Proc_MSG_In(MyMessage));
    }

    public void StartListener()
    {
        if (ListenerThread == null)
        {
            ListenerThread = new Thread(Listener);
            ListenerThread.Start();
        }
        else
        {
            try
            {
                // The listener that StopDriver suspended goes on; resuming one that runs throws,
                // and that failure is rethrown as a general exception.
                ListenerThread.Resume();
            }
            catch
            {
                throw new Exception("Can not start ListenerThread");
            }
        }
    }

    private void Listener()
    {
        var tmpmsg = new byte[1024];
        for (;;)
        {
            var messageString = Console.ReadLine();
            // The console's input has ended: no line will come any more.
            if (messageString == null)
                return;
            var enc = Encoding.ASCII;
            tmpmsg = enc.GetBytes(messageString); // store string bytes
            // Dispatching asynchronously keeps the loop reading the console while the server
            // callback runs, so callbacks for consecutive lines may overlap.
            MsgArrived.BeginInvoke(tmpmsg, null, null);
        }
    }
}
