/*
 * Wraps one loaded assembly for a NetFactory and answers name lookups against it, exposing only
 * the types the factory allows. The allowed-type table is built lazily from the exported types and
 * rebuilt whenever the factory's SandboxGen changes; FindType, FindMember and GetType_ all filter
 * through it. Extension methods are found by scanning public top-level classes of assemblies
 * marked with ExtensionAttribute, with per-import results kept in a caller-owned cache. The
 * constructor also records whether the assembly counts as a platform assembly, which changes how
 * AdjustedAssemblyName and IsCompatible treat it.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;


namespace FendaLin.Basic
{
	internal class _Reference
	{
		private NetFactory factory_;
		private Assembly assembly_;
		private string reference_;
		private string fullname_;
		private string location_;
		private SortedSet<string> missingreferences_ = new SortedSet<string>(); // #37
		private bool gac_;
		private int sandboxgen_;
		/// <summary>
		/// Keyed by namespace plus "." plus simple name; stays null until first read of
		/// AllowedTypes unless the assembly is null.
		/// </summary>
		private Dictionary<string, Type> allowedtypes_;

		public Assembly Assembly
		{
			get
			{
				return assembly_;
			}
		}

		public Dictionary<string, Type> AllowedTypes
		{
			get
			{
				if (assembly_ != null) // #26
				{
					// A changed SandboxGen means the factory's allow rules may differ, so the
					// cached table is discarded and rebuilt.
					if (allowedtypes_ == null || sandboxgen_ != factory_.SandboxGen)
					{
						sandboxgen_ = factory_.SandboxGen;
						allowedtypes_ = new Dictionary<string, Type>();

						// The push lets the factory resolve dependency paths for this reference
						// while the exported types load; every exception below is caught, so the
						// pop always follows.
						factory_.ResolveAssemblyPathPush(this); // #62

						Type[] types = null;
						try
						{
							types = assembly_.ExportedTypes.ToArray();
						}
						catch (ReflectionTypeLoadException ex) // #37
						{
							// The partial type array can hold nulls for types that failed to load,
							// which the loop skips; any other failure leaves types null and the
							// table empty.
							types = ex.Types;
						}
						catch
						{
						}

						factory_.ResolveAssemblyPathPop(); // #62

						if (types != null)
						{
							foreach (Type type in types)
							{
								if (type != null && factory_.IsTypeAllowed(type))
								{
									// Nested types get the same key shape as top-level ones, so a
									// collision keeps whichever type came first.
									string name = type.Namespace + "." + type.Name;
									if (!allowedtypes_.ContainsKey(name))
									{
										allowedtypes_.Add(name, type);
									}
								}
							}
						}
					}
				}
				return allowedtypes_;
			}
		}

		public string FullName
		{
			get
			{
				return fullname_;
			}
		}

		public bool GlobalAssemblyCache
		{
			get
			{
				return gac_;
			}
		}

		public string Location
		{
			get
			{
				return location_;
			}
		}

		public string[] MissingReferences // #37
		{
			get
			{
				return missingreferences_.ToArray();
			}
		}

		public string Name
		{
			get
			{
				return assembly_.GetName().Name;
			}
		}

		public string Reference
		{
			get
			{
				return reference_;
			}
		}

		public bool Valid
		{
			get
			{
				// A reference with any recorded missing dependency is not valid, even though its
				// assembly loaded.
				return assembly_ != null && missingreferences_.Count == 0;
			}
		}

		private static readonly Assembly mscorlibassembly_ = typeof(int).Assembly; // #27
		private static readonly Assembly thisassembly_ = typeof(_Debug).Assembly;

		public _Reference(NetFactory factory, Assembly assembly, string reference)
		{
			factory_ = factory;
			assembly_ = assembly;
			reference_ = reference;

			// A null assembly yields a reference with an empty allowed table and no name, location
			// or platform flag.
			if (assembly_ == null)
			{
				allowedtypes_ = new Dictionary<string, Type>();
				return;
			}

			fullname_ = assembly_.FullName;
			// Dynamic assemblies have no file, so they can never be flagged as platform
			// assemblies.
			location_ = assembly_.IsDynamic ? "" : assembly_.Location;
			if (!string.IsNullOrEmpty(location_))
			{
				// Matching a path in the runtime's trusted platform list marks the assembly as
				// platform; the comparison ignores case.
				foreach (string name in ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator))
				{
					if (string.Compare(name, location_, true) == 0)
					{
						gac_ = true;
						break;
					}
				}

				// An assembly loaded straight from the factory's desktop application directory is
				// treated the same way.
				if (!gac_ && string.Compare(Path.GetDirectoryName(location_), factory_.DesktopAppDir, true) == 0) // #11
				{
					gac_ = true;
				}
			}
		}

		public void AddMissingReference(string reference) // #37
		{
			missingreferences_.Add(reference);
		}

		/// <summary>
		/// Platform assemblies get only the adjusted name; others also get their path, with appdir
		/// shortened to a marker, e.g. appdir "C:\App\" and location "C:\App\lib\X.dll" give ",
		/// Path=&lt;APPDIR&gt;\lib\X.dll". The prefix test is case-sensitive.
		/// </summary>
		public string AdjustedAssemblyName(string appdir)
		{
			string name = NetContext.AdjustAssemblyName(assembly_);
			if (!GlobalAssemblyCache)
			{
				string path = assembly_.Location;
				if (!string.IsNullOrEmpty(appdir) && path.StartsWith(appdir, StringComparison.InvariantCulture)) // #11
				{
					path = "<APPDIR>\\" + path.Substring(appdir.Length);
				}
				name += ", Path=" + path;
			}
			return name;
		}

		private static bool AnyMember(Type Type, string MemberName)
		{
			// Public statics, case-insensitive, with static members of base types included.
			BindingFlags bindingflags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;
			var members = Type.GetMember(MemberName, bindingflags);
			return members != null && members.Length != 0;
		}

		public void BuildExtensionMethods(Dictionary<string, List<MethodInfo>> extensionmethods, List<string> imps)
		{
			// Only assemblies carrying ExtensionAttribute at assembly level are scanned at all.
			object[] attributes = assembly_.GetCustomAttributes(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false);
			if (attributes == null || attributes.Length == 0)
			{
				return;
			}

			foreach (Type type in AllowedTypes.Values)
			{
				if (type.IsPublic)
				{
					if (type.IsClass && !type.IsNested)
					{
						_ImportDefs impdefs = new _ImportDefs("", false);
						string typename_adjusted = factory_.AdjustedTypeName(type, null, impdefs, 0, true, true);

						foreach (string imp in imps)
						{
							if (!string.IsNullOrEmpty(imp)) // https://stackoverflow.com/questions/299515/c-sharp-reflection-to-identify-extension-methods
							{
								// Accepts a class named exactly as the import or one segment below
								// it: with import "A.B", "A.B.C" matches but "A.B.C.D" does not,
								// since the dot search starts past the segment's first character.
								if (string.Compare(typename_adjusted, imp, true) == 0 || typename_adjusted.StartsWith(imp + ".", StringComparison.InvariantCultureIgnoreCase) && typename_adjusted.IndexOf('.', imp.Length + 2) == -1) // .. для вложенного типа
								{
									foreach (MethodInfo methodinfo in type.GetMethods())
									{
										if ((methodinfo.IsPublic) & (!methodinfo.IsSpecialName))
										{
											attributes = methodinfo.GetCustomAttributes(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false);
											if (attributes != null && attributes.Length > 0)
											{
												string name = methodinfo.Name;
												int i = name.IndexOf('`'); // .. для extension(Of T)
												if (i != -1)
												{
													// A name like "Where`1" becomes "Where(Of ...)", so
													// all generic overloads share one dictionary entry.
													name = name.Substring(0, i) + "(Of ...)";
												}

												List<MethodInfo> list = null;
												if (!extensionmethods.TryGetValue(name, out list))
												{
													list = new List<MethodInfo>();
													extensionmethods.Add(name, list);
												}
												list.Add(methodinfo);
											}
										}
									}
									// Stop at the first matching import so the same class's
									// methods aren't added twice.
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Name is expected as "Type:Member", with either part possibly empty; t carries any match
		/// from earlier calls, and a different type found later turns it into the _AmbiguousType
		/// marker and ends the search.
		/// </summary>
		public void FindMember(string Name, List<string> ImportPrefixes, ref Type t)
		{
			if (assembly_ == null)
			{
				return;
			}

			int i = Name.IndexOf(':');
			string TypeName = Name.Substring(0, i);
			string ExtensionName = Name.Substring(i + 1);

			if (!string.IsNullOrEmpty(ExtensionName))
			{
				foreach (string imp in ImportPrefixes)
				{
					Type type = null;
					if (!string.IsNullOrEmpty(imp) && !string.IsNullOrEmpty(TypeName))
					{
						// First try a direct lookup of prefix plus type; only if that finds no
						// type does the slower scan below compare every allowed type's adjusted
						// name.
						type = FindType(imp + "." + TypeName);
						if (type != null && AnyMember(type, ExtensionName))
						{
							if (t != null && type != t)
							{
								t = typeof(_AmbiguousType);
								return;
							}
							t = type;
						}
					}

					if (type == null)
					{
						string name = imp;
						if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(TypeName))
						{
							name += ".";
						}
						if (!string.IsNullOrEmpty(TypeName))
						{
							name += TypeName;
						}

						foreach (Type type2 in AllowedTypes.Values)
						{
							type = type2;
							_ImportDefs impdefs = new _ImportDefs("", false);
							string typename_adjusted = factory_.AdjustedTypeName(type, null, impdefs, 0, true, true);
							if (string.Compare(name, typename_adjusted, true) == 0 && AnyMember(type, ExtensionName))
							{
								if (t != null && type != t)
								{
									t = typeof(_AmbiguousType);
									return;
								}
								t = type;
							}
						}
					}
				}
			}
		}

		public MethodInfo GetExtensionMethod(Dictionary<string, List<Type>> findextendcache, Type type, List<string> importprefixes, string name, Type[] paramtypes, short InvokeKind)
		{
			if (assembly_ == null)
			{
				return null;
			}

			foreach (string imp in importprefixes)
			{
				var methods = GetExtensionMethods(findextendcache, type, imp, name);
				if (methods != null && methods.Count > 0)
				{
					foreach (MethodInfo methodinfo in methods)
					{
						// The receiver type goes first so the factory can resolve the static
						// method as if it were called with the instance as argument one.
						Type[] types = new Type[paramtypes.Length + 1];
						types[0] = type;
						for (int i = 1; i < types.Length; i++)
						{
							types[i] = paramtypes[i - 1];
						}

						BindingFlags bindingflags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.OptionalParamBinding | BindingFlags.InvokeMethod;
						Type querytype = methodinfo.DeclaringType;
						MemberInfo member = factory_.FindMember_(querytype, null, bindingflags, name, types, InvokeKind, true);

						// A constructed generic candidate is compared in its definition form
						// against what FindMember_ returns; the first match, in import order,
						// wins.
						MethodInfo methodinfo2 = !methodinfo.IsGenericMethod || methodinfo.IsGenericMethodDefinition ? methodinfo : methodinfo.GetGenericMethodDefinition();
						if (member == methodinfo2)
						{
							return methodinfo;
						}
					}
				}
			}

			return null;
		}

		public List<MethodInfo> GetExtensionMethods(Dictionary<string, List<Type>> findextendcache, Type type, string importprefix, string name)
		{
			List<MethodInfo> methodinfos = new List<MethodInfo>();

			if (assembly_ != null)
			{
				var modules = GetExtensionModules(findextendcache, type, importprefix);
				if (modules != null && modules.Count > 0)
				{
					foreach (Type type2 in modules)
					{
						foreach (MethodInfo methodinfo in type2.GetMethods(BindingFlags.Public | BindingFlags.Static))
						{
							// An empty name collects every extension method in the matching
							// classes.
							if (string.IsNullOrEmpty(name) || string.Compare(name, methodinfo.Name, true) == 0)
							{
								// Only methods for which NetContext yields an applicable method
								// for the receiver are kept, and that returned method is the one
								// collected.
								MethodInfo methodinfo2 = NetContext.GetExtensionMethod(methodinfo, type);
								if (methodinfo2 != null)
								{
									methodinfos.Add(methodinfo2);
								}
							}
						}
					}
				}
			}
			return methodinfos;
		}

		private List<Type> GetExtensionModules(Dictionary<string, List<Type>> findextendcache, Type type, string imp)
		{
			object[] attributes = assembly_.GetCustomAttributes(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false);
			if (attributes == null || attributes.Length == 0)
			{
				return null;
			}

			// The cache key combines this assembly, the extended type and the import, so the same
			// scan is never repeated for that combination.
			string key = $"{assembly_.FullName}|{type.AssemblyQualifiedName}|{imp}";

			List<Type> list;
			// Empty lists are cached too, so a failed scan is not repeated for the same key.
			if (findextendcache.TryGetValue(key, out list))
			{
				return list;
			}
			list = new List<Type>();

			Type t = null;
			if (!string.IsNullOrEmpty(imp))
			{
				// If the import names a type in this assembly, only that class is tested;
				// otherwise every allowed class under the import is.
				t = assembly_.GetType(imp);
			}

			if (t != null)
			{
				if (IsExtensionModule(t, type))
				{
					list.Add(t);
				}
			}
			else
			{
				foreach (Type t2 in allowedtypes_.Values)
				{
					if (IsImportedModule(t2, imp) && IsExtensionModule(t2, type))
					{
						list.Add(t2);
					}
				}
			}

			findextendcache.Add(key, list);
			return list;
		}

		public Type FindType(string TypeName)
		{
			if (assembly_ == null)
			{
				return null;
			}
			else
			{
				if (!TypeName.EndsWith("*"))
				{
					return FindTypeOrSubType(TypeName);
				}

				// A trailing "*" tries generic arities 1 to 9: "List*" tests "List`1", "List`2"
				// and so on, returning the first found.
				for (int i = 1; i <= 9; i++)
				{
					string typename = TypeName.Substring(0, TypeName.Length - 1) + "`" + i;
					Type type = FindTypeOrSubType(typename);
					if (type != null)
					{
						return type;
					}
				}
				return null;
			}
		}

		public void FindType(string TypeName, List<string> ImportPrefixes, ref Type t)
		{
			if (assembly_ == null || string.IsNullOrEmpty(TypeName))
			{
				return;
			}

			foreach (string importprefix in ImportPrefixes)
			{
				string typename;
				if (string.IsNullOrEmpty(importprefix))
				{
					typename = TypeName;
				}
				else
				{
					typename = importprefix + "." + TypeName;
				}

				Type type = FindType(typename);
				if (type != null)
				{
					if (t != null && type != t)
					{
						t = typeof(_AmbiguousType);
						return;
					}

					t = type;
				}
			}
		}

		/// <summary>
		/// Returns the first dot outside square brackets, so generic arguments are skipped: in
		/// "A[B.C].D" it returns the dot before "D".
		/// </summary>
		private static int FindDotForward(string s)
		{
			int brackets = 0;
			int length = s.Length;
			for (int i = 0; i < length; i++)
			{
				char j = s[i];
				if (j == '[')
				{
					brackets++;
				}
				else if (j == ']')
				{
					brackets--;
				}
				else if (j == '.')
				{
					if (brackets == 0)
					{
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Same bracket rule, scanning from the end, to find the last top-level dot.
		/// </summary>
		private static int FindDotReverse(string s)
		{
			int brackets = 0;
			for (int i = s.Length - 1; i >= 0; i--)
			{
				char j = s[i];
				if (j == '[')
				{
					brackets--;
				}
				else if (j == ']')
				{
					brackets++;
				}
				else if (j == '.')
				{
					if (brackets == 0)
					{
						return i;
					}
				}
			}
			return -1;
		}

		public Type FindTypeOrSubType(string TypeName)
		{
			if (assembly_ == null || string.IsNullOrEmpty(TypeName))
			{
				return null;
			}
			else
			{
				Type type = GetType_(TypeName);

				// When this reference wraps the core library, _Debug and _TypeProxy names are
				// resolved from this program's own assembly instead.
				if (type == null && assembly_ == mscorlibassembly_) // #27
				{
					if (TypeName == "FendaLin.Basic._Debug" || TypeName.StartsWith("FendaLin.Basic._TypeProxy"))
					{
						type = thisassembly_.GetType(TypeName);
					}
				}

				string left = TypeName;
				// Drops trailing segments until a prefix resolves: for "N.Outer.Inner" it tries
				// "N.Outer.Inner", then "N.Outer".
				while (type == null)
				{
					int i = FindDotReverse(left);
					if (i == -1)
					{
						break;
					}

					left = left.Substring(0, i);
					if (!string.IsNullOrEmpty(left))
					{
						type = GetType_(left);
					}
				}

				// The dropped segments are reattached as nested types with "+", e.g.
				// "N.Outer+Inner"; a missing level ends the loop with null.
				if (type != null && left.Length < TypeName.Length)
				{
					string nested_name = TypeName.Substring(left.Length + 1);
					do
					{
						int i = FindDotForward(nested_name);
						if (i == -1)
						{
							left = left + ("+" + nested_name);
							nested_name = null;
						}
						else
						{
							left = left + ("+" + nested_name.Substring(0, i));
							nested_name = nested_name.Substring(i + 1);
						}

						Type type2 = GetType_(left);
						if (nested_name == null)
						{
							return type2;
						}

						type = type2;
					} while (type != null);
				}

				return type;
			}
		}

		private Type GetType_(string TypeName)
		{
			// Case-insensitive and non-throwing; types from this program's own assembly bypass the
			// allow filter.
			Type type = assembly_.GetType(TypeName, false, true);

			if (type != null && type.Assembly != thisassembly_)
			{
				if (type.Assembly == assembly_)
				{
					string typename = type.Namespace + "." + type.Name;
					if (!AllowedTypes.ContainsKey(typename))
					{
						return null;
					}
				}
				else
				{
					// A name can resolve to a type in another assembly, such as through type
					// forwarding, so that type is checked with the factory's own rule instead.
					if (!factory_.IsTypeAllowed(type))
					{
						return null;
					}
				}
			}

			return type;
		}

		private static string ToHex(byte[] bytes)
		{
			var result = new StringBuilder();
			// A null token becomes "", so a missing token equals an empty one.
			foreach (byte b in bytes ?? Array.Empty<byte>())
			{
				result.Append(b.ToString("x2"));
			}
			return result.ToString();
		}

		public bool IsCompatible(string load_name)
		{
			if (!Valid)
			{
				return false;
			}

			// Platform assemblies are never reported as compatible with a requested load name.
			if (GlobalAssemblyCache)
			{
				return false;
			}

			AssemblyName loaded = new AssemblyName(fullname_);
			AssemblyName reference = new AssemblyName(load_name);

			if (loaded.Name != reference.Name)
			{
				return false;
			}
			if (loaded.CultureInfo.ToString() != reference.CultureInfo.ToString())
			{
				return false;
			}
			if (ToHex(loaded.GetPublicKeyToken()) != ToHex(reference.GetPublicKeyToken()))
			{
				return false;
			}
			// A newer loaded version satisfies an older request, e.g. loaded 2.1 against requested
			// 2.0, but not the reverse.
			if (loaded.Version < reference.Version)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True for a public top-level class with at least one public static method that NetContext
		/// accepts as an extension for the type.
		/// </summary>
		private static bool IsExtensionModule(Type t, Type type)
		{
			if (t.IsPublic)
			{
				if (t.IsClass && !t.IsNested)
				{
					foreach (MethodInfo methodinfo in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
					{
						if (NetContext.GetExtensionMethod(methodinfo, type) != null)
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Compares both names with a trailing dot up to the shorter length: type "A.B.Ext" with
		/// import "A.B" compares "A.B." to "A.B." and matches; an empty import becomes "." and
		/// matches no ordinary name.
		/// </summary>
		private static bool IsImportedModule(Type t, string imp)
		{
			string name = t.FullName + ".";
			imp += ".";

			int len = name.Length;
			if (imp.Length < len)
			{
				len = imp.Length;
			}

			return string.Compare(name.Substring(0, len), imp.Substring(0, len), true) == 0;
		}

		public bool IsSame(_Reference reference)
		{
			return this == reference || IsSameAssembly(reference.assembly_);
		}

		public bool IsSameAssembly(Assembly assemb)
		{
			// Falls back to full-name equality so separate loads of the same identity count as the
			// same assembly.
			return assemb != null && assembly_ != null && (assemb == assembly_ || assemb.FullName == assembly_.FullName);
		}
	}
}
