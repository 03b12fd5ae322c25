/*
 * Maps every included directory and file of a diff onto a package layout, copies each one, and
 * reports whether all copies succeeded. PrepareFileSystem reads the included nodes from the diff's
 * local drives and passes them through InitFileSystemElements. That method asks the injected
 * IMappedPathProcessor to map each node and then to copy it. Every mapped element builds up in a
 * list that MappedDirectories exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppXBuilder.DataObjects;
using AppXBuilder.Interfaces;
using BusinessLayer.Common.BaseConverter;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;

namespace AppXBuilder
{
    class AppXFileSystemBuilder
    {
        /// <summary>
        /// Holds every mapped element, files as well as directories, in processing order. It stays
        /// empty until PrepareFileSystem runs.
        /// </summary>
        public List<MappedElement> MappedDirectories => this.mappedFiles;

        private List<MappedElement> mappedFiles;
        private IMappedPathProcessor mappedFileProcessor;
        private DiffFile diffFile;
        private string destinationPath;
        private string installationDirectory;
        private readonly Action<string, ProgressMessageType> onConversionProgressChanged;

        public AppXFileSystemBuilder(DiffFile diffFile, IMappedPathProcessor mappedFileProcessor,
            string destinationPath, string installationDirectory,
            Action<string, ProgressMessageType> onConversionProgressChanged)
        {
            this.diffFile = diffFile;
            this.mappedFileProcessor = mappedFileProcessor;
            this.destinationPath = destinationPath;
            this.installationDirectory = installationDirectory;
            this.onConversionProgressChanged = onConversionProgressChanged;
            // The list is created once per builder, so calling PrepareFileSystem twice appends a
            // second set of entries.
            mappedFiles = new List<MappedElement>();
        }

        public bool PrepareFileSystem()
        {
            onConversionProgressChanged("Initialazing file system", ProgressMessageType.Plain);

            // Only nodes flagged IsIncluded take part; the null argument is passed through as
            // given.
            var directories = diffFile.LocalDrives.GetAllDirectories(null).Where(d => d.IsIncluded);

            var files = diffFile.LocalDrives.GetAllFiles(null).Where(f => f.IsIncluded);

            var corruptedPaths = new List<MappedElement>();

            onConversionProgressChanged("Processing directories", ProgressMessageType.Plain);
            // Directories are processed before files, so target folders are created before any
            // file is copied into them.
            this.InitFileSystemElements(directories, corruptedPaths);

            onConversionProgressChanged("Processing files", ProgressMessageType.Plain);
            this.InitFileSystemElements(files, corruptedPaths);


            // Returns false when any path failed to copy; such paths are gathered in a local list.
            return corruptedPaths.Count == 0;
        }

        private void InitFileSystemElements(IEnumerable<TNode> nodes, List<MappedElement> corruptedPaths)
        {
            foreach (var node in nodes)
            {
                var mappedPath = this.mappedFileProcessor.MapElement(node);
                // An element is recorded even when its copy fails, so the list holds successful
                // and corrupted paths alike.
                mappedFiles.Add(mappedPath);
                // Copy is asked to overwrite, so an existing target does not count as a failure.
                if (this.mappedFileProcessor.Copy(mappedPath, true))
                    continue;

                corruptedPaths.Add(mappedPath);
            }
        }
    }
}
