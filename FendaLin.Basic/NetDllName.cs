using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
#if NETFRAMEWORK
using System.CodeDom;
using System.CodeDom.Compiler;
#endif
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace FendaLin.Basic
{
    [Guid("964A8603-7799-46c2-A03E-61DC8249DA8F")]
    public class NetDllName : NetDef, INetDllName
    {
        private readonly NetFactory factory_;
        private readonly string projectname_, macrodir_, compileid_, libname_, wwversion_, entrypoint_;
        private readonly bool debug_, memoryonly_;
        private readonly int codeid_;
        private readonly string references_;
        private object[] extensions_;

        // The compiled image and its symbols, kept instead of files when memory only
        private byte[] image_, symbols_;

        // MD5 hash used in the DLL name when calculated
        private readonly string hash_;

        // Directory containing the DLLs
        static string dlldir_;

        // Time of last cleanup
        static DateTime lastcleanup_;

        private static void DllCleanup()
        {
            // Calculate oldest time to keep dlls
            var now = DateTime.UtcNow;
            // Files whose last access is older than six hours are deleted; the same interval
            // limits how often this sweep runs.
            var expire = now - new TimeSpan(6, 0, 0);

            // Cleanup is performed every 6 hours
            if (lastcleanup_ > expire) return;
            lastcleanup_ = now;

            foreach (var filename in Directory.GetFiles(GetDllDir(), "*.dll"))
            {
                try
                {
                    // Errors for single files, such as files still loaded, are ignored so the rest
                    // of the sweep continues.
                    if (File.GetLastAccessTimeUtc(filename) < expire)
                        File.Delete(filename);
                }
                catch { }
            }

            foreach (var filename in Directory.GetFiles(GetDllDir(), "*.pdb"))
            {
                try
                {
                    if (File.GetLastAccessTimeUtc(filename) < expire)
                        File.Delete(filename);
                }
                catch { }
            }
        }

        // Return path where DLL should be saved
        internal static string GetDllDir()
        {
            if (dlldir_ == null)
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                if (string.IsNullOrEmpty(path))
                    path = AppDomain.CurrentDomain.GetData("DataDirectory").ToString();
                
                dlldir_ = Path.Combine(path, "FendaLin Basic", "DynamicDll") + Path.DirectorySeparatorChar;

                if (!Directory.Exists(dlldir_))
                {
                    try {
                        Directory.CreateDirectory(dlldir_);
                    } catch { }
                }
            }
            return dlldir_;
        }

        internal string GetDllPath() { return GetDllDir() + DllName() + ".dll"; }

        // Return the MD5 hash of the input string, as a lower case hexadecimal number
        private static string GetMd5Hash(string input)
        {
            using(var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(input));
                var stringBuilder = new System.Text.StringBuilder();
                for (var i = 0; i < hash.Length; i++)
                {
                    stringBuilder.Append(hash[i].ToString("x2"));
                }
                return stringBuilder.ToString();
            }
        }

        internal class Extension
        {
            private readonly string name_, type_;
            private readonly object obj_;
            private readonly bool with_events_;
            private readonly int index_;

            public Extension(string name, string type, object obj, bool with_events, int index)
            {
                name_ = name;
                type_ = type;
                obj_ = obj;
                with_events_ = with_events;
                index_ = index;
            }

            public int _Index { get { return index_; } }
            public string _Name { get { return name_; } }
            public object _Obj { get { return obj_; } }
            public string _Type { get { return type_; } }
            public bool _WithEvents { get { return with_events_; } }

            public override string ToString()
            {
                var events = with_events_ ? "+Events" : "";
                return string.Format("{0} As {1}{2} = {3} '#{4}", name_, type_, events, obj_, index_);
            }

            public override int GetHashCode()
            {
                return name_.ToLowerInvariant().GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                var other = obj as Extension;
                return other == null ? false : string.Compare(name_, other.name_, true) == 0;
            }
        }

        // All extensions, in order required to pass to the module
        private readonly List<Dictionary<string, Extension>> all_extensions_
            = new List<Dictionary<string, Extension>>();

        internal NetDllName(NetFactory factory, string ProjectName, string MacroDir, string CompileId, string LibName,
            string References, string WWVersion, string EntryPoint, bool debug, bool memoryonly, int codeid)
        {
            factory_ = factory;
            projectname_ = ProjectName;
            macrodir_ = MacroDir;
            // Memory-only builds get a fresh id each time, so their DLL name never matches a
            // cached one.
            compileid_ = (memoryonly ? Guid.NewGuid().ToString("N") : CompileId);
            libname_ = LibName;
            references_ = References;
            wwversion_ = WWVersion;
            entrypoint_ = EntryPoint;
            debug_ = debug;
            memoryonly_ = memoryonly;
            codeid_ = codeid;
            
            var codeversion = "40";

            // Name does not depend on compile date, but on full project name
            if (!string.IsNullOrEmpty(projectname_))
                hash_ = GetMd5Hash(projectname_+"\r\n"+references_+wwversion_+entrypoint_+debug_+codeversion);

        }

        // Name does not depend on compile date, but on full project name
        public string DllName()
        {
            string debugging = null;
            string optHash = null;

            if (hash_ != null)
            {
                // "X" marks a custom entry point and "D" a debug build, e.g. "-XD".
                if (entrypoint_ != ".")
                    debugging = "X";

                if (debug_)
                    debugging += "D";

                if (debugging != null)
                    debugging = "-" + debugging;

                optHash = libname_ + "-" + hash_ + "-";
            }

            return (optHash + CompileId() + debugging);
        }

        public string ProjectPath() { return projectname_; }
        public string CompileId() { return compileid_; }
        public string LibName() { return libname_; }
        public string References() { return references_; }
        public string WWVersion() { return wwversion_; }
        public string EntryPoint() { return entrypoint_; }
        public bool Debug() { return debug_; }
        public int CodeId() { return codeid_; }

        /// <summary>
        /// Sorts the project's references into assembly references and, per module, the host's
        /// extension objects, which the compiled project reads by index from extensions_.
        /// </summary>
        internal void GatherExtensions(string[] FileNames, SortedSet<string> additional_references)
        {
            int filecount = FileNames.Length;
            all_extensions_.Clear();

            // One dictionary per module plus a final slot at index filecount, which holds the
            // project-wide extensions (references with an empty macro name).
            for (int i = 0; i <= filecount; i++)
                all_extensions_.Add(new Dictionary<string, Extension>(StringComparer.InvariantCultureIgnoreCase));

            var com = factory_.GetComCallback();

            List<object> all_extensions_ordered = new List<object>();

            foreach (var reference_ in references_.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var reference = reference_.Split(new char[] { '|' });
                if (reference.Length != 3)
                    continue;

                var macroname = reference[0];

                // A leading '&' marks an assembly reference rather than a host object; it is
                // collected for the compiler and not passed to any module.
                if (reference[1][0] == '&')
                {
                    // Add as an explicit dependency
                    additional_references.Add(reference[1].Substring(1));
                    continue;
                }

                // An empty macro name maps to the global slot; a name not among FileNames gives -1
                // and the reference is dropped.
                int macro_ndx = string.IsNullOrEmpty(macroname) ? filecount
                    : Array.IndexOf(FileNames, macroname);
                if (macro_ndx == -1)
                    continue;

                var objpath = reference[1];
                object obj = com.GetExtension(projectname_, macroname, objpath);

                // Only the first space-separated word is the type; an empty type becomes Object,
                // and a leading '!' requests WithEvents, e.g. "!Word.Application x" gives type
                // Word.Application with events.
                var type_ = reference[2].Split(new char[] { ' ' }, 2)[0];
                if (string.IsNullOrEmpty(type_))
                    type_ = "Object";
                var with_events = type_.StartsWith("!");
                if (with_events) type_ = type_.Substring(1);

                // The first reference to an object path within a module wins; later duplicates
                // (compared case-insensitively) are ignored and do not consume an index.
                if (all_extensions_[macro_ndx].ContainsKey(objpath))
                    continue;

                // The index is the object's position in extensions_, which the generated code
                // reads as __zExtensions(index), so both lists must grow together.
                var ext_ = new Extension(objpath, type_, obj, with_events, all_extensions_ordered.Count);

                all_extensions_[macro_ndx].Add(objpath, ext_);

                all_extensions_ordered.Add(obj);
            }

            extensions_ = all_extensions_ordered.ToArray();
        }

        public string Compile(string[] Sources, string[] FileNames, string[] Namespaces)
        {
            // Clean up DLLs
            DllCleanup();

            int filecount = FileNames.Length;
            string fendalinbasicaux = ReadFendaLinBasicAuxSource(filecount);

            // References may contain some additional dependencies
            SortedSet<string> additional_references = new SortedSet<string>(StringComparer.InvariantCultureIgnoreCase);

            GatherExtensions(FileNames, additional_references);

            var template = GetTemplate(fendalinbasicaux, "ModuleInfoLookup");
            string moduleInfoLookup = "";

            for (int macro_ndx = 0; macro_ndx < filecount; macro_ndx++)
            {
                moduleInfoLookup += template.Replace("{{Index}}", macro_ndx.ToString())
                                             .Replace("{{Namespace}}", Namespaces[macro_ndx]);

                var blk_ext = "";
                var blk_ter = "Friend Sub __zTerminate\r\n";

                // Join the the macro's extenions and the global extensions
                var all_ext = new Dictionary<string, Extension>(all_extensions_[macro_ndx], StringComparer.InvariantCultureIgnoreCase);
                foreach (var ext_ in all_extensions_[filecount].Values)
                    if (!all_ext.ContainsKey(ext_._Name))
                        all_ext[ext_._Name] = ext_;

                foreach (var ext_ in all_ext.Values)
                {
                    var s = ext_._WithEvents ? "WithEvents" : "";
                    blk_ext += string.Format("Friend {0} {1} As {2} = __zExtensions({3})\r\n",
                                             s, ext_._Name, ext_._Type, ext_._Index);
                    blk_ter += ext_._Name + " = Nothing\r\n";
                }

                blk_ter += "End Sub\r\n";

                Sources[macro_ndx] = Sources[macro_ndx].Replace("'{{Extensions}}\r\n", blk_ext + blk_ter);
                // The marker is re-appended after each module's terminate call so the next module
                // can insert its own; the final replacement below consumes it.
                fendalinbasicaux = fendalinbasicaux.Replace("'{{ExtensionsTerminate}}\r\n", Namespaces[macro_ndx] + ".__zScript.__zTerminate\r\n'{{ExtensionsTerminate}}\r\n");
            }

            string error = null;
            object[] errinfo = null;

            // Add global variables to sources
            var blk = "";
            var blk2 = "";
            foreach (var ext in all_extensions_[filecount].Values)
            {
                blk += string.Format("Friend {0} As {1} = __zExtensions({2})\r\n", ext._Name, ext._Type, ext._Index);
                blk2 += ext._Name + " = Nothing\r\n";
            }

            // The global extensions and their cleanup are inserted only after every module has
            // been processed, so the ExtensionsTerminate marker still exists for the loop above.
            fendalinbasicaux = fendalinbasicaux.Replace("'{{Extensions}}\r\n", blk);
            fendalinbasicaux = fendalinbasicaux.Replace("'{{ExtensionsTerminate}}\r\n", blk2);

            // Add the ModuleInfoLookup
            fendalinbasicaux = ReplaceTemplate(fendalinbasicaux, "ModuleInfoLookup", moduleInfoLookup);

            // Add the debug flag
            fendalinbasicaux = fendalinbasicaux.Replace("{{Debug}}", debug_.ToString());

            // Add auxilary source file
            Array.Resize(ref Sources, Sources.Length + 1);
            Sources[Sources.Length - 1] = fendalinbasicaux;

            var PathDll = GetDllPath();

#if NETFRAMEWORK
            // Setup a reasonably minimal set of parameters.
            var codeProvider = CodeDomProvider.CreateProvider("VisualBasic");
            var Params = new CompilerParameters();
            Params.Evidence = AppDomain.CurrentDomain.Evidence;
            Params.GenerateExecutable = false;
            Params.OutputAssembly = PathDll;
            Params.GenerateInMemory = false;
            Params.TreatWarningsAsErrors = false;

            var b = debug_ ? "/optimize- /debug+" : "/optimize+ /debug-";
            Params.CompilerOptions = b + " /optionexplicit+ /optionstrict- /rootnamespace:" + libname_;

            Params.ReferencedAssemblies.Add(VBNET.Utility.Err_().GetType().Assembly.Location);
            foreach (var a in additional_references)
                Params.ReferencedAssemblies.Add(a);

            // Invoke compilation of source code.
            CompilerResults cr = codeProvider.CompileAssemblyFromSource(Params, Sources);
            CompilerError error_ = null;

            if (cr.Errors.Count > 0)
                foreach (var e in cr.Errors)
                    if (!(((CompilerError)e).IsWarning))
                        { error_ = (CompilerError)e; break; }
            
            if (error_ != null)
            {
                string bas = null;
                string err = null;
                var line = error_.Line;
                var col = error_.Column;
                // The compiler names each source file with its index between the last two dots,
                // which is recovered here.
                var file = TranslateFileNameToIndex(error_.FileName);
                if (file >= 0 && file < filecount)
                    bas = FileNames[file];
                else
                {
                    // Any file index outside the script modules is treated as the auxiliary
                    // source.
                    file = -1; bas = "__Auxilary__";
                }

                var ern = error_.ErrorNumber;
                // Leading non-digits are stripped from the error number, e.g. "BC30451" becomes
                // 30451; if nothing parses the number stays 0.
                while (ern.Length > 0 && (ern[0] < '0' || ern[0] > '9'))
                    ern = ern.Substring(1);

                int iErn = 0;
                int.TryParse(ern, out iErn);

                errinfo = new object[] { file, bas, line, col, iErn, error_.ErrorText, err };
            }
#else
            // System.Runtime forwards its types to the core library, which the compiler must be
            // given as well.
            additional_references.Add(typeof(object).Assembly.Location);

            // Each tree is named "<macro>.<index>.vb", the form TranslateFileNameToIndex reads.
            var treenames = new string[filecount];
            for (int i = 0; i < filecount; i++)
                treenames[i] = FileNames[i] + "." + i + ".vb";

            using (var msDLL = new MemoryStream())
            using (var msPDB = new MemoryStream())
            {
                // The root namespace is the library name, "Z" followed by the assembly's name, as
                // TranslateLocation builds it.
                errinfo = VisualBasicCompiler.CompileStreams(libname_.Substring(1), libname_, macrodir_, PathDll,
                    additional_references, treenames, Sources, msDLL, msPDB);
                if (errinfo == null && memoryonly_)
                {
                    image_ = msDLL.ToArray();
                    symbols_ = msPDB.ToArray();
                }
                else if (errinfo == null)
                {
                    CopyToFile(msDLL, PathDll);
                    CopyToFile(msPDB, Path.ChangeExtension(PathDll, "pdb"));
                }
                else
                {
                    int file = (int)errinfo[0];
                    errinfo[1] = file >= 0 && file < filecount ? FileNames[file] : "__Auxilary__";
                }
            }
#endif

            if (errinfo != null)
            {
                int file = (int)errinfo[0];
                string bas = (string)errinfo[1];

                int line = (int)errinfo[2];
                int ln = line;
                int ln2 = ln;

                int col = (int)errinfo[3];
                int start = Math.Max(col, 0);

                int ern = (int)errinfo[4];

                string descr = (string)errinfo[5];
                string code = null;
                string code2;

                if (file != -1 && file < filecount)
                {
                    var modinfo = new _ModuleInfo(file, bas, Sources[file]);
                    // Translate compile location back into macro source location
                    var mergedline = modinfo.MapLocation(ref ln, ref start); // Changes ln and start

                    if (ln == 0)
                        ln2 = 0;
                    else
                    {
                        ln2 = ln - mergedline; // This is the mapped macro line
                        var macrosource = modinfo.ApplyReverseEdits(Sources[file]);
                        var lines = macrosource.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        // The mapped line is checked against the reconstructed script before
                        // indexing, as mapping can land outside it.
                        if (ln2 > 0 && ln2 <= lines.Length)
                            code = lines[ln2-1];
                    }
                }

                // This is the code from the compiled source
                code2 = null;

                // When no script line could be found, the location falls back to line 1 and the
                // raw compiled line is shown with a "<here>" marker at the column.
                if (ln == 0 || file == -1)
                { 
                    ln = 1;
                    ln2 = 1;
                    start = 0;
                    if (bas == "__Auxilary__")
                        file = filecount;
                    if (file != -1)
                    { 
                        var lines = Sources[file].Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        if (line > 0 && line <= lines.Length)
                        {
                            code2 = lines[line - 1];
                            if (col < code2.Length)
                                code2 = line + ": " + code2.Insert(col, "<here>");
                        }
                    }
                }

                // The "⫠" character separates fields in the result, so any occurrence inside text
                // is replaced to keep the field count fixed.
                if (!string.IsNullOrEmpty(descr)) descr = descr.Replace("⫠", "⫟");
                if (!string.IsNullOrEmpty(code)) code = code.Replace("⫠", "⫟");
                if (!string.IsNullOrEmpty(code2)) code2 = code2.Replace("⫠", "⫟");

                // Result fields: module name, mapped line, script line, column, error number,
                // description, script code, compiled code.
                error = "⫠VB.NET⫠" + string.Join("⫠", new object[] { bas, ln, ln2, start, ern, descr, code, code2 });
            }
    
            return error;
        }

        /// <summary>
        /// Returns the number between the last two dots of a name, e.g. "x.3.vb" gives 3, and -1
        /// when there are fewer than two dots or it is not an integer.
        /// </summary>
        internal static int TranslateFileNameToIndex(string FileName)
        {
            var a = FileName.LastIndexOf('.');
            if (a != -1)
            {
                var b = FileName.LastIndexOf('.', a-1);
                if (b != -1)
                {
                    try { return int.Parse(FileName.Substring(b+1, a-b-1)); }
                    catch { }
                }
            }
            return -1;
        }

        public bool CompiledExists() { return !memoryonly_ && DllExistsImpl(GetDllPath());
        }

        private static bool DllExistsImpl(string path)
        {
            // Just check for a single .dll file
            bool exists = false;
            // Access times are refreshed on use, and cleanup deletes files not accessed for six
            // hours.
            var expiry = DateTime.UtcNow - new TimeSpan(5, 0, 0);
            if (File.Exists(path) && File.GetLastAccessTimeUtc(path) > expiry)
            { 
                // The symbols are kept as long as their DLL.
                try { exists = true; File.SetLastAccessTimeUtc(path, DateTime.UtcNow); File.SetLastAccessTimeUtc(Path.ChangeExtension(path, "pdb"), DateTime.UtcNow); }
                catch { }
            }
            return exists;
        }

        public string CallMain(string command)
        {
            return null;
        }

        private static object CallDll(Assembly assemb, string libname, string name, object[] args)
        {
            var Flags = BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod;
            var auxType = assemb.GetType(libname + ".__zFendaLinBasicAux");
            if (auxType == null)
                return null;
            return auxType.GetMethod(name, Flags)
                          .Invoke(null, args);   // Value, Args
        }

        internal string CallMain(string Command, Assembly assemb)
        {
            try
            {
                CallDll(assemb, libname_, "__zCallMain", new object[] { Command });
            }
            catch (Exception e)
            {
                // Reflection wraps the script's exception, so the inner exception holds the real
                // failure; __zTerminatedException marks a normal termination and reports nothing.
                e = e.InnerException;
                if (e.GetType().Name != "__zTerminatedException")
                {

                    var st = new StackTrace(e, debug_);
                    _MappedLocation ML = null;
                    // The first frame that maps to a script module supplies the reported location.
                    foreach (var sf in st.GetFrames())
                    {
                        ML = TranslateLocation(sf);
                        if (ML != null)
                            break;
                    }

                    // The HRESULT is put in front of the message, and line breaks are removed so
                    // the message stays on one line.
                    var hr = System.Runtime.InteropServices.Marshal.GetHRForException(e);
                    var m = "(" + hr.ToString() + ") " + e.Message.Replace("\r\n", " ").Replace("\n", " ");

                    // Without a frame in a macro the message comes back without a location.
                    if (ML == null)
                        return m;
                    return string.Format("{0}\r\n[{1}#{2}@{3}] ???", m, ML._MacroName, ML._Line, ML._Offset);
                }
            }
            return null;
        }

        private static void CopyToFile(MemoryStream stream, string path)
        {
            using (var fileStream = File.Create(path))
            {
                stream.Position = 0;
                stream.CopyTo(fileStream);
                stream.Position = 0; // Rewind so the stream can be read again
            }
        }

        private static _IModuleInfo GetModuleInfo(Assembly assemb, string libname, object index)
        {
            return (_IModuleInfo)CallDll(assemb, libname, "__zGetModuleInfo", new object[] { index });
        }

        /// <summary>
        /// Factory extensions are swapped in only for the duration of __zInitialize, so the module
        /// picks up this compile's host objects; the previous set is restored afterwards.
        /// </summary>
        internal void InitializeDll(Assembly assemb, _ICallback callback, ICOMCallback comcallback)
        {
            // The callback is not marshallable
            // Instead we place it in a temporary AppDomain variable

            var oldextensions = factory_.Extensions;
            
            factory_.Extensions = extensions_;
            // The callback is handed over through AppDomain data because it cannot be passed as an
            // argument, and it is cleared again right after the call.
            AppDomain.CurrentDomain.SetData("FendaLin.Basic.__zCallback", callback);
            try
            {
                CallDll(assemb, libname_, "__zInitialize", new object[] { new _Debug(comcallback) });
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("FendaLin.Basic.__zCallback", null);

                factory_.Extensions = oldextensions;
            }
        }

        internal object MapLocation(Assembly assemb, string libname, object index, int line, int offset)
        {
            return CallDll(assemb, libname, "__zMapLocation", new object[] { index, line, offset });
        }

        internal void TerminateDll(Assembly assemb)
        {
            CallDll(assemb, libname_, "__zTerminate", new object[] { });
        }

        internal static _MappedLocation TranslateLocation(StackFrame sf)
        {
            if (string.IsNullOrEmpty(sf.GetFileName()))
                return null;

            var assemb = sf.GetMethod().Module.Assembly;
            // The type lookup uses the root namespace, formed as "Z" plus the assembly's simple
            // name.
            var libname = "Z" + assemb.FullName.Split(new char[] { ',' })[0];
            object index = TranslateFileNameToIndex(sf.GetFileName());

            var modinfo = GetModuleInfo(assemb, libname, index);
            if (modinfo == null)
                return null;

            var line = sf.GetFileLineNumber();
            // Stack frame columns are 1-based, while MapLocation works with 0-based offsets.
            var col = sf.GetFileColumnNumber()-1;
            var mergedline = modinfo.MapLocation(ref line, ref col); // Changes line and col

            return new _MappedLocation(modinfo.MacroName, line, line - mergedline, col);
        }

        /// <summary>
        /// Loads the compiled project into a collectable context of its own and initializes it
        /// with the extension objects of its modules.
        /// </summary>
        internal Assembly Load(string[] FileNames)
        {
            if (extensions_ == null)
                GatherExtensions(FileNames, new SortedSet<string>());

            var context = new _ReferenceAssemblyLoadContext();
            var assemb = memoryonly_
                ? context.LoadFromStream(new MemoryStream(image_), new MemoryStream(symbols_))
                : context.LoadFromAssemblyPath(GetDllPath());
            InitializeDll(assemb, new _Callback(factory_), factory_.GetComCallback());
            return assemb;
        }

        internal void Unload(Assembly assemb)
        {
            TerminateDll(assemb);
            AssemblyLoadContext.GetLoadContext(assemb).Unload();
        }

#if NETFRAMEWORK
        // Returns path to existing or newly created PIA
        internal static string COMInteropPath(ITypeLib typelib, string name)
        {
            var pAttr = IntPtr.Zero;
            typelib.GetLibAttr(out pAttr);
            var attr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(pAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
            // The wrapper name includes the type library GUID, locale and version, so each
            // distinct library version gets its own cached file.
            var PIAName = name + "_" + attr.guid.ToString().Replace("-", "") + "_" +
                          VBNET.Utility.Hex_(attr.lcid) + "_" +
                          VBNET.Utility.Hex_(attr.wMajorVerNum) + "_" +
                          VBNET.Utility.Hex_(attr.wMinorVerNum) + "_TypeLib_Interop40.dll";
            typelib.ReleaseTLibAttr(pAttr);

            // Note: Users add references to the managed versions only
            var PIAPath = GetDllDir() + PIAName;
            if (!DllExistsImpl(PIAPath))
            { 
                // NOTE: For registry based COM objects, may as well recreate the PIA dll in
                // case it was somewhere else
                var Converter = new TypeLibConverter();
                Converter.ConvertTypeLibToAssembly(typelib, PIAPath, TypeLibImporterFlags.None,
                    new _ConvertSink(), null, null, false // No custom attributes or string name for PIA
                                                   ).Save(PIAName);// Passing just the name ensures that the path in the DLL is not stored
            }

            return PIAPath;
        }

        // Converter needs an ITypeLibImporterNotifySink
        private class _ConvertSink : ITypeLibImporterNotifySink
        {
            public void ReportEvent(ImporterEventKind eventKind, int eventCode, string eventMsg)
            {
            }
            public Assembly ResolveRef(object typeLib)
            {
                // No resolution required as we want to rebuild the PIAs ourselves
                return null;
            }
        }

#endif

        private static string GetTemplate(string s, string tag)
        {
            // The text between the first two occurrences of the tag marker is the template; the
            // markers themselves are dropped.
            return s.Split(new string[] { "'{{" + tag + "}}" }, 3, StringSplitOptions.None)[1];
        }
        private static string ReplaceTemplate(string s, string tag, string value)
        {
            var blocks = s.Split(new string[] { "'{{" + tag + "}}" }, 3, StringSplitOptions.None);
            blocks[1] = value;
            // Replaces the template block and both of its markers with the given value.
            return string.Join("", blocks);
        }

        private static void InsertText(ref string s, ref string text)
        {
            if (!string.IsNullOrEmpty(s))
            {
                var lines = s.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                // Find insertion location

                var line_no = 0;
                foreach (var line in lines)
                {
                    line_no += 1;
                    // Finds the first line that is neither blank, a comment, an Option statement
                    // nor a Rem, and puts the text in front of it.
                    var parts = line.Trim().ToUpperInvariant().Replace('\t', ' ').Split(new char[] { ' ' }, 2, StringSplitOptions.None);
                    if (parts[0].Length > 0 && 
                        parts[0][0] != '\'')
                    {
                        // Avoid these keywords as they cannot meaning before the Option alone
                        switch (parts[0]) 
                        {
                            case "OPTION":
                            case "REM": 
                                break;
                            default:
                                lines[line_no - 1] = text + lines[line_no - 1];
                                s = string.Join("\r\n", lines);
                                return;
                        }
                    }
                }
            }
            return;
        }
              
        private string ReadFendaLinBasicAuxSource(int filecount)
        {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FendaLin.Basic.__zFendaLinBasicAux.vb"))
        {
            var entrypoint = entrypoint_;
            // A leading '.' means the project has no Project_Main; it is removed and, if nothing
            // remains, a throwing statement is used.
            if (entrypoint[0] == '.') // Take out Project_Main dependency
                entrypoint = entrypoint.Substring(1);

            if (string.IsNullOrEmpty(entrypoint)) // Need something
                entrypoint = "Throw New Exception(\"Not an executable project\")";

            var fendalinbasicaux = new StreamReader(stream).ReadToEnd()
                                  .Replace("{{ProjectName}}", projectname_)
                                  .Replace("{{CompileId}}", compileid_)
                                  .Replace("{{MacroDir}}", macrodir_)
                                  .Replace("{{EntryPoint}}", entrypoint)
                                  .Replace("{{FileCount}}", filecount.ToString());

                return fendalinbasicaux;
            } // stream.Dispose()             
        }
    }
}
