/*
 * Defines the contracts for plug-ins and drivers that pass messages between a device and an EPICS
 * jacket server. Plug-ins transform messages in both directions, and drivers send them and raise
 * events.
 */
using System;
using EpicsJecketClient;

namespace LanviTix
{
        public interface IEJPlugIn
        {
                String PluginName { get; }

                String ProcOut(String message_str);
                byte[] ProcOut(byte[] message_byte);

                byte[] ProcIn(byte[] message_byte, bool IsByte, int ToWho);
                void iniPlugIn();
        }

        public interface IEJDriver
        {
                String DriverName { get; }
                event DriverCrashHandler OnDriverCrash;
                /// <summary>
                /// Handlers receive the message as a byte array, per the SendToEJServerHandler
                /// signature.
                /// </summary>
                event SendToEJServerHandler OnSendToEJServer;

                void SetDriver(bool isByte, int len, byte end, object IniObj);
                void IniDriver();
                void StopDriver();
                int Send_msg(string message_str);
                int Send_msg(Byte[] message_byte);
        }
}
