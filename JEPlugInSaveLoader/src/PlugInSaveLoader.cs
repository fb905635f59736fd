/*
 * Keeps a record's value in a file so that it survives a restart. IniPlugIn reads the file name
 * and format flag from a semicolon-separated settings string. On its first call, RunPlugIn loads
 * the saved value into the record; on every later call it saves the current value. saveValue and
 * loadIniValue use the same branches: XmlSerializer, with arrays wrapped as an ArrayList, or
 * BinaryFormatter. Any failure while loading yields null.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

using LanviTix;

namespace JEPlugIn_SaveLoader
{
    public class PlugInSaveLoader : IJEPlugIn
    {

        /// <summary>	/// プラグイン名を返す
        /// </summary>
        private const string MyName = "SaveLoader";
        private string fileName;
        private bool isFirstTime;
        private bool isXmlSerialize;

        public string PlugInName { get { return MyName;} }
        public void IniPlugIn(Object iniObject, IJERecord record)
        {
            string strBuf = (string)iniObject;
            string[] regBuf = System.Text.RegularExpressions.Regex.Split(strBuf, ";", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The two settings follow this plug-in's name. For "SaveLoader;val.xml;true", MyPos is
            // 1, the file is "val.xml" and the XML flag is true. If the name is absent, IndexOf
            // gives -1, so the first two entries are read instead.
            int MyPos = Array.IndexOf(regBuf, MyName) + 1;

            fileName = System.AppDomain.CurrentDomain.BaseDirectory + "SaveLoader\\" + regBuf[MyPos];
            // Convert.ToBoolean accepts "true" or "false" in any letter case; other text throws a
            // FormatException.
            isXmlSerialize = System.Convert.ToBoolean(regBuf[MyPos + 1]);

            // Makes the next RunPlugIn call restore the saved value instead of overwriting the
            // file with the current one.
            isFirstTime = true;
            Console.WriteLine("SaveLoader Init");

        }

        public bool RunPlugIn(IJERecord myRecord)
        {
            if (isFirstTime == false) //通常実行時はレコード記録
            {
                // Each later call rewrites the whole file with the latest value.
                saveValue(myRecord.VAL);
            }
            else {  //再起動時は読みこみ
                Object val = loadIniValue(myRecord.VAL);
                // Null means nothing could be loaded, such as a missing or unreadable file, so the
                // record keeps its current value.
                if (val != null) { myRecord.VAL = val; }

                // Cleared even when loading failed, so from now on every call saves.
                isFirstTime = false;
            }

            return true;
        }

        public void KillPlugIn()
        {
        }


        private void saveValue(Object val)
        {

            if (isXmlSerialize)
            {

                if (val is Array) //srzable を要素として持つことができるのはarray
                {
                    Array arrayval = (Array)val;
                    // Adapter wraps the array in an ArrayList so that the ArrayList serializer can
                    // write its elements.
                    ArrayList list = ArrayList.Adapter(arrayval);
                    XmlSerializer xs = new XmlSerializer(typeof(ArrayList));

                    // FileMode.Create replaces any earlier file.
                    Stream fs_s = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    xs.Serialize(fs_s, list);
                    fs_s.Close();
                }
                else
                {
                    XmlSerializer xs = new XmlSerializer(typeof(object));
                    Stream fs_s = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    xs.Serialize(fs_s, val);
                    fs_s.Close();
                }
            }
            else
            {

                Stream fs_s = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                BinaryFormatter f = new BinaryFormatter();
                f.Serialize(fs_s, val);
                fs_s.Close();
            }


        }

        private Object loadIniValue(Object val)
        {

            try
            {

                if (isXmlSerialize)
                {

                    // The branch follows the type of the record's current value, so it must match
                    // the type that was saved.
                    if (val is Array) //srzable を要素として持つことができるのはarray
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(ArrayList));
                        Stream fs_l = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        Console.WriteLine("deserialize: " +fileName);
                        ArrayList list = (ArrayList)xs.Deserialize(fs_l);
                        Console.WriteLine("clos: " + fileName);
                        fs_l.Close();
                        Console.WriteLine("closed: " + fileName);

                        // Converts to a double array. If any element is not a double, the cast
                        // throws and the catch returns null.
                        Array newarray = list.ToArray(typeof(double));
                        Console.WriteLine("Value Loaded: " + newarray.ToString());

                        return newarray;
                    }
                    else
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(object));
                        Stream fs_l = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        object buffer = xs.Deserialize(fs_l);
                        fs_l.Close();
                        Console.WriteLine("Value Loaded: " + buffer.ToString());
                        return buffer;
                    }
                }
                else
                {
                    Stream fs_l = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    BinaryFormatter f1 = new BinaryFormatter();
                    object buffer = f1.Deserialize(fs_l);
                    fs_l.Close();
                    Console.WriteLine("Value Loaded: " + buffer.ToString());
                    return buffer;
                }
            }
            catch
            {
                // Every exception ends here, so the caller keeps its own value.
                return null;
            }
        }
    }
}
