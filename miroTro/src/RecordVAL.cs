/*
 * Reads and writes channel values by PV name through the channel table of the owning JECLient, so
 * each name must have been added there first. The indexer and the string methods look the channel
 * up, then getVal and setVal run tryGetVal or trySetVal on a delegate and wait up to 3000 ms.
 * Either path throws SystemException if the channel is not connected or the wait runs out.
 */
using System;
using BridaLia;
using string_short;
using System.Text.RegularExpressions;

namespace miroTro
{
    delegate int GetValHandler(ref object Val, EpicsChannel tChannel);
    delegate int SetValHandler(object Val, EpicsChannel tChannel);

    public class RecordValue
    {
        private JECLient myClient;
        private GetValHandler getValDelegate;
        private SetValHandler setValDelegate;

        public RecordValue(JECLient Client)
        {
            myClient = Client;
            // Both handlers are bound once here and reused by every read and write.
            getValDelegate = new GetValHandler(tryGetVal);
            setValDelegate = new SetValHandler(trySetVal);
        }

        public object this[string PvName]
        {
            set
            {
                EpicsChannel tChannel = myClient[PvName];
                setVal(value, tChannel); return;
            }
            get
            {
                EpicsChannel tChannel = myClient[PvName];
                return getVal(tChannel);
            }
        }

        public string GetString(string PvName)
        {
            EpicsChannel tChannel = myClient[PvName];
            // The cast needs the channel to hold an sbyte array; any other value type raises
            // InvalidCastException.
            sbyte[] szVal = (sbyte[])getVal(tChannel);
            string strVal = Str_Short.SByteToString(szVal);
            // Only the text before the first NUL is kept, so a buffer reading "ab\0\0" returns
            // "ab".
            string[] strVals = Regex.Split(strVal, @"\0");
            return strVals[0];
        }

        public int SetString(string PvName, string Message)
        {
            EpicsChannel tChannel = myClient[PvName];
            sbyte[] sVal = Str_Short.StringToSByte(Message);
            setVal(sVal, tChannel);
            // Returns the count of sbytes written, not the string's character count.
            return sVal.Length;
        }

        private int tryGetVal(ref object Val, EpicsChannel tChannel)
        {
            if (tChannel.Status != ChannelStatus.Connected)
            {
                throw new SystemException("connection error.");
            }
            else
            {
                try
                {
                    // Any failure of Get, not only a timeout, is reported as "connection time
                    // out."
                    Val = tChannel.Get();
                    return 0;
                }
                catch
                {
                    throw new SystemException("connection time out.");  
                }
               
            }
           
        }

        private object getVal(EpicsChannel tChannel)
        {
            object i = new object();
            // The value comes back through the ref argument, which EndInvoke fills in. EndInvoke
            // also rethrows any exception tryGetVal raised.
            IAsyncResult ar = getValDelegate.BeginInvoke(ref i, tChannel, null, null);
            if (ar.AsyncWaitHandle.WaitOne( 3000 , false))
            {
                getValDelegate.EndInvoke( ref i, ar);
                return i;
            }
            else
                throw new SystemException("connection time out.");
        }

        private int trySetVal(object Val, EpicsChannel tChannel)
        {
            if (tChannel.Status != ChannelStatus.Connected)
            {
                throw new SystemException("connection error.");
            }
            else
            {
                sbyte[] sVal; int[] iVal; double[] dVal;
                try
                {
                    try{
                        // Unboxing casts need an exact type match. A boxed int 5 fails this cast,
                        // then goes through Put(5) below.
                        tChannel.Put((double)Val);
                    }
                    catch
                    { tChannel.Put((int)Val); }
                    return 0;
                }
                catch
                {
                    // Reached when neither scalar cast nor Put worked. Arrays are tried as sbyte,
                    // int, then double; anything else throws.
                    sVal = Val as sbyte[];
                    iVal = Val as int[];
                    dVal = Val as double[];
                    if (sVal != null)
                    { tChannel.Put(sVal); }
                    else if (iVal != null)
                    { tChannel.Put(iVal); }
                    else if (dVal != null)
                    { tChannel.Put(dVal); }
                    else
                    { throw new SystemException("type wrong, or maybe connection error time out"); }
                    return 0;
                }
            }       
        }

        private void setVal(object Val, EpicsChannel tChannel)
        {
            IAsyncResult ar = setValDelegate.BeginInvoke(Val, tChannel, null, null);
            if (ar.AsyncWaitHandle.WaitOne( 3000 , false))
            {
                setValDelegate.EndInvoke(ar);
            }
            else
                throw new SystemException("connection time out.");
        }
    }
}
