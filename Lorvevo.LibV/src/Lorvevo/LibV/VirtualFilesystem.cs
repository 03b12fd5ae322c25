using System;
using System.Security.Cryptography;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV
{
    /// <summary>
    /// An object that encapsulates an application filesystem,
    /// allows to manipulate it.
    /// </summary>
    public class VirtualFilesystem : AppVPackageObjectBase
    {
        #region Fields

        private VirtualizedDirectory _root;

        private readonly AppVPackage _package;

        private string _rootPath;
        private string _rootPathShort;

        private bool _enableVfsWriteMode;
        
        private bool _enableFullLoad;

        private HashAlgorithm _contentHasher;

        private static readonly char[] _pathTokenTrimChars = new char[] { '[', '{', ']', '}' };

        #endregion

        #region Construction

        /// <summary>
        /// Setting RootPath calls ApplyPackageStructure on the parser before Root exists, so that
        /// call must tolerate a null Root.
        /// </summary>
        internal static VirtualFilesystem Create(AppVPackage package, string rootPath)
        {
            var newResult = new VirtualFilesystem(package);

            newResult.RootPath = rootPath;

            newResult.Root = new VirtualizedDirectory(null, package);


            // File contents are hashed with SHA-256 by default; SetHashAlgorithm can replace it.
            newResult.SetHashAlgorithm(new SHA256Managed());
            // Go ahead and create a Root\VFS
            newResult.Root.Add(new VirtualizedDirectory("Root", "Root", package));
            newResult.Root.GetDirectory("Root").Add(new VirtualizedDirectory("VFS", "VFS", package));

            return newResult;
        }


        /// <summary>
        /// Initiates the new VFS under the given package, don't initialize anything.
        /// </summary>
        internal VirtualFilesystem(AppVPackage package)
        {
            _package = package;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Whether the write mode of the virtual filesystem is enabled.
        /// </summary>
        public bool EnableVfsWriteMode
        {
            get { return _enableVfsWriteMode; }
            set { _enableVfsWriteMode = value; }
        }

        /// <summary>
        /// Whether the filesystem structure should be fully loaded.
        /// </summary>
        public bool EnableFullLoad
        {
            get { return _enableFullLoad; }
            set { _enableFullLoad = value; }
        }
        #endregion

     

        #region Filesystem Methodology

        /// <summary>
        /// The parsed in-memory structure of the filesystem directories and files.
        /// </summary>
        public VirtualizedDirectory Root
        {
            get { return _root; }
            internal set { _root = value; }
        }

        /// <summary>
        /// The full root path of the applications filesystem in Windows.
        /// </summary>
        public string RootPath
        {
            get { return _rootPath; }
            set
            {
                // Null is rejected because every change re-applies the package structure;
                // RootPathShort does not have this check.
                if(value == null)
                    throw new ArgumentNullException("value");  
           
                 _rootPath = value;

                _package.Parser.ApplyPackageStructure();
            }
        }

        public string RootPathShort
        {
            get { return _rootPathShort; }
            set
            {
                _rootPathShort = value;

                _package.Parser.ApplyPackageStructure();
            }
        }



        /// <summary>
        /// Returns a file from from the package by a specific encoded path
        /// </summary>
        public VirtualizedFile GetFileFromFilesystem(string encodedPathToFile)
        {
            var toConvert = new ReadOnlyParseableString(encodedPathToFile, true,
                _package, ParseContext.VirtualFilesystem);

            return GetFileFromFilesystem(toConvert);
        }

        /// <summary>
        /// Returns a file from from the package by a specific encoded path
        /// </summary>
        public VirtualizedFile GetFileFromFilesystem(ParseableString pathToFile)
        {
            if (pathToFile == null || String.IsNullOrEmpty(pathToFile.Encoded))
                return null;

            if (Root == null)
                return null;

            // Paths that start with a "[{" token are resolved under Root, and other paths are
            // resolved from the top-level Root directory.
            if(pathToFile.Encoded.StartsWith("[{"))
            {
                // Remove package root
                String[] parts = null;
                string toDecode = null;
                if (pathToFile.Encoded.ToLowerInvariant().StartsWith("[{appvpackageroot}]"))
                {
                    parts = pathToFile.Encoded.Split('\\');
                    // Only the first segment is dropped. For example, "[{AppVPackageRoot}]\a\b"
                    // becomes "a\b". A single segment names no file.
                    if (parts.Length < 2)
                        return null;
                    toDecode = parts.Length > 2 ? String.Join("\\", parts, 1, parts.Length - 1) : parts[1];
                    return Root.GetDirectory("Root").GetFile(toDecode);
                }

               // Search explicitly in VFS dir
                if (!Root.ContainsDirectory("Root\\VFS"))
                    return null;


                parts = pathToFile.Encoded.Split('\\');
                // Remove the token brackets from the first part of the path
                parts[0] = parts[0].Trim(_pathTokenTrimChars);

                toDecode = String.Join("\\", parts);
                
                return Root.GetDirectory("Root\\VFS").GetFile(toDecode);
            }
            
            return Root.GetFile(pathToFile.Encoded);
        }

        /// <summary>
        /// Returns a directory from from the package by a specific encoded path
        /// </summary>
        public VirtualizedDirectory GetDirectoryFromFilesystem(string encodedPathToDirectory)
        {
            var toConvert = new ReadOnlyParseableString(encodedPathToDirectory, true,
                _package, ParseContext.VirtualFilesystem);

            return GetDirectoryFromFilesystem(toConvert);
        }

        /// <summary>
        /// Returns a directory from from the package by a specific encoded path
        /// </summary>
        public VirtualizedDirectory GetDirectoryFromFilesystem(ParseableString pathToDirectory)
        {
            if (pathToDirectory == null || String.IsNullOrEmpty(pathToDirectory.Encoded))
                return null;

            if (Root == null)
                return null;

            if (pathToDirectory.Encoded.StartsWith("[{"))
            {
                // Remove package root
                String[] parts = null;
                string toDecode = null;
                if (pathToDirectory.Encoded.ToLowerInvariant().StartsWith("[{appvpackageroot}]"))
                {
                    parts = pathToDirectory.Encoded.Split('\\');
                    if (parts.Length < 2)
                        return Root.GetDirectory("Root");
                    toDecode = parts.Length > 2 ? String.Join("\\", parts, 1, parts.Length - 1) : parts[1];
                    return Root.GetDirectory("Root").GetDirectory(toDecode);
                }

                // Search explicitly in VFS dir
                if (!Root.ContainsDirectory("Root\\VFS"))
                    return null;


                parts = pathToDirectory.Encoded.Split('\\');
                // Remove the token brackets from the first part of the path
                parts[0] = parts[0].Trim(_pathTokenTrimChars);

                toDecode = String.Join("\\", parts);

                return Root.GetDirectory("Root\\VFS").GetDirectory(toDecode);
            }

            return Root.GetDirectory(pathToDirectory.Encoded);
        }

        /// <summary>
        /// Returns whether the filesystem contains a specific file,
        /// that is in encoded form.
        /// </summary>
        public bool FilesystemContainsFile(string encodedPathToFile)
        {
            var toConvert = new ReadOnlyParseableString(encodedPathToFile, true,
                _package, ParseContext.VirtualFilesystem);

            return FilesystemContainsFile(toConvert);
        }

        /// <summary>
        /// Returns whether the filesystem contains a specific file in an appv encoded form.
        /// </summary>
        public bool FilesystemContainsFile(ParseableString pathToFile)
        {
            if (pathToFile == null || String.IsNullOrEmpty(pathToFile.Encoded))
                return false;

            if (Root == null)
                return false;

            if (pathToFile.Encoded.StartsWith("[{"))
            {
                // Remove package root
                String[] parts = null;
                string toDecode = null;
                if (pathToFile.Encoded.ToLowerInvariant().StartsWith("[{appvpackageroot}]"))
                {
                    parts = pathToFile.Encoded.Split('\\');
                    if (parts.Length < 2)
                        return false;
                    toDecode = parts.Length > 2 ? String.Join("\\", parts, 1, parts.Length - 1) : parts[1];
                    return Root.GetDirectory("Root").ContainsFile(toDecode);
                }

                // Search explicitly in VFS dir
                if (!Root.ContainsDirectory("Root\\VFS"))
                    return false;

                parts = pathToFile.Encoded.Split('\\');
                // Remove the token brackets from the first part of the path
                parts[0] = parts[0].Trim(_pathTokenTrimChars);

                toDecode = String.Join("\\", parts);

                return Root.GetDirectory("Root\\VFS").ContainsFile(toDecode);
            }

            return Root.ContainsFile(pathToFile.Encoded);
        }

        /// <summary>
        /// Returns whether the filesystem contains a specific directory,
        /// that is in encoded form.
        /// </summary>
        public bool FilesystemContainsDirectory(string encodedPathToDirectory)
        {
            var toConvert = new ReadOnlyParseableString(encodedPathToDirectory, true,
               _package, ParseContext.VirtualFilesystem);

            return FilesystemContainsDirectory(toConvert);
        }

        /// <summary>
        /// Returns whether the filesystem contains a specific directory in an appv encoded form.
        /// </summary>
        public bool FilesystemContainsDirectory(ParseableString pathToDirectory)
        {
            if (pathToDirectory == null || String.IsNullOrEmpty(pathToDirectory.Encoded))
                return false;

            if (Root == null)
                return false;

            if (pathToDirectory.Encoded.StartsWith("[{"))
            {
                // Remove package root
                String[] parts = null;
                string toDecode = null;
                if (pathToDirectory.Encoded.ToLowerInvariant().StartsWith("[{appvpackageroot}]"))
                {
                    parts = pathToDirectory.Encoded.Split('\\');
                    if (parts.Length < 2)
                        return Root.ContainsDirectory("Root");
                    toDecode = parts.Length > 2 ? String.Join("\\", parts, 1, parts.Length - 1) : parts[1];
                    return Root.GetDirectory("Root").ContainsDirectory(toDecode);
                }

                // Search explicitly in VFS dir
                if (!Root.ContainsDirectory("Root\\VFS"))
                    return false;

                parts = pathToDirectory.Encoded.Split('\\');
                // Remove the token brackets from the first part of the path
                parts[0] = parts[0].Trim(_pathTokenTrimChars);

                toDecode = String.Join("\\", parts);

                return Root.GetDirectory("Root\\VFS").ContainsDirectory(toDecode);
            }

            return Root.ContainsDirectory(pathToDirectory.Encoded);
        }

        #endregion

        #region Internal Operations

        /// <summary>
        /// Returns the hasher used for the file contents
        /// </summary>
        internal new HashAlgorithm GetPackage()
        {
            return _contentHasher;
        }

        /// <summary>
        /// Sets the hasher used for the file contents
        /// </summary>
        internal void SetHashAlgorithm(HashAlgorithm hashAlgorithm)
        {
            _contentHasher = hashAlgorithm;
        }

        #endregion
    }

}
