/*
 * Turns diff tree nodes into mapped directory or file elements and creates them on disk. The
 * constructor fixes the application root, the project folder and its VFS subfolder, and builds a
 * FoldersMapper for the diff's architecture. MapElement rewrites a node's path through that
 * mapper. Copy then creates the element and logs an error when creation fails.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BusinessLayer.DiffModel;
using AppXBuilder.DataObjects;
using AppXBuilder.Interfaces;
using AppXBuilder.Mapper;
using BusinessLayer.TreeProcessing.ImportExport;
using Lorvevo.LibV;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace AppXBuilder
{
    class AppXPathsProcessor : IMappedPathProcessor
    {
        private const string TempPackageName = "TempPackage";
        private const string Vfs = "VFS";
        private FoldersMapper mapper;

        public string AppRootFolder { get; private set; }
        public string ProjectFolder { get; private set; }
        public string VfsFolder { get; private set; }

        private Regex bracesFilter = new Regex(@"\[\{|\}\]");

        public AppXPathsProcessor(DiffFile diffFile, string appRootFolder, string projectFolder)
        {
            LibV.SupplyLicense("LIBV_LICENSE_KEY_PLACEHOLDER");

            // With no root given, a folder directly under c:\ named by a new GUID is used, so each
            // instance gets a distinct root.
            AppRootFolder = string.IsNullOrEmpty(appRootFolder)
                ? string.Format(@"c:\{0}", Guid.NewGuid())
                : appRootFolder;
            // Trailing backslashes are trimmed before combining, so "C:\proj\" gives the VFS
            // folder "C:\proj\VFS".
            ProjectFolder = projectFolder.TrimEnd('\\');
            VfsFolder = ZlpPathHelper.Combine(ProjectFolder, Vfs);

            mapper = new FoldersMapper(AppRootFolder, ProjectFolder, diffFile.Architecture);
        }

        public bool Copy(MappedElement mappedPath, bool overwrite)
        {
            // A failed InitNewElement is reported through the element's own Exception, which is
            // logged with the message below.
            if (mappedPath.InitNewElement(overwrite))
                return true;

            var errorMessage = mappedPath is MappedDirectory
                ? "Directory '" + mappedPath.NewElement + "' was not created."
                : "File '" + mappedPath.OldElement + "' was not copied to the path '" + mappedPath.NewElement +
                  "'";

            Logger.Log(LogLevel.Error, mappedPath.Exception, errorMessage);
            return false;
        }

        public MappedElement MapElement(TNode node)
        {
            var oldPath = node.FullPath;
            // Only the target path goes through the mapper; the old path is the node's full path
            // as it stands.
            var newPath = mapper.MapFolderPath(oldPath);
            return GetMappedPath(node, oldPath, newPath);
        }

        private MappedElement GetMappedPath(TNode node, string oldPath, string newPath)
        {
            // Directories keep FullPath as their source. Files use SourcePathExpanded instead,
            // because that is where their content is read from. Any other node type throws
            // InvalidDataException.
            if (node is TDirectory)
                return new MappedDirectory(node as TDirectory, oldPath, newPath);

            if (node is TFile)
            {
                var tFile = node as TFile;
                return new MappedFile(tFile, tFile.SourcePathExpanded, newPath);
            }

            throw new InvalidDataException($"Node type {node.GetType()} is incorrect and can not be processed.");

        }
    }
}
