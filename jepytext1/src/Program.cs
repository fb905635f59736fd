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
                // The call form of print, which Python 2 and 3 both accept, calls the indexer getter
                // and prints 4.
                py.Execute("print(cc[\"aa\"])", scope);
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
