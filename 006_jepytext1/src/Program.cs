using System;

namespace jepy_text1
{
    class Program
    {
        static void Main(string[] args)
        {
            Microsoft.Scripting.Hosting.ScriptEngine py = IronPython.Hosting.Python.CreateEngine();
            Microsoft.Scripting.Hosting.ScriptScope scope = py.CreateScope();
            {
                Ctest ctest = new Ctest();
                // Scripts see the object under the name "cc".
                scope.SetVariable("cc", ctest);
                // The script uses Python 2 print syntax and calls the indexer getter, printing 4.
                py.Execute("print cc[\"aa\"]", scope);
                // Waits for a key so the console output stays visible.
                Console.ReadKey();
            }
        }
    }
    public interface ICtest
    {
        int abc { get; set; }
        void doMe();
    }
}
