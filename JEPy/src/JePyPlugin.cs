/*
 * Hosts an IronPython script as a plugin for a record server. Initialisation reads a
 * semicolon-separated settings string, loads the PV alias list from XML, opens a remote channel
 * for each remote entry and runs an optional setup script. On each run, every alias's current
 * value is pushed into the shared Python scope, the stored run script is executed, and each output
 * alias is read back and written to the local record or the remote channel. IniPlugIn must run
 * before RunPlugIn, because it creates the interpreter, the tables' contents and the client that
 * later calls use.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Xml.Serialization;

using LanviTix;
using miroTro;

namespace JEPy
{
    public class JePyPlugin : IJEPlugIn
    {
        /// <summary>
        /// Token searched for in the settings string; this plugin's own four parameters follow it.
        /// </summary>
        const string MYNAME = "JePyPlugIn";
        /// <summary>
        /// Key under which the run script is stored in the interpreter and executed on every run.
        /// </summary>
        const string CODENAME = "mycode";
        /// <summary>
        /// Created only when at least one alias is remote; every remote read and write goes through
        /// it.
        /// </summary>
        private JECLient myClient;
        private PythonExe MyPyExe;
        /// <summary>
        /// PV name to alias for entries marked remote; each key becomes a channel on the client.
        /// </summary>
        private Hashtable RemoteTable;
        /// <summary>
        /// PV name to alias for entries whose values are written back after each run.
        /// </summary>
        private Hashtable OutputTable;
        /// <summary>
        /// PV name to full PVAlias for every loaded entry; FillScope walks its values and OutPutPV
        /// looks entries up by name here.
        /// </summary>
        private Hashtable allTable;
        private PVAliases AllAlias;
        private string iniScript;
        private string RunScript;
        private string PathAlias;

        /// <summary>
        /// When true, each local non-device PV is also exposed to the script as its whole record,
        /// under the alias plus "_C".
        /// </summary>
        private bool isComplex;





        public string PlugInName
        {
            get { return MYNAME; }
        }

        /// <summary>
        /// The tables are created here so iniAlias can add to them during initialisation.
        /// </summary>
        public JePyPlugin()
        {
            RemoteTable = new Hashtable();
            OutputTable = new Hashtable();
            allTable = new Hashtable();
        }

        public void IniPlugIn(object iniObject, IJERecord record)
        {
            // The cast is direct, so iniObject must be a string.
            string iniString = (string)iniObject;
            // Example: "Other;x;JePyPlugIn;true;ini.py;run.py;alias.xml" splits into seven parts;
            // MYNAME sits at index 2, so MyIniIndex is 3 and the next four parts are read as the
            // complex flag, setup script, run script and alias file.
            string[] StrTemp = System.Text.RegularExpressions.Regex.Split(iniString, ";", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // If MYNAME is absent, IndexOf gives -1 and the index becomes 0, so parameters are
            // read from the start of the string.
            int MyIniIndex = Array.IndexOf(StrTemp, MYNAME) + 1; //当前插件，插件参数的起始位置
            // Convert.ToBoolean accepts "true" or "false" in any case and throws on other text.
            isComplex = Convert.ToBoolean(StrTemp[MyIniIndex]);
            // Each file name is joined to the application base directory under the JePy folder.
            iniScript = AppDomain.CurrentDomain.BaseDirectory + "JePy//" + StrTemp[MyIniIndex + 1];
            RunScript = AppDomain.CurrentDomain.BaseDirectory + "JePy//" + StrTemp[MyIniIndex + 2];
            PathAlias = AppDomain.CurrentDomain.BaseDirectory + "JePy//" + StrTemp[MyIniIndex + 3];

            //初始化python解释器
            MyPyExe = new PythonExe();
            //加载变量
            iniAlias();
            //按需创建远程channel
            if (RemoteTable.Count > 0)
            {
                // The client must exist before channels are added; the interpreter's engine is
                // created afterwards in IniPyExe, which has to precede addCodeFromFile.
                myClient = new JECLient();
                foreach (string remoteRC in RemoteTable.Keys)
                    myClient.AddChannel(remoteRC);
            }
            //初始化解释器
            MyPyExe.IniPyExe();
            //添加运行代码
            MyPyExe.addCodeFromFile(RunScript, CODENAME);

            // The literal "null" as the second parameter skips the setup script; otherwise it runs
            // in the same scope the run script uses, so variables it defines stay visible there.
            if (StrTemp[MyIniIndex + 1] != "null") { MyPyExe.ExcFromFile(iniScript); }
            Console.WriteLine("JePy Initialized");

        }

        /// <summary>
        /// An entry can be both remote and output and then lands in both tables; a PV name repeated
        /// in the file makes Hashtable.Add throw and stops initialisation.
        /// </summary>
        private void iniAlias()
        {
            AllAlias = PVAliases.Load(PathAlias);
            foreach (PVAlias ALiasItem in AllAlias.allPvs)
            {
                allTable.Add(ALiasItem.PvName, ALiasItem);
                try
                {
                    // A failed console write is ignored so it cannot stop alias loading.
                    Console.WriteLine("alias added: " + ALiasItem.PvName + "; " + ALiasItem.Alias);
                }
                catch
                {
                }
                if (ALiasItem.isRmote)
                {
                    RemoteTable.Add(ALiasItem.PvName, ALiasItem.Alias);
                }
                if (ALiasItem.isOutput)
                {
                    OutputTable.Add(ALiasItem.PvName, ALiasItem.Alias);
                }
            }
        }



        /// <summary>
        /// Returns false without running the script when a device or remote value cannot be read;
        /// exceptions from the script itself or from output casts are not caught here.
        /// </summary>
        public bool RunPlugIn(IJERecord myRecord)
        {
            if (!FillScope(myRecord))
            {
                Console.WriteLine("fill scope error");
                return false;
            };
            MyPyExe.ExeCode(CODENAME);
            OutPutPV(myRecord);
            return true;
        }

        /// <summary>
        /// Device entries read from the server's DeviceTable, remote ones from the client's
        /// RecordVAL, and the rest from the local record's VAL. A failed device or remote lookup
        /// returns false, leaving variables set earlier in the loop in place; local lookups are not
        /// guarded.
        /// </summary>
        private bool FillScope(IJERecord myRecord)
        {
            IJEServer myServer = myRecord.ParentServer;
            //根据配置文件填充和读取数据


            foreach (PVAlias pvItem in allTable.Values)
            {
                if (pvItem.isDevice)
                {
                    try
                    {
                        MyPyExe.SetVarible(pvItem.Alias, myServer.DeviceTable[pvItem.PvName]);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    if (!pvItem.isRmote)
                    {
                        MyPyExe.SetVarible(pvItem.Alias, myServer[pvItem.PvName].VAL);
                        if (isComplex)
                        {
                            MyPyExe.SetVarible(pvItem.Alias + "_C", myServer[pvItem.PvName]);
                        }
                    }
                    else
                    {
                        try
                        {
                            MyPyExe.SetVarible(pvItem.Alias, myClient.RecordVAL[pvItem.PvName]);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Device outputs are skipped; local outputs take the scalar branch when DataClass is 0 and
        /// the array branch otherwise, then cast by DataType.
        /// </summary>
        private void OutPutPV(IJERecord myRecord)
        {
            IJEServer myServer = myRecord.ParentServer;
            foreach (string pvstr in OutputTable.Keys)
            {
                // Every output key was also added to allTable in iniAlias, so this lookup finds
                // its entry.
                if (((PVAlias)allTable[pvstr]).isDevice)
                    continue;

                // GetVarible gives null for a missing variable; casting that null to a value type
                // below throws NullReferenceException.
                object myValue = MyPyExe.GetVarible(((PVAlias)allTable[pvstr]).Alias);
                if (!((PVAlias)allTable[pvstr]).isRmote)
                {
                    if (myServer[pvstr].RecordProperty.DataClass == 0)
                    {
                        switch (myServer[pvstr].RecordProperty.DataType)
                        {
                            // These are unboxing casts, so the Python value must already be
                            // exactly this CLR type; a script integer, boxed as Int32, reaching
                            // DT_DOUBLE throws InvalidCastException.
                            case CommonConst.DT_DOUBLE:
                                // The record currently being run gets VAL; every other output PV
                                // gets PVAL.
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (double)myValue;
                                else
                                    myServer[pvstr].PVAL = (double)myValue;
                                break;
                            case CommonConst.DT_INT:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (int)myValue;
                                else
                                    myServer[pvstr].PVAL = (int)myValue;
                                break;
                            case CommonConst.DT_SBYTE:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (sbyte)myValue;
                                else
                                    myServer[pvstr].PVAL = (sbyte)myValue;
                                break;
                            case CommonConst.DT_INT16:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (Int16)myValue;
                                else
                                    myServer[pvstr].PVAL = (Int16)myValue;
                                break;
                            case CommonConst.DT_INT64:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (Int64)myValue;
                                else
                                    myServer[pvstr].PVAL = (Int64)myValue;
                                break;
                            // Any unlisted data type is treated as double.
                            default:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (double)myValue;
                                else
                                    myServer[pvstr].PVAL = (double)myValue;
                                break;
                        }
                    }

                    else
                    {
                        // The script must leave a CLR array of the matching element type; a Python
                        // list fails these casts.
                        switch (myServer[pvstr].RecordProperty.DataType)
                        {
                            case CommonConst.DT_DOUBLE:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (double[])myValue;
                                else
                                    myServer[pvstr].PVAL = (double[])myValue;
                                break;
                            case CommonConst.DT_INT:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (int[])myValue;
                                else
                                    myServer[pvstr].PVAL = (int[])myValue;
                                break;
                            case CommonConst.DT_SBYTE:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (sbyte[])myValue;
                                else
                                    myServer[pvstr].PVAL = (sbyte[])myValue;
                                break;
                            case CommonConst.DT_INT16:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (Int16[])myValue;
                                else
                                    myServer[pvstr].PVAL = (Int16[])myValue;
                                break;
                            case CommonConst.DT_INT64:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (Int64[])myValue;
                                else
                                    myServer[pvstr].PVAL = (Int64[])myValue;
                                break;
                            default:
                                if (myRecord.pvName == pvstr)
                                    myServer[pvstr].VAL = (double[])myValue;
                                else
                                    myServer[pvstr].PVAL = (double[])myValue;
                                break;
                        }
                    }
                }
                else
                {
                    // Remote write failures are swallowed, so one failing remote output does not
                    // stop the rest.
                    try
                    {
                        myClient.RecordVAL[pvstr] = myValue;
                    }
                    catch
                    { }
                }
            }
        }

        public void KillPlugIn()
        {

        }




        /// <summary>
        /// Loads the assembly at fileName into the current application domain; a missing or invalid
        /// file throws.
        /// </summary>
        public void LoadHelpperAssmebly(string fileName)
        {
            Assembly.LoadFrom(fileName);
            Console.WriteLine("WeiBo dll loaded");
        }
    }
}
