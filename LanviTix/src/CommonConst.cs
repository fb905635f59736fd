/*
 * Holds the string names that device code compares against. The upper-case names are stored in
 * Record_prop.DataType and choose the cast when JEDevice writes a server record. The other names
 * describe a property's stored type or direction.
 */
using System;

using miroTro;
using torneRia;
using BridaLia;

using JE_data = System.Int32;

namespace LanviTix
{
    /// <summary>
    /// Common Name for all Type.
    /// </summary>
    public class CommonConst
    {
        public const string DT_DOUBLE = "DOUBLE";
        public const string DT_INT = "INT";
        public const string DT_SBYTE = "SBYTE";
        public const string DT_INT16 = "INT16";
        public const string DT_INT64 = "INT64";
        public const string DT_BYTE = "BYTE";
        public const string DT_STRING = "STRING";

        /// <summary>
        /// These mixed-case names are matched by exact, case-sensitive comparison.
        /// JEDevice.setClient uses the two byte-array names to choose how a property channel is
        /// added.
        /// </summary>
        public const string DT_BYTEARRAY = "ByteArray";
        public const string DT_SBYTEARRAY = "SByteArray";
        public const string DT_INTARRAY = "IntArray";
        public const string DT_DOUBLEARRAY = "DoubleArray";
        public const string DT_JWAVE = "JWave";

        /// <summary>
        /// JEDevice's indexer ignores a write unless the property's direction equals DR_OUTPUT.
        /// </summary>
        public const string DR_INPUT = "Input";
        public const string DR_OUTPUT = "Output";
    }
    

}
