/*
 * Runs a stored code section on demand. Each public entry picks the editor or generator section
 * store, turns the enum target into a section id and hands off to one shared routine. That routine
 * asks CodeSectionsLoader for the section, compiles its source in memory with the C# compiler,
 * creates the type named in LauncherConstants and invokes its method. The invoked code receives
 * the caller's object, a delegate that writes info-level log lines tagged with tagForLogging, and
 * the caller's parameter array. Nothing is cached, so every call extracts and compiles again.
 */
using Microsoft.CSharp;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    public static class IntegrityCheckerLauncher
    {
        private static readonly string tagForLogging = "[ICLauncher]";
        /// <summary>
        /// Convenience overload: runs the editor target with an empty parameter array.
        /// </summary>
        public static void InvokeEditorStoredCode(EditorLaunchTargets target,
                                                    object targetObject)
        {
            if (targetObject == null) { throw new ArgumentNullException(nameof(targetObject)); }

            var parameters = new Object[] { };
            InvokeEditorStoredCode(target, targetObject, parameters);
        }

        public static void InvokeEditorStoredCode(EditorLaunchTargets target,
                                                    Object targetObject,
                                                    Object[] parameters)
        {
            if (targetObject == null) { throw new ArgumentNullException(nameof(targetObject)); }
            if (parameters == null) { throw new ArgumentNullException(nameof(parameters)); }

            // Editor targets read from EditorCodeSectionsStorage; the enum value becomes the
            // section id, so EditorLaunchTargets.CreateRow_FilTab asks for section 12.
            var codeSectionsStorage = new EditorCodeSectionsStorage();
            InvokeStoredCode((int)target, targetObject, parameters, codeSectionsStorage);
        }

        public static void InvokeGeneratorStoredCode(GeneratorLaunchTargets target,
                                                    Object targetObject)
        {
            if (targetObject == null) { throw new ArgumentNullException(nameof(targetObject)); }

            var parameters = new Object[] { };
            InvokeGeneratorStoredCode(target, targetObject, parameters);
        }

        public static void InvokeGeneratorStoredCode(GeneratorLaunchTargets target,
                                                    Object targetObject,
                                                    Object[] parameters)
        {
            if (targetObject == null) { throw new ArgumentNullException(nameof(targetObject)); }
            if (parameters == null) { throw new ArgumentNullException(nameof(parameters)); }

            // Generator targets read from GeneratorCodeSectionsStorage; aliases such as
            // GeneratorLaunchTargets.OpenPackage share their id, here 6, with the job they alias.
            var codeSectionsStorage = new GeneratorCodeSectionsStorage();
            InvokeStoredCode((int)target, targetObject, parameters, codeSectionsStorage);
        }

        private static void InvokeStoredCode(int targetSectionId,
                                                object targetObject,
                                                object[] parameters,
                                                ICodeSectionsStorage codeSectionsStorage)
        {
            if (targetObject == null) { throw new ArgumentNullException(nameof(targetObject)); }
            if (parameters == null) { throw new ArgumentNullException(nameof(parameters)); }
            if (codeSectionsStorage == null) { throw new ArgumentNullException(nameof(codeSectionsStorage)); }

            CodeSection targetCodeSectionToExecute;
            using (var performanceLogger = new PerformanceLogger($"{tagForLogging} Extracting code"))
            {
                targetCodeSectionToExecute = CodeSectionsLoader.GetCodeSectionToExecute(targetSectionId,
                    codeSectionsStorage);
            }

            // A null section leaves nothing to run, so the call stops here with
            // InvalidOperationException.
            if (targetCodeSectionToExecute == null) { throw new InvalidOperationException(); }

            // Pins the CodeDOM compiler to the v4.0 toolset.
            var dict = new Dictionary<string, string>()
            {
                {"CompilerVersion", "v4.0" }
            };

            using (var provider = new CSharpCodeProvider(dict))
            {
                var options = new CompilerParameters();
                options.GenerateInMemory = true;
                options.GenerateExecutable = false;
                // Adds the WPF folder under the current runtime directory to the search path, so
                // names like PresentationFramework.dll resolve without full paths.
                options.CompilerOptions = $"/lib:{RuntimeEnvironment.GetRuntimeDirectory()}\\WPF";
                options.ReferencedAssemblies.AddRange(targetCodeSectionToExecute.ReferencedAssemblies.ToArray());

                CompilerResults results;
                using (var performanceLogger = new PerformanceLogger($"{tagForLogging} Compiling code"))
                {
                    results = provider.CompileAssemblyFromSource(options,
                        new[]
                        {
                            targetCodeSectionToExecute.Source
                        });
                }
                // Any entry in Errors, warnings included, aborts the call, and the compiler
                // messages are not carried into the exception.
                if (results.Errors.Count > 0) { throw new Exception("Unable to compile code section at runtime!"); }

                // The compiled source must define IntegrityCheckSupport.IntegrityChecker with a
                // public parameterless constructor and a public ProceedCheck method whose three
                // parameters accept the array built below, in that order.
                var instance = results.CompiledAssembly.CreateInstance(LauncherConstants.InstanceFullName);
                var methodInfo = instance.GetType().GetMethod(LauncherConstants.MethodName);

                Action<string> writeToLog = message =>
                    {
                        Logger.Log(LogLevel.Info, tagForLogging + message);
                    };

                var dataToTransferToTarget = new object[]
                {
                    targetObject,
                    writeToLog,
                    parameters
                };
                methodInfo.Invoke(instance, dataToTransferToTarget);
            }
        }

    }
}
