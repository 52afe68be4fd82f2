/*
 * Compiles Visual Basic source strings in memory with Roslyn into a debug-built library and a
 * portable PDB with the sources embedded. Compile wraps CompileStreams with two memory streams and
 * writes both outputs to disk only when CompileStreams returns null. Otherwise it returns the
 * first error as an object array and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Immutable;

namespace FendaLin.Basic
{
    public static class VisualBasicCompiler
    {
        public static object[] Compile(string assemblyname, string projectname, string projectpath, string dllpath, SortedSet<string> references, string[] filenames, string[] sources)
        {
            using (var msDLL = new MemoryStream())
            using (var msPDB = new MemoryStream())
            {
                var result = CompileStreams(assemblyname, projectname, projectpath, dllpath, references, filenames, sources, msDLL, msPDB);

                if (result == null)
                {
                    //Write out the DLL and PDB
                    File.WriteAllBytes(dllpath, msDLL.ToArray());
                    // The PDB path comes from dllpath, so "out/App.dll" gives "out/App.pdb", the
                    // same path recorded in the emit options.
                    File.WriteAllBytes(Path.ChangeExtension(dllpath, "pdb"), msPDB.ToArray());
                }

                return result;
            }
        }

        /// <summary>
        /// Callers must pass one more entry in sources than in filenames, because the extra last
        /// source is compiled under the name "__Auxilary__". The compiled library goes into ms and
        /// debug data into mspdb, and the return value is null on success or an error array.
        /// </summary>
        public static object[] CompileStreams(string assemblyname, string projectname, string projectpath, string dllpath, SortedSet<string> references, string[] filenames, string[] sources, MemoryStream ms, MemoryStream mspdb)
        {
            //Setup general options
            var encoding = System.Text.Encoding.UTF8;

            //Parse in sources to the compiler
            var trees = new List<SyntaxTree>();
            var embeddedFiles = new List<EmbeddedText>();
            
            // The loop runs filenames.Length + 1 times: with two filenames, i = 0 and 1 take those
            // names, and i = 2 pairs "__Auxilary__" with sources[2].
            for (int i = 0; i <= filenames.Length; i++)
            {
                string filename = (i < filenames.Length) ? filenames[i] : "__Auxilary__";

                var sourceBytes = Encoding.UTF8.GetBytes(sources[i]);
                // canBeEmbedded must be true or EmbeddedText.FromSource will not accept the text,
                // and the SHA1 checksum goes into the PDB for source matching.
                var sourceText = SourceText.From(sourceBytes, sourceBytes.Length, encoding, SourceHashAlgorithm.Sha1, throwIfBinaryDetected: false, canBeEmbedded: true);

                // The tree is rebuilt from the parsed root with an explicit path so diagnostics
                // report this filename through SourceTree.FilePath, which the error lookup below
                // matches against filenames.
                SyntaxTree tree = VisualBasicSyntaxTree.Create(VisualBasicSyntaxTree.ParseText(sourceText, new VisualBasicParseOptions(), path: filename).GetRoot() as VisualBasicSyntaxNode, path: filename, encoding: encoding);

                trees.Add(tree);

                embeddedFiles.Add(EmbeddedText.FromSource(filename, sourceText));
            }

            //Parse the references and set them in the project
            var refs = new List<MetadataReference>();
            // The framework reference assemblies are taken from the folder holding the running
            // core library.
            var sysdll = Path.GetDirectoryName(typeof(object).Assembly.Location);

            //Add custom references
            refs.Add(MetadataReference.CreateFromFile(Path.Combine(sysdll, "System.Runtime.dll")));
            refs.Add(MetadataReference.CreateFromFile(Path.Combine(sysdll, "System.Text.Json.dll")));
            refs.Add(MetadataReference.CreateFromFile(Path.Combine(sysdll, "Microsoft.VisualBasic.dll")));
            refs.Add(MetadataReference.CreateFromFile(Path.Combine(sysdll, "Microsoft.VisualBasic.Core.dll")));

            // Each entry is a file path loaded from disk, and since the set is sorted, duplicate
            // paths are added only once.
            foreach (var reference in references)
            {
                //Add project references
                refs.Add(MetadataReference.CreateFromFile(reference));
            }

            //Specify VB specific options
            var compOptions = new VisualBasicCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                moduleName: null,
                mainTypeName: null,
                scriptClassName: "Script",
                globalImports: null,
                rootNamespace: projectname,
                optionStrict: OptionStrict.Off,
                optionInfer: true,
                optionExplicit: true,
                optionCompareText: false)
                .WithOptimizationLevel(OptimizationLevel.Debug)
                .WithPlatform(Platform.AnyCpu);

            //Generate the compilation
            var vbCompilation = VisualBasicCompilation.Create(
                assemblyname,
                syntaxTrees: trees,
                references: refs,
                options: compOptions
                );

            string pdbpath = Path.ChangeExtension(dllpath, "pdb");

                // The PDB is emitted in portable format, and its recorded path matches the .pdb
                // file that Compile writes.
                var emitOptions = new EmitOptions(
                        false,
                        Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb,
                        pdbpath,
                        null,
                        0,
                        0,
                        false,
                        default(SubsystemVersion),
                        null,
                        false,
                        true);

            EmitResult emitResult = vbCompilation.Emit(
                    ms,
                    pdbStream: mspdb,
                    xmlDocumentationStream: null,
                    win32Resources: null,
                    manifestResources: null,
                    options: emitOptions,
                    debugEntryPoint: null,
                    sourceLinkStream: null,
                    embeddedTexts: embeddedFiles);

            //Check for compiler errors, and report the first one in the list
            if (!emitResult.Success)
            {
                // Warnings promoted to errors count as failures too, since they also stop the
                // emit.
                var failure = emitResult.Diagnostics.Where(diagnostic => diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error).ToArray();
                // If emit failed without any error-level diagnostic, control falls through and
                // null is returned.
                if (failure.Length > 0)
                {
                    //we've got at least one failure
                    foreach (var diagnostic in failure)
                    {
                        var lineSpan = diagnostic.Location.GetLineSpan();
                        var sourceLine = lineSpan.StartLinePosition.Line + 1;
                        var sourceColumn = lineSpan.StartLinePosition.Character;
                        var errorNumberString = diagnostic.Id;
                        // Leading non-digits are dropped from the diagnostic id, so "BC30451"
                        // becomes "30451" and parses to 30451.
                        while (errorNumberString.Length > 0 && (errorNumberString[0]<'0' || errorNumberString[0]>'9'))
                        {
                            errorNumberString = errorNumberString.Substring(1, errorNumberString.Length - 1);
                        }
                        var errorNumber = int.Parse(errorNumberString);
                        var errorMessage = diagnostic.GetMessage();

                        var filename = diagnostic.Location.SourceTree?.FilePath;
                        // findex is -1 when the diagnostic has no source tree or comes from
                        // "__Auxilary__", which is not in filenames.
                        var findex = Array.FindIndex(filenames, f => f == filename);

                        // The array holds file index, file name, a one-based line, a zero-based
                        // column, the error number, the message and a fixed label. Only the first
                        // failure is returned because the loop exits on its first pass.
                        return new object[] { findex, filename, sourceLine, sourceColumn, errorNumber, errorMessage, "*Generated Code*" };
                    }
                }
            }
            else
            {
                // Both streams are rewound so a caller can read the output from the start.
                ms.Seek(0, SeekOrigin.Begin);
                mspdb.Seek(0, SeekOrigin.Begin);
            }
            // Null signals success to Compile, which then writes the files.
            return null;
        }
    }
}
