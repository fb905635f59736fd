using System;
using System.Collections.Generic;
using BridaLia;
using System.Collections;
using string_short;
using System.Text.RegularExpressions;

namespace miroTro
{
    public class JECLient
    {
        public EpicsClient MyClient;
        public Hashtable ChannelList ;
        public RecordValue RecordVAL;
        
        public JECLient()
        {
            MyClient = new EpicsClient();
            ChannelList = new Hashtable();
            // RecordValue looks up channels through this client's indexer, so it only sees names
            // added here.
            RecordVAL = new RecordValue(this);
        }

        /// <summary>
        /// add channel.
        /// </summary>
        /// <param name="PvName"></param>
        public void AddChannel(string PvName)
        {
            // A duplicate name is ignored, so the first channel and its type are kept. A later
            // AddChannel<T> with the same name does not change the type.
            if (ChannelList.Contains(PvName))
            { return; }

            EpicsChannel tChannel = MyClient.CreateChannel(PvName);
            ChannelList.Add(PvName, tChannel); 
        }

        /// <summary>
        /// add channel of the given type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="PvName"></param>
        public void AddChannel<T>(string PvName)
        {
            if (ChannelList.Contains(PvName))
            { return; }

            EpicsChannel tChannel = MyClient.CreateChannel<T>(PvName);
            ChannelList.Add(PvName, tChannel);     
        }

        /// <summary>
        /// destroy a channel
        /// </summary>
        /// <param name="PvName"></param>
        public void DisposeChannel(string PvName)
        {
            ((EpicsChannel)ChannelList[PvName]).Dispose();
            // Reached only for a registered name. For an unknown name the indexer returns null,
            // and Dispose above throws NullReferenceException first.
            ChannelList.Remove(PvName);       
        }

        /// <summary>
        /// destory all saved channels
        /// </summary>
        public void DisposeAll()
        {
            // Disposes every channel while enumerating and clears the table only afterwards.
            // Removing entries inside the foreach would throw InvalidOperationException.
            foreach (DictionaryEntry di in ChannelList)
            {   ((EpicsChannel)di.Value).Dispose();    }
            ChannelList.Clear();    
        }

        /// <summary>
        /// index a pv by its name, and you will obtain a channel. but you can use jecliet.RecordVal directly.
        /// </summary>
        public EpicsChannel this[string PvName]
        {
            // Returns null for a name that was never added.
            get { return  (EpicsChannel)ChannelList[PvName] ; }
        }

        /// <summary>
        /// use this to show words OR if you use channel to get value, remember to TRANFORM byte[] to char[] and char[] and NOT EMPTY to string!
        /// </summary>
        /// <param name="PvName"></param>
        /// <returns></returns>
        public string GetString(string PvName)
        {
            EpicsChannel tChannel = (EpicsChannel)ChannelList[PvName];
            // Calls the channel directly with no timeout, unlike RecordVAL, so this call can block
            // for as long as the library waits.
            sbyte[] szVal = tChannel.Get<sbyte[]>();

            string strVal = Str_Short.SByteToString(szVal);
            string[] strVals=Regex.Split(strVal, @"\0");
            return strVals[0];
        }

        /// <summary>
        /// use this to show words OR if you use channel to get value, remember to TRANFORM byte[] to char[] and char[] and NOT EMPTY to string!
        /// </summary>
        /// <param name="PvName"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public string GetString(string PvName, int len)
        {
            EpicsChannel tChannel = (EpicsChannel)ChannelList[PvName];
            // Reads len elements and returns them untrimmed. Any NULs stay in the string, unlike
            // the overload above.
            sbyte[] szVal = tChannel.Get<sbyte[]>(len);

            return Str_Short.SByteToString(szVal);
        }

        /// <summary>
        /// if you use channel.get, remember to byte->char array->useful
        /// </summary>
        /// <param name="PvName"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public byte[] GetByte(string PvName, int len)
        {
            EpicsChannel tChannel = (EpicsChannel)ChannelList[PvName];
            sbyte[] szVal = tChannel.Get<sbyte[]>(len);

            return Str_Short.SByteToByte(szVal);
        }

        /// <summary>
        /// if you use channel.get, remember to byte->char array->useful
        /// </summary>
        /// <param name="PvName"></param>
        /// <returns></returns>
        public byte[] GetByte(string PvName)
        {
            EpicsChannel tChannel = (EpicsChannel)ChannelList[PvName];
            sbyte[] szVal = tChannel.Get<sbyte[]>();

            return Str_Short.SByteToByte(szVal);
        }

        /// <summary>
        /// set a string to a channel
        /// </summary>
        /// <param name="PvName"></param>
        /// <param name="Message"></param>
        /// <returns></returns>
        public int SetString(string PvName, string Message)
        {
            EpicsChannel tChannel = (EpicsChannel)ChannelList[PvName];
            sbyte[] sVal = Str_Short.StringToSByte(Message);
            tChannel.Put(sVal);

            // Returns the element count of the converted array, which is not necessarily
            // Message.Length.
            return sVal.Length;
        }

        /// <summary>
        /// set a byte array to a channel
        /// </summary>
        /// <param name="PvName"></param>
        /// <param name="Message"></param>
        /// <returns></returns>
        public int SetByte(string PvName, byte[] Message)
        {
            EpicsChannel tChannel = (EpicsChannel)ChannelList[PvName];
            sbyte[] sVal = Str_Short.ByteToSByte(Message);
            tChannel.Put(sVal);

            return sVal.Length;
        }
    }
}
