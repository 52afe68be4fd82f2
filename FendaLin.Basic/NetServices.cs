#pragma warning disable SYSLIB1054

using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FendaLin.Basic
{
    // ----- Special Interfaces

    [ComImport]
    [Guid("BD5D69A8-88A6-4258-B879-23AA6B21529B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface _ICallback
    {
        /// <summary>
        /// The three int arrays cross as SAFEARRAYs of VT_I4, and the result crosses as a VARIANT,
        /// the COM-interop default for object. Extensions and the two stack-trace methods follow in
        /// exactly this order, so members can only be appended without shifting existing slots.
        /// </summary>
        object CreateModuleInfo(
            [In()] int ModuleNumber,
            [In()][MarshalAs(UnmanagedType.BStr)]    string MacroName,
            [In()] int HiddenLines,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] LineStarts,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] VbLineStarts,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] VBLookup
        );

        /// <summary>
        /// A property getter takes one vtable slot at this position, between CreateModuleInfo and
        /// CallersLine; the object array comes back as a SAFEARRAY of VARIANTs.
        /// </summary>
        object[] Extensions { get; }
        /// <summary>
        /// Both methods take the same pair, a captured StackTrace and an int depth, and return a
        /// BSTR.
        /// </summary>
        string CallersLine(StackTrace st, int Depth);
        string CallersSymbol(StackTrace st, int Depth);
    }

    /// <summary>
    /// CreateModuleInfo returns object, so reaching this interface from its result takes a cast,
    /// which the runtime wrapper turns into a QueryInterface for this GUID.
    /// </summary>
    [ComImport]
    [Guid("67F347CA-8D6F-48EA-A471-52CA39DB9EC8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface _IModuleInfo
    {
        string MacroName { get; }
        int ModuleNumber { get; }
        /// <summary>
        /// Line and Offset are in/out: the callee receives both and may overwrite them, and the
        /// caller sees the new values after the call, separately from the int result.
        /// </summary>
        int MapLocation([In()][Out()] ref int Line, [In()][Out()] ref int Offset);
    }

    /// <summary>
    /// CreateNetFactory yields the INetFactory from which contexts, boxes and project names are
    /// made. IntPtr parameters cross as raw pointer-sized values with no marshaling or reference
    /// counting, so whatever falc and eh point to must stay valid for as long as the other side may
    /// use them.
    /// </summary>
    [ComImport]
    [Guid("B20ABCF7-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetUtil
    {
        /// <summary>
        /// Strings returned without MarshalAs still cross as BSTRs, the COM-interop default; the
        /// marshaler copies each into a managed string and frees the BSTR.
        /// </summary>
        string Version();
        bool CompatibilityCheck([In()][MarshalAs(UnmanagedType.BStr)] string FendaLinBasicVersion);
        INetFactory CreateNetFactory([In()] IntPtr falc);
        void SetUnhandledExceptionNotice([In()] IntPtr eh);
    }

    /// <summary>
    /// Describes one .NET type to the host: member calls by name, member and operator validation,
    /// casts, conversions, arrays, nullables, delegates, and nested, interface and generic argument
    /// types.
    /// </summary>
    [ComImport]
    [Guid("B20ABCFA-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetType
    {
        string Name();
        int VT();
        void SetTypeDesc([In()]int TypeDesc);
        bool Createable();
        string vbAlias();
        /// <summary>
        /// Unlike INetMember.InvokeMember, this takes the member by MemberName on each call, and
        /// InvokeKind is a short, the type of the WW_*InvokeKind constants. Args is a SAFEARRAY of
        /// IUnknown passed in and back out, so afterwards the caller's variable may refer to a
        /// different array. Hint is a plain ref int, which crosses both ways without attributes,
        /// and Ex comes back in place.
        /// </summary>
        INetBox InvokeMember(
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box,
            [In()][MarshalAs(UnmanagedType.Interface)] INetContext Context,
            [In()][MarshalAs(UnmanagedType.BStr)]   string MemberName,
            [In()]    short InvokeKind,
            [In()][Out()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]    
                ref INetBox[] Args,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]  				    string[] Names,
            ref int Hint,
            [In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Ex);
        string Keywords();
        /// <summary>
        /// Argument descriptions arrive as three separate SAFEARRAYs, of IUnknown, VT_I4 and BSTR,
        /// plus a Generics count. The returned INetMember has its own InvokeMember that needs no
        /// name. LateBound is in/out: the caller's value goes in and the callee's comes back.
        /// </summary>
        INetMember Validate(
            [In()][MarshalAs(UnmanagedType.Interface)] INetContext NetContext,
            [In()][MarshalAs(UnmanagedType.BStr)]	    string MemberName,
            [In()]    short InvokeKind,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]   
                INetType[] NetTypes,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)]        
                int[] VTs,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]        
                string[] Names,
            [In()]    int Generics,
            [In()][Out()] ref bool LateBound);
        bool IsA(
            [In()][MarshalAs(UnmanagedType.Interface)] INetType NetType
        );
        string AssemblyQualifiedName();
        INetBox BoxedType();
        INetBox BoxCast([In()][MarshalAs(UnmanagedType.Interface)] INetBox Box, [In()] short castop);
        void RedimArray(
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] Lengths);
        /// <summary>
        /// Same signature as INetBox.ManageNetDelegates. Box is in/out, so the caller's reference
        /// may point to a different box afterwards, and ComDelegate is a raw pointer that the
        /// marshaler neither AddRefs nor Releases.
        /// </summary>
        INetBox ManageNetDelegates(
            [In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Box,
            [In()] IntPtr ComDelegate,
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox EventBox);
        INetType CreateArrayType([In()] int Rank);
        string LookupName();
        int NullableVT();
        INetBox GetEventInfo([In()][MarshalAs(UnmanagedType.BStr)] string EventName);
        bool IsInterface();
        INetType GetInterface([In()] int Index);
        INetType GetNestedType([In()][MarshalAs(UnmanagedType.BStr)] string TypeName);
        int EnumVT();
        bool ValidateDelegate(
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]   INetType[]  NetTypes,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)]        int[]   VTs);
        string VBName();
        void WrapAsNullable([In()][MarshalAs(UnmanagedType.Interface)] INetBox Box);
        short NetKind();
        bool IsConvertableFrom(
            [In()][MarshalAs(UnmanagedType.Interface)] INetType NetType,
            [In()] bool Explicit);
        /// <summary>
        /// The validate methods take the operator number as int, while INetBox's Exec*Op methods
        /// take a short. Every WW_OPNUM_ constant fits a short, so a constant converts implicitly,
        /// but an int variable needs an explicit cast.
        /// </summary>
        INetMember ValidateMonadicOp([In()] int Opnum);
        INetMember ValidateDyadicOp([In()] int Opnum, [In()][MarshalAs(UnmanagedType.Interface)] INetType NetType, [In()] int VT);
        INetType GetGenericArgumentType([In()] int Index);
        int GetGenericArgumentTypeCount();
    }

    [ComImport]
    [Guid("B20ABCF5-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetDef
    {
        string RuntimeVersion { get; }
    }

    /// <summary>
    /// Declares no members, so it carries only its IID: a cast to it does nothing but a
    /// QueryInterface for that GUID, which makes it usable as a marker.
    /// </summary>
    [ComImport]
    [Guid("B20ABCF6-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetCore
    {
    }

    /// <summary>
    /// What a host needs of the factory: contexts, boxes, compiled projects, the sandbox, the
    /// feature bits and the queue of events raised on other threads.
    /// </summary>
    [ComImport]
    [Guid("B20ABCF8-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetFactory
    {
        /// <summary>
        /// References and Imports are CRLF-separated lists; an import "A=B" is an alias.
        /// </summary>
        INetContext CreateNetContext(
            [In()][MarshalAs(UnmanagedType.BStr)] string References,
            [In()][MarshalAs(UnmanagedType.BStr)] string Imports);
        /// <summary>
        /// UnmanagedType.Struct on object means VARIANT, so Value crosses with its VARIANT type tag
        /// and may be any value a VARIANT can hold.
        /// </summary>
        INetBox CreateBox([In()][MarshalAs(UnmanagedType.Struct)] object Value);
        /// <summary>
        /// Takes ten arguments in fixed order: seven BSTRs, two bools and an int. The result
        /// reports seven of them back through its own methods. Compile is called on it, and
        /// LoadDll, UnloadDll and INetBox.CallMain take it as an argument.
        /// </summary>
        INetDllName CreateNetDllName(
            [In()][MarshalAs(UnmanagedType.BStr)] string ProjectName,
            [In()][MarshalAs(UnmanagedType.BStr)] string MacroDir,
            [In()][MarshalAs(UnmanagedType.BStr)] string CompileId,
            [In()][MarshalAs(UnmanagedType.BStr)] string LibName,
            [In()][MarshalAs(UnmanagedType.BStr)] string References,
            [In()][MarshalAs(UnmanagedType.BStr)] string WWVersion,
            [In()][MarshalAs(UnmanagedType.BStr)] string EntryPoint,
            [In()] bool Debug,
            [In()] bool MemoryOnly,
            [In()] int CodeId);
        /// <summary>
        /// DeniedNames is a CRLF-separated list of namespaces, full type names and
        /// "Type.Member" names that scripts may not reach.
        /// </summary>
        void SetSandbox([In()][MarshalAs(UnmanagedType.BStr)] string DeniedNames);
        /// <summary>
        /// Loads a compiled project and initializes it. FileNames are its modules in the order
        /// Compile had them; the box holds the project for INetBox.CallMain.
        /// </summary>
        INetBox LoadDll(
            [In()][MarshalAs(UnmanagedType.Interface)] INetDllName DllName,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] FileNames);
        /// <summary>
        /// Ends the project that DllBox holds and unloads it.
        /// </summary>
        void UnloadDll(
            [In()][MarshalAs(UnmanagedType.Interface)] INetDllName DllName,
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox DllBox);
        void SetSpecial([In()] int Features);
        /// <summary>
        /// Runs the events that other threads queued for the calling thread.
        /// </summary>
        void RunPendingEvents();
    }

    [ComImport]
    [Guid("B20ABCF9-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetContext
    {
        /// <summary>
        /// A context is created with its References and Imports and has no method to change them,
        /// so every FindType on it sees the same set.
        /// </summary>
        INetType FindType([In()][MarshalAs(UnmanagedType.BStr)] string TypeName);
    }

    /// <summary>
    /// Wraps one value for the host; operators, indexing, enumeration, events, dynamic members and
    /// tasks all go through it, and many calls return another INetBox. Its Dispose is an ordinary
    /// COM method: INetBox does not derive from IDisposable, so a using statement will not call it.
    /// </summary>
    [ComImport]
    [Guid("B20ABCFB-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetBox
    {
        object GetValue();
        object GetValueVT([In()] int VT);
        void SetValue([In()] object value);
        /// <summary>
        /// Each Is* test is its own COM call, so checking several costs one cross-boundary call
        /// apiece.
        /// </summary>
        bool IsArray();
        bool IsComObject();
        bool IsError();
        bool IsMissing();
        bool IsNothing();
        bool IsReference();
        bool IsString();
        /// <summary>
        /// The dimension index crosses as a short, while GetRank returns an int.
        /// </summary>
        int GetLBound([In()] short i);
        int GetUBound([In()] short i);
        INetBox ExecMonadicOp([In()] short Opnum);
        INetBox ExecDyadicOp([In()] short Opnum, [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box);
        bool ExecBooleanOp([In()] short Opnum, [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box);
        /// <summary>
        /// Returns nothing, unlike ExecDyadicOp, so its effect can only show through the boxes it
        /// was given.
        /// </summary>
        void ExecAssignOp([In()] short Opnum, [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box);
        /// <summary>
        /// A COM slot of its own: calling ToString() on the interface reference goes to
        /// object.ToString on the managed wrapper instead, not to this method.
        /// </summary>
        string ToString2();
        void Dispose();
        string GetTypeName([In()] bool Raw);
        INetBox GetIndexed([In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] indexes);
        void SetIndexed(
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] indexes,
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box);
        int GetRank();
        /// <summary>
        /// The enumerator comes back as a box, and EnumeratorReset, EnumeratorMoveNext and
        /// EnumeratorCurrent are declared on INetBox too, so they can be called on that returned
        /// box.
        /// </summary>
        INetBox GetEnumerator();
        void EnumeratorReset();
        bool EnumeratorMoveNext();
        INetBox EnumeratorCurrent();
        INetBox Copy();
        /// <summary>
        /// One method for both directions, chosen by the Add flag. EventInfoBox has the type that
        /// GetEventInfo returns on both INetBox and INetType.
        /// </summary>
        void AddRemoveHandler(
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox EventInfoBox,
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox NetDelegateBox,
            [In()] bool Add);
        INetType GetNetType();
        INetBox GetEventInfo([In()][MarshalAs(UnmanagedType.BStr)] string EventName);
        void ReleaseNetDelegates();
        /// <summary>
        /// Needs the DllName as well as the command, whereas INetDllName.CallMain takes only the
        /// command.
        /// </summary>
        string CallMain(
            [In()][MarshalAs(UnmanagedType.Interface)] INetDllName DllName,
            [In()][MarshalAs(UnmanagedType.BStr)] string Command);
        void ThrowException();
        INetBox ManageNetDelegates(
            [In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Box,
            [In()] IntPtr ComDelegate,
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox EventBox);
        INetType AsNetType();
        INetBox GetIndexed2([In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] indexes);
        bool IsDynamic();
        INetBox GetDynamic();
        INetBox GetDynamicField([In()][MarshalAs(UnmanagedType.BStr)] string FieldName);
        INetBox GetDynamicIndexed([In()] int Index);
        int GetDynamicLength();
        string GetDynamicNames();
        void SetDynamicField(
            [In()][MarshalAs(UnmanagedType.BStr)] string FieldName,
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box);
        INetType GetElementNetType();
        INetBox AsArray();
        string AsString([In()] bool @explicit, [In()][Out()] ref bool converted);
        object GetValueRaw();
        string GetExceptionDesc();
        int GetStringBuilderCapacity();
        void SetStringBuilderValue([In()][MarshalAs(UnmanagedType.BStr)] string Value);
        /// <summary>
        /// Style and LocaleName both go in as BSTRs; the locale is passed as a name string, not as
        /// a numeric LCID.
        /// </summary>
        string Format(
            [In()][MarshalAs(UnmanagedType.BStr)] string Style,
            [In()][MarshalAs(UnmanagedType.BStr)] string LocaleName);
        /// <summary>
        /// Ex is in/out like the Ex of the InvokeMember methods. TaskIsCompleted is a separate
        /// call, so a caller can check completion before asking for the result.
        /// </summary>
        INetBox TaskGetResult([In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Ex);
        bool TaskIsCompleted();
        string GetNames();
        int GetCOMExceptionCode();
        string GetCOMExceptionDescription();
        string GetCOMExceptionHelpFile();
        string GetCOMExceptionSource();
    }

    /// <summary>
    /// Obtained from INetType.Validate, ValidateMonadicOp or ValidateDyadicOp; it is invoked with a
    /// target box and arguments, but no name.
    /// </summary>
    [ComImport]
    [Guid("B20ABCFC-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetMember
    {
        string Name();
        /// <summary>
        /// Besides the returned INetType, the call can pass back a short and an int through the
        /// in/out Dim_ and VT.
        /// </summary>
        INetType ResultNetType([In()] bool IsSet, [In()][Out()] ref short Dim_, [In()][Out()] ref int VT);
        /// <summary>
        /// Args and Ex cross in both directions; ByRefs comes back with one bit per by-ref argument.
        /// </summary>
        INetBox InvokeMember(
            [In()][MarshalAs(UnmanagedType.Interface)] INetBox Box,
            [In()] short invokekind,
            [In()][Out()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)] ref INetBox[] Args,
            [In()][Out()] ref int ByRefs,
            [In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Ex);
        bool IsMethod();
        INetType ParamterNetType([In()] short Index);
    }

    [ComImport]
    [Guid("B20ABCFD-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetDllName
    {
        string DllName();
        string ProjectPath();
        string CompileId();
        string LibName();
        string References();
        string WWVersion();
        string EntryPoint();
        bool Debug();
        int CodeId();
        /// <summary>
        /// Sources, FileNames and Namespaces cross as three separate BSTR SAFEARRAYs, and the
        /// result is a single string.
        /// </summary>
        string Compile(
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] Sources,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] FileNames,
            [In()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] Namespaces);
        bool CompiledExists();
        string CallMain([In()][MarshalAs(UnmanagedType.BStr)] string command);
    }

    /// <summary>
    /// The host's side: Debug output, the extension objects of a project, VT names, and the calls
    /// into script callbacks and script objects.
    /// </summary>
    [ComImport]
    [Guid("B20ABCFE-3858-1110-8F7F-0000861EF01D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICOMCallback
    {
        void DebugClear();
        void DebugPrint([In()][MarshalAs(UnmanagedType.BStr)] string Message);
        void DebugPrintLine();
        bool IsComType([In()][MarshalAs(UnmanagedType.BStr)] string TypeName);
        object GetExtension(
            [In()][MarshalAs(UnmanagedType.BStr)] string ProjectName,
            [In()][MarshalAs(UnmanagedType.BStr)] string MacroName,
            [In()][MarshalAs(UnmanagedType.BStr)] string ObjPath);
        string GetVTName([In()] int VT);
        /// <summary>
        /// Hands over, and clears, the exception a script object stored during the last call.
        /// </summary>
        void TakeProxyException([In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Ex);
        /// <summary>
        /// ComDelegate is a raw pointer that the marshaler does not reference-count. Args and Ex
        /// are in/out, so boxes replaced by the host come back to the caller.
        /// </summary>
        INetBox ComDelegateInvoke(
            [In()] IntPtr ComDelegate,
            [In()] bool IsAnEvent,
            [In()][Out()][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)] ref INetBox[] Args,
            [In()][Out()][MarshalAs(UnmanagedType.Interface)] ref INetBox Ex);
    }

    /// <summary>
    /// Declared IUnknown-based with only the first two IDispatch methods. Since slots follow
    /// declaration order, these land on slots 3 and 4, the real GetTypeInfoCount and GetTypeInfo;
    /// GetIDsOfNames and Invoke are not reachable through this declaration.
    /// </summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDispatch
    {
        void GetTypeInfoCount(ref uint pctinfo);
        /// <summary>
        /// ppTInfo comes back as a raw interface pointer, which under COM rules carries a reference
        /// the caller must release.
        /// </summary>
        void GetTypeInfo([In()] uint iTInfo, [In()] uint lcid, ref IntPtr ppTInfo);
    }

    // ----- Constants

    internal static class _Constant
    {
        /// <summary>
        /// Value 1, the lowest bit of an int mask; further bits combine with |.
        /// </summary>
        internal const int FeatureSpecial9_bit = 1 << 0;

    // Monadic operators (unary)

        internal const int WW_OPNUM_ABS = 0;
        /// <summary>
        /// Monadic numbers run from 0 to 55 with no gaps. WW_OPNUM_MONADIC_COUNT (56) is one past
        /// the last, so it can size a table indexed by these numbers.
        /// </summary>
        internal const int WW_OPNUM_ASC = 1;
        internal const int WW_OPNUM_ASCW = 2;
        internal const int WW_OPNUM_ATN = 3;
        internal const int WW_OPNUM_CBOOL = 4;
        internal const int WW_OPNUM_CBYTE = 5;
        internal const int WW_OPNUM_CHR = 6;
        internal const int WW_OPNUM_CHRW = 7;
        internal const int WW_OPNUM_COS = 8;
        internal const int WW_OPNUM_CSBYTE = 9;
        internal const int WW_OPNUM_CSHORT = 10;
        internal const int WW_OPNUM_CUSHORT = 11;
        internal const int WW_OPNUM_CINT = 12;
        internal const int WW_OPNUM_CUINT = 13;
        internal const int WW_OPNUM_CLNG = 14;
        internal const int WW_OPNUM_CULNG = 15;
        internal const int WW_OPNUM_CSNG = 16;
        internal const int WW_OPNUM_CDBL = 17;
        internal const int WW_OPNUM_CDATE = 18;
        internal const int WW_OPNUM_CDEC = 19;
        internal const int WW_OPNUM_CCHAR = 20;
        internal const int WW_OPNUM_CSTR = 21;
        internal const int WW_OPNUM_EXP = 22;
        internal const int WW_OPNUM_FIX = 23;
        internal const int WW_OPNUM_HEX = 24;
        internal const int WW_OPNUM_INT = 25;
        internal const int WW_OPNUM_ISARRAY = 26;
        internal const int WW_OPNUM_ISDATE = 27;
        internal const int WW_OPNUM_ISDBNULL = 28;
        internal const int WW_OPNUM_ISERROR = 29;
        internal const int WW_OPNUM_ISNOTHING = 30;
        internal const int WW_OPNUM_ISNUMERIC = 31;
        internal const int WW_OPNUM_ISREFERENCE = 32;
        internal const int WW_OPNUM_LCASE = 33;
        internal const int WW_OPNUM_LEN = 34;
        internal const int WW_OPNUM_LOG = 35;
        internal const int WW_OPNUM_LTRIM = 36;
        internal const int WW_OPNUM_NEG = 37;
        internal const int WW_OPNUM_NOT = 38;
        internal const int WW_OPNUM_OCT = 39;
        internal const int WW_OPNUM_POS = 40;
        internal const int WW_OPNUM_RTRIM = 41;
        internal const int WW_OPNUM_SGN = 42;
        internal const int WW_OPNUM_SIN = 43;
        internal const int WW_OPNUM_SPACE = 44;
        internal const int WW_OPNUM_SQR = 45;
        internal const int WW_OPNUM_STR = 46;
        internal const int WW_OPNUM_STRREVERSE = 47;
        internal const int WW_OPNUM_SYSTEMTYPENAME = 48;
        internal const int WW_OPNUM_TAN = 49;
        internal const int WW_OPNUM_TRIM = 50;
        internal const int WW_OPNUM_TYPENAME = 51;
        internal const int WW_OPNUM_UCASE = 52;
        internal const int WW_OPNUM_VAL = 53;
        internal const int WW_OPNUM_VARTYPE = 54;
        internal const int WW_OPNUM_VBTYPENAME = 55;
        internal const int WW_OPNUM_MONADIC_COUNT = 56;

    // Dyadic operators

        internal const int WW_OPNUM_POW = 0;
        /// <summary>
        /// Dyadic numbers restart at 0 and overlap the monadic ones; for example, 0 is both
        /// WW_OPNUM_ABS and WW_OPNUM_POW. A number's meaning depends only on the call it is passed
        /// to. WW_OPNUM_DYADIC_COUNT1 (24) is one past WW_OPNUM_LIKE.
        /// </summary>
        internal const int WW_OPNUM_MUL = 1;
        internal const int WW_OPNUM_DIV = 2;
        internal const int WW_OPNUM_IDV = 3;
        internal const int WW_OPNUM_MOD = 4;
        internal const int WW_OPNUM_ADD = 5;
        internal const int WW_OPNUM_SUB = 6;
        internal const int WW_OPNUM_SHL = 7;
        internal const int WW_OPNUM_SHR = 8;
        internal const int WW_OPNUM_LT = 9;
        internal const int WW_OPNUM_LE = 10;
        internal const int WW_OPNUM_GT = 11;
        internal const int WW_OPNUM_GE = 12;
        internal const int WW_OPNUM_EQ = 13;
        internal const int WW_OPNUM_NE = 14;
        internal const int WW_OPNUM_AND = 15;
        internal const int WW_OPNUM_ANDALSO = 16;
        internal const int WW_OPNUM_OR = 17;
        internal const int WW_OPNUM_ORELSE = 18;
        internal const int WW_OPNUM_XOR = 19;
        internal const int WW_OPNUM_CAT = 20;
        internal const int WW_OPNUM_IS = 21;
        internal const int WW_OPNUM_ISNOT = 22;
        internal const int WW_OPNUM_LIKE = 23;
        internal const int WW_OPNUM_DYADIC_COUNT1 = 24;

    // Assignment operators

        internal const int WW_OPNUM_ASSIGN_ADD = 0;
        /// <summary>
        /// Assignment numbers also start at 0 but in a different order from the dyadic table:
        /// WW_OPNUM_ADD is 5, while WW_OPNUM_ASSIGN_ADD is 0. Each is 3 less than the matching
        /// WW_Set*InvokeKind, from ASSIGN_ADD 0 with WW_SetAddInvokeKind 3 up to ASSIGN_CAT 8 with
        /// WW_SetCatInvokeKind 11.
        /// </summary>
        internal const int WW_OPNUM_ASSIGN_SUB = 1;
        internal const int WW_OPNUM_ASSIGN_MUL = 2;
        internal const int WW_OPNUM_ASSIGN_DIV = 3;
        internal const int WW_OPNUM_ASSIGN_IDV = 4;
        internal const int WW_OPNUM_ASSIGN_POW = 5;
        internal const int WW_OPNUM_ASSIGN_SHL = 6;
        internal const int WW_OPNUM_ASSIGN_SHR = 7;
        internal const int WW_OPNUM_ASSIGN_CAT = 8;
        internal const int WW_OPNUM_ASSIGN_COUNT = 9;

    // Casts

        internal const int WW_CAST_CTYPE = 0;
        internal const int WW_CAST_DIRECT = 1;
        internal const int WW_CAST_TRY = 2;

    // Type 

        internal const int WW_KINDSHIFT = 20;
        /// <summary>
        /// Type descriptors pack a kind from bit 20 upward over a 20-bit code. WW_TYPEDESC keeps
        /// the low 20 bits, WW_KINDDESC the bits from 20 up, and WW_VALUEDESC the low 28, leaving
        /// bits 28 to 31 above WW_DIMSHIFT. For example, WW_INT32 is 1&lt;&lt;20|8 = 0x100008;
        /// &amp; WW_KINDDESC gives 0x100000 (WW_NUM) and &amp; WW_TYPEDESC gives 8.
        /// </summary>
        internal const int WW_DIMSHIFT = 28;
        /// <summary>
        /// Four bits from bit 28, read by an arithmetic right shift of a 32-bit int, span -8 to 7,
        /// which are WW_UNKDIM and WW_MAXDIM.
        /// </summary>
        internal const int WW_MAXDIM = 7;
        internal const int WW_UNKDIM = -8;
        internal const int WW_VALUEDESC = 0xFFFFFFF;
        internal const int WW_TYPEDESC = 0xFFFFF;
        /// <summary>
        /// unchecked is needed because 0xFFF00000 exceeds int.MaxValue. As an int the mask is
        /// negative, and it also covers bits 28 to 31.
        /// </summary>
        internal const int WW_KINDDESC = unchecked((int)0xFFF00000);
        /// <summary>
        /// Every kind number here is below 256, so kind &lt;&lt; 20 stays under 1&lt;&lt;28 and
        /// inside WW_VALUEDESC; for example, WW_BOX is 187&lt;&lt;20 = 0xBB00000.
        /// </summary>
        internal const int WW_NUM =    (1    << WW_KINDSHIFT);
        internal const int WW_STR =    (2    << WW_KINDSHIFT);
        internal const int WW_VARIANT =(31    << WW_KINDSHIFT);
        internal const int WW_ENUMTYPE=(65    << WW_KINDSHIFT);
        internal const int WW_FIXEDSTR=(66    << WW_KINDSHIFT);
        internal const int WW_RECDEFTYPE = (72 << WW_KINDSHIFT);
        internal const int WW_OBJECT = (95    << WW_KINDSHIFT);
        internal const int WW_NETENUMTYPE = (129 << WW_KINDSHIFT);
        internal const int WW_NETRECTYPE = (136 << WW_KINDSHIFT);
        internal const int WW_NETOBJTYPE = (144 << WW_KINDSHIFT);
        internal const int WW_NETDELEGATETYPE = (176 << WW_KINDSHIFT);
        internal const int WW_BOX =    (187    << WW_KINDSHIFT);
        /// <summary>
        /// WW_DELEGATE carries the WW_OBJECT kind with 1 in the low bits, and WW_CHAR carries the
        /// WW_FIXEDSTR kind with 1, so a kind test alone groups them with objects and fixed
        /// strings.
        /// </summary>
        internal const int WW_DELEGATE =(95  << WW_KINDSHIFT | 1);
        /// <summary>
        /// WW_BOOL has 0 in the low bits and so equals WW_NUM; the other numeric codes add a
        /// nonzero low code from 2 to 512.
        /// </summary>
        internal const int WW_BOOL =(1<<WW_KINDSHIFT|0);
        internal const int WW_INT8 =(1<<WW_KINDSHIFT|2);
        internal const int WW_UINT8 =(1<<WW_KINDSHIFT|3);
        internal const int WW_INT16 =(1<<WW_KINDSHIFT|4);
        internal const int WW_UINT16 =(1<<WW_KINDSHIFT|5);
        internal const int WW_INT32 =(1<<WW_KINDSHIFT|8);
        internal const int WW_UINT32 =(1<<WW_KINDSHIFT|9);
        internal const int WW_INT64 =(1<<WW_KINDSHIFT|16);
        internal const int WW_UINT64 =(1<<WW_KINDSHIFT|17);
        internal const int WW_SNG =(1<<WW_KINDSHIFT|32);
        internal const int WW_DBL =(1<<WW_KINDSHIFT|64);
        internal const int WW_CUR =(1<<WW_KINDSHIFT|128);
        internal const int WW_DAT =(1<<WW_KINDSHIFT|256);
        internal const int WW_DEC =(1<<WW_KINDSHIFT|512);
        internal const int WW_CHAR =(66<<WW_KINDSHIFT|1);

    // Invoke Kind

        internal const Int16 WW_MethodInvokeKind = 0x0000;
        /// <summary>
        /// Invoke kinds are fields in one Int16. Values 0 to 0x0E name the basic kind, single bits
        /// 0x20 to 0x800 add modifiers, and bits 12 to 14 (mask 0x7000) hold a parameter mode. For
        /// example, 0x6000|WW_InstanceInvokeKind|WW_GetInvokeKind = 0x6041, and 0x6041 &amp;
        /// WW_ParamMaskInvokeKind = 0x6000, WW_RequireParamInvokeKind.
        /// </summary>
        internal const Int16 WW_GetInvokeKind = 0x0001;
        internal const Int16 WW_SetInvokeKind = 0x0002;
        internal const Int16 WW_SetAddInvokeKind = 0x0003;
        internal const Int16 WW_SetSubInvokeKind = 0x0004;
        internal const Int16 WW_SetMulInvokeKind = 0x0005;
        internal const Int16 WW_SetDivInvokeKind = 0x0006;
        internal const Int16 WW_SetIdvInvokeKind = 0x0007;
        internal const Int16 WW_SetPowInvokeKind = 0x0008;
        internal const Int16 WW_SetShlInvokeKind = 0x0009;
        internal const Int16 WW_SetShrInvokeKind = 0x000A;
        internal const Int16 WW_SetCatInvokeKind = 0x000B;
        internal const Int16 WW_SetRdpInvokeKind = 0x000C;
        internal const Int16 WW_SetRdnInvokeKind = 0x000D;
        internal const Int16 WW_SetEraInvokeKind = 0x000E;
        internal const Int16 WW_StaticInvokeKind = 0x0020;
        internal const Int16 WW_InstanceInvokeKind = 0x0040;
        internal const Int16 WW_SelfInvokeKind = 0x0080;
        internal const Int16 WW_LateInvokeKind = 0x0100;
        internal const Int16 WW_StrictEnumInvokeKind = 0x0200;
        internal const Int16 WW_CallByNameInvokeKind = 0x0400;
        internal const Int16 WW_SimpleInvokeKind = 0x0800;
        internal const Int16 WW_ParamMaskInvokeKind = 0x7000;
        /// <summary>
        /// Being 0, this is the mode when no mask bit is set. Compare the masked value for equality
        /// rather than testing single bits: 0x5000 contains the bits of both 0x1000 and 0x4000.
        /// </summary>
        internal const Int16 WW_NonParamInvokeKind = 0x0000;
        internal const Int16 WW_CheckParamInvokeKind = 0x1000;
        internal const Int16 WW_NoParamInvokeKind = 0x4000;
        internal const Int16 WW_AnyParamInvokeKind = 0x5000;
        internal const Int16 WW_RequireParamInvokeKind = 0x6000;
        internal const Int16 WW_DictionaryParamInvokeKind = 0x7000;
    // MemberCompletionClass

        internal const string MC_METHOD = " A";
        /// <summary>
        /// Each class marker is two characters, a space followed by a letter from A to R.
        /// </summary>
        internal const string MC_PROPERTY = " B";
        internal const string MC_DEFAULTPROPERTY = " C";
        internal const string MC_EVENT = " D";
        internal const string MC_CONSTANT = " E";
        internal const string MC_ENUM = " F";
        internal const string MC_BUILTINTYPE = " G";
        internal const string MC_CLASS = " H";
        internal const string MC_MODULE = " I";
        internal const string MC_RECORD = " J";
        internal const string MC_INTERFACE = " K";
        internal const string MC_DELEGATE = " L";
        internal const string MC_PREDECLAREDID = " M";
        internal const string MC_LIBRARY = " N";
        internal const string MC_NAMESPACE = " O";
        internal const string MC_SPECIAL = " P";
        internal const string MC_CERTKEY = " Q";
        internal const string MC_EXTEND = " R";

		/// <summary>
		/// The low five bits hold a mode number, currently 0 to 15, read with &amp;
		/// MC_FLAG_MODE_MASK and compared for equality; the flags below all lie above that field.
		/// </summary>
		internal const int MC_FLAG_MODE_MASK = 0x1F;
		internal const int MC_FLAG_MODE_NONE = 0;
		internal const int MC_FLAG_MODE_NAMESPACES = 1;
		internal const int MC_FLAG_MODE_TYPES = 2;
		internal const int MC_FLAG_MODE_MEMBERS = 3;
		internal const int MC_FLAG_MODE_MEMBER = 4;
		internal const int MC_FLAG_MODE_TYPENAME = 5;
		internal const int MC_FLAG_MODE_SIGNATURES = 6;
		internal const int MC_FLAG_MODE_ASSEMBLIES = 7;
		internal const int MC_FLAG_MODE_ASSEMBLYNAME = 8;
		internal const int MC_FLAG_MODE_REFERENCES = 9;
		internal const int MC_FLAG_MODE_SYMBOLINFOTYPE = 10;
		internal const int MC_FLAG_MODE_SYMBOLINFOTYPES = 11;
		internal const int MC_FLAG_MODE_SYMBOLINFOPROTOTYPE = 12;
		internal const int MC_FLAG_MODE_SYMBOLINFOPROTOTYPES = 13;
		internal const int MC_FLAG_MODE_IMPORTS = 14;
		internal const int MC_FLAG_MODE_EXTENSIONS = 15;
		/// <summary>
		/// Several MC_FLAG_ names share a bit: CREATEABLE and USERONLY are both 0x100;
		/// FORNETFRWKCOMPILE and CONTEXTUAL are 0x1000; FORNETCORECOMPILE, QUALIFIEDNAME and
		/// INVOKEONLY are 0x2000; EXCLUDENEW and PROPSONLY are 0x80000. A set bit cannot tell them
		/// apart, so which reading applies rests with the code that tests it.
		/// </summary>
		internal const int MC_FLAG_CREATEABLE =			0x0100;
		internal const int MC_FLAG_USERONLY =			0x0100;
		internal const int MC_FLAG_SYSONLY =            0x0200;
		internal const int MC_FLAG_FORBROWSE =			0x0800;
		internal const int MC_FLAG_FORNETFRWKCOMPILE =	0x1000;
		internal const int MC_FLAG_CONTEXTUAL =			0x1000;
		internal const int MC_FLAG_FORNETCORECOMPILE =	0x2000;
		internal const int MC_FLAG_QUALIFIEDNAME =		0x2000;
		internal const int MC_FLAG_INVOKEONLY =			0x2000;
		internal const int MC_FLAG_COMPLETENAME =		0x4000;
		internal const int MC_FLAG_NOIMPORTS =			0x8000;
		internal const int MC_FLAG_STATIC =				0x1_0000;
		internal const int MC_FLAG_SUBTYPES =			0x2_0000;
		internal const int MC_FLAG_EVENTS =             0x4_0000;
		internal const int MC_FLAG_EXCLUDENEW =			0x8_0000;
		internal const int MC_FLAG_PROPSONLY =			0x8_0000;
		internal const int MC_FLAG_PROTOTYPE =			0x10_0000;
		/// <summary>
		/// PROTOTYPE2 (0x300000) includes PROTOTYPE's bit 0x100000, so (flags &amp;
		/// MC_FLAG_PROTOTYPE) != 0 is true for both. To tell them apart, compare flags &amp;
		/// 0x300000 with each value.
		/// </summary>
		internal const int MC_FLAG_PROTOTYPE2 =			0x30_0000;
		internal const int MC_FLAG_NOOBJECT =			0x40_0000;
		internal const int MC_FLAG_EXCLUDEPROPS =		0x80_0000;
		internal const int MC_FLAG_ACCESS_PRIVATE =		0x100_0000;
		internal const int MC_FLAG_ACCESS_FRIEND =		0x200_0000;
		/// <summary>
		/// Access is a two-bit field at bit 24: 1 for private, 2 for friend, 3 for public. Because
		/// PUBLIC equals the mask, test (flags &amp; MC_FLAG_ACCESS_MASK) == MC_FLAG_ACCESS_PUBLIC;
		/// a nonzero test of the PUBLIC bits would match private and friend too.
		/// </summary>
		internal const int MC_FLAG_ACCESS_PUBLIC =		0x300_0000;
		internal const int MC_FLAG_ACCESS_MASK =		0x300_0000;
		internal const int MC_FLAG_OTHERNET =		    0x800_0000;
		internal const int MC_FLAG_IMPLEMENTS =		    0x1000_0000;
		/// <summary>
		/// 0x80000000 exceeds int.MaxValue, hence unchecked. The constant equals int.MinValue, so
		/// any flags value holding it compares below zero.
		/// </summary>
		internal const int MC_FLAG_BRIEF =			    unchecked((int)0x8000_0000);

        internal const int NETVERSION = 8;
    }
}
