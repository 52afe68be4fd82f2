// Part of the stand-in for the native BASIC interpreter (see HostCallback.cs): wraps VB.NET
// module files the way the interpreter's translator would before it hands them to INetDllName.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FendaLin.Host
{
    public class MacroProject
    {
        public string[] Sources;
        public string[] FileNames;
        public string[] Namespaces;
        /// <summary>
        /// The statement that runs Main, after a '.' that marks it as not Project_Main; "." when no
        /// module has a Main.
        /// </summary>
        public string EntryPoint = ".";

        /// <summary>
        /// Each macro becomes a namespace holding the module __zScript, with the '{{Extensions}}
        /// marker after the macro's code and a __zCreateModuleInfo block that maps the generated
        /// lines back to the macro's own: leading Imports, Option and comment lines stay in front.
        /// </summary>
        public static MacroProject Translate(string[] macronames, string[] texts)
        {
            var project = new MacroProject
            {
                Sources = new string[texts.Length],
                FileNames = macronames,
                Namespaces = new string[texts.Length],
            };
            for (int i = 0; i < texts.Length; i++)
            {
                string text = texts[i].Replace("\r\n", "\n").Replace("\n", "\r\n");
                if (!text.EndsWith("\r\n"))
                    text += "\r\n";

                int head = 0;
                while (head < text.Length && Regex.IsMatch(text.Substring(head), @"^\s*(Imports|Option|Rem)\b[^\r]*\r\n|^\s*('[^\r]*)?\r\n", RegexOptions.IgnoreCase))
                    head = text.IndexOf("\r\n", head) + 2;

                string ns = "Macro" + i;
                project.Namespaces[i] = ns;
                string header = "Namespace " + ns + "\r\nModule __zScript\r\n";
                string generated = text.Substring(0, head) + header + text.Substring(head);
                int[] vblookup = { 0, 0, head, head + header.Length, head, text.Length - head };

                project.Sources[i] = generated + "'{{Extensions}}\r\n" +
                    "Friend Function __zModuleInfo() As Object\r\n" +
                    "Return __zCreateModuleInfo(\r\n" +
                    i + ",\r\n" +
                    "\"" + macronames[i].Replace("\"", "\"\"") + "\",\r\n" +
                    "0,\r\n" +
                    "{" + string.Join(",", LineStarts(text)) + "},\r\n" +
                    "{" + string.Join(",", LineStarts(generated)) + "},\r\n" +
                    "{" + string.Join(",", vblookup) + "})\r\n" +
                    "End Function\r\n" +
                    "End Module\r\n" +
                    "End Namespace\r\n";

                if (project.EntryPoint == "." && Regex.IsMatch(text, @"^\s*(Public\s+)?Sub\s+Main\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    project.EntryPoint = "." + ns + ".__zScript.Main()";
            }
            return project;
        }

        /// <summary>
        /// Entry 0 stands for no line; the last entry is the end of the text, where a line after
        /// the last would start.
        /// </summary>
        private static IEnumerable<int> LineStarts(string text)
        {
            yield return -1;
            for (int start = 0; start < text.Length; start = text.IndexOf("\r\n", start) + 2)
                yield return start;
            yield return text.Length;
        }
    }
}
