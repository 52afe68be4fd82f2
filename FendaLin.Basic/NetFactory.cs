using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
	/// <summary>
	/// One per host. It makes the boxes, types and members that the host works with, keeps the
	/// sandbox they are checked against, and queues the events raised on other threads.
	/// </summary>
	public class NetFactory : NetDef, INetFactory
	{
		/// <summary>
		/// The error a script object gives once its macro has ended.
		/// </summary>
		internal const int VBAIsDead = -2146818086;

		private readonly ICOMCallback comcallback_;
		private readonly Dictionary<(Type, string?), NetType> nettypes_ = new Dictionary<(Type, string?), NetType>();
		private readonly Dictionary<int, Queue<_PendingEvent>> pendingevents_ = new Dictionary<int, Queue<_PendingEvent>>();
		private readonly Stack<_Reference> resolving_ = new Stack<_Reference>();
		private string[] denied_ = new string[0];
		private int sandboxgen_;
		private int special_;
		private string[]? realnames_;

		internal NetFactory(ICOMCallback comcallback)
		{
			comcallback_ = comcallback;
			AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyPath;
		}

		internal object[]? Extensions { get; set; }

		internal int SandboxGen
		{
			get { return sandboxgen_; }
		}

		internal string DesktopAppDir
		{
			get { return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
		}

		public INetContext CreateNetContext(string References, string Imports)
		{
			return new NetContext(this, References, Imports);
		}

		public INetBox CreateBox(object? Value)
		{
			return new NetBox(this, Value);
		}

		public INetDllName CreateNetDllName(string ProjectName, string MacroDir, string CompileId, string LibName,
			string References, string WWVersion, string EntryPoint, bool Debug, bool MemoryOnly, int CodeId)
		{
			return new NetDllName(this, ProjectName, MacroDir, CompileId, LibName, References, WWVersion, EntryPoint, Debug, MemoryOnly, CodeId);
		}

		public INetBox LoadDll(INetDllName DllName, string[] FileNames)
		{
			return CreateBox(((NetDllName)DllName).Load(FileNames));
		}

		public void UnloadDll(INetDllName DllName, INetBox DllBox)
		{
			((NetDllName)DllName).Unload((Assembly)NetBox.Value(DllBox));
		}

		public void SetSandbox(string DeniedNames)
		{
			denied_ = (DeniedNames ?? "").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			// References rebuild their tables of allowed types when the generation moves on.
			++sandboxgen_;
		}

		public void SetSpecial(int Features)
		{
			special_ = Features;
		}

		public void RunPendingEvents()
		{
			int threadid = Thread.CurrentThread.ManagedThreadId;
			while ( true )
			{
				_PendingEvent pe;
				lock ( _PendingEvent.PendingEventsLock )
				{
					Queue<_PendingEvent>? queue;
					if ( false == pendingevents_.TryGetValue(threadid, out queue) || queue.Count == 0 )
						return;
					pe = queue.Dequeue();
				}
				pe.Invoke();
			}
		}

		internal _PendingEvent EnqueueEvent(int threadid, _DelegateWrapper dw, object[] Args, EventWaitHandle? started, EventWaitHandle? completed)
		{
			var pe = new _PendingEvent(dw, Args, started!, completed!);
			lock ( _PendingEvent.PendingEventsLock )
			{
				Queue<_PendingEvent>? queue;
				if ( false == pendingevents_.TryGetValue(threadid, out queue) )
					pendingevents_.Add(threadid, queue = new Queue<_PendingEvent>());
				queue.Enqueue(pe);
			}
			return pe;
		}

		internal ICOMCallback GetComCallback()
		{
			return comcallback_;
		}

		internal bool IsSpecial(int bits)
		{
			return (special_ & bits) != 0;
		}

		internal INetType GetNetType(Type type)
		{
			return FindOrCreateNetType(type, null);
		}

		/// <summary>
		/// One NetType per type and type map. The built-in types get their VB name and VT.
		/// </summary>
		internal NetType FindOrCreateNetType(Type type, int[]? typemap)
		{
			var key = (type, typemap == null ? null : string.Join(",", typemap));
			lock ( nettypes_ )
			{
				NetType? nettype;
				if ( false == nettypes_.TryGetValue(key, out nettype) )
				{
					int vt;
					if ( typemap == null && NetType.simpletypes_.TryGetValue(type, out vt) )
						nettype = new NetType(this, type, vt, (string)Utility.VBTypeName_(type.Name));
					else
						nettype = new NetType(this, type, typemap, type.AssemblyQualifiedName ?? type.Name);
					nettypes_.Add(key, nettype);
				}
				return nettype;
			}
		}

		/// <summary>
		/// Dictionaries of names become structures and object arrays arrays, so scripts reach
		/// their parts by name and by index.
		/// </summary>
		internal object? WrapObject(object? value)
		{
			if ( value is IDictionary<string, object> dict )
				return new _DynamicStructure(this, dict);
			if ( value is object[] values )
				return new _DynamicArray(this, WrapArray(values)!);
			return value;
		}

		internal object?[]? WrapArray(object?[]? values)
		{
			if ( values == null )
				return null;
			var wrapped = new object?[values.Length];
			for ( int i=0; i<values.Length; ++i )
				wrapped[i] = WrapObject(values[i]);
			return wrapped;
		}

		/// <summary>
		/// An explicit cast converts the way CType does and throws when it can't; a try cast gives
		/// null instead.
		/// </summary>
		internal object? Cast(object value, Type type, int[]? typemap, Type fromtype, bool explicitcast)
		{
			// ModuleCast also passes a value that already is of the type.
			object? proxy = ModuleCast(value, type, typemap, true);
			if ( proxy != null )
				return proxy;
			MethodInfo? mi = NetType.GetConversionFromMethod(type, fromtype, true);
			if ( mi != null )
				return mi.Invoke(null, new[] { value });
			if ( explicitcast )
				return Utility.CTypeDynamic_(value, type);
			return null;
		}

		/// <summary>
		/// Shows a script object as a .NET interface through a ComProxy. Script objects are COM
		/// objects, so this needs the runtime's COM marshalling, which only Windows has; elsewhere
		/// no COM object arrives and only values that already implement the type pass. Null when
		/// the value can't be shown as the type.
		/// </summary>
		internal object? ModuleCast(object? value, Type type, int[]? typemap, bool createproxy)
		{
			if ( value == null )
				return null;
			if ( type.IsInstanceOfType(value) )
				return value;
			if ( false == createproxy || false == type.IsInterface || false == Marshal.IsComObject(value) )
				return null;
			IntPtr punk = Marshal.GetIUnknownForObject(value);
			return ComProxy.CreateProxy(this, punk, type, FindOrCreateNetType(type, typemap).VT(), punk);
		}

		/// <summary>
		/// Writes the values of by-ref arguments back into their boxes: bit i stands for argument i
		/// and the sign bit for those past the 31st. An extension call's values start with its
		/// receiver.
		/// </summary>
		internal void CopyBack(INetBox?[]? Args, object?[]? values, int ByRefs, bool extension)
		{
			if ( Args == null || values == null )
				return;
			int offset = extension ? 1 : 0;
			for ( int i=0; i<Args.Length && i+offset<values.Length; ++i )
			{
				bool byref = i < 31 ? (ByRefs & (1 << i)) != 0 : ByRefs < 0;
				if ( byref && Args[i] != null )
					Args[i]!.SetValue(values[i+offset]);
			}
		}

		internal INetBox CreateNetDelegate(IntPtr iunknown, Type type)
		{
			return CreateBox(new _DelegateWrapper(this, new _DelegateTarget(type, iunknown), null!));
		}

		/// <summary>
		/// A macro that has ended surfaces as its termination exception or as the host's error for
		/// a dead script object; either is thrown in place of the exception that carried it.
		/// </summary>
		internal void ThrowTerminatedException(Exception ex)
		{
			if ( ex.GetType().Name == "__zTerminatedException" || (ex as COMException)?.ErrorCode == VBAIsDead )
				throw ex;
		}

		private bool IsDenied(string? name)
		{
			if ( name == null )
				return false;
			foreach ( string denied in denied_ )
			{
				if ( string.Compare(name, denied, true) == 0 ||
					 name.StartsWith(denied + ".", StringComparison.OrdinalIgnoreCase) ||
					 name.StartsWith(denied + "+", StringComparison.OrdinalIgnoreCase) )
					return true;
			}
			return false;
		}

		internal bool IsTypeAllowed(Type type)
		{
			while ( type.HasElementType )
				type = type.GetElementType()!;
			if ( type.IsGenericType && false == type.IsGenericTypeDefinition )
				return IsTypeAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsTypeAllowed);
			return false == IsDenied(type.FullName);
		}

		internal bool IsMemberAllowed(Type type, MemberInfo member)
		{
			Type declaring = member.DeclaringType ?? type;
			return IsTypeAllowed(type) && IsTypeAllowed(declaring) &&
				false == IsDenied(type.FullName + "." + member.Name) &&
				false == IsDenied(declaring.FullName + "." + member.Name);
		}

		internal bool IsDynamicAllowed(Type type, string name)
		{
			return IsTypeAllowed(type) && (string.IsNullOrEmpty(name) || false == IsDenied(type.FullName + "." + name));
		}

		internal bool IsResultAllowed(object? value)
		{
			return value == null || IsTypeAllowed(value.GetType());
		}

		/// <summary>
		/// Records the script's names of the types that a type map's proxies stand for.
		/// </summary>
		internal void SetRealnames(int[]? typemap)
		{
			realnames_ = typemap?.Select(vt => comcallback_.GetVTName(vt)).ToArray();
		}

		/// <summary>
		/// The type's name as VB writes it, such as "System.Collections.Generic.List(Of Integer)"
		/// or "Integer(,)", shortened by the imports.
		/// </summary>
		internal string AdjustedTypeName(Type type, int[]? typemap, _ImportDefs importdefs, int depth, bool fullname, bool vbnames)
		{
			if ( type.IsByRef )
				return AdjustedTypeName(type.GetElementType()!, typemap, importdefs, depth, fullname, vbnames);
			if ( type.IsArray )
				return AdjustedTypeName(type.GetElementType()!, typemap, importdefs, depth + 1, fullname, vbnames) +
					"(" + new string(',', type.GetArrayRank() - 1) + ")";
			if ( type.IsGenericParameter )
				return type.Name;
			if ( type.BaseType == typeof(_TypeProxy) && realnames_ != null )
			{
				int index = int.Parse(type.Name.Substring("_TypeProxy".Length));
				if ( index < realnames_.Length )
					return realnames_[index];
			}
			if ( vbnames && NetType.simpletypes_.ContainsKey(type) )
				return (string)Utility.VBTypeName_(type.Name);

			string name = type.Name;
			int tick = name.IndexOf('`');
			int own = tick == -1 ? 0 : int.Parse(name.Substring(tick + 1));
			if ( tick != -1 )
				name = name.Substring(0, tick);
			if ( type.IsNested )
			{
				// A type nested in a closed generic is named after the closed declaring type.
				Type outer = type.DeclaringType!;
				if ( outer.IsGenericTypeDefinition && type.IsConstructedGenericType )
					outer = outer.MakeGenericType(type.GetGenericArguments().Take(outer.GetGenericArguments().Length).ToArray());
				name = AdjustedTypeName(outer, typemap, new _ImportDefs(), depth + 1, fullname, vbnames) + "." + name;
			}
			else if ( fullname && false == string.IsNullOrEmpty(type.Namespace) )
				name = type.Namespace + "." + name;
			if ( own > 0 )
			{
				// A nested type's own arguments come after those of the types around it.
				Type[] args = type.GetGenericArguments();
				name += "(Of " + string.Join(", ", args.Skip(args.Length - own).Select(
					a => AdjustedTypeName(a, typemap, importdefs, depth + 1, fullname, vbnames))) + ")";
			}
			return importdefs.UseAlias(comcallback_, name);
		}

		/// <summary>
		/// A member without parameters and with a result, such as a property holding an array or
		/// a collection; parentt gets the result's type, whose default member then takes the
		/// arguments.
		/// </summary>
		internal MemberInfo? NoParamMember(Type t, int[]? typemap, BindingFlags bf, string MemberName, ref Type? parentt)
		{
			BindingFlags flags = (bf & (BindingFlags.Static | BindingFlags.Instance)) |
				BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;
			foreach ( MemberInfo mi in t.GetMember(MemberName, flags) )
			{
				Type? result = null;
				if ( mi is PropertyInfo pi && pi.GetIndexParameters().Length == 0 && pi.GetGetMethod() != null )
					result = pi.PropertyType;
				else if ( mi is FieldInfo fi )
					result = fi.FieldType;
				else if ( mi is MethodInfo m && m.GetParameters().Length == 0 && false == m.ContainsGenericParameters && m.ReturnType != typeof(void) )
					result = m.ReturnType;

				if ( result != null && IsMemberAllowed(t, mi) )
				{
					parentt = NetType.Deproxy(result, typemap);
					return mi;
				}
			}
			return null;
		}

		/// <summary>
		/// The member of type that best takes arguments of the given types. For an extension method
		/// types[0] is the receiver. A generic method is returned as its definition.
		/// </summary>
		internal MemberInfo? FindMember_(Type type, int[]? typemap, BindingFlags bf, string name, Type[] types, short InvokeKind, bool extension)
		{
			var definitions = new Dictionary<MemberInfo, MemberInfo>();
			foreach ( MemberInfo mi in type.GetMember(name, bf) )
			{
				MemberInfo? candidate = mi;
				if ( mi is MethodInfo method && (extension || method.IsGenericMethodDefinition) )
					candidate = NetContext.GetExtensionMethod(method, types[0]);
				if ( candidate != null )
					definitions[candidate] = mi;
			}

			Type[] argtypes = extension ? types.Skip(1).ToArray() : types;
			var criteria = new _SearchCriteria(argtypes, null, extension, null, (InvokeKind & _Constant.WW_StrictEnumInvokeKind) != 0, false);
			MemberInfo? best = criteria.FindBest(definitions.Keys.ToArray()).Item1;
			return best == null ? null : definitions[best];
		}

		internal void ResolveAssemblyPathPush(_Reference reference)
		{
			resolving_.Push(reference);
		}

		internal void ResolveAssemblyPathPop()
		{
			resolving_.Pop();
		}

		/// <summary>
		/// While a reference lists its types, a dependency that can't be found is looked for beside
		/// it, and recorded as missing when it isn't there.
		/// </summary>
		private Assembly? ResolveAssemblyPath(object? sender, ResolveEventArgs args)
		{
			if ( resolving_.Count == 0 )
				return null;
			_Reference reference = resolving_.Peek();
			if ( false == string.IsNullOrEmpty(reference.Location) )
			{
				string path = Path.Combine(Path.GetDirectoryName(reference.Location)!, new AssemblyName(args.Name).Name + ".dll");
				if ( File.Exists(path) )
					return Assembly.LoadFrom(path);
			}
			reference.AddMissingReference(args.Name);
			return null;
		}
	}
}
