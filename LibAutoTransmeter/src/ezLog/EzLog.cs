using System.IO;

namespace ezLog
{
    /// <summary>
    /// Plain log-file writer: creatLog starts an empty file, appendLog adds one line to it.
    /// </summary>
    public class EzLog
    {
        public EzLog(string logName)
        {
        }

        public void creatLog(string path)
        {
            File.WriteAllText(path, "");
        }

        public void appendLog(string path, string text)
        {
            File.AppendAllText(path, text + System.Environment.NewLine);
        }
    }
}
