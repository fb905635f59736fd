/*
 * Wraps one IronPython engine and one shared scope: variables set, files run and stored sources
 * executed all use that scope, so values persist between calls. IniPyExe must be called first,
 * since until then the engine, scope and code table are null.
 */
using System;
using System.Collections;

using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace JEPy
{
    public class PythonExe
    {
        private ScriptEngine PyEng;
        private ScriptScope PySc;
        private Hashtable codeTable;

        public PythonExe()
        {
        }

        public void IniPyExe()
        {
            PyEng = Python.CreateEngine();
            PySc = PyEng.CreateScope();

            codeTable = new Hashtable();
        }

        public void SetVarible(String vName, object vValue)
        {
            // Replaces any existing variable of the same name.
            PySc.SetVariable(vName, vValue);
        }

        public object GetVarible(String vName)
        {
            try
            {
                // A missing name throws inside GetVariable, and that becomes null here.
                return PySc.GetVariable(vName);
            }
            catch
            {
                return null;
            }
        }

        public void addCodeFromFile(String path, String CodeName)
        {
            // The file is read as ASCII; adding a second source under an existing CodeName throws.
            ScriptSource codeSc = PyEng.CreateScriptSourceFromFile(path, System.Text.Encoding.ASCII, SourceCodeKind.Statements);
            codeTable.Add(CodeName, codeSc);
        }

        /// <summary>
        /// An unknown CodeName yields null from the table, so Execute throws
        /// NullReferenceException.
        /// </summary>
        public void ExeCode(String CodeName)
        {
            ((ScriptSource)codeTable[CodeName]).Execute(PySc);
        }

        public object ExcFromFile(String path)
        {
            return PyEng.ExecuteFile(path, PySc);
        }

        public object ExcMe(String Expr)
        {
            return PyEng.Execute(Expr, PySc);
        }
    }
}
