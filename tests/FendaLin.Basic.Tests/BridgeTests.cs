/*
 * Tests the FendaLin.Basic bridge through the test helper Host: each test makes its own Host,
 * finds INetType objects by name, validates members into INetMember objects or binds them late,
 * and calls them with arrays of INetBox arguments. By-ref results come back in that same argument
 * array, and exceptions thrown by the called code come back through a ref INetBox rather than
 * being thrown. Factory switches such as SetSpecial and SetSandbox are set on one test's own Host,
 * so they do not reach the other tests.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FendaLin.Basic;
using Xunit;

namespace FendaLin.Basic.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void StartChecksVersionsAndCreatesTheFactory()
        {
            INetUtil util = new NetUtil();
            Assert.Equal("8.0.0.0", util.Version());
            Assert.True(util.CompatibilityCheck("8.2"));
            Assert.False(util.CompatibilityCheck("7.0"));
            Assert.False(util.CompatibilityCheck("not a version"));
            Assert.NotNull(new Host().Factory);
        }

        [Fact]
        public void TypesAreFoundThroughImportsAndAliasesAndDescribed()
        {
            // The imports are CRLF-separated lines, and a "name=type" line makes an alias; looking
            // a type up by its alias must return the very same INetType object as the full name.
            var host = new Host("System\r\nSystem.Collections.Generic\r\nSB=System.Text.StringBuilder");
            INetType sb = host.Type("System.Text.StringBuilder");
            Assert.Same(sb, host.Type("SB"));
            Assert.Equal("System.Text.StringBuilder", sb.Name());
            Assert.True(sb.Createable());

            // Generic types are looked up in the CLR backtick form with bracketed arguments, while
            // VBName gives the VB form with (Of Integer).
            INetType list = host.Type("List`1[System.Int32]");
            Assert.Equal("System.Collections.Generic.List(Of Integer)", list.VBName());
            Assert.Equal(Host.VTClass, list.VT());
            Assert.Equal(1, list.GetGenericArgumentTypeCount());
            Assert.Equal("Integer", list.GetGenericArgumentType(0).vbAlias());
            Assert.Equal(1, list.GetNestedType("Enumerator").NetKind());
            Assert.Equal(0, list.NetKind());

            // GetInterface is walked by index until it returns null, and the loop keeps the
            // interface named System.Collections.IEnumerable.
            INetType enumerable = null;
            for (int i = 0; list.GetInterface(i) != null; i++)
                if (list.GetInterface(i).Name() == "System.Collections.IEnumerable")
                    enumerable = list.GetInterface(i);
            Assert.True(enumerable.IsInterface());
            Assert.False(enumerable.Createable());
            // IsA is asserted only after each of the three types has been given its own value
            // through SetTypeDesc.
            sb.SetTypeDesc(1);
            list.SetTypeDesc(2);
            enumerable.SetTypeDesc(3);
            Assert.True(list.IsA(enumerable));
            Assert.False(sb.IsA(enumerable));

            Assert.Equal("System.Int32[]", host.Type("Int32").CreateArrayType(1).Name());
            INetType nullable = host.Type("Nullable`1[System.Int32]");
            Assert.Equal(Host.VTInteger, nullable.NullableVT());
            Assert.Equal(2, nullable.NetKind());
            Assert.Equal(Host.VTInteger, host.Type("DayOfWeek").EnumVT());
            // An unknown type name gives null rather than an exception.
            Assert.Null(host.Type("NoSuchType"));
        }

        [Fact]
        public void ValidationChoosesOverloadsAndReportsWrongArgumentCounts()
        {
            var host = new Host();
            INetType math = host.Type("Math"), i = host.Type("Int32"), d = host.Type("Double");
            short dim = 0;
            int vt = 0;
            // Max called with two Int32 must resolve to the Integer overload, and with Double and
            // Int32 to the Double one; dim and vt are only out-parameters here and are not
            // checked.
            Assert.Equal(Host.VTInteger, host.Validate(math, "Max", Host.Static, new[] { i, i }).ResultNetType(false, ref dim, ref vt).VT());
            Assert.Equal(Host.VTDouble, host.Validate(math, "Max", Host.Static, new[] { d, i }).ResultNetType(false, ref dim, ref vt).VT());
            var error = Assert.Throws<ArgumentException>(() => host.Validate(math, "Max", Host.Static, new[] { i, i, i }));
            Assert.Contains("Wrong number of parameters", error.Message);

            INetType counter = host.Type("Counter"), s = host.Type("String");
            // The names array names only the last argument type, so 1 goes in by position and "z"
            // goes to c; together they must give "1xz".
            INetMember named = host.Validate(counter, "Named", Host.Static, new[] { i, s }, new[] { "c" });
            Assert.Equal("1xz", host.Invoke(named, null, Host.Static, host.Boxes(1, "z")));
            // With no typed match, the arguments are scored as Object, and the best score wins.
            INetType sb = host.Type("StringBuilder"), obj = host.Type("Object");
            // Validated with a TimeSpan argument, the constructor must pick the same parameter
            // type as with an Object argument.
            Assert.Equal(host.Validate(sb, "", Host.Static, new[] { obj }).ParamterNetType(0).Name(),
                host.Validate(sb, "", Host.Static, new[] { host.Type("TimeSpan") }).ParamterNetType(0).Name());

            // Items takes no arguments; the array it returns takes the index.
            INetMember items = host.Validate(counter, "Items", Host.Get, new[] { i });
            // Index 1 into what Items returns must give 20.
            Assert.Equal(20, host.Invoke(items, host.Box(new Counter()), Host.Get, host.Boxes(1)));
            // A struct returned that way is not written back over the instance.
            INetBox instance = host.Box(new Counter());
            Assert.Equal(true, host.Invoke(host.Validate(counter, "Flags", Host.Get, new[] { i }), instance, Host.Get, host.Boxes(1)));
            Assert.IsType<Counter>(instance.GetValueRaw());

            INetType list = host.Type("List`1[System.Int32]");
            // A null array of argument types stands for a call with no arguments; First on {7, 8}
            // gives 7.
            INetMember first = host.Validate(list, "First", Host.Method, null);
            Assert.Equal(7, host.Invoke(first, host.Box(new List<int> { 7, 8 }), Host.Method, new INetBox[0]));

            INetType date = host.Type("DateTime"), span = host.Type("TimeSpan");
            // ValidateDyadicOp takes the operator code, the right-hand type and that type's VT;
            // here code 6 must resolve to op_Subtraction, so a date minus one day gives the day
            // before.
            INetMember minus = date.ValidateDyadicOp(6, span, span.VT());
            Assert.Equal("op_Subtraction", minus.Name());
            Assert.Equal(new DateTime(2026, 1, 1), host.Invoke(minus, null, Host.Static, host.Boxes(new DateTime(2026, 1, 2), TimeSpan.FromDays(1))));
            Assert.Equal(true, host.Invoke(span.ValidateDyadicOp(12, span, span.VT()), null, Host.Static, host.Boxes(TimeSpan.FromDays(1), TimeSpan.FromDays(1))));
            INetType dec = host.Type("Decimal");
            Assert.Equal(2.5m, host.Invoke(dec.ValidateDyadicOp(4, dec, dec.VT()), null, Host.Static, host.Boxes(17.5m, 5m)));
            Assert.Equal("op_UnaryNegation", span.ValidateMonadicOp(37).Name());
            // A monadic code with no matching operator on TimeSpan gives null.
            Assert.Null(span.ValidateMonadicOp(38));

            INetType func = host.Type("Func`2[System.Int32,System.Int32]");
            // Func with two type parameters is matched by two types, the parameter and the result,
            // and refused with only one.
            Assert.True(func.ValidateDelegate(new[] { i, i }, new[] { Host.VTInteger, Host.VTInteger }));
            Assert.False(func.ValidateDelegate(new[] { i }, new[] { Host.VTInteger }));

            // Int32 converts to Decimal, but String to Int32 is refused when the second argument
            // is true.
            Assert.True(host.Type("Decimal").IsConvertableFrom(i, false));
            Assert.False(i.IsConvertableFrom(s, true));
        }

        [Fact]
        public void MembersAreInvokedEarlyAndLateBound()
        {
            var host = new Host();
            INetType sbtype = host.Type("StringBuilder"), i = host.Type("Int32"), s = host.Type("String");
            INetBox[] args = host.Boxes("ab");
            int hint = 0;
            INetBox ex = null;
            // An empty member name under Static on a type calls its constructor, so "ab" yields a
            // StringBuilder holding "ab".
            INetBox sb = sbtype.InvokeMember(null, host.Context, "", Host.Static, ref args, null, ref hint, ref ex);
            Assert.Equal("ab", sb.GetValueRaw().ToString());

            INetMember tryparse = host.Validate(i, "TryParse", Host.Static, new[] { s, i });
            args = host.Boxes("42", 0);
            int byrefs = 0;
            // byrefs comes back as 2 when the by-ref parameter is second (index 1), and as 1
            // further down when it is first, which fits one bit per argument position.
            Assert.Equal(true, tryparse.InvokeMember(null, Host.Static, ref args, ref byrefs, ref ex).GetValueRaw());
            Assert.Equal(2, byrefs);
            Assert.Equal(42, args[1].GetValueRaw());

            INetType counter = host.Type("Counter");
            Assert.Equal("a-b-c", host.Invoke(host.Validate(counter, "Join", Host.Static, new[] { s, s, s }), null, Host.Static, host.Boxes("a", "b", "c")));
            Assert.Equal(11, host.Invoke(host.Validate(counter, "Add", Host.Static, new[] { i }), null, Host.Static, host.Boxes(1)));

            hint = 0;
            // hint goes in as 0 and comes back as 1 after the first late-bound Append; the second
            // call passes it back in, and both appends must show up, giving "abcdcd".
            host.Late(sb, "Append", Host.Method, ref hint, "cd");
            Assert.Equal(1, hint);
            host.Late(sb, "Append", Host.Method, ref hint, "cd");
            Assert.Equal("abcdcd", sb.GetValueRaw().ToString());

            INetBox list = host.Box(new List<int> { 5, 6 });
            // An empty member name under Get indexes the list, so index 1 gives 6.
            Assert.Equal(6, host.Late(list, "", Host.Get, 1));
            Assert.Equal(5, host.Late(list, "First", Host.Method));
            INetBox array = host.Box(new[] { 1, 2, 3 });
            // A Long 99 stored through Let into an int array reads back as the Integer 99.
            host.Late(array, "", Host.Let, 1, 99L);
            Assert.Equal(99, host.Late(array, "", Host.Get, 1));
            INetBox box = host.Box(new Counter());
            // Two SetAdd calls of 5 must leave Count at 10.
            host.Late(box, "Count", Host.SetAdd, 5);
            host.Late(box, "Count", Host.SetAdd, 5);
            Assert.Equal(10, ((Counter)box.GetValueRaw()).Count);
            // 1e20 does not fit Count, so Let must throw OverflowException.
            Assert.Throws<OverflowException>(() => host.Late(box, "Count", Host.Let, 1e20));
            // An argument the default binding refuses is coerced, and the optional one left out.
            args = host.Boxes(5L);
            hint = 0;
            Assert.Equal(15, counter.InvokeMember(null, host.Context, "Add", Host.Static, ref args, null, ref hint, ref ex).GetValueRaw());

            // Named arguments come last from the host; by-ref values go back in that order.
            args = host.Boxes(2.75, 1);
            hint = 0;
            // The named argument comes last, so 2.75 is the value and 1 is digits, and Math.Round
            // gives 2.8.
            Assert.Equal(2.8, host.Type("Math").InvokeMember(null, host.Context, "Round", Host.Static, ref args, new[] { "digits" }, ref hint, ref ex).GetValueRaw());
            args = host.Boxes(0, "42");
            hint = 0;
            // Here args is (0, "42") with the name "s" for the last one, so 0 is the result slot,
            // and after the call args[0] must hold 42.
            Assert.Equal(true, i.InvokeMember(null, host.Context, "TryParse", Host.Static, ref args, new[] { "s" }, ref hint, ref ex).GetValueRaw());
            Assert.Equal(42, args[0].GetValueRaw());
            Assert.Null(ex);
            // Early bound, named by-ref arguments go back to the arguments that named them.
            args = host.Boxes(0, "43");
            byrefs = 0;
            host.Validate(i, "TryParse", Host.Static, new[] { i, s }, new[] { "result", "s" }).InvokeMember(null, Host.Static, ref args, ref byrefs, ref ex);
            Assert.Equal(1, byrefs);
            Assert.Equal(43, args[0].GetValueRaw());

            args = host.Boxes("x");
            hint = 0;
            // The FormatException from Parse("x") comes back in ex and is not thrown out of
            // InvokeMember.
            i.InvokeMember(null, host.Context, "Parse", Host.Static, ref args, null, ref hint, ref ex);
            Assert.IsType<FormatException>(ex.GetValueRaw());
        }

        [Fact]
        public void ExtensionMethodsAreFoundThroughTheReferencesWhenFeatureBit9IsSet()
        {
            var host = new Host();
            // After SetSpecial(1), late binding must reach First and ElementAt on a List, and
            // early-bound First must work on the same list.
            host.Factory.SetSpecial(1);
            INetBox list = host.Box(new List<int> { 5, 6 });
            Assert.Equal(5, host.Late(list, "First", Host.Method));
            Assert.Equal(6, host.Late(list, "ElementAt", Host.Method, 1));
            INetMember first = host.Validate(host.Type("List`1[System.Int32]"), "First", Host.Method, null);
            Assert.Equal(5, host.Invoke(first, list, Host.Method, new INetBox[0]));

            // Without Imports System.Linq its extension methods are not there.
            var plain = new Host("System.Text");
            // This host imports only System.Text, so late-bound First throws
            // MissingMethodException.
            Assert.Throws<MissingMethodException>(() => plain.Late(plain.Box(new List<int> { 5 }), "First", Host.Method));
        }

        [Fact]
        public void BoxesRunBasicOperators()
        {
            var host = new Host();
            INetBox five = host.Box(5);
            Assert.Equal(-5, five.ExecMonadicOp(37).GetValueRaw());
            // Monadic code 51 must yield the type name "Integer" as a string.
            Assert.Equal("Integer", five.ExecMonadicOp(51).GetValueRaw());
            Assert.Equal(8, five.ExecDyadicOp(5, host.Box(3)).GetValueRaw());
            Assert.True(five.ExecBooleanOp(9, host.Box(7)));
            // ExecDyadicOp accepts code 5 just above, but ExecBooleanOp refuses it with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => five.ExecBooleanOp(5, host.Box(1)));
            INetBox text = host.Box("a");
            // ExecAssignOp changes the target box in place, so "a" combined with 5 becomes "a5".
            text.ExecAssignOp(8, five);
            Assert.Equal("a5", text.GetValueRaw());
            Assert.Equal("x", host.Box('x').GetValue());
            // GetValueVT must turn the Meters struct holding 3 into the Integer 3.
            Assert.Equal(3, host.Box(new Meters { Value = 3 }).GetValueVT(Host.VTInteger));
            // Format takes the format string and a culture name.
            Assert.Equal("5.00", five.Format("0.00", "en-US"));
            Assert.Equal("Integer", five.GetTypeName(false));
            Assert.Equal("System.Int32", five.GetTypeName(true));
        }

        [Fact]
        public void ArraysAreRedimensionedAndIndexed()
        {
            var host = new Host();
            INetType i = host.Type("Int32");
            INetBox array = host.Box(null);
            // RedimArray on a box holding null creates the array, and each number is a length: 3
            // gives bounds 0 to 2, and redimming to 5 gives an upper bound of 4 while element 1
            // keeps its 7.
            i.RedimArray(array, new[] { 3 });
            array.SetIndexed(new[] { 1 }, host.Box(7L));
            i.RedimArray(array, new[] { 5 });
            Assert.Equal(7, array.GetIndexed(new[] { 1 }).GetValueRaw());
            Assert.Equal(0, array.GetLBound(0));
            Assert.Equal(4, array.GetUBound(0));
            array = host.Box(null);
            // With two lengths the array gets rank 2, and dimension 1, of length 3, ends at 2.
            i.RedimArray(array, new[] { 2, 3 });
            Assert.Equal(2, array.GetRank());
            Assert.Equal(2, array.GetUBound(1));

            INetBox points = host.Box(new Point[2]);
            // GetIndexed2 gives a box that writes back into the array element, so setting X
            // through it changes points[1].X to 7.
            INetBox point = points.GetIndexed2(new[] { 1 });
            host.Late(point, "X", Host.Let, 7);
            Assert.Equal(7, ((Point[])points.GetValueRaw())[1].X);
        }

        [Fact]
        public void CastsConvertImplicitlyExplicitlyAndTry()
        {
            var host = new Host();
            // In this test's assertions, BoxCast mode 0 widens 5 to 5L; mode 1 turns 42 into "42"
            // but throws InvalidCastException for StringBuilder; mode 2 gives null when the type
            // is not implemented and the same object when it is.
            Assert.Equal(5L, host.Type("Int64").BoxCast(host.Box(5), 0).GetValueRaw());
            Assert.Equal("42", host.Type("String").BoxCast(host.Box(42), 1).GetValueRaw());
            Assert.Throws<InvalidCastException>(() => host.Type("StringBuilder").BoxCast(host.Box(42), 1));
            Assert.Null(host.Type("IDisposable").BoxCast(host.Box(new StringBuilder()), 2).GetValueRaw());
            INetBox list = host.Box(new List<int>());
            Assert.Same(list.GetValueRaw(), host.Type("System.Collections.IEnumerable").BoxCast(list, 2).GetValueRaw());
            INetBox five = host.Box(5);
            // WrapAsNullable must leave the raw value at 5.
            host.Type("Nullable`1[System.Int32]").WrapAsNullable(five);
            Assert.Equal(5, five.GetValueRaw());
        }

        [Fact]
        public void EventsRunTheScriptCallbackOnTheirOwnThreadOrFromTheQueue()
        {
            var host = new Host();
            var counter = new Counter();
            INetBox box = host.Box(counter);
            var seen = new List<int>();
            // The callback records the event's second argument, args[1], as an int.
            IntPtr callback = host.Callback.CreateScriptCallback(args => { seen.Add((int)args[1]); return null; });

            INetBox eventinfo = host.Type("Counter").GetEventInfo("Changed");
            INetBox table = null;
            // Calling ManageNetDelegates again with the same table and callback must return the
            // same handler object.
            INetBox handler = eventinfo.ManageNetDelegates(ref table, callback, eventinfo);
            Assert.Same(handler.GetValueRaw(), eventinfo.ManageNetDelegates(ref table, callback, eventinfo).GetValueRaw());
            box.AddRemoveHandler(eventinfo, handler, true);
            // Raised on the test thread, the callback runs at once; raised on another thread, it
            // waits until RunPendingEvents runs.
            counter.Raise(3);
            Assert.Equal(new[] { 3 }, seen);

            var thread = new Thread(() => counter.Raise(4));
            thread.Start();
            thread.Join();
            Assert.Equal(new[] { 3 }, seen);
            host.Factory.RunPendingEvents();
            Assert.Equal(new[] { 3, 4 }, seen);

            // Once the handler is removed, 5 must never reach the callback.
            box.AddRemoveHandler(eventinfo, handler, false);
            counter.Raise(5);
            Assert.Equal(new[] { 3, 4 }, seen);

            // Called as a plain delegate from another thread, the call waits for the queue, and
            // is discarded when the queue is not run within a second.
            table = null;
            INetBox plain = eventinfo.ManageNetDelegates(ref table, callback, host.Box(null));
            box.AddRemoveHandler(eventinfo, plain, true);
            thread = new Thread(() => counter.Raise(6)) { IsBackground = true };
            thread.Start();
            // The queue is pumped until 6 arrives or the raising thread ends; 7 is then raised
            // while nothing pumps, so the later RunPendingEvents finds nothing and seen stays {3,
            // 4, 6}.
            while (seen.Count < 3 && thread.IsAlive)
                host.Factory.RunPendingEvents();
            Assert.True(thread.Join(5000));
            thread = new Thread(() => counter.Raise(7)) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(5000));
            host.Factory.RunPendingEvents();
            Assert.Equal(new[] { 3, 4, 6 }, seen);
        }

        [Fact]
        public void CollectionsDynamicObjectsTasksAndExceptions()
        {
            var host = new Host();
            // The enumerator box is read with EnumeratorMoveNext and EnumeratorCurrent until
            // MoveNext returns false.
            INetBox enumerator = host.Box(new List<int> { 1, 2 }).GetEnumerator();
            var items = new List<object>();
            while (enumerator.EnumeratorMoveNext())
                items.Add(enumerator.EnumeratorCurrent().GetValueRaw());
            Assert.Equal(new object[] { 1, 2 }, items);

            var expando = new ExpandoObject();
            ((IDictionary<string, object>)expando)["Name"] = "Ann";
            INetBox box = host.Box(expando);
            Assert.True(box.IsDynamic());
            INetBox dynamic = box.GetDynamic();
            // GetDynamicNames ends each name with CRLF, and the "name" lookup below must find
            // "Name" despite the different case.
            Assert.Equal("Name\r\n", dynamic.GetDynamicNames());
            dynamic.SetDynamicField("Age", host.Box(30));
            Assert.Equal(30, dynamic.GetDynamicField("Age").GetValueRaw());
            Assert.Equal("Ann", dynamic.GetDynamicField("name").GetValueRaw());

            INetBox ex = null;
            // A completed task gives its result and leaves ex null; for a faulted task ex holds
            // the exception itself, since its message is compared directly.
            Assert.Equal(5, host.Box(Task.FromResult(5)).TaskGetResult(ref ex).GetValueRaw());
            Assert.Null(ex);
            host.Box(Task.FromException<int>(new InvalidOperationException("sensor offline"))).TaskGetResult(ref ex);
            Assert.Equal("sensor offline", ((Exception)ex.GetValueRaw()).Message);
            // GetExceptionDesc joins outer and inner messages with " // Inner Exception: " and
            // turns the inner line break into a space.
            Assert.Equal("outer // Inner Exception: inner line",
                host.Box(new Exception("outer", new Exception("inner\r\nline"))).GetExceptionDesc());
        }

        [Fact]
        public void TheSandboxDeniesTypesAndMembers()
        {
            var host = new Host();
            // The sandbox entries are CRLF-separated: a namespace hides its types, so File is
            // null, and a type.member entry blocks just that member, with different messages for
            // early and late binding, while Append still runs.
            host.Factory.SetSandbox("System.IO\r\nSystem.Text.StringBuilder.Clear");
            Assert.Null(host.Type("System.IO.File"));
            INetType sbtype = host.Type("StringBuilder");
            Assert.Equal("Call not allowed.", Assert.Throws<Exception>(() => host.Validate(sbtype, "Clear", Host.Method, null)).Message);
            INetBox sb = host.Box(new StringBuilder("a"));
            Assert.Equal("Dynamic method call not allowed.", Assert.Throws<Exception>(() => host.Late(sb, "Clear", Host.Method)).Message);
            host.Late(sb, "Append", Host.Method, "b");
            Assert.Equal("ab", sb.GetValueRaw().ToString());
        }
    }
}
