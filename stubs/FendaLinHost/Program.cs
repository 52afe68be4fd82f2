// The start of the stand-in for the native BASIC interpreter (see HostCallback.cs): compiles the
// VB.NET module files on its command line through FendaLin.Basic, runs Main and prints Debug
// output and errors.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FendaLin.Basic;

namespace FendaLin.Host
{
    /// <summary>
    /// The extension object the stand-in hands to every macro as Host.
    /// </summary>
    public class HostObject
    {
        public string Name => "FendaLin host stand-in";
    }

    public static class Program
    {
        /// <summary>
        /// The notice FendaLin.Basic calls, as a native function, with the text of an exception
        /// that nothing caught.
        /// </summary>
        [UnmanagedCallersOnly]
        private static void OnUnhandledException(IntPtr message)
        {
            Console.Error.WriteLine("Unhandled exception: " + Marshal.PtrToStringUni(message));
        }

        public static unsafe int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: FendaLinHost MODULE.vb [MODULE.vb ...]");
                return 64;
            }
            new NetUtil().SetUnhandledExceptionNotice((IntPtr)(delegate* unmanaged<IntPtr, void>)&OnUnhandledException);

            var host = new HostCallback(Console.Out);
            host.RegisterExtension("Host", new HostObject());
            string[] names = args.Select(Path.GetFileName).ToArray();
            string[] texts = args.Select(File.ReadAllText).ToArray();
            string error = Run(host, Path.GetFullPath(args[0]), names, texts, false);
            if (error == null)
                return 0;
            Console.Error.WriteLine(error.StartsWith("⫠") ? string.Join(Environment.NewLine, error.Split('⫠').Skip(1)) : error);
            return 1;
        }

        private static readonly string RuntimeDir = Path.GetDirectoryName(typeof(object).Assembly.Location);

        /// <summary>
        /// The Host extension, and the assemblies that System.Linq needs as '&' references.
        /// </summary>
        private static readonly string References = "|Host|Object\r\n" +
            "|&" + Path.Combine(RuntimeDir, "System.Linq.dll") + "|\r\n" +
            "|&" + Path.Combine(RuntimeDir, "System.Collections.dll") + "|\r\n";

        /// <summary>
        /// The project's INetDllName: its DLL is named after the project and a hash of the
        /// module names and sources, so unchanged modules find the DLL compiled before.
        /// </summary>
        public static INetDllName CreateDllName(INetFactory factory, string projectpath, MacroProject project, string[] texts, bool memoryonly)
        {
            string compileid = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("\0", project.FileNames.Concat(texts))))).Substring(0, 16);
            string libname = "Z" + new string(Path.GetFileNameWithoutExtension(projectpath).Where(char.IsLetterOrDigit).ToArray());
            return factory.CreateNetDllName(projectpath, Path.GetDirectoryName(projectpath), compileid, libname,
                References, new NetUtil().Version(), project.EntryPoint, true, memoryonly, 0);
        }

        /// <summary>
        /// Drives FendaLin.Basic as the interpreter does: NetUtil, the factory, the project's
        /// INetDllName (compiled unless its DLL is still there), then load, Main and unload.
        /// Returns the compile or run-time error, or null.
        /// </summary>
        public static string Run(HostCallback host, string projectpath, string[] names, string[] texts, bool memoryonly)
        {
            INetUtil util = new NetUtil();
            if (!util.CompatibilityCheck(util.Version()))
                return "FendaLin.Basic " + util.Version() + " does not fit this host.";
            GCHandle handle = GCHandle.Alloc(host);
            try
            {
                INetFactory factory = util.CreateNetFactory(GCHandle.ToIntPtr(handle));
                host.Factory = factory;

                MacroProject project = MacroProject.Translate(names, texts);
                INetDllName dllname = CreateDllName(factory, projectpath, project, texts, memoryonly);

                if (!dllname.CompiledExists())
                {
                    string error = dllname.Compile(project.Sources, project.FileNames, project.Namespaces);
                    if (error != null)
                        return error;
                }

                INetBox dll = factory.LoadDll(dllname, project.FileNames);
                try
                {
                    return dll.CallMain(dllname, "");
                }
                finally
                {
                    factory.UnloadDll(dllname, dll);
                }
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
