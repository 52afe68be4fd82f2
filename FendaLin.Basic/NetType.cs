/*
 * Wraps a .NET System.Type for a script interpreter: it classifies the type into a vt code,
 * resolves members ahead of a call (Validate) into NetMember objects, and runs late-bound calls at
 * run time (InvokeMember). A type may carry a typemap, meaning its generic arguments are
 * _TypeProxy placeholder types. Deproxy turns those placeholders into Object, rebuilding arrays
 * and generics around them, to give deproxiedtype_, the type that reflection actually works on.
 * Both Validate and InvokeMember_ search a queue that starts at the type, adds inherited
 * interfaces for interface or COM types, and falls back to Object, and then they try extension
 * methods from the context. Casts, conversions, operators, ReDim, delegate tables and nullable
 * information all work from the same type_/deproxiedtype_ pair. The factory does the boxing and
 * the allow-list checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using FendaLin.Basic;
using FendaLin.Basic.VBNET;
using System.Runtime.CompilerServices;
using static FendaLin.Basic._Constant;

namespace FendaLin.Basic
{
	public class NetType : NetDef, INetType
	{
		private NetFactory factory_;
		/// <summary>
		/// The type as given, possibly with _TypeProxy generic arguments; names, nested types,
		/// events and operator lookups read this one.
		/// </summary>
		private Type type_;
		/// <summary>
		/// Vt codes indexed by the number in a proxy type's name (see DeproxyName); null means the
		/// type is not proxied, and IsSameTypeMap never treats null as a match.
		/// </summary>
		private int[]? typemap_;
		/// <summary>
		/// type_ with proxies replaced; it is the same reference as type_ when nothing was
		/// replaced, which IsA tests with ReferenceEquals.
		/// </summary>
		private Type deproxiedtype_;
		/// <summary>
		/// Classification code; SetTypeDesc can later overwrite its low WW_TYPEDESC bits.
		/// </summary>
		private int vt_;
		private String? vbalias_;
		private String lookupname_;
		private Type? nullabletype_;
		/// <summary>
		/// Vt of an enum's underlying type; left at 0 for every non-enum type.
		/// </summary>
		private int enumvt_;
		/// <summary>
		/// -1 marks "not computed yet"; InitNullableInfo fills this and nullabletype_ on first use.
		/// </summary>
		private int nullablevt_ = -1;

		/// <summary>
		/// Shared static table of the primitive-like types and their vt codes; this class only
		/// reads it, to find an enum's underlying vt.
		/// </summary>
		static internal readonly Dictionary<Type,int> simpletypes_ = new Dictionary<Type,int>()
		{
			{ typeof(Boolean), WW_BOOL },
			{ typeof(Byte), WW_UINT8 },
			{ typeof(SByte), WW_INT8 },
			{ typeof(Int16), WW_INT16 },
			{ typeof(UInt16), WW_UINT16 },
			{ typeof(Int32), WW_INT32 },
			{ typeof(UInt32), WW_UINT32 },
			{ typeof(Int64), WW_INT64 },
			{ typeof(UInt64), WW_UINT64 },
			{ typeof(Single), WW_SNG },
			{ typeof(Double), WW_DBL },
			{ typeof(Decimal), WW_DEC },
			{ typeof(DateTime), WW_DAT },
			{ typeof(Char), WW_CHAR },
			{ typeof(String), WW_STR },
			{ typeof(Object), WW_BOX },
		};

		/// <summary>
		/// Conversion-check caches keyed by deproxied source type: index 0 holds implicit answers,
		/// index 1 explicit, filled by IsConvertableFrom(INetType, bool).
		/// </summary>
		Dictionary<Type,bool>[] isconvertablefromdict_ = new Dictionary<Type,bool>[] { new Dictionary<Type,bool>(), new Dictionary<Type,bool>() };

		/// <summary>
		/// Computes the deproxied type first, then classifies type_ as enum, other value type,
		/// delegate or object type, in that order of precedence.
		/// </summary>
		internal NetType(NetFactory factory, Type type, int[]? typemap, String lookupname)
		{
			factory_		= factory;
			type_			= type;
			typemap_		= typemap;
			deproxiedtype_	= Deproxy(type_, typemap_);

			if ( type_.IsEnum )
			{
				vt_				= WW_NETENUMTYPE;
				enumvt_			= WW_INT32;
				// Every integral enum underlying type is in simpletypes_, so this lookup sets
				// enumvt_ to the matching integer vt.
				simpletypes_.TryGetValue(type_.GetEnumUnderlyingType(), out enumvt_);
			}
			else if ( type_.IsValueType )
				vt_				= WW_NETRECTYPE;
			else if ( IsDelegate(type_) )
				vt_				= WW_NETDELEGATETYPE;
			else
				vt_				= WW_NETOBJTYPE;

			lookupname_		= lookupname;
		}

		/// <summary>
		/// Used for types with a fixed vt and optional alias; there is no typemap, so
		/// deproxiedtype_ is type_ itself and the lookup name is the assembly-qualified name.
		/// </summary>
		public NetType(NetFactory factory, Type type, int vt, String? vbalias)
		{
			factory_		= factory;
			type_			= type;
			deproxiedtype_	= type_;
			vt_				= vt;
			vbalias_		= vbalias;
			lookupname_		= type.AssemblyQualifiedName!;
		}

		/// <summary>
		/// Maps the interpreter's InvokeKind to reflection flags. WW_StaticInvokeKind selects a
		/// static member, or construction when the name is empty. The low four bits select method
		/// (0), get (1), none (15) or set (anything else). MemberName is normalised from null to
		/// empty.
		/// </summary>
		private static BindingFlags CalcBindingFlags(ref string? MemberName, Int16 InvokeKind)
		{
			// Later code dereferences MemberName with the null-forgiving operator, so it must
			// leave here non-null.
			if ( MemberName == null )
				MemberName = "";

			BindingFlags res;

			// A static call with an empty name becomes pure construction; the check at the next
			// step keeps any access flags off it.
			if ( (InvokeKind & WW_StaticInvokeKind) != 0 )
			{
				// An empty MemberName means we are creating the object itself.
				if ( String.IsNullOrEmpty(MemberName) )
					res = BindingFlags.CreateInstance;
				else
					res = BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
			}
			else
				res = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;

			// Type.InvokeMember rejects CreateInstance combined with the method, property or field
			// access flags, so construction gets none of them.
			if ( (res & BindingFlags.CreateInstance) == 0 )
			{
				switch ( InvokeKind & 15 )
				{
				case WW_MethodInvokeKind:
					res |= BindingFlags.InvokeMethod;
					break;
				case WW_GetInvokeKind:
					// A get also includes InvokeMethod, so a read can bind to a parameterless
					// method as well as to a property or field.
					res |= BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.GetField;
					break;
				case 15:
					break;
				default:
					res |= BindingFlags.SetProperty | BindingFlags.SetField;
					break;
				}
			}

			// OptionalParamBinding lets a call leave out trailing optional parameters.
			return res | BindingFlags.OptionalParamBinding;
		}

		/// <summary>
		/// For extension methods it rebuilds the generic method with deproxied generic arguments.
		/// Otherwise it finds the member at the same position in GetMember(name) on the deproxied
		/// declaring type, so the second "Add" overload on List&lt;_TypeProxy0&gt; maps to the
		/// second "Add" on List&lt;Object&gt;.
		/// </summary>
		static internal MemberInfo Deproxy(MemberInfo memberinfo, int[]? typemap, bool extension=false)
		{
			if ( typemap != null )
			{
				if ( extension )
				{
					// The extension path assumes a MethodInfo; a non-generic method has no generic
					// arguments, so found stays false and the member comes back unchanged.
					MethodInfo info = (MethodInfo)memberinfo;
					Type[] types = info.GetGenericArguments();
					bool found = false;
					for ( int i=0; i<types.Length; ++i )
					{
						var t = types[i];
						Type d = Deproxy(t, typemap);
						if ( d != t )
						{
							types[i] = d;
							found = true;
						}
					}

					if ( found )
					{
						// Reached only when at least one generic argument changed, so the method
						// is generic and GetGenericMethodDefinition is valid here.
						memberinfo = info.GetGenericMethodDefinition().MakeGenericMethod(types);
					}
				}
				else
				{
					Type type = memberinfo.DeclaringType!;
					Type adjust = Deproxy(type, typemap);
					// When no entry of members1 matches, memberinfo is returned unchanged.
					MemberInfo[] members1 = type.GetMember(memberinfo.Name);
					MemberInfo[] members2 = adjust.GetMember(memberinfo.Name);

					for ( int i=0; i<members1.Length; ++i )
					{
						if ( members1[i] == memberinfo )
						{
							memberinfo = members2[i];
							break;
						}
					}
				}
			}

			return memberinfo;
		}

		/// <summary>
		/// Recursive: a proxy becomes Object, and arrays and closed generics are rebuilt only when
		/// something inside them changed, so an unchanged type comes back as the same Type
		/// reference.
		/// </summary>
		static internal Type Deproxy(Type type, int[]? typemap)
		{
			// Deproxying Object doesn't serve any purpose.
			if ( typemap != null && type != typeof(Object) )
			{
				// A proxy type becomes Object, otherwise the array element types
				// and generic arguments are deproxied.
				if ( type.BaseType == typeof(_TypeProxy) )
					type = typeof(Object);
				else if ( type.IsArray )
				{
					Type element = type.GetElementType()!;
					Type deprox = Deproxy(element, typemap);
					if ( deprox != element )
					{
						// MakeArrayType(1) would give a multi-dimensional rank-1 type rather than
						// a vector, so rank 1 uses the parameterless form; for example
						// _TypeProxy0[,] becomes Object[,] and _TypeProxy0[] becomes Object[].
						int rank = type.GetArrayRank();
						if ( rank != 1 )
							type = deprox.MakeArrayType(rank);
						else
							type = deprox.MakeArrayType();
					}
				}
				else if ( type.IsGenericType && !type.IsGenericTypeDefinition )
				{
					// Only closed generics reach here, because a generic definition has open
					// parameters and nothing to deproxy.
					Type origtype = type.GetGenericTypeDefinition();
					Type[] args = type.GetGenericArguments();
					bool found = false;
					for ( int i=0; i<args.Length; ++i )
					{
						var arg = args[i];
						Type deprox = Deproxy(arg, typemap);
						if ( deprox != arg )
						{
							args[i] = deprox;
							found = true;
						}
					}

					if ( found )
						type = origtype.MakeGenericType(args);
				}
			}

			return type;
		}

		/// <summary>
		/// Returns the raw ITypeInfo pointer for type-info index 0 with locale 0, or IntPtr.Zero
		/// when the value is not IDispatch or reports no type info.
		/// </summary>
		private static IntPtr GetTypeInfo(Object value)
		{
			IDispatch? pDisp = value as IDispatch;
			if ( pDisp == null )
				return IntPtr.Zero;

			uint count = 0;
			pDisp.GetTypeInfoCount(ref count);
			if ( count < 1 )
				return IntPtr.Zero;

			IntPtr pTypeInfo = IntPtr.Zero;
			pDisp.GetTypeInfo(0, 0, ref pTypeInfo);
			return pTypeInfo;
		}

		/// <summary>
		/// Searches user-defined conversion operators, on the target type first and then on the
		/// source type. Both the return type and the single parameter type must match exactly.
		/// &amp;&amp; binds tighter than ||, so op_Explicit counts only when explicit is true. For
		/// example, toType Decimal with fromType Int32 finds Decimal's op_Implicit(Int32).
		/// </summary>
		internal static MethodInfo? GetConversionFromMethod(Type toType, Type fromType, bool @explicit)
		{
			foreach ( MethodInfo method in toType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod) )
			{
				if ( method.IsSpecialName && method.ReturnType == toType )
				{
					if ( method.Name == "op_Implicit" || @explicit && method.Name == "op_Explicit" )
					{
						ParameterInfo[] pis = method.GetParameters();
						if ( pis.Length == 1 && pis[0].ParameterType == fromType )
						{
							return method;
						}
					}
				}
			}

			foreach ( MethodInfo method in fromType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod) )
			{
				if ( method.IsSpecialName && method.ReturnType == toType )
				{
					if ( method.Name == "op_Implicit" || @explicit && method.Name == "op_Explicit" )
					{
						ParameterInfo[] pis = method.GetParameters();
						if ( pis.Length == 1 && pis[0].ParameterType == fromType )
						{
							return method;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Arguments are (target, source), like Type.IsAssignableFrom. A source of Object is
		/// accepted for any target. For two interfaces it also accepts the pair when any base
		/// interface of the target is implemented by the source or by one of the source's
		/// interfaces, so ISub:IBase accepts IOther:IBase.
		/// </summary>
		internal static bool IsAssignableFrom(Type target_type, Type source_type)
		{
			if ( source_type == typeof(Object) )
				return true; // all is assignable to variant

			// IsEquivalentTo accepts type-equivalent interop types from different assemblies.
			if ( source_type.IsEquivalentTo(target_type) )
				return true;

			if ( target_type.IsAssignableFrom(source_type) )
				return true;

			// COM interface inheritance does not reflect into .NET.

			if ( false == (target_type.IsInterface && source_type.IsInterface) )
				return false;

			Type[] source_interfaces = source_type.GetInterfaces();
			Type[] target_interfaces = target_type.GetInterfaces();

			foreach ( Type ti in target_interfaces )
			{
				if ( ti.IsAssignableFrom(source_type) )
					return true;

				foreach ( Type si in source_interfaces )
				{
					if ( ti.IsAssignableFrom(si) )
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Checks only attributes declared on the type itself (inherit false).
		/// </summary>
		internal static bool IsCoClass(Type type)
		{
			Object[] attributes = type.GetCustomAttributes(typeof(System.Runtime.InteropServices.CoClassAttribute), false);
			return ( attributes != null && attributes.Length != 0 );
		}

		internal static bool IsComEventInterface(Type type)
		{
			Object[] attributes = type.GetCustomAttributes(typeof(System.Runtime.InteropServices.ComEventInterfaceAttribute), false);
			return ( attributes != null && attributes.Length != 0 );
		}

		/// <summary>
		/// Only user-defined operators count; built-in numeric conversions report false.
		/// </summary>
		internal static bool IsConvertableFrom(Type toType, Type fromType, bool @explicit)
		{
			MethodInfo? method = GetConversionFromMethod(toType, fromType, @explicit);
			return method != null;
		}

		internal static bool IsDelegate(Type type)
		{
			return typeof(Delegate).IsAssignableFrom(type) || typeof(MulticastDelegate).IsAssignableFrom(type);
		}

		internal static bool IsNullableType(Type type)
		{
			return ( Nullable.GetUnderlyingType(type) != null );
		}

		/// <summary>
		/// Only constructors and methods are examined; for any other member kind, or for no
		/// parameters, the result is false.
		/// </summary>
		internal static bool IsParamArray(MemberInfo mi)
		{
			ParameterInfo[]? pis = null;

			switch ( mi.MemberType )
			{
			case MemberTypes.Constructor:
				pis = ((ConstructorInfo)mi).GetParameters();
				break;
			case MemberTypes.Method:
				pis = ((MethodInfo)mi).GetParameters();
				break;
			}

			return (pis != null && pis.Length > 0 && IsParamArray(pis[pis.Length-1]));
		}

		internal static bool IsParamArray(ParameterInfo pi)
		{
			Object[]? attributes = pi.GetCustomAttributes(typeof(System.ParamArrayAttribute), false);
			return ( attributes != null && attributes.Length != 0 );
		}

		/// <summary>
		/// Element-wise comparison; a null map on either side never matches, not even two nulls.
		/// </summary>
		bool IsSameTypeMap(int[]? typemap)
		{
			if ( typemap == null || typemap_ == null || typemap.Length != typemap_.Length )
				return false;
			for ( int i=0; i<typemap.Length; ++i )
			{
				if ( typemap[i] != typemap_[i] )
					return false;
			}
			return true;
		}

		/// <summary>
		/// Non-COM objects pass through unchanged. COM objects are rewrapped as the given type so
		/// members are looked up through that interface. Any failure is swallowed and the input
		/// object is returned.
		/// </summary>
		static internal object? TryComCast(object? obj, Type type)
		{
			if ( obj == null )
				return null;
			try
			{
				if ( false == obj.GetType().IsCOMObject )
					return obj;
				obj = Marshal.CreateWrapperOfType(obj, type);
			}
			catch
			{
			}
			return obj;
		}

		/// <summary>
		/// Replaces each proxy generic argument in the name with "$FendaLin(name=vt)", using the vt
		/// recorded in typemap_ at the index parsed from the proxy's name. Only the first
		/// occurrence of each argument is replaced.
		/// </summary>
		string DeproxyName(string name)
		{
			if ( typemap_ != null )
			{
				foreach ( Type t in type_.GetGenericArguments() )
				{
					// A proxy array argument reads its index from the element type, but the text
					// replaced is the whole array type's assembly-qualified name.
					Type n = t.IsArray ? t.GetElementType()! : t;
					if ( n.BaseType == typeof(_TypeProxy) )
					{
						// Proxy names are "_TypeProxy" followed by the index digits, so
						// "_TypeProxy2" reads typemap_[2].
						int index = int.Parse(n.Name.Substring("_TypeProxy".Length));
						int vt = typemap_[index];
						String vtname = factory_.GetComCallback().GetVTName(vt);
						String newname = "$FendaLin(" + vtname + "=" + vt.ToString() + ")";
						String match = t.AssemblyQualifiedName!;
						int cnt = name.IndexOf(match);
						if ( cnt != -1 )
							name = name.Substring(0, cnt) + newname + name.Substring(cnt + match.Length);
					}
				}
			}
			return name;
		}

		/// <summary>
		/// For value types, nullablevt_ is the underlying type's vt when type_ is
		/// Nullable&lt;T&gt;, else 0. For reference types it is vt_, except that WW_BOX gives 0. It
		/// runs only once because the -1 marker is replaced.
		/// </summary>
		private void InitNullableInfo()
		{
			if ( nullablevt_ == -1 )
			{
				if ( type_.IsValueType )
				{
					nullabletype_	= Nullable.GetUnderlyingType(type_!);
					if ( nullabletype_ == null )
						nullablevt_		= 0;
					else
					{
						var netnullabletype = factory_.FindOrCreateNetType(nullabletype_, null);
						nullablevt_		= netnullabletype.VT();
					}
				}
				else
					nullablevt_ = vt_ == WW_BOX ? 0 : vt_;
			}
		}

		/// <summary>
		/// Picks the reflection type for an argument whose NetType is this one and whose runtime vt
		/// is vt. For example, with this type being Object and typemap {A, B}, vt B yields the
		/// proxy type for index 1. Otherwise the deproxied type is used.
		/// </summary>
		internal Type MapType(int vt, int[]? typemap)
		{
			if ( vt == vt_ )
				return type_;

			// Delegate values are represented by the _Delegate type.
			if ( vt == WW_DELEGATE )
				return typeof(_Delegate);

			// Non array arg and the type is not proxied, so use the map.
			if ( vt != 0 && typemap != null && type_ == typeof(Object) )
			{
				for ( int i=0; i<typemap.Length; ++i )
				{
					if ( vt == typemap[i] )
					{
						return _TypeProxy.GetProxyType(ref i);
					}
				}
			}
			return deproxiedtype_;
		}

		private Type? NullableType
		{
			get
			{
				InitNullableInfo();
				return nullabletype_;
			}
		}

		public String Name()
		{
			// A generic definition has no proxy arguments to rename, so its full name is returned
			// as is.
			if ( type_.IsGenericTypeDefinition )
				return type_.FullName!;

			return DeproxyName(type_.FullName!);
		}

		public int VT()
		{
			return vt_;
		}

		public void SetTypeDesc(int TypeDesc)
		{
			// Keeps the high bits of vt_ and replaces only the low 20 bits (WW_TYPEDESC) with the
			// supplied descriptor.
			vt_ = ( vt_ & ~WW_TYPEDESC ) | ( TypeDesc & WW_TYPEDESC );
		}

		/// <summary>
		/// Abstract types, interfaces included, count as creatable only when a coclass
		/// implementation exists.
		/// </summary>
		public bool Createable()
		{
			return !type_.IsAbstract || NetContext.GetCoClassImplementation(type_) != null;
		}

		public string? vbAlias()
		{
			return vbalias_;
		}

		/// <summary>
		/// Unboxes the target and the arguments, runs InvokeMember_, then passes Args and the
		/// possibly modified values to the factory's CopyBack. Exceptions are not thrown to the
		/// caller: they come back boxed in Ex, and a box of the (null) result is still returned.
		/// </summary>
		public INetBox InvokeMember(INetBox Box, INetContext Context, string MemberName, short InvokeKind, ref INetBox?[]? Args,
			string?[] Names, ref int Hint, ref INetBox Ex)
		{
			// Dynamic objects switch to the optional late-bound path by setting WW_SelfInvokeKind
			// and WW_CallByNameInvokeKind, but only when the factory allows dynamic calls on this
			// member.
			if ( (InvokeKind & WW_LateInvokeKind) != 0 && Box.GetValueRaw() is IDynamicMetaObjectProvider )
			{
				if ( !factory_.IsDynamicAllowed(type_, MemberName) )
					throw new System.Exception("Dynamic method call not allowed.");

				InvokeKind |= WW_SelfInvokeKind | WW_CallByNameInvokeKind;
			}

			Object?[]? values = NetBox.Values(Args);
			Object? target = Box?.GetValueRaw();

			Object? res = null;
			try
			{
				res = InvokeMember_(target, (NetContext?)Context, MemberName, InvokeKind, ref values, Names, ref Hint);
				// Runs only after a call that did not throw.
				if ( Box != null )
					((NetBox)Box).FixIndexedArray();
				factory_.CopyBack(Args, values, -1, false);
			}
			catch (Exception e)
			{
				Ex = factory_.CreateBox(e);
			}

			return factory_.CreateBox(res);
		}

		/// <summary>
		/// Type.InvokeMember takes the named values from the front of its arguments, while the host
		/// passes them last; the values go back in the host's order, by-ref results included.
		/// </summary>
		static Object? InvokeNamed(Type t, string name, BindingFlags bf, Binder binder, Object? target,
			Object?[]? values, ParameterModifier[]? parammods, String?[]? Names)
		{
			// For example, values [a, b, v] with Names ["x"] gives named 1 and positional 2, so
			// Type.InvokeMember receives [v, a, b]; the finally block copies them back as [a, b,
			// v] even when the call throws. An empty Names array also counts as no named
			// arguments.
			int named = values == null || Names == null ? 0 : Names.Length;
			if ( named == 0 )
				return t.InvokeMember(name, bf, binder, target, values, parammods, null, Names);

			int positional = values!.Length - named;
			Object?[] args = new Object?[values.Length];
			Array.Copy(values, positional, args, 0, named);
			Array.Copy(values, 0, args, named, positional);
			try
			{
				return t.InvokeMember(name, bf, binder, target, args, parammods, null, Names);
			}
			finally
			{
				Array.Copy(args, 0, values, positional, named);
				Array.Copy(args, named, values, 0, positional);
			}
		}

		private object? InvokeMember_(Object? Target, NetContext? Context, string? MemberName,
			Int16 InvokeKind, ref Object?[]? values, String?[]? Names, ref int Hint)
		{
			// The optional path is late-bound through CallByName_. It is taken only when
			// WW_CallByNameInvokeKind is set; when WW_SelfInvokeKind is clear, the mode bits are
			// passed through untranslated.
			bool optional = (InvokeKind & WW_CallByNameInvokeKind) != 0;
			bool optionalset = ( optional && (InvokeKind & WW_SelfInvokeKind) == 0 );

			// Compound modes are above WW_SetInvokeKind. values[0] is the right-hand operand and
			// values[1..] are the indices. For example, with values [5, 2], the getter runs with
			// [2], SetOp_ combines its result with 5, values becomes [result, 2], and the call
			// continues as a plain set.
			if ( false == optionalset && (InvokeKind & 15) > WW_SetInvokeKind )
			{
				// Operator assignment: get the current value, apply the operator
				// and let the result.
				Int16 kind = (Int16)((InvokeKind & 0xFFF0) | WW_GetInvokeKind);
				Object?[]? args1 = new Object[0];
				if ( values!.Length > 1 )
				{
					args1 = new Object[values.Length-1];
					for ( int i=0; i<args1.Length; ++i )
						args1[i] = values[i+1];
				}
				// A separate hint keeps the nested get from overwriting the caller's cached Hint.
				int hint = 0;
				object? o = InvokeMember_(Target, Context, MemberName, kind, ref args1, Names, ref hint);
				Utility.SetOp_(InvokeKind & 15, ref o, values[0]);
				values[0] = o;
				InvokeKind = (Int16)((InvokeKind & 0xFFF0) | WW_SetInvokeKind);
			}

			Exception? last_exception = null;

			Object? result = null;

			if ( optional )
			{
				try
				{
					int mode = InvokeKind & 15;

					if ( false == optionalset )
					{
						switch ( InvokeKind & 15 )
						{
						case WW_MethodInvokeKind:
							mode = 1; // method
							break;
						case WW_GetInvokeKind:
							mode = 2; // get
							break;
						case WW_SetInvokeKind:
							mode = 4; // let
							break;
						default:
							throw new Exception("Internal error, invalid InvokeKind");
						}
					}

					// A null argument array is passed to CallByName_ as an empty array.
					if ( values == null )
						result = Utility.CallByName_(Target, MemberName, mode, Array.Empty<Object>());
					else
						result = Utility.CallByName_(Target, MemberName, mode, values);
				}
				catch (Exception e)
				{
					// Errors are held and rethrown once, at the end of the method.
					last_exception = e;
				}
			}
			else
			{
				Type t = deproxiedtype_;

				BindingFlags bf = CalcBindingFlags(ref MemberName, InvokeKind);

				if ( (bf & BindingFlags.CreateInstance) != 0 )
				{
					// Construction of an interface or abstract type is redirected to its coclass
					// implementation.
					Type? coclass = NetContext.GetCoClassImplementation(t);
					if ( coclass != null )
						t = coclass;
				}

				// An instance call with no target fails before any lookup.
				if ( (InvokeKind & WW_StaticInvokeKind) == 0 && Target == null )
					throw new NullReferenceException();

				// With WW_SimpleInvokeKind, only enums or types that have a public field with that
				// exact name are accepted.
				if ( (InvokeKind & WW_SimpleInvokeKind) != 0 && false == t.IsEnum && t.GetField(MemberName!) == null )
					throw new Exception("Not a constant type.");

				Array? targetarray = null;
				// An empty member name on an array target means element access, handled after the
				// search loop.
				if ( MemberName == null || MemberName.Length == 0 )
					targetarray = Target as Array;

				ParameterModifier[]? parammods = null;
				if ( values != null && values.Length != 0 )
				{
					// We need to have *something* specified as ParameterModifier, otherwise it doesn't matter
					// whether the passed parameter is a ByRef or not, ByRefs don't get set.
					// To do this we create a ParameterModifier site to hold the ByRef info.
					parammods = new ParameterModifier[] { new ParameterModifier(values.Length) };
					for ( int i=0; i<values.Length; ++i )
						parammods[0][i] = true;
				}

				bool retry = false;
				Exception? retry_exception = null;

				// Hint caches which step succeeded last time. int.MaxValue means an extension
				// method (set further down), so the type search is skipped. Hint curr_hint-1 means
				// a direct call on that queued type, and curr_hint means the
				// get-then-default-member fallback. For example, direct success on the first type
				// stores 1. A fallback success there stores 2, so the next call skips the direct
				// attempt because 1+1 equals 2, not 2+1, and goes straight to the fallback.
				if ( Hint == int.MaxValue )
				{
					retry = true;
				}
				else if ( targetarray == null )
				{
					int curr_hint = 0;
					bool isinterface = t.IsInterface;
					Queue<Type> tqueue = new Queue<Type>();

					tqueue.Enqueue(t);
					while ( tqueue.Count > 0 )
					{
						// Each queued type uses two hint slots: odd for a direct call, even for
						// the fallback.
						curr_hint = curr_hint + 2;
						t = tqueue.Dequeue();

						// The allow check is repeated for every type searched, but only when there
						// is a target.
						if ( Target != null && false == factory_.IsDynamicAllowed(t, MemberName!) )
							throw new System.Exception("Dynamic method call not allowed.");

						_Binder binder = new _Binder(factory_, t, typemap_);
	
						targetarray = null;
						retry = false;
						// A cached hint that points at some other step skips the direct attempt on
						// this type.
						if ( Hint > 0 && (Hint+1) != curr_hint )
						{
							retry = true;
						}
						else
						{
							try
							{
								if ( t.IsValueType && Target != null )
								{
									ValueType st = (ValueType)Target;
									result = InvokeNamed(t, MemberName!, bf, binder, st, values, parammods, Names);
									last_exception = null;
									retry_exception = null;
									Target = st;
								}
								else
								{
									// COM targets are rewrapped as the current queue type so the
									// member is resolved on that interface.
									Target = TryComCast(Target, t);
									result = InvokeNamed(t, MemberName!, bf, binder, Target, values, parammods, Names);
									last_exception = null;
									retry_exception = null;
								}
							}
							catch (MissingMethodException e)
							{
								retry_exception = e;
								retry = true;
							}
							catch (COMException e)
							{
								if ( e.ErrorCode == unchecked((int)0x80020006) )
								{
									retry_exception = e;
									retry = true;
								}
								else
									last_exception = e;
							}
							catch (TargetInvocationException e)
							{
								// A TargetInvocationException with an inner exception reports the
								// inner exception, which is the one the member itself threw.
								if ( e.InnerException != null )
									last_exception = e.InnerException;
								else if ( last_exception == null && t.IsImport )
								{
									retry_exception = e;
									retry = true;
								}
								else
									last_exception = e;
							}
							catch (TargetException e)
							{
								if ( t.IsImport )
								{
									retry_exception = e;
									retry = true;
								}
								else
									last_exception = e;
							}
							catch (ArgumentException e)
							{
								retry_exception = e;
								retry = true;
							}
							catch (Exception e)
							{
								last_exception = e;
							}

							// A direct success and a final error both record this type's direct
							// step in Hint.
							if ( false == retry )
								Hint = curr_hint-1;
						}

						if ( retry )
						{
							// The fallback runs only when there are arguments and the hint is
							// unset or names this step. An array result is left in targetarray so
							// the arguments are used as indices after the loop.
							if ( Hint == 0 || Hint == curr_hint )
							{
								if ( values != null && values.Length > 0 )
								{
									retry = false;

									BindingFlags getflags =
										BindingFlags.IgnoreCase |
										BindingFlags.Instance |
										BindingFlags.Public |
										BindingFlags.FlattenHierarchy |
										BindingFlags.InvokeMethod |
										BindingFlags.GetField |
										BindingFlags.GetProperty |
										BindingFlags.OptionalParamBinding;

									try
									{
										// Get the member without arguments, then apply the arguments
										// to the default member of the result.
										Target = TryComCast(Target, t);
										Object? obj = t.InvokeMember(MemberName!, getflags, binder, Target, null, null, null, null);
										try
										{
											targetarray = obj as Array;
											if ( targetarray == null )
											{
												Type vt = obj!.GetType();
												_Binder vbinder = new _Binder(factory_, vt, typemap_);
												result = InvokeNamed(vt, "", bf, vbinder, obj, values, parammods, Names);
												last_exception = null;
												retry_exception = null;
											}
										}
										catch (TargetInvocationException e)
										{
											if ( e.InnerException != null )
												last_exception = e.InnerException;
											else if ( last_exception != null )
												last_exception = e;
										}
										catch
										{
											// A failure other than TargetInvocationException on
											// the default member reports the exception from the
											// direct attempt instead.
											last_exception = retry_exception;
										}
									}
									catch (MissingMethodException e)
									{
										last_exception = e;
										retry_exception = e;
										retry = true;
									}
									catch (COMException e)
									{
										if ( e.ErrorCode == unchecked((int)0x80020006) )
										{
											last_exception = e;
											retry_exception = e;
											retry = true;
										}
										else
											last_exception = retry_exception;
									}
									catch (TargetInvocationException e)
									{
										if ( e.InnerException == null && t.IsImport )
										{
											last_exception = e;
											retry_exception = e;
											retry = true;
										}
										else
											last_exception = e;
									}
									catch (TargetException e)
									{
										if ( t.IsImport )
										{
											last_exception = e;
											retry_exception = e;
											retry = true;
										}
										else
											last_exception = e;
									}
									catch
									{
										last_exception = retry_exception;
									}
	
									// Hint records the fallback step even when that step ended in
									// a final exception.
									if ( false == retry )
										Hint = curr_hint;
								}
							}
						}

						// The search stops at the first non-retry result or once it has reached
						// the cached hint's step. Only interface or COM types add their visible,
						// non-event base interfaces.
						if ( false == retry || ((Hint > 0) && (curr_hint >= Hint)) )
							break;
						else if ( t.IsInterface || t.IsCOMObject )
						{
							foreach ( Type it in t.GetInterfaces() )
							{
								if ( it.IsVisible && false == IsComEventInterface(it) )
									tqueue.Enqueue(it);
							}
						}

						// Once every interface of an interface type has been tried, Object is
						// queued once so its members can still be found.
						if ( isinterface && tqueue.Count == 0 )
						{
							isinterface = false;
							tqueue.Enqueue(typeof(Object));
						}
					}
				}

				if ( targetarray != null )
				{
					// The leading values are indices, and a set takes its new value last. For
					// example, a set with [1, 2, "x"] writes "x" at [1, 2], and a get with [3]
					// reads index [3].
					bool setter = ( InvokeKind & 15 ) == WW_SetInvokeKind;
					// A set that supplies only the value, or no values at all, has no index; the
					// earlier retry exception is reported, or an ArgumentException if there was
					// none.
					if ( values == null || ( setter && values.Length == 1 ) )
					{
						last_exception = retry_exception;
						if ( last_exception == null )
							throw new ArgumentException();
					}
					else
					{
						int cnt = values.Length-1;
						if ( setter )
							--cnt;
						int[] indices = new int[cnt+1];
						for ( int j=0; j<indices.Length; ++j )
							indices[j] = Utility.CInt_(values[j]);

						if ( setter )
						{
							Object? obj = values[values.Length-1];
							if ( obj != null )
							{
								Type arreltype = targetarray.GetType().GetElementType()!;
								// Convert.ChangeType also allows narrowing, such as a Double into
								// an Int32 element, which Array.SetValue alone would reject.
								if ( arreltype.IsPrimitive )
									obj = Convert.ChangeType(obj, arreltype);
							}
							targetarray.SetValue(obj, indices);
						}
						else
							result = targetarray.GetValue(indices);
					}
				}
				else if ( retry && Context != null )
				{
					// Extension methods are tried only when there is no cached hint or the cached
					// hint already was an extension method.
					if ( Hint == 0 || Hint == int.MaxValue )
					{
						// Try extension methods, except for creation and dynamic calls.
						if ( (InvokeKind & WW_StaticInvokeKind) == 0 && (InvokeKind & WW_LateInvokeKind) == 0 )
						{
							Type[] paramtypes = new Type[0];
							if ( values != null )
							{
								paramtypes = new Type[values.Length];
								for ( int i=0; i<values.Length; ++i )
									paramtypes[i] = values[i] == null ? typeof(Object) : values[i]!.GetType();
							}

							// The search uses type_ itself, or the target's runtime array type
							// when type_ is plain Array.
							t = type_;

							Object? target = Target;
							if ( t == typeof(Array) && target != null )
								t = target.GetType();

							_SearchCriteria criteria = new _SearchCriteria(paramtypes, null, true, null, false, false);

							MethodInfo? xm = null;

							// The factory's feature bit chooses between ranking all context
							// candidates with FindBest and the context's single-method lookup.
							if ( false == factory_.IsSpecial(FeatureSpecial9_bit) )
							{
								MemberInfo[] xms = Context.GetExtensionMethods(t, MemberName!).ToArray();
								xm = (MethodInfo?)(criteria.FindBest(xms).Item1);
							}
							else
								xm = Context.GetExtensionMethod(t, MemberName!, paramtypes, 0);

							if ( xm != null )
							{
								// Caching int.MaxValue makes later calls skip the type search and
								// come straight here.
								Hint = int.MaxValue;
								retry = false;
								int paramcnt = values == null ? 0 : values.Length;
								// Slot 0 is the instance and later slots take the caller's values,
								// with missing trailing ones filled from defaults. For example,
								// M(this T x, int a, int b = 7) called with [3] gets [target, 3,
								// 7].
								Object?[] tvalues = new Object[xm.GetParameters().Length];
								tvalues[0] = target;
								// Missing trailing arguments get their default values.
								for ( int i=1; i<tvalues.Length; ++i )
									tvalues[i] = i<=paramcnt ? values![i-1] : xm.GetParameters()[i].DefaultValue;

								bf = BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod |
									BindingFlags.GetField | BindingFlags.GetProperty;

								Type ttype = xm.GetParameters()[0].ParameterType;
								_Binder tbinder = new _Binder(factory_, ttype, typemap_);
								try
								{
									result = xm.Invoke(null, bf, tbinder, tvalues!, null);
									last_exception = null;
								}
								catch (MissingMethodException)
								{
									retry = true;
								}
								catch (Exception e)
								{
									last_exception = e;
								}

								// Copies by-ref results back into the caller's argument positions.
								for ( int i=1; i<=paramcnt; ++i )
									values![i-1] = tvalues[i];
							}
						}
					}
				}

				// A search that found nothing and recorded no error is reported as a missing
				// member of type_.
				if ( retry && last_exception == null )
					throw new MissingMethodException(type_.Name, MemberName!);
			}
			if ( last_exception != null )
				throw last_exception;

			return result;
		}

		public String Keywords()
		{
			return "";
		}

		/// <summary>
		/// Filters a candidate by the parameter-mask bits of InvokeKind. A property uses its
		/// getter's parameters, or its setter's when there is no getter. For extensions, the
		/// leading this-parameter is not counted.
		/// </summary>
		internal static bool Invokable(MemberInfo? mi, short InvokeKind, bool extension)
		{
			if ( mi == null )
				return false;
			if ( (InvokeKind & WW_ParamMaskInvokeKind) == WW_NonParamInvokeKind )
				return true;

			ParameterInfo[]? pis = null;
			switch ( mi.MemberType )
			{
			case MemberTypes.Constructor:
				pis = ((ConstructorInfo)mi).GetParameters();
				break;
			case MemberTypes.Method:
				pis = ((MethodInfo)mi).GetParameters();
				break;
			case MemberTypes.Property:
				PropertyInfo pi = (PropertyInfo)mi;
				MethodInfo? accessor = pi.GetGetMethod();
				if ( accessor == null )
					accessor = pi.GetSetMethod();
				if ( accessor != null )
					pis = accessor.GetParameters();
				break;
			}

			switch ( InvokeKind & WW_ParamMaskInvokeKind )
			{
			case WW_NoParamInvokeKind:
				return ( false == HasParams(mi, pis, extension) );
			case WW_AnyParamInvokeKind:
				return HasParams(mi, pis, extension);
			case WW_RequireParamInvokeKind:
				return RequiresParams(mi, pis, extension);
			case WW_DictionaryParamInvokeKind:
				return HasParams(mi, pis, extension);
			}
			return false;
		}

		/// <summary>
		/// For example, an extension method whose only parameter is the this-parameter has no
		/// parameters here.
		/// </summary>
		internal static bool HasParams(MemberInfo? mi, ParameterInfo[]? pis, bool extension)
		{
			int start = extension ? 1 : 0;
			return ( pis != null && pis.Length > start );
		}

		/// <summary>
		/// True when the first real parameter is not optional; no parameters at all gives false.
		/// </summary>
		internal static bool RequiresParams(MemberInfo? mi, ParameterInfo[]? pis, bool extension)
		{
			int start = extension ? 1 : 0;
			if ( pis == null || pis.Length <= start )
				return false;

			if ( start == pis.Length && IsParamArray(mi!) )
				return false;

			return !(pis[start]!.IsOptional);
		}

		/// <summary>
		/// Resolves the call before it runs. A missing context or a dynamic type gives a late-bound
		/// null. Otherwise it tries a parameterless property or field, then methods, constructors
		/// or default members together with extension methods, and, under the feature bit, a single
		/// extension lookup that takes precedence.
		/// </summary>
		public INetMember? Validate(INetContext Context, String? MemberName, Int16 InvokeKind, INetType?[]? NetTypes,
			int[]? VTs, String?[]? Names, int GenericCount, ref bool LateBound)
		{
			if ( Context == null )
			{
				LateBound = true;
				return null;
			}

			if ( typeof(IDynamicMetaObjectProvider).IsAssignableFrom(type_) )
			{
				LateBound = true;
				return null;
			}

			LateBound = false;

			NetMember? result = null;

			BindingFlags bf = CalcBindingFlags(ref MemberName, InvokeKind);

			bool checkparams = false;

			switch ( InvokeKind & WW_ParamMaskInvokeKind )
			{
			case WW_AnyParamInvokeKind:
				checkparams = true;
				break;
			case WW_RequireParamInvokeKind:
				checkparams = true;
				break;
			case WW_DictionaryParamInvokeKind:
				checkparams = true;
				break;
			}

			// Without arguments, check properties and fields first.
			if ( GenericCount == 0 && false == checkparams &&
				((bf & (BindingFlags.GetProperty | BindingFlags.SetProperty)) != 0) && NetTypes == null )
			{
				PropertyInfo? pim = null;
				try
				{
					// Type.GetProperty throws on ambiguous names, which the empty catch swallows.
					// The accessor's static-ness must also match the flags, so a static property
					// is not bound as an instance one.
					pim = type_.GetProperty(MemberName!, bf & (~BindingFlags.FlattenHierarchy));
					if ( pim != null && pim.GetIndexParameters().Length == 0 )
					{
						MethodInfo? pimaccessor = pim.GetGetMethod();
						if ( pimaccessor == null )
							pimaccessor = pim.GetSetMethod();

						if ( pimaccessor != null && pimaccessor.IsStatic == ((bf & BindingFlags.Static) != 0) )
							result = new NetMember(factory_, type_, typemap_, pim);
					}
				}
				catch
				{
				}
				// A field is tried only when no property of that name was found, not when the
				// property existed but was indexed or didn't fit.
				if ( pim == null )
				{
					FieldInfo? fim = type_.GetField(MemberName!, bf);
					if ( fim != null )
						result = new NetMember(factory_, type_, typemap_, fim);
				}
			}

			if ( result == null )
			{
				Type t = type_;
				Type[] paramtypes = new Type[0];
				if ( NetTypes != null )
				{
					paramtypes = new Type[NetTypes.Length];
					for ( int i=0; i<NetTypes.Length; ++i )
						if ( NetTypes[i] != null )
							paramtypes[i] = ((NetType)NetTypes[i]!).MapType(VTs![i], typemap_);
				}

				Type[]? generictypes = null;
				// A name like "Foo`2" asks for an explicit generic arity. GetMember instantiates
				// the candidates, the name is cut back to "Foo", and the first candidate's generic
				// arguments are used.
				int backtick = MemberName!.IndexOf('`');
				if ( backtick != -1 )
				{
					MemberInfo[] mis = GetMember(type_, MemberName!, ((InvokeKind & WW_StaticInvokeKind) != 0));
					if ( mis.Length != 0 )
					{
						MemberName = MemberName!.Substring(0, backtick);
						generictypes = ((MethodInfo)(mis[0])).GetGenericArguments();
						GenericCount = generictypes.Length;
					}
				}
				else if ( GenericCount > 0 )
				{
					// If the type is know we just get the generic arguments here.
					// We do not need to infer them.
					generictypes = new Type[GenericCount];
					int start = paramtypes.Length - GenericCount;
					for ( int i=0; i<GenericCount; ++i )
					{
						generictypes[i] = paramtypes[start];
						++start;
					}
					Array.Resize(ref paramtypes, paramtypes.Length-GenericCount);
				}

				Tuple<System.Reflection.MemberInfo?, int> best_extension = new Tuple<System.Reflection.MemberInfo?, int>(null, 0);

				// Extension methods for creation just cause too much trouble.
				if ( (bf & BindingFlags.CreateInstance) != 0 )
				{
					bf |= BindingFlags.Public | BindingFlags.Instance;

					Type? coclass = NetContext.GetCoClassImplementation(t);
					if ( coclass != null )
						t = coclass;
				}
				else
				{
					var xm = ((NetContext)Context).GetExtensionMethods(t, MemberName!);
					if ( xm.Count > 0 )
					{
						bool strictenum = (InvokeKind & WW_StrictEnumInvokeKind) != 0;
						var criteria = new _SearchCriteria(paramtypes, generictypes, true, Names, strictenum, checkparams);
						MemberInfo[] xms = xm.ToArray();
						best_extension = criteria.FindBest(xms);
					}
				}

				// For a set, the last argument is the assigned value, so it is dropped before
				// matching signatures.
				if ( (bf & (BindingFlags.SetField | BindingFlags.SetProperty)) != 0 )
					Array.Resize(ref paramtypes, paramtypes.Length-1);

				result = Validate(best_extension, t, MemberName!, bf, paramtypes, generictypes, Names, InvokeKind, ref LateBound);

				if ( factory_.IsSpecial(FeatureSpecial9_bit) && Context != null && ((InvokeKind & WW_StaticInvokeKind) == 0) && (InvokeKind & WW_LateInvokeKind) == 0 )
				{
					var xminfo = ((NetContext)Context).GetExtensionMethod(deproxiedtype_, MemberName!, paramtypes, InvokeKind);
					if ( xminfo != null )
					{
						int warnings = 0;
						if ( Names != null )
							warnings = NetTypes!.Length - Names.Length; // arg count
						return new NetMember(factory_, xminfo.DeclaringType!, typemap_, xminfo, true, warnings, Names);
					}
				}
			}

			// The nested Validate sets LateBound when the search type is Object, and then no
			// member is returned.
			return LateBound ? null : result;
		}

		/// <summary>
		/// Breadth-first search over t, its interfaces and finally Object. A member found on a type
		/// wins when its score is at least the best extension's score. Constructors, default
		/// members and the no-parameter chain are tried only when no explicit generic arguments are
		/// needed.
		/// </summary>
		NetMember? Validate(Tuple<System.Reflection.MemberInfo?, int> best_extension, Type t, String MemberName, BindingFlags bf,
			Type?[]? argtypes, Type[]? generictypes, String?[]? Names, Int16 InvokeKind, ref bool LateBound)
		{
			LateBound = ( t == typeof(object) );

			if ( LateBound )
				return null;

			bool isinterface = t.IsInterface;
			Queue<Type> tqueue = new Queue<Type>();

			tqueue.Enqueue(t);

			bool nocheck	= false;
			bool restrict	= false;
			bool mustcheck	= false;

			// CheckParam turns off the final argument error. Any, Require and Dictionary restrict
			// matching, and Any or Require also block the no-parameter fallback.
			switch ( InvokeKind & WW_ParamMaskInvokeKind )
			{
			case WW_CheckParamInvokeKind:
				nocheck = true;
				break;
			case WW_AnyParamInvokeKind:
				restrict	= true;
				mustcheck	= true;
				break;
			case WW_RequireParamInvokeKind:
				restrict	= true;
				break;
			case WW_DictionaryParamInvokeKind:
				restrict	= true;
				break;
			}

			bool strictenum = (InvokeKind & WW_StrictEnumInvokeKind) != 0;
			_SearchCriteria criteria = new _SearchCriteria(argtypes, generictypes, false, Names, strictenum, restrict);

			bool anypossible = false;
			while ( tqueue.Count > 0 )
			{
				t = tqueue.Dequeue();

				MemberInfo[]? found = criteria.Search(t, MemberName, bf);

				if ( criteria.AnyPossible )
					anypossible = true;

				if ( found != null && found.Length != 0 )
				{
					Tuple<System.Reflection.MemberInfo?, int> best = criteria.FindBest(found);
					if ( best.Item2 >= best_extension.Item2 )
					{
						MemberInfo? minfo = best.Item1;
						// A best-match result with no member ends the type search, leaving the
						// extension method or the argument error.
						if ( minfo == null )
							break;
						int warnings = 0;
						if ( Names != null )
							warnings = argtypes!.Length - Names.Length; // arg count
						return new NetMember(factory_, t, typemap_, minfo, false, warnings, Names);
					}
				}

				if ( false == criteria.NeedGeneric )
				{
					if ( (bf & BindingFlags.CreateInstance) != 0 )
					{
						MemberInfo[] constructors = t.GetConstructors();
						MemberInfo? info = criteria.FindBest(constructors).Item1;
						if ( info == null )
							break;
						int warnings = 0;
						if ( Names != null )
							warnings = argtypes!.Length - Names.Length; // arg count
						return new NetMember(factory_, t, typemap_, info, false, warnings, Names);
					}
					else if ( String.IsNullOrEmpty(MemberName) )
					{
						MemberInfo[] defaultmembers = t.GetDefaultMembers();
						MemberInfo? info = criteria.FindBest(defaultmembers).Item1;
						if ( info != null )
						{
							int warnings = 0;
							if ( Names != null )
								warnings = argtypes!.Length - Names.Length; // arg count
							return new NetMember(factory_, t, typemap_, info, false, warnings, Names);
						}
					}
					else if ( mustcheck == false && restrict == false )
					{
						Type? parentt = null;
						// No-parameter chain: a member called without arguments whose result's
						// default member takes the arguments. It is validated on the result type
						// with an empty name, and MemberInfo1 records the first member.
						MemberInfo? info = factory_.NoParamMember(t, typemap_, bf, MemberName, ref parentt);
						if ( info != null )
						{
							Tuple<System.Reflection.MemberInfo?, int> emptyextension = new Tuple<System.Reflection.MemberInfo?, int>(null, 0);
							NetMember? foundnoparam = Validate(emptyextension, parentt!, "", bf, criteria.ArgTypes, null, Names, InvokeKind, ref LateBound);
							if ( LateBound )
								return null;
							if ( foundnoparam != null )
							{
								foundnoparam.MemberInfo1 = info;
								return foundnoparam;
							}
						}
					}
				}

				if ( t.IsInterface )
				{
					foreach ( Type it in t.GetInterfaces() )
					{
						if ( it.IsVisible && false == IsComEventInterface(it) )
							tqueue.Enqueue(it);
					}
				}

				if ( isinterface && tqueue.Count == 0 )
				{
					isinterface = false;
					tqueue.Enqueue(typeof(Object));
				}
			}

			// The extension method is reported against the last type that was searched.
			if ( best_extension.Item1 != null )
			{
				MemberInfo info = best_extension.Item1!;
				int warnings = 0;
				if ( Names != null )
					warnings = argtypes!.Length - Names.Length; // arg count
				return new NetMember(factory_, t, typemap_, info, true, warnings, Names);
			}

			// Candidates with this name existed but none fitted, which is reported as an argument
			// error unless checking is disabled by WW_CheckParamInvokeKind.
			if ( anypossible && false == nocheck )
				throw new ArgumentException("Wrong number of parameters or a parameter type mismatch.");

			return null;
		}

		/// <summary>
		/// Equal vt codes match. When either side is proxied, the deproxied types must be
		/// assignable and the typemaps identical. Otherwise normal assignability applies, or, for
		/// an imported coclass, any of its non-event interfaces.
		/// </summary>
		public bool IsA(INetType NetType)
		{
			if ( NetType == null )
				return false;

			if ( vt_ == NetType.VT() )
				return true;

			Type? extype = (NetType as NetType)?.type_;
			Type extypeval = ((NetType)NetType).deproxiedtype_;

			if ( (ReferenceEquals(type_, deproxiedtype_) == false) || (extype != extypeval) )
			{
				if ( extypeval.IsAssignableFrom(deproxiedtype_) == false )
					return false;
				return IsSameTypeMap(((NetType)NetType).typemap_);
			}

			if ( extype!.IsAssignableFrom(type_) )
				return true;

			if ( extype.IsImport &&
				 IsCoClass(extype) )
			{
				foreach ( Type t in extype.GetInterfaces() )
				{
					if ( IsComEventInterface(t) )
						continue;

					if ( t.IsAssignableFrom(type_) )
						return true;
				}
			}

			return false;
		}

		public String AssemblyQualifiedName()
		{
			if ( type_.IsGenericTypeDefinition )
				return type_.AssemblyQualifiedName!;

			return DeproxyName(type_.AssemblyQualifiedName!);
		}

		/// <summary>
		/// Boxes the deproxied System.Type, after checking the factory's allow-list.
		/// </summary>
		public INetBox BoxedType()
		{
			if ( false == factory_.IsTypeAllowed(type_) )
				throw new Exception("Type " + type_.FullName + " is not allowed.");

			return factory_.CreateBox(deproxiedtype_);
		}

		/// <summary>
		/// A value already of the deproxied type comes back in the same box, and a ComProxy is
		/// unwrapped for object types. CTYPE tries, in order: a dynamic conversion, an enum,
		/// op_Implicit (explicit is false), value-type conversion with IntPtr and UIntPtr going
		/// through long and ulong, and the factory cast. DIRECT and TRY differ only in Cast's last
		/// flag. Any other castop gives null.
		/// </summary>
		public INetBox? BoxCast(INetBox Box, short castop)
		{
			object? res = NetBox.Value(Box);

			if ( res == null )
				return null;

			Type tt = res.GetType();

			if ( tt == deproxiedtype_ )
				return Box;
			if ( vt_ == WW_NETOBJTYPE )
			{
				if ( res is ComProxy cp )
					return factory_.CreateBox(cp.MacroObj());
			}
			switch ( castop )
			{
			case WW_CAST_CTYPE: // implicit
				// A Nullable<T> target converts to T.
				Type? type = NullableType;
				if ( type == null )
					type = deproxiedtype_;
				else if ( res == null )
					return null;

				if ( Box.IsDynamic() )
				{
					try
					{
						res = Utility.CTypeDynamic_(res, type);
						return factory_.CreateBox(res);
					}
					catch {}
				}

				if ( type.IsEnum )
				{
					res = Enum.ToObject(type, res);
					return factory_.CreateBox(res);
				}

				MethodInfo? explicitmi = GetConversionFromMethod(type, tt, false);
				if ( explicitmi != null )
					return factory_.CreateBox(explicitmi.Invoke(null, new[] { res }));

				if ( type.IsValueType )
				{
					if ( type == typeof(IntPtr) )
						res = new IntPtr(Utility.CLng_(res));
					else if ( type == typeof(UIntPtr) )
						res = new UIntPtr(Utility.CULng_(res));
					else
						res = Convert.ChangeType(res, type);
					return factory_.CreateBox(res);
				}
				return factory_.CreateBox(factory_.Cast(res, type, typemap_, tt, true));
			case WW_CAST_DIRECT: // explicit
				return factory_.CreateBox(factory_.Cast(res, deproxiedtype_, typemap_, tt, true));
			case WW_CAST_TRY: // try
				return factory_.CreateBox(factory_.Cast(res, deproxiedtype_, typemap_, tt, false));
			}

			return null;
		}

		public void RedimArray(INetBox Box, int[] Lengths)
		{
			object? oldarray = NetBox.Value(Box);
			// Here deproxiedtype_ is the element type. For example, growing a 2x3 array to 3x3
			// copies 6 elements; the old index advances with the first dimension fastest, starting
			// at zero, and each element is written to the same index in the new array.
			Array? arr = Array.CreateInstance(deproxiedtype_, Lengths);

			if ( oldarray != null )
			{
				Array? oarr = (Array)oldarray;
				// Only the smaller of the two element counts is copied.
				int total = arr.Length;
				int ototal = oarr.Length;
				if ( ototal < total )
				{
					total = ototal;
				}
				int rank = oarr.Rank;
				int[] index = new int[rank];

				for ( int i=1; i<=total; ++i )
				{
					arr.SetValue(oarr.GetValue(index), index);
					for ( int j=0; j<rank; ++j )
					{
						if ( index[j] < oarr.GetUpperBound(j) )
						{
							++index[j];
							break;
						}
						index[j] = 0;
					}
				}
			}

			Box.SetValue(arr);
		}

		public INetBox ManageNetDelegates(ref INetBox? Box, IntPtr ComDelegate, INetBox EventBox)
		{
			Dictionary<_DelegateTarget,_DelegateWrapper>? table = null;

			// The delegate table is created in Box on the first call. After that, one wrapper per
			// (type_, ComDelegate) pair is reused, and EventBox is read only when a wrapper is
			// created.
			if ( Box == null )
			{
				table = new Dictionary<_DelegateTarget,_DelegateWrapper>();
				Box = factory_.CreateBox(table);
			}
			else
				table = (Dictionary<_DelegateTarget,_DelegateWrapper>?)NetBox.Value(Box);

			_DelegateTarget target = new _DelegateTarget(type_, ComDelegate);
			_DelegateWrapper? wrapper = null;
			if ( false == table!.TryGetValue(target, out wrapper) )
			{
				Object? Event = NetBox.Value(EventBox);
				wrapper = new _DelegateWrapper(factory_, target, Event);
				table.Add(target, wrapper);
			}

			return factory_.CreateBox(wrapper);
		}

		public INetType CreateArrayType(int Rank)
		{
			// Rank 1 uses the parameterless form to get a vector rather than a multi-dimensional
			// rank-1 array.
			Type arraytype = Rank == 1 ? type_.MakeArrayType() : type_.MakeArrayType(Rank);
			return factory_.GetNetType(arraytype);
		}

		public string LookupName()
		{
			return lookupname_;
		}

		public int NullableVT()
		{
			InitNullableInfo();
			return nullablevt_;
		}

		public INetBox GetEventInfo(string EventName)
		{
			BindingFlags bf =
				BindingFlags.IgnoreCase |
				BindingFlags.Instance |
				BindingFlags.Static |
				BindingFlags.Public |
				BindingFlags.FlattenHierarchy;

			// Looks at the type first, then at its visible interfaces in order; the first match
			// wins, and a miss boxes a null EventInfo.
			EventInfo? ei = type_.GetEvent(EventName, bf);
			if ( ei == null )
			{
				foreach ( Type it in type_.GetInterfaces() )
				{
					if ( false == it.IsVisible )
						continue;
					ei = it.GetEvent(EventName, bf);
					if ( ei != null )
						break;
				}
			}

			if ( ei != null && false == factory_.IsMemberAllowed(type_, ei) )
				throw new Exception("Event not allowed");

			return factory_.CreateBox(ei);
		}

		public bool IsInterface()
		{
			return type_.IsInterface;
		}

		public INetType? GetInterface(int Index)
		{
			if ( Index < 0 || Index >= type_.GetInterfaces().Length )
				return null;
			// Interfaces are wrapped without the typemap.
			return factory_.FindOrCreateNetType(type_.GetInterfaces()[Index], null);
		}

		/// <summary>
		/// A name with a backtick selects generic methods of that arity. For example, "Foo`2"
		/// splices "`2" into System.Tuple's assembly-qualified name before the first comma, loads
		/// Tuple&lt;T1,T2&gt;, and instantiates each generic "Foo" with its open parameters.
		/// Methods of another arity throw in MakeGenericMethod and are skipped.
		/// </summary>
		internal static MemberInfo[] GetMember(Type t, string proc, bool isstatic)
		{
			BindingFlags bf =
				BindingFlags.IgnoreCase |
				BindingFlags.Public |
				BindingFlags.FlattenHierarchy;

			if ( isstatic )
				bf |= BindingFlags.Static;
			else
				bf |= BindingFlags.Instance;

			int backtick = proc.IndexOf('`');
			if ( backtick == -1 )
				return t.GetMember(proc, bf);

			Type tupletype = typeof(Tuple);
			string tuplename = tupletype.AssemblyQualifiedName!;
			int comma = tuplename.IndexOf(",");
			tuplename = tuplename.Substring(0, comma) + proc.Substring(backtick) + tuplename.Substring(comma);
			tupletype = Type.GetType(tuplename)!;

			List<MemberInfo> results = new List<MemberInfo>();
			var memberinfos = t.GetMember(proc.Substring(0,backtick), bf);
			foreach ( var memberinfo in memberinfos )
			{
				if ( memberinfo.MemberType == MemberTypes.Method )
				{
					var method = (MethodInfo)memberinfo;
					if ( method.IsGenericMethodDefinition )
					{
						try
						{
							method = method.MakeGenericMethod(tupletype.GetGenericArguments());
							results.Add(method);
						}
						catch
						{

						}
					}
				}
			}
			return results.ToArray();
		}

		public INetType? GetNestedType(string TypeName)
		{
			BindingFlags bf =
				BindingFlags.IgnoreCase |
				BindingFlags.Public;

			Type? t = type_.GetNestedType(TypeName, bf);
			if ( t == null )
				return null;

			// NESTED generics need the nesting type, too.
			// We are assuming the nestor generic arguments look just like ours!
			if ( t.IsGenericTypeDefinition && type_.IsGenericType && !type_.IsGenericTypeDefinition )
			{
				Type[] targs = type_.GetGenericArguments();
				t = t.MakeGenericType(targs);
			}

			if ( false == factory_.IsTypeAllowed(t) )
				throw new Exception("Type " + t.FullName + " is not allowed.");

			// The nested type inherits this type's typemap.
			return factory_.FindOrCreateNetType(t, typemap_);
		}

		public int EnumVT()
		{
			return enumvt_;
		}

		public bool ValidateDelegate(INetType?[]? NetTypes, int[]? VTs)
		{
			// VTs[0] and NetTypes[0] describe the return, where vt 0 means none; the rest describe
			// parameters. Each parameter type must be assignable to the supplied argument type.
			// For example, Func<int,string> needs two VTs: string first, then int.
			MethodInfo? invoke = type_.GetMethod("Invoke");
			if ( invoke == null )
				return false;

			if ( false == factory_.IsTypeAllowed(invoke.DeclaringType!) )
				throw new Exception("Type " + invoke.DeclaringType!.FullName + " is not allowed.");

			if ( invoke.ReturnType == typeof(void) )
			{
				if ( VTs![0] != 0 )
					return false;
			}
			else
			{
				Type rtype = ((NetType)NetTypes![0]!).MapType(VTs![0], typemap_);
				if ( false == IsAssignableFrom(invoke.ReturnType, rtype) )
					return false;
			}

			var parameters = invoke.GetParameters();
			if ( VTs!.Length-1 != parameters.Length )
				return false;

			for ( int i=1; i<VTs!.Length; ++i )
			{
				if ( false == IsAssignableFrom(((NetType)NetTypes![i]!).MapType(VTs[i], typemap_), parameters[i-1].ParameterType) )
					return false;
			}

			return true;
		}

		public string VBName()
		{
			// The factory must receive this typemap before AdjustedTypeName builds the name.
			factory_.SetRealnames(typemap_);
			_ImportDefs importdefs = new _ImportDefs("", false);
			return factory_.AdjustedTypeName(type_, typemap_, importdefs, 0, true, true);
		}

		public void WrapAsNullable(INetBox Box)
		{
			object? value = NetBox.Value(Box);
			// Calls type_'s one-argument constructor with the boxed value, for example
			// Nullable<Int32>(5).
			value = type_.InvokeMember("", BindingFlags.CreateInstance, null, null, new[] { value });
			Box.SetValue(value);
		}

		public short NetKind()
		{
			if ( NullableType != null )
				return 2; // nullable

			if ( type_.IsValueType )
				return 1; // value

			return 0; // class
		}

		public bool IsConvertableFrom(INetType NetType, bool Explicit)
		{
			// Answers are cached per source type, one table for implicit and one for explicit.
			Type fromtype = ((NetType)NetType).deproxiedtype_;
			// The source type is taken in deproxied form, so proxy arguments compare as Object.
			var dict = isconvertablefromdict_[Explicit ? 1 : 0];
			bool result;
			if ( false == dict.TryGetValue(fromtype, out result) )
			{
				result = IsConvertableFrom(deproxiedtype_, fromtype, Explicit);
				dict.Add(fromtype, result);
			}
			return result;
		}

		public INetMember? ValidateMonadicOp(int Opnum)
		{
			string? opname = null;
			switch ( Opnum )
			{
			case WW_OPNUM_POS:
				opname = "op_UnaryPlus";
				break;
			case WW_OPNUM_NEG:
				opname = "op_UnaryNegation";
				break;
			case WW_OPNUM_NOT:
				opname = "op_OnesComplement";
				break;
			default:
				return null;
			}

			// The operator must be public, static and special-name; an unsupported Opnum returns
			// null.
			MethodInfo? method = type_.GetMethod(opname);
			if ( method == null ||
				false == method.IsPublic ||
				false == method.IsSpecialName ||
				false == method.IsStatic )
			{
				return null;
			}

			return new NetMember(factory_, type_, typemap_, method, false, 0, null);
		}

		/// <summary>
		/// An exact parameter match scores 10000 and an assignable one 100. For example, for
		/// (Int32, MyT) against a (MyT, Int32) operator both parameters are exact, giving 20000,
		/// while (Object, MyT) gives 100 + 10000 = 10100.
		/// </summary>
		static int CalcScore(ParameterInfo[] pis, Type type1, Type type2)
		{
			int score = 0;
			// Only need one, but we leave open the possibility they may support both.
			foreach ( var pi in pis )
			{
				if ( pi.ParameterType == type1 || pi.ParameterType == type2 )
					score += 10000;
				else if ( IsAssignableFrom(pi.ParameterType, type1) || IsAssignableFrom(pi.ParameterType, type2) )
					score += 100;
			}
			return score;
		}

		public INetMember? ValidateDyadicOp(int Opnum, INetType NetType, int VT)
		{
			string? opname = null;
			switch ( Opnum )
			{
			case WW_OPNUM_POW:
				opname = "op_Exponent";
				break;
			case WW_OPNUM_MUL:
				opname = "op_Multiply";
				break;
			case WW_OPNUM_DIV:
				opname = "op_Division";
				break;
			case WW_OPNUM_IDV:
				opname = "op_IntegerDivision";
				break;
			case WW_OPNUM_MOD:
				opname = "op_Modulus";
				break;
			case WW_OPNUM_ADD:
				opname = "op_Addition";
				break;
			case WW_OPNUM_SUB:
				opname = "op_Subtraction";
				break;
			case WW_OPNUM_SHL:
				opname = "op_LeftShift";
				break;
			case WW_OPNUM_SHR:
				opname = "op_RightShift";
				break;
			case WW_OPNUM_LT:
				opname = "op_LessThan";
				break;
			case WW_OPNUM_LE:
				opname = "op_LessThanOrEqual";
				break;
			case WW_OPNUM_GT:
				opname = "op_GreaterThan";
				break;
			case WW_OPNUM_GE:
				opname = "op_GreaterThanOrEqual";
				break;
			case WW_OPNUM_EQ:
				opname = "op_Equality";
				break;
			case WW_OPNUM_NE:
				opname = "op_Inequality";
				break;
			case WW_OPNUM_AND:
				opname = "op_BitwiseAnd";
				break;
			case WW_OPNUM_OR:
				opname = "op_BitwiseOr";
				break;
			case WW_OPNUM_XOR:
				opname = "op_ExclusiveOr";
				break;
			case WW_OPNUM_CAT:
				opname = "op_Concatenate";
				break;
			case WW_OPNUM_LIKE:
				opname = "op_Like";
				break;
			default:
				return null;
			}

			var type2 = ((NetType)NetType).type_;

			int score = 0;
			NetType? nt = null;
			MethodInfo? found = null;

			// Operators on both operand types are scored. Only a strictly higher score replaces
			// the current one, so ties keep this type's operator, and the NetMember uses the
			// declaring side's type and typemap.
			foreach ( MethodInfo method in type_.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod) )
			{
				if ( method.IsSpecialName && method.Name == opname )
				{
					ParameterInfo[] pis = method.GetParameters();
					if ( pis.Length == 2 )
					{
						int newscore = CalcScore(pis, type_, type2);
						if ( newscore > score )
						{
							score = newscore;
							nt = this;
							found = method;
						}
					}
				}
			}

			foreach ( MethodInfo method in type2.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod) )
			{
				if ( method.IsSpecialName && method.Name == opname )
				{
					ParameterInfo[] pis = method.GetParameters();
					if ( pis.Length == 2 )
					{
						int newscore = CalcScore(pis, type_, type2);
						if ( newscore > score )
						{
							score = newscore;
							nt = (NetType)NetType;
							found = method;
						}
					}
				}
			}

			if ( found == null )
				return null;

			return new NetMember(factory_, nt!.type_, nt.typemap_, found, false, 0, null);
		}

		public INetType? GetGenericArgumentType(int Index)
		{
			if ( Index < 0 || Index >= type_.GetGenericArguments().Length )
				return null;
			// Generic arguments are wrapped without the typemap.
			return factory_.FindOrCreateNetType(type_.GetGenericArguments()[Index], null);
		}

		public int GetGenericArgumentTypeCount()
		{
			return type_.GetGenericArguments().Length;
		}
	}
}
