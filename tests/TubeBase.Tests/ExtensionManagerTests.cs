/*
 * Compiles tiny assemblies at run time with CSharpCodeProvider and drops them into a temp folder.
 * The tests check that ExtensionManager calls the parameterless static Initialize and Uninitialize
 * only in files named *.TubeExtension.dll. They also check that an unloadable file or a missing
 * folder raises nothing. The probes record each call in an AppDomain data slot under a key unique
 * to the test.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

namespace TubeBase.Tests
{
    public class ExtensionManagerTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "ExtensionManagerTests_" + Guid.NewGuid().ToString("N"));

        public ExtensionManagerTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            // Deleting can fail while files in the folder are still in use; those errors are
            // ignored so cleanup cannot fail a test.
            try { Directory.Delete(m_Dir, true); } catch (UnauthorizedAccessException) { } catch (IOException) { }
        }

        [Fact]
        public void ExtensionManagerLoadsTubeExtensionsAndCallsInitializeAndUninitialize()
        {
            string key = "ext" + Guid.NewGuid().ToString("N");
            // The Initialize(int) overload writes "wrong", so the expected "initialized" shows
            // only the parameterless overload ran.
            string source =
                "public static class Probe { " +
                "public static void Initialize() { System.AppDomain.CurrentDomain.SetData(\"" + key + "\", \"initialized\"); } " +
                "public static void Uninitialize() { System.AppDomain.CurrentDomain.SetData(\"" + key + "\", \"uninitialized\"); } " +
                "public static void Initialize(int notCalled) { System.AppDomain.CurrentDomain.SetData(\"" + key + "\", \"wrong\"); } }";
            Compile(source, Path.Combine(m_Dir, key + ".TubeExtension.dll"));
            // Replace changes every occurrence, so if this wrongly named file were loaded, both
            // checks would see a different value.
            Compile(source.Replace("initialized", "not an extension"), Path.Combine(m_Dir, key + ".Other.dll"));

            var manager = new ExtensionManager.ExtensionManager(m_Dir);
            // Constructing the manager must not call any extension yet.
            Assert.Null(AppDomain.CurrentDomain.GetData(key));
            manager.Initialize();
            Assert.Equal("initialized", AppDomain.CurrentDomain.GetData(key));
            manager.Uninitialize();
            Assert.Equal("uninitialized", AppDomain.CurrentDomain.GetData(key));
        }

        [Fact]
        public void ExtensionManagerWithoutExtensionsOrFolderDoesNothing()
        {
            File.WriteAllText(Path.Combine(m_Dir, "broken.TubeExtension.dll"), "not an assembly");
            // These tests pass only if neither call throws.
            new ExtensionManager.ExtensionManager(m_Dir).Initialize();
            new ExtensionManager.ExtensionManager(Path.Combine(m_Dir, "missing")).Initialize();
        }

        private static void Compile(string source, string path)
        {
            using (var provider = new CSharpCodeProvider())
            {
                var options = new CompilerParameters { GenerateExecutable = false, OutputAssembly = path };
                CompilerResults results = provider.CompileAssemblyFromSource(options, source);
                // On failure, the compiler output is shown as the assertion message.
                Assert.False(results.Errors.HasErrors, string.Join("\n", results.Output.Cast<string>()));
            }
        }
    }
}
