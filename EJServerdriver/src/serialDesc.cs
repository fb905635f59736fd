/*
 * Holds serial port settings in public fields, which the constructor fills with default values.
 */
using System;
using System.IO.Ports;

namespace EJServer_driver
{
    class serialDesc
    {
        public int BaudRate;
        public String PortName;

        /// <summary>
        /// Stored as object, so these hold boxed StopBits and Parity values that readers must cast
        /// back to those enum types.
        /// </summary>
        public Object Stop, ParityB;

        public serialDesc()
        {
            Stop = new Object();
            ParityB = new Object();
            Stop = StopBits.One;
            ParityB = Parity.None;
            BaudRate = 9600;
            PortName = "com2";
        }//serialDesc

    }//class serialDesc
}
