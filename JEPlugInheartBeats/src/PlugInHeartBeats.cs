using System;

namespace JEPlugIn_heartBeats
{
    public class PlugInHeartBeats : LanviTix.IJEPlugIn
    {
        /// <summary>
        /// Name of this plugin. Must be constant such that the
        /// plugin can be found at run-time
        /// </summary>
        const string MyName = "HeartBeats";


        double High = 0;
        double Low = 0;
        double HeartRate = 0;
        double HeartVal = 0;
        double Direction = 0;


        public string PlugInName
        {
            get { return MyName; }
        }


        /// <summary>
        /// Initialise the plugin. Parse the iniObject into useful parameters
        /// and store those parameters internally
        /// </summary>
        /// <param name="iniObject"></param>
        public void IniPlugIn(object iniObject, LanviTix.IJERecord record)
        {
            string aString = (string)iniObject;

            // Split the configuration string at all "sep" characters
            string[] words = System.Text.RegularExpressions.Regex.Split
                (aString, ";", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Find my plugin marker
            int start = Array.IndexOf(words, MyName) + 1;

            // The four numbers must follow the marker in the order high, low, step, start value.
            High = Convert.ToDouble(words[start]);
            Low = Convert.ToDouble(words[start + 1]);
            // The sign is dropped because Beats decides the direction; a negative step would
            // invert the bounce.
            HeartRate = Math.Abs(Convert.ToDouble(words[start + 2]));
            HeartVal = Convert.ToDouble(words[start + 3]);



            Direction = 1;

        }

        /// <summary>
        /// This is the method to do whatever our plugin does. It can return a
        /// bool value which is returned to the caller of the plugin
        /// </summary>
        /// <param name="myRecord">The calling record</param>
        /// <returns>Success or Fail on the plugin run</returns>
        public bool RunPlugIn(LanviTix.IJERecord myRecord)
        {
            // Advancing before storing means the first published value is already one step past
            // the start value.
            Beats();
            myRecord.VAL = HeartVal;
            Console.WriteLine(myRecord.pvName + " called me!!  " + myRecord.VAL.ToString());
            return true;

        }

        public void Beats()
        {
            // Direction flips only after the value has passed a bound, so it overshoots by up to
            // one step. With High 10, step 3 and value 9, the values run 12, 9, 6.
            if (HeartVal > High)
            {
                Direction = -1;
            }
            else if (HeartVal < Low)
            {
                Direction = 1;
            }

            HeartVal += ((HeartRate) * Direction);
        }


        /// <summary>
        /// The plugin can get called once, or it can enter some sort of loop. This function
        /// is called when the plugin is to kill running loops.
        /// </summary>
        public void KillPlugIn()
        {
        }
    }
}
