using System;
using BridaLia;

namespace miroTro
{
    /// <summary>
    /// Holds what is needed to recreate a channel: its PV name, the element type, and the monitor
    /// handler. myType stays null until it is set.
    /// </summary>
    public class ChannelSaver
    {
        /// <summary>
        /// PV name.
        /// </summary>
        public string PVName;
        /// <summary>
        /// Channel type.
        /// </summary>
        public Type myType;
        /// <summary>
        /// Monitor handler.
        /// </summary>
        public EpicsDelegate MonitorHandler;

        /// <summary>
        /// NULL constructor.
        /// </summary>
        public ChannelSaver()
        {
            myType = null;
        }
    }
}
