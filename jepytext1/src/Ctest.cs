/*
 * Wraps an int property starting at 10 and a hashtable seeded with two ints, which a string
 * indexer reads back with 3 added.
 */
using System;

namespace jepy_text1
{
    public class Ctest : ICtest
    {
        public int abc { get { return a; } set { a = value; } }


        private System.Collections.Hashtable tb;
        int a;
        public Ctest()
        {
            abc = 10;
            tb = new System.Collections.Hashtable();
            tb.Add("aa", 1);
            tb.Add("bb", 2);
        }
        public void doMe()
        { Console.WriteLine(abc.ToString() + "ff"); }

        public object this[string name]
        {
            // Unboxes to int, so a missing key or a non-int value throws; "aa" holds 1, giving 4.
            get { return ((int)tb[name]) + 3; }
            set { tb[name] = value; }
        }
    }
}
