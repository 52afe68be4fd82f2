using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FendaLin.Basic
{
	/// <summary>
	/// One project's references and imports: types are found by name through them, and so are the
	/// extension methods that the imports bring in.
	/// </summary>
	public class NetContext : NetDef, INetContext
	{
		private readonly NetFactory factory_;
		private readonly List<_Reference> references_ = new List<_Reference>();
		private readonly _ImportDefs importdefs_;
		private readonly Dictionary<string, List<Type>> findextendcache_ = new Dictionary<string, List<Type>>();

		internal NetContext(NetFactory factory, string References, string Imports)
		{
			factory_ = factory;
			// The core library is always referenced, as it is for the compiler.
			references_.Add(new _Reference(factory, typeof(object).Assembly, "mscorlib"));
			foreach ( string reference in (References ?? "").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries) )
				references_.Add(new _Reference(factory, LoadReference(reference), reference));
			importdefs_ = new _ImportDefs(Imports ?? "", true);
		}

		/// <summary>
		/// A reference is a path or an assembly name. One that does not load stays without an
		/// assembly, so the others still serve.
		/// </summary>
		private static Assembly? LoadReference(string reference)
		{
			try
			{
				return File.Exists(reference) ? Assembly.LoadFrom(reference) : Assembly.Load(new AssemblyName(reference));
			}
			catch
			{
				return null;
			}
		}

		public INetType? FindType(string TypeName)
		{
			TypeName = Unalias(TypeName);
			Type? t = null;
			foreach ( _Reference reference in references_ )
				reference.FindType(TypeName, importdefs_.Imps, ref t);
			if ( t == null || t == typeof(_AmbiguousType) )
				return null;
			return factory_.FindOrCreateNetType(t, null);
		}

		/// <summary>
		/// An alias "A=B" turns "A" and "A.X" into "B" and "B.X".
		/// </summary>
		private string Unalias(string TypeName)
		{
			foreach ( string alias in importdefs_.Aliases )
			{
				string[] splits = alias.Split('=');
				string name = splits[0].Trim();
				if ( string.Compare(TypeName, name, true) == 0 )
					return splits[1].Trim();
				if ( TypeName.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase) )
					return splits[1].Trim() + TypeName.Substring(name.Length);
			}
			return TypeName;
		}

		internal List<MethodInfo> GetExtensionMethods(Type t, string name)
		{
			var result = new List<MethodInfo>();
			foreach ( _Reference reference in references_ )
			{
				// The modules are looked up in the table of allowed types, which this builds.
				if ( reference.AllowedTypes == null )
					continue;
				foreach ( string imp in importdefs_.Imps )
				{
					foreach ( MethodInfo mi in reference.GetExtensionMethods(findextendcache_, t, imp, name) )
					{
						if ( false == result.Contains(mi) )
							result.Add(mi);
					}
				}
			}
			return result;
		}

		internal MethodInfo? GetExtensionMethod(Type t, string name, Type[] paramtypes, short InvokeKind)
		{
			foreach ( _Reference reference in references_ )
			{
				if ( reference.AllowedTypes == null )
					continue;
				MethodInfo? mi = reference.GetExtensionMethod(findextendcache_, t, importdefs_.Imps, name, paramtypes, InvokeKind);
				if ( mi != null )
					return mi;
			}
			return null;
		}

		/// <summary>
		/// The class that creates an interface marked with CoClass, or null.
		/// </summary>
		internal static Type? GetCoClassImplementation(Type t)
		{
			if ( false == t.IsInterface )
				return null;
			var attribute = (CoClassAttribute?)Attribute.GetCustomAttribute(t, typeof(CoClassAttribute), false);
			return attribute?.CoClass;
		}

		internal static string AdjustAssemblyName(Assembly assembly)
		{
			return assembly.FullName!;
		}

		/// <summary>
		/// Returns the extension method as it applies to a receiver of the given type: a generic
		/// method gets the type arguments that the receiver gives its first parameter. Null when the
		/// method is no extension method or does not take that receiver.
		/// </summary>
		internal static MethodInfo? GetExtensionMethod(MethodInfo methodinfo, Type type)
		{
			if ( false == methodinfo.IsDefined(typeof(ExtensionAttribute), false) )
				return null;
			ParameterInfo[] pis = methodinfo.GetParameters();
			if ( pis.Length == 0 )
				return null;

			if ( false == methodinfo.IsGenericMethodDefinition )
				return NetType.IsAssignableFrom(pis[0].ParameterType, type) ? methodinfo : null;

			var map = new Dictionary<Type, Type>();
			if ( false == Bind(pis[0].ParameterType, type, map) )
				return null;
			Type[] args = methodinfo.GetGenericArguments();
			for ( int i=0; i<args.Length; ++i )
			{
				if ( false == map.TryGetValue(args[i], out args[i]!) )
					return null;
			}
			try
			{
				return methodinfo.MakeGenericMethod(args);
			}
			catch (ArgumentException)
			{
				return null; // a constraint rejects the arguments
			}
		}

		/// <summary>
		/// Matches a parameter type holding generic parameters against an argument type, its base
		/// types and its interfaces, recording each generic parameter's type in map.
		/// </summary>
		private static bool Bind(Type ptype, Type atype, Dictionary<Type, Type> map)
		{
			if ( ptype.IsGenericParameter )
			{
				Type? bound;
				if ( map.TryGetValue(ptype, out bound) )
					return bound == atype;
				map.Add(ptype, atype);
				return true;
			}
			if ( false == ptype.ContainsGenericParameters )
				return NetType.IsAssignableFrom(ptype, atype);
			if ( ptype.IsArray )
				return atype.IsArray && ptype.GetArrayRank() == atype.GetArrayRank() && Bind(ptype.GetElementType()!, atype.GetElementType()!, map);
			if ( false == ptype.IsGenericType )
				return false;

			Type definition = ptype.GetGenericTypeDefinition();
			var candidates = new List<Type>(atype.GetInterfaces());
			for ( Type? t = atype; t != null; t = t.BaseType )
				candidates.Insert(0, t);
			foreach ( Type candidate in candidates )
			{
				if ( candidate.IsGenericType && candidate.GetGenericTypeDefinition() == definition )
				{
					var trial = new Dictionary<Type, Type>(map);
					Type[] pargs = ptype.GetGenericArguments();
					Type[] aargs = candidate.GetGenericArguments();
					bool ok = true;
					for ( int i=0; ok && i<pargs.Length; ++i )
						ok = Bind(pargs[i], aargs[i], trial);
					if ( ok )
					{
						foreach ( var kv in trial )
							map[kv.Key] = kv.Value;
						return true;
					}
				}
			}
			return false;
		}
	}
}
