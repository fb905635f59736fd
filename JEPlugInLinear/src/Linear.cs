/*
 * Rescales a record's value linearly, as value times multilple plus offset, and writes the result
 * back to the record. Init only reports whether the given file name contains the plug-in name.
 */
using System;
using System.Linq;
using LanviTix;

namespace JE_PlugIn_Linear
{
    public class Linear : IJEPlugIn
    {
        private const string PName = "JEP_Linear";

        public void IniPlugIn(object iniObject, IJERecord record)
        {
            // iniObject must be a string.
            var ExFileName = (string)iniObject;

            if (ExFileName.Contains(PName))
                Console.WriteLine("PlugIn Linear Initialed!");
            else
                Console.WriteLine("Linear Not Found in eXtension!");
        }

        public void KillPlugIn()
        {
        }

        public string PlugInName
        {
            get { return PName; }
        }

        public bool RunPlugIn(IJERecord myRecord)
        {
            var fVal = (double)myRecord.VAL;
            // Example: VAL 10, multilple 2, offset 0.5 gives 20.5.
            fVal = fVal * myRecord.RecordProperty.multilple + myRecord.RecordProperty.offset;

            if (myRecord.RecordProperty.DataType==CommonConst.DT_DOUBLE) myRecord.VAL = fVal;
            else myRecord.VAL = Math.Round(fVal);

            Console.WriteLine(myRecord.pvName + " Linearized to " + myRecord.VAL);
            // Reports success on every call.
            return true;
        }
    }
}
