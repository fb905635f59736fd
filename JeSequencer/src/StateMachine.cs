/*
 * Defines a table-driven state machine whose transition conditions are Python expressions
 * evaluated over a shared table of named inputs, with XML save and load. StateMachine holds the
 * current and next state numbers. inputChanged asks the current State to pick the next one, and
 * UpdateState moves to it, fires the matching conditions' events and counts how long the state has
 * lasted in the LIVETIME input. States and conditions live in Hashtables that XmlSerializer skips,
 * so each class mirrors them in ArrayLists before saving and rebuilds them with Recover after
 * loading. After loading, Start must be called to set the default state and hand the input table
 * to every state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using System.Xml.Serialization;

namespace JeSequencer
{
    [Serializable()]
    [XmlInclude(typeof(Condition))]
    [XmlInclude(typeof(State))]
    [XmlInclude(typeof(StateS))]
    public class StateMachine
    {
        public const string LIVETIME = "LIVETIME";
        private int cs;//当前状态
        private int ns;
        private object inputLock;
        public StateS MyStates;
        private int LastState;
        private int LiveTime;
        public int DefSt;
        public string Desc;
        [XmlIgnore]
        public Hashtable InputList;
        public ArrayList InputlistKey;
        public ArrayList InputlistValue;

        /// <summary>
        /// Copies the input table into two parallel lists, so key i pairs with value i. Values are
        /// stored as strings, so LIVETIME comes back as text after loading.
        /// </summary>
        public void DoBeforeSerialize()
        {
            InputlistKey.Clear();
            InputlistValue.Clear();
            foreach (DictionaryEntry item in InputList)
            {
                try
                {
                    InputlistKey.Add(item.Key.ToString());
                    InputlistValue.Add(item.Value.ToString());
                }
                catch
                {
                }
            }
        }
        public void RecoverFromSerialze()
        {
            // Builds a fresh input table from the parallel lists, then rebuilds the state and
            // condition tables. A duplicate key makes Add throw, and that pair is skipped.
            inputLock = new object();
            InputList = new Hashtable();
            for (int i = 0; i < InputlistKey.Count; i++)
            {
                try
                {
                    InputList.Add(InputlistKey[i], InputlistValue[i]);
                }
                catch
                {
                }
            }
            MyStates.Recover();
        }

        public StateMachine()
        {
            inputLock = new object();
            InputList = new Hashtable();
            InputList.Add(LIVETIME, 0);
            MyStates = new StateS();
            InputlistKey = new ArrayList();
            InputlistValue = new ArrayList();
        }

        public void Start()
        {
            // Resets the state to DefSt and shares this same input table with every state, so
            // later writes to InputList are seen by all conditions. It only reaches states already
            // in the table, so it must come after Recover or addState.
            cs = DefSt;
            ns = cs;
            MyStates.SetInput(InputList);
        }

        public void UpdateState()
        {
            // For example, in state 2 with ns 2, three calls in a row raise LIVETIME from 0 to 3.
            // When ns becomes 4, LiveTime resets to 0 and ns is recomputed at once from state 4's
            // conditions.
            LastState = cs;
            cs = ns;
            // Runs before the LiveTime check, so conditions of the old state that point back to
            // that same state also fire when the state does not change.
            DoChangeAction(LastState, cs);
            if (cs == LastState)
            {
                LiveTime++;
            }
            else
            {
                LiveTime = 0;
                inputChanged();
            }
            InputList[LIVETIME] = LiveTime;
        }

        private void DoChangeAction(int inState, int outState)
        {
            foreach (DictionaryEntry item in MyStates[inState].Conditions)
            {
                if (((Condition)item.Value).NextState == outState)//如果这个判断条件指向而要转化到的那个状态
                {
                    ((Condition)item.Value).DoChangeAction();//执行这个判断条件中与那个状态相关的函数
                }
            }
        }

        public void inputChanged()
        {
            lock (inputLock)
            {
                // A current state number with no State entry sends the machine to DefSt on the
                // next UpdateState.
                if (MyStates[cs] != null)
                {
                    ns = MyStates[cs].CheckConditions();
                }
                else
                {
                    ns = DefSt;
                }
            }
        }


        public void SaveToFile(string filePath)
        {
            DoBeforeSerialize();
            XmlSerializer mySerializer = new XmlSerializer(typeof(StateMachine));
            System.IO.Stream writer = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            mySerializer.Serialize(writer, this);
            writer.Close();
        }

        public static StateMachine OpenFromFile(string filePath)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(StateMachine));
            System.IO.Stream reader = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            StateMachine myResult = (StateMachine)mySerializer.Deserialize(reader);
            myResult.RecoverFromSerialze();
            reader.Close();
            return myResult;
        }



        public int CurrentState
        {
            get
            {
                return cs;
            }
            set
            {
                cs = value;
            }
        }
    }



    [Serializable()]
    public class State
    {
        public int StateNo;
        public string StateName;
        [XmlIgnore]
        public Hashtable InputList;
        public int DefaultNs;
        [XmlIgnore]
        public Hashtable Conditions;
        public ArrayList Condi_S;


        public State(int stateNo, int defNs, string Name)
        {
            Conditions = new Hashtable();
            StateNo = stateNo;
            DefaultNs = defNs;
            StateName = Name;
            Condi_S = new ArrayList();
        }
        public State()
        {
            Conditions = new Hashtable();
            Condi_S = new ArrayList();
        }

        public int CheckConditions()//检查判断条件，有一个true则返回到下一个状态
        {
            // The first true condition in the Hashtable's enumeration order wins, and that need
            // not be the order the conditions were added. If none is true, DefaultNs is returned.
            foreach (DictionaryEntry item in Conditions)
            {
                if (((Condition)item.Value).CheckMe(InputList))
                    return ((Condition)item.Value).NextState;
            }
            return DefaultNs;
        }

        public void AddCondition(string expr, int ns, string myName)
        {
            Condition myCon = new Condition(expr, ns, myName);
            // A name already in the table makes Add throw before the condition reaches Condi_S, so
            // the table and the list stay in step.
            Conditions.Add(myName, myCon);//关于后面的myName，是要把这个Condition放在这个name的位置。
            Condi_S.Add(myCon);
        }

        public void RemoveConditon(string conName)
        {
            Conditions.Remove(conName);
            for (int i = 0; i < Condi_S.Count; i++)
            {
                if (((Condition)Condi_S[i]).Name == conName)
                {
                    Condi_S.RemoveAt(i);
                    break;
                }
            }
        }

        public void Recover()
        {
            foreach (object mycon in Condi_S)
            {
                Conditions.Add(((Condition)mycon).Name, (Condition)mycon);
                ((Condition)mycon).Recover();
            }
        }
    }



    [Serializable()]
    public class Condition
    {
        [XmlIgnore]
        private ScriptRuntime pyRun;
        [XmlIgnore]
        private ScriptEngine pyEng;
        public string Name;

        public delegate void ChangeStateHandler();
        public event ChangeStateHandler OnStateChange;
        public string ConditonExpr;
        public int NextState;
        public Condition(string expr, int ns, string myName)
        {
            pyRun = Python.CreateRuntime();
            pyEng = pyRun.GetEngine("python");
            ConditonExpr = expr;
            NextState = ns;
            Name = myName;
        }
        public Condition()
        {
            pyRun = Python.CreateRuntime();
            pyEng = pyRun.GetEngine("python");
        }
        public bool CheckMe(Hashtable InputList)
        {
            string expr = ConditonExpr;
            // Each input name becomes a variable of the scope that holds its value (a number when
            // it reads as one), so a value is never run as code.
            ScriptScope inputs = pyEng.CreateScope();
            int n = 0;
            foreach (DictionaryEntry item in InputList)
            {
                string name = "_input" + n++;
                double number;
                // Each key is used as a regular expression and replaced wherever it matches, in
                // table order, and LIVETIME is one of the keys. For instance, if Temp is the
                // second key and holds "7.2", then "Temp > 5" becomes "_input1 > 5" with _input1
                // set to 7.2.
                expr = System.Text.RegularExpressions.Regex.Replace(expr, item.Key.ToString(), name);
                inputs.SetVariable(name, double.TryParse(item.Value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? (object)number : item.Value.ToString());
            }
            // A new scope on each call keeps variables from carrying over between checks.
            if (pyEng.Execute<bool>(expr, inputs))
            {
                return true;
            }
            return false;
        }

        public void DoChangeAction()
        {
            if (OnStateChange != null)
                OnStateChange();
        }
        public void Recover()
        {
            pyRun = Python.CreateRuntime();
            pyEng = pyRun.GetEngine("python");
        }
    }
    [Serializable()]
    public class StateS
    {
        [XmlIgnore]
        Hashtable myStates;
        public ArrayList States_S;

        public StateS()
        {
            // myStates maps each state number to its State for lookup, and States_S holds the same
            // States in a list the serializer writes.
            myStates = new Hashtable();
            States_S = new ArrayList();
        }

        public void SetInput(Hashtable Inputlist)
        {
            foreach (DictionaryEntry item in myStates)
            {
                ((State)item.Value).InputList = Inputlist;
            }
        }

        public void addState(State St)
        {
            myStates.Add(St.StateNo, St);
            States_S.Add(St);
        }
        public void addState(int stateNo, int defNs, string Name)
        {
            State St = new State(stateNo, defNs, Name);
            addState(St);
        }

        public void Recover()
        {
            foreach (object mystate in States_S)
            {
                // Each saved state is re-added under its number, so a repeated state number makes
                // Add throw.
                myStates.Add(((State)mystate).StateNo, (State)mystate);
                ((State)mystate).Recover();
            }
        }

        public void RemoveState(int stateNo)
        {
            myStates.Remove(stateNo);
            for (int i = 0; i < States_S.Count; i++)
            {
                if (((State)States_S[i]).StateNo == stateNo)
                {
                    States_S.RemoveAt(i);
                    break;
                }
            }
        }

        public State this[int StateNo]
        {
            get
            {
                // Returns null for an unknown state number instead of throwing, and inputChanged
                // relies on this.
                if (myStates.Contains(StateNo))
                {
                    return (State)myStates[StateNo];
                }
                return null;
            }
        }

        public bool containState(int stateNo)
        {
            return myStates.ContainsKey(stateNo);
        }
    }

}
