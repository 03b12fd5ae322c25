/*
 * Collects MsiAssembly rows that mark components as .NET or Win32 assemblies, and later links each
 * row to a feature. IsAssembly loads a file for reflection only and leaves the result in a static
 * field. AddRecord reads that field, so IsAssembly must be called for a file before AddRecord is
 * called for its component. Both add methods also pass the assembly identity to the
 * MsiAssemblyName table. Both do nothing when the current profile turns assembly checking off.
 * Fill must run after the FeatureComponent and Feature tables hold their rows, because it looks
 * features up there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;

namespace BusinessLayer.Tables.NET
{
    internal class MsiAssembly : IdentifierTable<MsiAssemblyRecord>, IFillable
    {
        /// <summary>
        /// Set by IsAssembly and read by the next AddRecord call. Because it is static, every
        /// instance shares it, and it holds only the result for the last file checked.
        /// </summary>
        private static Assembly _assembly;
        private bool _isPublishActionAdded;

        public override string TableName
        {
            get
            {
                return "MsiAssembly";
            }
        }

        /// <summary>
        /// Returns true when the file can be identified as a managed assembly. A fresh
        /// reflection-only load of the file's bytes is tried first. On FileLoadException it
        /// searches the assemblies already in the reflection-only context, first by file name and
        /// then by full assembly name. Non-managed images and missing files return false and clear
        /// the field.
        /// </summary>
        public static bool IsAssembly(string path)
        {
            path = path.ToLower();
            _assembly = null;
            try
            {
                _assembly = Assembly.ReflectionOnlyLoad(ZlpIOHelper.ReadAllBytes(path));
                return _assembly != null;
            }
            catch (FileLoadException)
            {
                Logger.Log(LogLevel.Verbose, "{1}: {0}", path, Messages.GetText("ASSEMBLY_LOADED"));

                _assembly = AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies().FirstOrDefault(assembly => ZlpPathHelper.GetFileNameFromFilePath(assembly.Location) == ZlpPathHelper.GetFileNameFromFilePath(path));

                if (_assembly == null)
                {
                    try
                    {
                        // Full names are compared after lowercasing, so the match ignores case.
                        // Any failure while reading the name from the file makes the method return
                        // false.
                        var assemblyFullName = AssemblyName.GetAssemblyName(path).FullName.ToLower();
                        _assembly = AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies().FirstOrDefault(assembly =>
                            assembly.FullName.ToLower() == assemblyFullName);
                    }
                    catch
                    {
                        return false;
                    }
                }

                return _assembly != null;
            }
            catch (BadImageFormatException)
            {
                _assembly = null;
                return false;
            }
            catch (FileNotFoundException)
            {
                _assembly = null;
                return false;
            }
        }

        /// <summary>
        /// Adds a .NET row for the component. It does nothing if assembly checking is off or the
        /// component already has a row; in that case the first row stays unchanged.
        /// </summary>
        public void AddRecord(Identifier component, Identifier fileManifest, Identifier fileApplication)
        {
            if (!ProfileConfiguration.CurrentProfile.IsCheckForAssemblies)
            {
                return;
            }

            if (ContainsKey(component))
            {
                return;
            }

            var record = new MsiAssemblyRecord
            {
                Component_ = component
            };

            // When no manifest is given, the component's key path is used, but only if that key
            // path is a file and not a registry key. For example, a null fileManifest on a
            // file-keyed component takes that file, while a registry-keyed component keeps a null
            // manifest.
            record.File_Manifest = fileManifest == null && !DB.Component[component].IsRegistryKeyPath ? DB.Component[component].KeyPath : fileManifest;

            record.Attributes = MsiAssemblyAttributes.msidbNETFramework;

            this[component] = record;

            // File_Application and the name rows are set only when the preceding IsAssembly call
            // loaded an assembly. Otherwise the row holds just the component, manifest and
            // attributes.
            if (_assembly != null)
            {
                if (fileApplication != null)
                {
                    record.FileApplication = fileApplication;
                }

                DB.MsiAssemblyName.AddRecord(_assembly, component);
            }

            if (!_isPublishActionAdded)
            {
                _isPublishActionAdded = true;
            }
        }

        /// <summary>
        /// Win32 version of AddRecord. The manifest is stored as given, and when isLocal is true,
        /// File_Application points at the component's key path. The name rows come from the parsed
        /// manifest info, not from the static field.
        /// </summary>
        public void AddWin32Assmbly(Win32AssemblyInfo info, Identifier fileManifest, Identifier component, bool isLocal)
        {
            if (!ProfileConfiguration.CurrentProfile.IsCheckForAssemblies)
            {
                return;
            }

            if (ContainsKey(component))
            {
                return;
            }

            var record = new MsiAssemblyRecord
            {
                Component_ = component,
                File_Manifest = fileManifest,
                Attributes = MsiAssemblyAttributes.msidbWin32Assembly
            };

            this[component] = record;

            if (isLocal)
            {
                record.FileApplication = DB.Component[component].KeyPath;
            }

            DB.MsiAssemblyName.AddRecord(info, component);
            if (!_isPublishActionAdded)
            {
                _isPublishActionAdded = true;
            }
        }

        /// <summary>
        /// Assigns each row a Feature_, which WriteToMSIDB needs. It takes the feature of the first
        /// FeatureComponent row for the same component. If there is none, it uses a feature named
        /// Complete, and failing that, the first feature in the table.
        /// </summary>
        public void Fill()
        {
            var timeOuter = new Stopwatch();
            Logger.Log(LogLevel.Benchmark, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.SubHead, string.Format("Processing data for the {0} table", TableName)));

            timeOuter.Start();

            foreach (var assemblyRecord in Values)
            {
                Logger.Log(LogLevel.Verbose, string.Format("Assigning feature for assembly:{1}Component: {0};{1}Feature: {2};{1}File_manifest: {3};{1}File_Application: {4};", assemblyRecord.Component_, Environment.NewLine, assemblyRecord.Component_, assemblyRecord.File_Manifest, assemblyRecord.FileApplication));
                var featureComponentRecord = DB.FeatureComponent.Values.FirstOrDefault(record => record.Component == assemblyRecord.Component_);
                if (featureComponentRecord != null)
                {
                    assemblyRecord.Feature_ = featureComponentRecord.Feature;
                }
                else
                {
                    Logger.Log(LogLevel.Verbose, string.Format("Failed to find feature for assembly:{1}Component: {0};{1}Feature: {2};{1}File_manifest: {3};{1}File_Application: {4}", assemblyRecord.Component_, Environment.NewLine, assemblyRecord.Component_, assemblyRecord.File_Manifest, assemblyRecord.FileApplication));
                    var completeFeature = DB.Feature.Values.FirstOrDefault(f => f.Feature.ToString().Equals("Complete"));
                    if (completeFeature != null)
                    {
                        assemblyRecord.Feature_ = completeFeature.Feature;
                    }
                    else
                    {
                        assemblyRecord.Feature_ = DB.Feature.Values.FirstOrDefault().Feature;
                    }
                }
            }

            timeOuter.Stop();
            Logger.Log(LogLevel.Benchmark, PerfomanceTag.GetCompletedTag("[FillTable]", timeOuter.Elapsed, "Table: " + TableName));
        }
    }
}
