/*
 * JEDevice loads an implementation by reflection and passes each received command to RunCmd.
 */
using System;

namespace LanviTix
{
        public interface IDeviceSupport
        {
                String DeviceTypeName { get; }
                void RunCmd(string Cmd, JEDevice Device);
        }
}
