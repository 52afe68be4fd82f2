using System;
using System.IO;
using System.Runtime.InteropServices;
using FendaLin.Basic;
using FendaLin.Host;

namespace FendaLin.Basic.Tests
{
    /// <summary>
    /// Starts FendaLin.Basic as a host does: NetUtil, then the factory with the host's callback,
    /// then a context of references and imports.
    /// </summary>
    public class Host
    {
        public const int VTInteger = 1048584, VTDouble = 1048640, VTString = 2097152, VTClass = 150994944;
        public const short Method = 0, Get = 1, Let = 2, SetAdd = 3, Static = 32;

        public readonly StringWriter Output = new StringWriter();
        public readonly HostCallback Callback;
        public readonly INetFactory Factory;
        public readonly INetContext Context;

        public Host(string imports = "System\r\nSystem.Collections.Generic\r\nSystem.Linq\r\nSystem.Text\r\nFendaLin.Basic.Tests")
        {
            Callback = new HostCallback(Output);
            Factory = new NetUtil().CreateNetFactory(GCHandle.ToIntPtr(GCHandle.Alloc(Callback)));
            Callback.Factory = Factory;
            Context = Factory.CreateNetContext("System.Linq\r\nSystem.Collections\r\n" + typeof(Host).Assembly.Location, imports);
        }

        public INetType Type(string name) => Context.FindType(name);

        public INetBox Box(object value) => Factory.CreateBox(value);

        public INetBox[] Boxes(params object[] values) => Array.ConvertAll(values, Box);

        /// <summary>
        /// Validates a call on type with arguments of the given types, as the interpreter does at
        /// compile time.
        /// </summary>
        public INetMember Validate(INetType type, string name, short kind, INetType[] types, string[] names = null)
        {
            bool late = false;
            int[] vts = types == null ? null : Array.ConvertAll(types, t => t.VT());
            return type.Validate(Context, name, kind, types, vts, names, 0, ref late);
        }

        public object Invoke(INetMember member, INetBox box, short kind, INetBox[] args)
        {
            int byrefs = 0;
            INetBox ex = null;
            INetBox result = member.InvokeMember(box, kind, ref args, ref byrefs, ref ex);
            if (ex != null)
                throw (Exception)ex.GetValueRaw();
            return result.GetValueRaw();
        }

        /// <summary>
        /// A late-bound call, as the interpreter makes when the type is known only at run time.
        /// </summary>
        public object Late(INetBox box, string name, short kind, params object[] args)
        {
            int hint = 0;
            return Late(box, name, kind, ref hint, args);
        }

        public object Late(INetBox box, string name, short kind, ref int hint, params object[] args)
        {
            INetBox[] boxes = Boxes(args);
            INetBox ex = null;
            INetBox result = box.GetNetType().InvokeMember(box, Context, name, kind, ref boxes, null, ref hint, ref ex);
            if (ex != null)
                throw (Exception)ex.GetValueRaw();
            return result.GetValueRaw();
        }
    }

    // Types the tests reach through the context, as a script reaches a referenced assembly's.

    public struct Point
    {
        public int X;
    }

    public struct Meters
    {
        public int Value;
        public static implicit operator int(Meters m) => m.Value;
    }

    public class Counter
    {
        public int Count { get; set; }
        public int[] Items { get; } = { 10, 20, 30 };
        public System.Collections.Specialized.BitVector32 Flags { get; } = new System.Collections.Specialized.BitVector32(1);
        public event EventHandler<int> Changed;

        public static int Add(int a, int b = 10) => a + b;
        public static string Join(params string[] parts) => string.Join("-", parts);
        public static string Named(int a, string b = "x", string c = "y") => a + b + c;

        public void Raise(int value) => Changed?.Invoke(this, value);
    }
}
