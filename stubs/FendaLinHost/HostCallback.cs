// Stand-in for the native BASIC interpreter that loads FendaLin.Basic: not the interpreter, only
// the ICOMCallback side of it that FendaLin.Basic calls back into, so the library runs without it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FendaLin.Basic;

namespace FendaLin.Host
{
    /// <summary>
    /// Prints Debug output, hands out the extension objects registered with it by path, names
    /// VTs, and runs the script callbacks it turned into IUnknown pointers.
    /// </summary>
    public class HostCallback : ICOMCallback
    {
        private static readonly Dictionary<int, string> vtnames_ = new Dictionary<int, string>()
        {
            { 1048576, "Boolean" }, { 1048579, "Byte" }, { 1048578, "SByte" }, { 1048580, "Short" },
            { 1048581, "UShort" }, { 1048584, "Integer" }, { 1048585, "UInteger" }, { 1048592, "Long" },
            { 1048593, "ULong" }, { 1048608, "Single" }, { 1048640, "Double" }, { 1049088, "Decimal" },
            { 1048832, "Date" }, { 69206017, "Char" }, { 2097152, "String" },
        };

        private static readonly UnknownWrappers wrappers_ = new UnknownWrappers();

        private readonly TextWriter writer_;
        private readonly Dictionary<string, object> extensions_ = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<IntPtr, Func<object[], object>> callbacks_ = new Dictionary<IntPtr, Func<object[], object>>();

        public HostCallback(TextWriter writer)
        {
            writer_ = writer;
        }

        /// <summary>
        /// The factory the host made with this callback; script callbacks box their results with it.
        /// </summary>
        public INetFactory Factory { get; set; }

        /// <summary>
        /// The exception a script object stored for TakeProxyException.
        /// </summary>
        public INetBox ProxyException { get; set; }

        public void RegisterExtension(string objpath, object obj)
        {
            extensions_[objpath] = obj;
        }

        /// <summary>
        /// Turns a script callback into the pointer FendaLin.Basic keeps for it: a real IUnknown.
        /// The callback gets the arguments' values and may change them for ByRef parameters.
        /// </summary>
        public IntPtr CreateScriptCallback(Func<object[], object> callback)
        {
            IntPtr punk = wrappers_.GetOrCreateComInterfaceForObject(callback, CreateComInterfaceFlags.None);
            callbacks_[punk] = callback;
            return punk;
        }

        public void DebugClear()
        {
        }

        public void DebugPrint(string Message)
        {
            writer_.Write(Message);
        }

        public void DebugPrintLine()
        {
            writer_.WriteLine();
        }

        public bool IsComType(string TypeName)
        {
            return false; // there are no COM types here
        }

        public object GetExtension(string ProjectName, string MacroName, string ObjPath)
        {
            object obj;
            extensions_.TryGetValue(ObjPath, out obj);
            return obj;
        }

        public string GetVTName(int VT)
        {
            string name;
            return vtnames_.TryGetValue(VT, out name) ? name : "Object";
        }

        public void TakeProxyException(ref INetBox Ex)
        {
            Ex = ProxyException;
            ProxyException = null;
        }

        public INetBox ComDelegateInvoke(IntPtr ComDelegate, bool IsAnEvent, ref INetBox[] Args, ref INetBox Ex)
        {
            object[] values = new object[Args == null ? 0 : Args.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = Args[i].GetValueRaw();
            try
            {
                object result = callbacks_[ComDelegate](values);
                for (int i = 0; i < values.Length; i++)
                    Args[i].SetValue(values[i]);
                return Factory.CreateBox(result);
            }
            catch (Exception e)
            {
                Ex = Factory.CreateBox(e);
                return null;
            }
        }

        /// <summary>
        /// Makes COM objects with only IUnknown: enough for a pointer that is AddRef'd, Released
        /// and handed back.
        /// </summary>
        private unsafe class UnknownWrappers : ComWrappers
        {
            protected override ComInterfaceEntry* ComputeVtables(object obj, CreateComInterfaceFlags flags, out int count)
            {
                count = 0;
                return null;
            }

            protected override object CreateObject(IntPtr externalComObject, CreateObjectFlags flags)
            {
                throw new NotSupportedException();
            }

            protected override void ReleaseObjects(IEnumerable objects)
            {
                throw new NotSupportedException();
            }
        }
    }
}
