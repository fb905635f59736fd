/*
 * Loads an IOC configuration XML file and exposes its contents as typed settings and lists. The
 * constructor loads the file once and copies the scalar message-based and register-based settings
 * into public fields. The public getters query the same loaded XmlDocument again on each call and
 * return lists built from it: register-based pv records, message-based pv properties, device and
 * driver lists, and fixed-size driver and device string arrays. Every lookup uses an absolute
 * XPath under /Config-IOC. The finalizer writes the document back to the path it was loaded from.
 */
using System;
using System.Collections;
using System.Xml;
using LanviTix;

/* 
     * SDDtoEpics 从xml配置文件(作为用户界面)读取IOC的配置信息
    */
namespace AlviLin
{
    public class SDDtoEpics
    {

        //--message base--
        public string servername = null;
        public bool isByte = false;
        public int messageLen = 0;
        public byte ending = 0;  //ending 回车的ASCII码
        public double scaninterval = 0;
        public string scanner = null;
        /// <summary>
        /// Parsed with Convert.ToInt16, so the text must lie in -32768..32767 even though the field
        /// is an int; anything outside throws OverflowException.
        /// </summary>
        public int ReplyTo = 0;
        public string DefaultScanner = null;

        //--register base--
        public string Spliter = null;
        /// <summary>
        /// Filled from register-based/IocInterval at construction, like IocName below.
        /// </summary>
        public double IocInterval = 0;

        //--name of this ioc.--
        public string IocName = null;

        /// <summary>
        /// The one parsed document shared by every method; it is kept for the object's lifetime so
        /// the getters can query it again, and it is saved by the finalizer.
        /// </summary>
        private System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        /// <summary>
        /// Remembered so the finalizer can save to the file the constructor loaded.
        /// </summary>
        private string docPath = "";


        public SDDtoEpics(string path)
        {
            // With no resolver, Load does not fetch external resources such as DTDs or external
            // entities referenced by the file.
            doc.XmlResolver = null;
            doc.Load(path);
            docPath = path;

            // If any of these elements is missing, SelectSingleNode returns null and reading
            // InnerText throws NullReferenceException, so the constructor fails and no object is
            // created.
            servername = doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/servername").InnerText;
            // Convert.ToBoolean accepts "true" or "false" in any letter case; any other text
            // throws FormatException.
            isByte = Convert.ToBoolean(doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/isByte").InnerText);
            messageLen = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/messageLen").InnerText);
            // The text must be a whole number from 0 to 255: "300" throws OverflowException and
            // "1.5" throws FormatException.
            ending = Convert.ToByte(doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/ending").InnerText);
            scaninterval = Convert.ToDouble(doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/scaninterval").InnerText);
            scanner = doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/scanner").InnerText;
            ReplyTo = Convert.ToInt16(doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/ReplyTo").InnerText);
            DefaultScanner = doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/DefaultScanner").InnerText;
            // Spliter is read from the message-based section, not from register-based.
            Spliter = doc.DocumentElement.SelectSingleNode("/Config-IOC/message-based/Spliter").InnerText;
            IocName = doc.DocumentElement.SelectSingleNode("/Config-IOC/register-based/IocName").InnerText;
            // This is queried on the document instead of DocumentElement, but the path is
            // absolute, so it selects the same node.
            IocInterval = Convert.ToDouble(doc.SelectSingleNode("/Config-IOC/register-based/IocInterval").InnerText);
        }
        /// <summary>
        /// Runs when the garbage collector finalizes the object, at a time the program does not
        /// control; it rewrites docPath with the document's contents as they are in memory then.
        /// </summary>
        ~SDDtoEpics()
        {
            doc.Save(docPath);
        }

		/// <summary>
        /// 根据名称返回一个Record对象  xml格式如下
         ///<pv>
                                    //<PvName>lab-pc_10.110.27.201_line1_Interval</PvName>
                                    //<DESC>
                                        //<IsDefault>true</IsDefault>
                                        //<DefaultValue>Interval(ms)</DefaultValue>
                                    //</DESC>
                                    //<EGU>
                                        //<IsDefault>true</IsDefault>
                                        //<DefaultValue>ms</DefaultValue>
                                    //</EGU>
                                    //<HIHI>
                                        //<IsDefault>true</IsDefault>
                                        //<DefaultValue>5000</DefaultValue>
                                    //</HIHI>
                                    //<HIGH>
                                        //<IsDefault>false</IsDefault>
                                        //<DefaultValue>2000</DefaultValue>
                                    //</HIGH>
                                    //<LOW>
                                        //<IsDefault>false</IsDefault>
                                        //<DefaultValue>0</DefaultValue>
                                    //</LOW>
                                    //<LOLO>
                                        //<IsDefault>false</IsDefault>
                                        //<DefaultValue>0</DefaultValue>
                                    //</LOLO>
                                    //<SCANINTERVAL>
                                        //<IsDefault>true</IsDefault>
                                        //<DefaultValue>2.0</DefaultValue>
                                    //</SCANINTERVAL>
                                    //<Drv_path>$(EPICS_DRIVER_PATH)/drvPortDemo</Drv_path>
                                    //<Drv_name>drvPortDemo_init</Drv_name>
                                    //<isInput>true</isInput>
                                    //<eXtension>$(EPICS_DRIVER_PATH)/drvPortDemo.dbd</eXtension>
                                    //<DataClass>4</DataClass>
                                    //<DataType>asynInt32</DataType>
                                    //<ArrayLen>1</ArrayLen>
                                    //<multilple>1.0</multilple>
                                    //<offset>0.0</offset>
                                    //<HighDisplayLimit>100</HighDisplayLimit>
                                    //<LowDisplayLimit>0</LowDisplayLimit>
                                    //<DeviceName>dev_test</DeviceName>
                                    //<DeviceProperty>UpdateInterval</DeviceProperty>
                                    //<DeviceDtatType>O</DeviceDtatType>
                                    //<PlugIns>mybubsystems;sdfaf;sadfsaf;asdfasdf</PlugIns>
                                //</pv>

        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private Record_prop getRecord(string name)
        {
            // Created before the search and returned even when no pv matches; in that case every
            // field keeps its initial value and pvName is never set.
            Record_prop rd = new Record_prop();

            // All register-based pvs are selected on every call, so each lookup rescans the whole
            // list.
            XmlNodeList nodelists = doc.DocumentElement.SelectNodes("/Config-IOC/register-based/pvs/pv");

            foreach (XmlNode node in nodelists)
            {
                // A pv's name is taken from its first child, so PvName must come first in each pv.
                // Every matching pv is read, so with duplicate names a later pv overwrites only
                // the fields it contains.
                if (node.FirstChild.InnerText == name)
                {
                    //record通用属性
                    rd.pvName = name;
                    foreach (XmlNode vNode in node.ChildNodes)
                    {
                        // Elements not listed here fall through to default and are ignored,
                        // including PvName, which is already in rd.
                        switch (vNode.Name)
                        {
                            case "DESC":
                                // DESC, EGU, the alarm blocks and SCANINTERVAL give their value in
                                // DefaultValue, beside the IsDefault flag.
                                rd.DESC = vNode["DefaultValue"].InnerText;
                                break;
                            case "EGU":
                                rd.EGU = vNode["DefaultValue"].InnerText;
                                break;
                            case "HIHI":
                                {
                                    // Non-numeric DefaultValue text throws FormatException; a
                                    // block without a DefaultValue child makes the indexer return
                                    // null and throws NullReferenceException.
                                    rd.HIHI = Convert.ToDouble(vNode["DefaultValue"].InnerText);
                                    break;
                                }
                            case "HIGH":
                                rd.HIGH = Convert.ToDouble(vNode["DefaultValue"].InnerText);
                                break;
                            case "LOW":
                                rd.LOW = Convert.ToDouble(vNode["DefaultValue"].InnerText);
                                break;
                            case "LOLO":
                                rd.LOLO = Convert.ToDouble(vNode["DefaultValue"].InnerText);
                                break;
                            case "SCANINTERVAL":
                                // A decimal text such as "2.0" is rounded to whole milliseconds.
                                rd.SCANINTERVAL = Convert.ToInt32(Convert.ToDouble(vNode["DefaultValue"].InnerText));
                                break;
                            case "Drv_path":
                                // FirstChild is the element's text node; an empty element such as
                                // <Drv_path/> has none, and this throws NullReferenceException.
                                rd.Drv_path = vNode.FirstChild.InnerText;
                                break;
                            case "Drv_name":
                                rd.Drv_name = vNode.FirstChild.InnerText;
                                break;
                            case "isInput":
                                rd.isInput = Convert.ToBoolean(vNode.FirstChild.InnerText);
                                break;
                            case "eXtension":
                                rd.eXtension = vNode.FirstChild.InnerText;
                                break;
                            case "DataClass":
                                // A non-integer text such as "4.0" throws FormatException, because
                                // Convert.ToInt32 on a string does not accept decimals.
                                rd.DataClass = Convert.ToInt32(vNode.FirstChild.InnerText);
                                break;
                            case "DataType":
                                rd.DataType = vNode.FirstChild.InnerText;
                                break;
                            case "ArrayLen":
                                rd.ArrayLen = Convert.ToInt32(vNode.FirstChild.InnerText);
                                break;
                            case "multilple":
                                rd.multilple = Convert.ToDouble(vNode.FirstChild.InnerText);
                                break;
                            case "offset":
                                rd.offset = Convert.ToDouble(vNode.FirstChild.InnerText);
                                break;
                            case "HighDisplayLimit":
                                rd.HighDisplayLimit = Convert.ToDouble(vNode.FirstChild.InnerText);
                                break;
                            case "LowDisplayLimit":
                                rd.LowDisplayLimit = Convert.ToDouble(vNode.FirstChild.InnerText);
                                break;
                            case "DeviceName":
                                rd.DeviceName = vNode.FirstChild.InnerText;
                                break;
                            case "DeviceProperty":
                                rd.DeviceProperty = vNode.FirstChild.InnerText;
                                break;
                            case "DeviceDtatType":
                                rd.DeviceDtatType = vNode.FirstChild.InnerText;

                                break;
                            case "PlugIns":
                                // "a;b" yields two entries; a trailing or doubled ';' adds empty
                                // strings to the array.
                                rd.PlugIns = vNode.FirstChild.InnerText.Split(';');
                                break;
                            default:
                                break;
                        }
                    }

                }
            }
            return rd;
        }

		/// <summary>
        /// 得到所有的pv名称
        /// </summary>
        /// <returns></returns>
        private ArrayList getAllPvNames()
        {

            // Names come back in document order, and duplicates are kept.
            XmlNodeList nodelists = doc.DocumentElement.SelectNodes("/Config-IOC/register-based/pvs/pv");
            ArrayList namelist = new ArrayList();

            foreach (XmlNode node in nodelists)
            {
                namelist.Add(node.FirstChild.InnerText);
            }
            return namelist;
        }

		/// <summary>
        /// 返回所有的pv Record
        /// </summary>
        /// <returns></returns>
        public Record_prop[] getAllRecord()
        {
            // One getRecord call per name, and each call rescans every pv, so n pvs cost about n×n
            // node visits.
            ArrayList pvnames = getAllPvNames();
            ArrayList rd_list = new ArrayList();
            foreach (string varname in pvnames)
            {
                // A duplicated name yields the same merged record once for each occurrence.
                rd_list.Add(getRecord(varname));
            }

            // ToArray(typeof(Record_prop)) builds a typed array; with no pvs the result is empty,
            // not null.
            Record_prop[] resultarray = (Record_prop[])rd_list.ToArray(typeof(Record_prop));
            return resultarray;
        }
		/// <summary>
        /// 返回message base类型的所有pv属性集合
        /// </summary>
        /// <returns></returns>
        public MessageProp[] getAllMessageprop()
        {
            ArrayList resultarray = new ArrayList();
            // Only pvs under message-based are read here, independent of the register-based pvs
            // that getRecord reads.
            XmlNodeList nodelists = doc.DocumentElement.SelectNodes("/Config-IOC/message-based/pvs/pv");
            MessageProp msgP;
            foreach (XmlNode node in nodelists)
            {
                // Created inside the loop so each pv starts from default values; one entry is
                // added per pv even if it has no PvName.
                msgP = new MessageProp();
                foreach(  XmlNode vNode in node.ChildNodes)
                {
                    // Unknown child names match no case and are skipped; an element missing from a
                    // pv leaves that field at its default.
                    switch(vNode.Name)
                    {
                        case "PvName":
                            msgP.pvName = vNode.FirstChild.InnerText;
                            break;
                        case "isByte":
                            msgP.isByte = Convert.ToBoolean(vNode.FirstChild.InnerText);
                            break;
                        case "Position":
                            msgP.Position = Convert.ToInt32(vNode.FirstChild.InnerText);
                            break;
                        case "offset":
                            msgP.offset = Convert.ToInt32(vNode.FirstChild.InnerText);
                            break;
                        case "shift":
                            msgP.shift = Convert.ToInt32(vNode.FirstChild.InnerText);
                            break;
                        case "isBit":
                            // isBit is parsed as a 16-bit integer, not a boolean, so it needs
                            // numeric text such as "0" or "1".
                            msgP.isBit = Convert.ToInt16(vNode.FirstChild.InnerText);
                            break;
                        case "VAL":
                            msgP.VAL = vNode.FirstChild.InnerText;
                            break;
                        case "DeviceName":
                            msgP.DeviceName = vNode.FirstChild.InnerText;
                            break;
                        case "DeviceProperty":
                            msgP.DeviceProperty = vNode.FirstChild.InnerText;
                            break;
                        case "DeviceDtatType":
                            msgP.DeviceDtatType = vNode.FirstChild.InnerText;
                            break;
                    }
                }
                resultarray.Add(msgP);
            }
            
            // The order of the returned array follows the pv elements in the file.
            MessageProp[] result = (MessageProp[])resultarray.ToArray(typeof(MessageProp));
            return result;
        }

		/// <summary>
        /// 返回字符串数组
        /// </summary>
        /// <param name="nodePath"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private string[] toGetSomeElement(string nodePath, int count)
        {
            // Slots that get no child stay null: a node with 3 children and count 5 returns 3
            // strings followed by 2 nulls.
            string[] result = new string[count];
            int i = 0;

            // If nodePath matches nothing, nodelists is null and the next line throws
            // NullReferenceException.
            XmlNode nodelists = doc.DocumentElement.SelectSingleNode(nodePath);
            XmlNodeList childNodelists = nodelists.ChildNodes;
            foreach (XmlNode node in childNodelists)
            {
                // Each child's first node supplies the value, so children must hold text; more
                // than count children throws IndexOutOfRangeException.
                result[i] = node.FirstChild.InnerText;
                i++;
            }
            return result;
        }


		/// <summary>
        /// 返回设备注册信息的所有设备
        /// </summary>
        /// <returns></returns>
        public ArrayList[] DevicesRegister()
        {
            // Each Device element becomes one ArrayList of its children's texts, in document
            // order.
            XmlNodeList nodelists = doc.DocumentElement.SelectNodes("/Config-IOC/register-based/Devices/Device");

            ArrayList list = new ArrayList();
            ArrayList child_sigs;
            foreach(XmlNode node in nodelists)
            {
                child_sigs = new ArrayList();
                foreach(XmlNode childNode in node.ChildNodes)
                {
                    // A child without content has no FirstChild and throws NullReferenceException.
                    child_sigs.Add(childNode.FirstChild.InnerText);
                }
                list.Add(child_sigs);
            }
           
            // One list per Device; with no devices the array is empty.
            ArrayList[] resultarray = (ArrayList[])list.ToArray(typeof(ArrayList));
            return resultarray;   
        }
        /// <summary>
        /// Collects, for each drv element, the text of its first child element, in document order;
        /// other children of drv are not read.
        /// </summary>
        public ArrayList DriversRegister()
        {
            ArrayList s = new ArrayList();
            XmlNodeList nodelists = doc.SelectNodes("/Config-IOC/register-based/drivers/drv");
            foreach (XmlNode node in nodelists)
            {
                // The first FirstChild is drv's first element and the second is that element's
                // text node.
                s.Add(node.FirstChild.FirstChild.InnerText);
            }
            return s;
        }

        /// <summary>
        /// Returns exactly 5 strings, taken from the first five children of message-based/driver,
        /// padded with nulls if there are fewer.
        /// </summary>
        public string[] DriverMessage()
        {
            //串口驱动
            string[] resultarray;
            resultarray = toGetSomeElement("/Config-IOC/message-based/driver", 5);
            return resultarray;
        }

        /// <summary>
        /// Returns exactly 2 strings from message-based/Device; a third child there makes
        /// toGetSomeElement throw.
        /// </summary>
        public string[] DeviceMessage()
        {
            //串口设备
            string[] resultarray;
            resultarray = toGetSomeElement("/Config-IOC/message-based/Device", 2);
            return resultarray;
        }

    }

}
