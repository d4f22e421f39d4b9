/*
 * Loads each DLL matching a file pattern from an extension directory and collects the public
 * static, parameterless, non-generic methods named Initialize and Uninitialize from each
 * non-generic class. The constructor does all the scanning. Initialize and Uninitialize then
 * invoke the collected lists, and a flag makes each run only once per switch between the two
 * states. An AssemblyResolve handler lets extension assemblies load their dependencies from the
 * same directory. A load error in one assembly, or a throwing extension method, is logged as a
 * warning and the remaining ones still run.
 */
namespace TubeBase.ExtensionManager
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public class ExtensionManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private bool initialized = false;
        private string directory;

        private List<MethodInfo> initializers = new List<MethodInfo>();
        private List<MethodInfo> uninitializers = new List<MethodInfo>();

        public ExtensionManager()
            : this(StandardExtensionDir, "*.TubeExtension.dll")
        {
        }

        /// <summary>
        /// The pattern is a file-system wildcard, and only the top level of the directory is
        /// searched.
        /// </summary>
        public ExtensionManager(string directory, string pattern = "*.TubeExtension.dll")
        {
            // When the directory is missing, both method lists stay empty, so later Initialize and
            // Uninitialize calls invoke nothing; no resolve handler is attached and the directory
            // field stays null.
            if (!System.IO.Directory.Exists(directory))
            {
                logger.Info("Extension directory doesn't exist: {0}", directory);
                return;
            }

            this.directory = directory;

            // Attached before any extension loads, so dependencies requested while an extension's
            // types are resolved can be looked up in the extension directory.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            var assemblies = System.IO.Directory.EnumerateFiles(directory, pattern);
            foreach (var assemblyPath in assemblies)
            {
                try
                {
                    logger.Info("Loading assembly {0}", assemblyPath);
                    // GetTypes throws when a referenced type cannot be loaded; the catch below
                    // then skips that whole assembly and moves on to the next file.
                    var types = Assembly.LoadFile(assemblyPath).GetTypes().Where(a => a.IsClass && !a.IsGenericType);
                    foreach (var type in types)
                    {
                        var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                            .Where(a =>
                                (a.Name.Equals(INITIALIZER_NAME) || a.Name.Equals(UNINITIALIZER_NAME))
                                && !a.IsGenericMethod
                                && !a.ContainsGenericParameters
                                && a.GetParameters().Length == 0);

                        foreach (var method in methods)
                        {
                            // Only the two names pass the filter above, so any method not named
                            // Initialize is an uninitializer.
                            if (method.Name == INITIALIZER_NAME)
                            {
                                initializers.Add(method);
                            }
                            else
                            {
                                uninitializers.Add(method);
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    logger.Warn(e, "Error loading assembly {0}", assemblyPath);
                }
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var path = args.Name.Split(',')[0] + ".dll";
                return Assembly.LoadFile(Path.Combine(this.directory, path));
            }
            catch
            {
                return null;
            }
        }

        private const string INITIALIZER_NAME = "Initialize";
        private const string UNINITIALIZER_NAME = "Uninitialize";

        public void Initialize()
        {
            // Repeated calls are ignored until Uninitialize has run.
            if (initialized)
            {
                return;
            }
            initialized = true;
            RunActions(initializers);
        }

        public void Uninitialize()
        {
            // Uninitializers run only after a matching Initialize; the flag is cleared first, so a
            // second call does nothing.
            if (initialized)
            {
                initialized = false;
                RunActions(uninitializers);
            }
        }

        private void RunActions(List<MethodInfo> methods)
        {
            foreach (var method in methods)
            {
                try
                {
                    // only static methods no instance needed
                    method.Invoke(null, null);
                }
                catch (Exception e)
                {
                    // The failing method is logged with its declaring type and name, and the loop
                    // continues with the next method.
                    logger.Warn(e, "Error when calling extension Method: {0}.{1}.{2}",
                        method.DeclaringType.AssemblyQualifiedName, 
                        method.DeclaringType.FullName,
                        method.Name);
                }
            }
        }

        private static string StandardExtensionDir
        {
            get
            {
                // CodeBase is a file URI; its path is unescaped so that escaped characters such as
                // %20 become real ones before the directory is taken, giving an Extensions folder
                // next to the entry executable.
                var codeBase = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
                var startupDir = Path.GetDirectoryName(Uri.UnescapeDataString(codeBase.Path));
                return Path.Combine(startupDir, "Extensions");
            }
        }
    }
}
