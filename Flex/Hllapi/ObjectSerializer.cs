/*
 * Turns objects into Base64 strings and back by writing their public instance fields with a
 * BinaryWriter, and builds tab-separated Base64 request strings for the pipe services. Text
 * conversions use code page 437. Writer and reader both call GetFields on the type and walk the
 * fields in that order, so a string only decodes with the type that produced it. Scalar fields go
 * through WriteObject and ReadObject, which must agree on each type's binary form. List and array
 * fields are written as an Int32 count followed by strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;


namespace Flex.Hllapi {
    internal static class ObjectSerializer {
        /// <summary>
        /// Code page 437 is a single-byte encoding, so a byte array passes through GetString and
        /// GetBytes at the same length.
        /// </summary>
        private static Encoding AsciiEx = Encoding.GetEncoding(437);

        public static string BytesToString(byte[] abData) {
            return AsciiEx.GetString(abData);
        }

        public static byte[] StringToBytes(string sData) {
            return AsciiEx.GetBytes(sData);
        }


        /// <summary>
        /// Each case fixes the binary form that the matching case in ReadObject must read back;
        /// changing one side alone shifts every later field.
        /// </summary>
        private static void WriteObject(BinaryWriter bw, Type type, object obj) {
            switch (Type.GetTypeCode(type)) {
                // Be careful reading TypeObject later.
                case TypeCode.Boolean: bw.Write((bool)obj); break;
                case TypeCode.Double: bw.Write((double)obj); break;
                case TypeCode.Byte: bw.Write((byte)obj); break;
                case TypeCode.Int16: bw.Write((short)obj); break;
                // BinaryWriter writes a length prefix and then the text; a null string is stored
                // as empty, so it reads back as "" rather than null.
                case TypeCode.String: bw.Write(((string)obj) ?? ""); break;
                // SByte keeps the two-byte form, sign-extended so negative values fit.
                case TypeCode.SByte: bw.Write((short)(sbyte)obj); break;
                case TypeCode.UInt16:
                case TypeCode.Char:
                // UInt16, Char and any other type share a two-byte unsigned form; values outside
                // 0 to 65535 make Convert throw.
                default: bw.Write(Convert.ToUInt16(obj)); break;
            }
        }

        /// <summary>
        /// List and array fields are handled as string collections: a four-byte count, then each
        /// element as a length-prefixed string.
        /// </summary>
        private static void WriteFields<T>(BinaryWriter bw, FieldInfo[] aFields, T obj) {
            foreach (var field in aFields) {
                var oValue = field.GetValue(obj);
                var fType = field.FieldType;

                // Treat certain generic Types like Lists and Arrays
                if (fType.IsGenericType && fType.GetGenericTypeDefinition() == typeof(List<>)) {
                    var lsValue = oValue as List<string>;
                    bw.Write(lsValue.Count);
                    foreach (string sVal in lsValue)
                        WriteObject(bw, typeof(string), sVal);
                }
                else if (fType.IsArray) {
                    var asValue = oValue as string[];
                    bw.Write(asValue.Length);
                    foreach (string sVal in asValue)
                        WriteObject(bw, typeof(string), sVal);
                }
                else {
                    WriteObject(bw, fType, oValue);
                }
            }
        }

        /// <summary>
        /// One object becomes its field values back to back, Base64-encoded; StringToObject
        /// reverses this.
        /// </summary>
        public static string ObjectToString<T>(T obj) {
            string sReply;
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(m)) {
                FieldInfo[] aFields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public);
                WriteFields<T>(bw, aFields, obj);
                sReply = Convert.ToBase64String(m.ToArray());
            }
            return sReply;
        }

        /// <summary>
        /// A list is prefixed with its Int32 count, and each element's fields follow in turn. For
        /// example, two items of a type with one short field give 4 + 2 + 2 = 8 bytes, which is 12
        /// Base64 characters. StringToObject2 reverses this.
        /// </summary>
        public static string ObjectToString<T>(List<T> lsObj) {
            string sReply;
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(m)) {
                bw.Write(lsObj.Count);
                FieldInfo[] aFields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (T obj in lsObj)
                    WriteFields<T>(bw, aFields, obj);
                sReply = Convert.ToBase64String(m.ToArray());
            }
            return sReply;
        }


        /// <summary>
        /// A Char is read back as a 16-bit value and cast, because WriteObject's default case
        /// stored it through Convert.ToUInt16.
        /// </summary>
        private static object ReadObject(BinaryReader br, Type fieldType) {
            object oValue;
            switch (Type.GetTypeCode(fieldType)) {
                case TypeCode.Boolean: oValue = br.ReadBoolean(); break;
                case TypeCode.Double: oValue = br.ReadDouble(); break;
                case TypeCode.Byte: oValue = br.ReadByte(); break;
                case TypeCode.Int16: oValue = br.ReadInt16(); break;
                case TypeCode.String: oValue = br.ReadString(); break;
                case TypeCode.SByte: oValue = (sbyte)br.ReadInt16(); break;
                case TypeCode.Char: oValue = (char)br.ReadUInt16(); break;
                case TypeCode.UInt16:
                default: oValue = br.ReadUInt16(); break;
            }
            return oValue;
        }
        
        /// <summary>
        /// Element values are turned into strings with ToString, so list and array fields end up as
        /// List&lt;string&gt; or string[] whatever element type was read.
        /// </summary>
        private static void ReadFields<T>(BinaryReader br, FieldInfo[] aFields, ref T obj) where T: new() {
            foreach (var field in aFields) {
                object oValue = null;
                var fType = field.FieldType;
                if (fType.IsGenericType && fType.GetGenericTypeDefinition() == typeof(List<>)) {
                    int nCount = br.ReadInt32();
                    var lsVal = new List<object>(nCount);
                    fType = fType.GetGenericArguments()[0];
                    for (int i = 0; i < nCount; ++i)
                        lsVal.Add(ReadObject(br, fType));
                    oValue = lsVal.Select(x => x.ToString()).ToList();
                }
                else if (fType.IsArray) {
                    int nCount = br.ReadInt32();
                    var lsVal = new List<object>(nCount);
                    fType = fType.GetElementType();
                    for (int i = 0; i < nCount; ++i)
                        lsVal.Add(ReadObject(br, fType));
                    oValue = lsVal.Select(x => x.ToString()).ToArray();
                }
                else
                    oValue = ReadObject(br, fType);
                // For a struct, obj is the boxed copy made by the caller, so SetValue changes that
                // box and the caller unboxes the result afterwards.
                field.SetValue(obj, oValue);
            }
        }

        public static T StringToObject<T>(string sAsciiEx) where T : new() {
            byte[] abData = Convert.FromBase64String(sAsciiEx);
            using (MemoryStream m = new MemoryStream(abData, 0, abData.Length))
            using (BinaryReader br = new BinaryReader(m)) {
                m.Write(abData, 0, abData.Length);
                // Reading starts at offset 0 again after the write above moved the position to the
                // end.
                m.Position = 0;
                T obj;
                FieldInfo[] aFields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public);
                // Setting fields through reflection on an unboxed struct would change a temporary
                // copy, so the struct is boxed once, filled, then unboxed.
                if (typeof(T).IsValueType) {
                    object o = new T();
                    ReadFields<object>(br, aFields, ref o);
                    obj = (T)o;
                }
                else {
                    obj = new T();
                    ReadFields<T>(br, aFields, ref obj);
                }
                return obj;
            }
        }

        public static List<T> StringToObject2<T>(string sAsciiEx) where T: new() {
            byte[] abData = Convert.FromBase64String(sAsciiEx);
            using (MemoryStream m = new MemoryStream(abData, 0, abData.Length))
            using (BinaryReader br = new BinaryReader(m)) {
                m.Write(abData, 0, abData.Length);
                m.Position = 0;
                // The leading Int32 count sizes the list; a count larger than the data makes the
                // reads run past the end and throw EndOfStreamException.
                int nCount = br.ReadInt32();
                var lsObj = new List<T>(nCount);
                FieldInfo[] aFields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < nCount; ++i) {
                    // Boxed first, as in StringToObject, so a struct's fields are set in the box.
                    object obj = new T();
                    ReadFields<object>(br, aFields, ref obj);
                    lsObj.Add((T)obj);
                }
                return lsObj;
            }
        }

        /// <summary>
        /// Null passes through as null; otherwise the decoded Base64 bytes are read as code page
        /// 437 text.
        /// </summary>
        public static string FromBase64Str(string base64) => base64 == null ? null : AsciiEx.GetString(Convert.FromBase64String(base64));

        public static string ToBase64Str(string st) => Convert.ToBase64String(AsciiEx.GetBytes(st));

        /// <summary>
        /// Convert a string and a list of objects to base64-encoded string.
        /// Objects are C#-basic types.
        /// </summary>
        /// <param name="aObjs">request string and a list of basic C#-type objects in an array</param>
        /// <returns>A base 64-string in ASCII-extended encoded format to be used with various Flex DLL functions.</returns>
        public static string ToStr(params object[] aObjs) {
            // At least one argument is required, because the last one is read at once. If it is an
            // object[], as when callers pass their own params array there, its items are spliced
            // in its place; an empty one is just dropped.
            int nLen = aObjs.Count();
            var oMaybeList = aObjs[nLen - 1];
            if (oMaybeList is object[]) {
                --nLen;
                var aoList = (object[])oMaybeList;
                if (aoList.Any()) {
                    var aoNew = new object[nLen + aoList.Count()];
                    Array.Copy(aObjs, aoNew, nLen);
                    Array.Copy(aoList, 0, aoNew, nLen, aoList.Count());
                    aObjs = aoNew;
                    nLen = aObjs.Count();
                }
            }
            // The first character is the item count offset from '0': three items give "3", and ten
            // give ':'. For example, an enum with value 5, 'A' and new object[] { "abc" } become
            // "35\tA\tabc" before encoding.
            var sObjs = ((char)(nLen + '0')).ToString();
            for (int i = 0; i < nLen; ++i) {
                object o = aObjs[i];
                // Strings and chars are added as they are, byte arrays are decoded as code page
                // 437 text, and anything else, such as an enum or a number, is written as its
                // Int32 value in decimal.
                if (o is string s)
                    sObjs += s;
                else if (o is byte[] a)
                    sObjs += AsciiEx.GetString(a);
                else if (o is char c)
                    sObjs += c;
                else
                    sObjs += Convert.ToInt32(aObjs[i]);
                // Tabs separate the items, with none after the last.
                if (i != nLen - 1)
                    sObjs += '\t';
            }
            return Convert.ToBase64String(AsciiEx.GetBytes(sObjs));
        }
    }
}
