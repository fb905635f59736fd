/*
 * Describes where one value sits inside a jacket message and which PV and device property it maps
 * to. The six-argument constructor fills only the position, shift and mode fields, leaving VAL and
 * the device fields unset.
 */
using System;

using EpicsJecketClient;

namespace LanviTix
{
    public class MessageProp
    {
        public bool isByte;
        public string pvName;
        public int Position;
        public int offset;
        public Object VAL;
        public int shift;
        public short isBit;

        public string DeviceName;
        public string DeviceProperty;
        public string DeviceDtatType;

        public MessageProp(string name, int pos, int off, bool isbyte, short isbit, int thisshift)
        {
            isByte = isbyte;
            pvName = name;
            Position = pos;
            offset = off;
            isBit = isbit;
            shift = thisshift;
        }

        public MessageProp()
        {

        }
    }
}
