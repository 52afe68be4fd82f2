/*
 * Compiles and runs VB.NET macro projects through Program.Run with a Host, and checks what comes
 * back. A successful run returns null, and the text written by Debug.Print appears in host.Output.
 * Compile errors, run-time errors and projects without Main each return an error string instead.
 * Every project gets its own path in a fresh temp folder, so a compiled DLL can only come from an
 * earlier run in the same test. That lets the DLL tests check CreateDllName(...).CompiledExists()
 * before and after a run.
 */
using System;
using System.IO;
using FendaLin.Basic;
using FendaLin.Host;
using Xunit;

namespace FendaLin.Basic.Tests
{
    /// <summary>
    /// Macro projects compiled, loaded and run as the host stand-in drives them.
    /// </summary>
    public class MacroProjectTests
    {
        private static string ProjectPath(string name)
        {
            // A new GUID folder for each call keeps the projects of different tests and runs
            // apart, so no compiled DLL exists before a test's first run.
            return Path.Combine(Path.GetTempPath(), "FendaLinTests", Guid.NewGuid().ToString("N"), name + ".vb");
        }

        private static string Run(Host host, string projectpath, string text, bool memoryonly = false)
        {
            // Registered before each run so the script can read Host.Name. The project is one
            // macro named after the file, such as hello.vb.
            host.Callback.RegisterExtension("Host", new HostObject());
            return Program.Run(host.Callback, projectpath, new[] { Path.GetFileName(projectpath) }, new[] { text }, memoryonly);
        }

        [Fact]
        public void ACompileErrorNamesTheMacroAndItsLine()
        {
            string error = Run(new Host(), ProjectPath("bad"), "Imports System.Text\r\n\r\nSub Main()\r\n    Dim x As Integer = Missing1\r\nEnd Sub\r\n");
            // The compile error comes back as fields joined by '⫠'. Field 4 is the 1-based line:
            // here it is 4, because the Imports line and the blank line are counted before Sub
            // Main and the Dim.
            string[] fields = error.Split('⫠');
            Assert.Equal("VB.NET", fields[1]);
            Assert.Equal("bad.vb", fields[2]);
            Assert.Equal("4", fields[4]);
            Assert.Equal("30451", fields[6]);
            Assert.Equal("    Dim x As Integer = Missing1", fields[8]);
        }

        [Fact]
        public void AProjectPrintsThroughDebugAndUsesAnExtensionObject()
        {
            var host = new Host();
            Assert.Null(Run(host, ProjectPath("hello"), "Sub Main()\r\n    Debug.Print(\"Hi \" & Host.Name)\r\nEnd Sub\r\n"));
            Assert.Equal("Hi FendaLin host stand-in" + Environment.NewLine, host.Output.ToString());
        }

        [Fact]
        public void ARunTimeErrorNamesTheMacroAndItsLine()
        {
            string error = Run(new Host(), ProjectPath("fails"), "Sub Main()\r\n    Dim a() As Integer = {1}\r\n\r\n    Debug.Print(a(3))\r\nEnd Sub\r\n");
            Assert.Equal("(-2146233080) Index was outside the bounds of the array.\r\n[fails.vb#4@4] ???", error);
        }

        [Fact]
        public void AProjectWithoutMainCompilesAndItsRunSaysSo()
        {
            string error = Run(new Host(), ProjectPath("functions"), "Function Twice(x As Integer) As Integer\r\n    Return 2 * x\r\nEnd Function\r\n");
            Assert.Equal("(-2146233088) Not an executable project", error);
        }

        [Fact]
        public void AMacroEndedByItsHostEndsNormally()
        {
            var host = new Host();
            // Throwing __zTerminatedException ends the macro without an error result: Run returns
            // null, and nothing after the throw is printed.
            Assert.Null(Run(host, ProjectPath("ended"), "Sub Main()\r\n    Debug.Print(\"before\")\r\n    Throw New __zTerminatedException()\r\n    Debug.Print(\"after\")\r\nEnd Sub\r\n"));
            Assert.Equal("before" + Environment.NewLine, host.Output.ToString());
        }

        [Fact]
        public void ASecondRunFindsTheCompiledDll()
        {
            var host = new Host();
            string path = ProjectPath("twice"), text = "Sub Main()\r\n    Debug.Print(\"run\")\r\nEnd Sub\r\n";
            var project = MacroProject.Translate(new[] { "twice.vb" }, new[] { text });
            // CreateDllName gets the same path, project and text as the run. It reports no
            // compiled file before the first run and one after it, and the second run still
            // prints.
            Assert.False(Program.CreateDllName(host.Factory, path, project, new[] { text }, false).CompiledExists());
            Assert.Null(Run(host, path, text));
            Assert.True(Program.CreateDllName(host.Factory, path, project, new[] { text }, false).CompiledExists());
            Assert.Null(Run(host, path, text));
            Assert.Equal("run" + Environment.NewLine + "run" + Environment.NewLine, host.Output.ToString());
        }

        [Fact]
        public void AMemoryOnlyProjectRunsWithoutWritingADll()
        {
            var host = new Host();
            string path = ProjectPath("memory"), text = "Sub Main()\r\n    Debug.Print(\"in memory\")\r\nEnd Sub\r\n";
            // With memoryonly true the project runs and prints, but afterwards the DLL name for
            // the same project reports no compiled file.
            Assert.Null(Run(host, path, text, true));
            Assert.Equal("in memory" + Environment.NewLine, host.Output.ToString());
            var project = MacroProject.Translate(new[] { "memory.vb" }, new[] { text });
            Assert.False(Program.CreateDllName(host.Factory, path, project, new[] { text }, false).CompiledExists());
        }
    }
}
