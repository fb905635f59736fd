// Stand-in for access to an MDSplus data server, which is not here. What is saved is kept per
// host, tree, shot and node in a file under a folder of its own (MdsSaveLoad in the temporary
// folder), so that a later process loads it; no server is called. Only the members that
// MdsplusDriver calls are here.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MdsSaveLoad
{
    public static class MdsSaveLoad
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "MdsSaveLoad");

        private static string FileOf(string tree, string node, string host, int shot)
        {
            string name = string.Join("_", new[] { host, tree, shot.ToString(), node }.Select(Uri.EscapeDataString));
            return Path.Combine(Root, name);
        }

        private static void Save(string kind, string text, string tree, string node, string host, int shot)
        {
            Directory.CreateDirectory(Root);
            File.WriteAllLines(FileOf(tree, node, host, shot), new[] { kind, text });
        }

        public static void MdsSave(double value, string tree, string node, string host, int shot)
        {
            Save("double", value.ToString("R", CultureInfo.InvariantCulture), tree, node, host, shot);
        }

        public static void MdsSave(Int64 value, string tree, string node, string host, int shot)
        {
            Save("int64", value.ToString(CultureInfo.InvariantCulture), tree, node, host, shot);
        }

        public static void MdsSave(double[] signal, string tree, string node, string host, int shot)
        {
            Save("signal", string.Join(" ", signal.Select(v => v.ToString("R", CultureInfo.InvariantCulture))), tree, node, host, shot);
        }

        /// <summary>The value saved last at this place: a double, an Int64 or a double[] signal.</summary>
        public static object MdsLoadU(string tree, string node, string host, int shot)
        {
            string file = FileOf(tree, node, host, shot);
            if (!File.Exists(file))
                throw new InvalidOperationException("Nothing saved at " + host + " " + tree + " shot " + shot + " " + node);
            string[] lines = File.ReadAllLines(file);
            switch (lines[0])
            {
                case "double":
                    return double.Parse(lines[1], CultureInfo.InvariantCulture);
                case "int64":
                    return Int64.Parse(lines[1], CultureInfo.InvariantCulture);
                default:
                    return lines[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            }
        }
    }
}
