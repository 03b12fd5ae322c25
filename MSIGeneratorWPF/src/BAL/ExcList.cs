/*
 * Represents one exclusion-list file by its path, a selection flag, its file name without
 * extension and a description read from the file itself. Both constructors set the path, derive
 * Name from it and then call GetDescription. GetDescription opens the file through ZetaLongPaths,
 * parses it as XML and reads the root element's description attribute. A failure to open or parse
 * the file is logged and yields an empty description instead of an exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using BusinessLayer.Utils;
using VALVINEX.Common.Logging;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace MSIGeneratorWPF.BAL
{
    public class ExcList : INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _name;
        private string _path;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public string Path
        {
            get { return _path; }
            set
            {
                _path = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Path"));
            }
        }

        private string description;

        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Description"));
            }
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }

        /// <summary>
        /// Defaults IsChecked to true and otherwise matches the two-argument constructor.
        /// PropertyChanged is still null here, so the setters notify nobody.
        /// </summary>
        public ExcList(string path)
        {
            this.IsChecked = true;
            this.Path = path;
            this.Name = FileSystemHelper.GetFileNameWithoutExtension(path);
            this.Description = GetDescription(path);
        }

        public ExcList(string path, bool isChecked)
        {
            this.IsChecked = isChecked;
            this.Path = path;
            this.Name = FileSystemHelper.GetFileNameWithoutExtension(path);
            this.Description = GetDescription(path);
        }

        /// <summary>
        /// Returns the root element's description attribute. It returns an empty string when the
        /// handle cannot be created, the XML fails to load, the document has no root, or the
        /// attribute is absent.
        /// </summary>
        private string GetDescription(string path)
        {
            ZlpFileInfo fileInfo = new ZlpFileInfo(path);
            Microsoft.Win32.SafeHandles.SafeFileHandle handle;
            try
            {
                // The handle is requested with read and write access and read/write sharing, while
                // the stream wrapped around it below only reads.
                handle = fileInfo.CreateHandle(CreationDisposition.OpenExisting,
                    ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Eror creating handle for file:");
                return string.Empty;
            }

            XDocument xDoc = null;
            // Disposing the FileStream also closes the handle it wraps, so the handle is released
            // whether or not parsing succeeds.
            using (System.IO.FileStream stream = new System.IO.FileStream(handle, System.IO.FileAccess.Read))
            {
                try
                {
                    xDoc = XDocument.Load(stream);
                }
                catch (Exception ex)
                {
                    // A parse error leaves xDoc null, and the check below turns that into an empty
                    // description.
                    Logger.Log(LogLevel.Error, ex, "Eror loading exclusion list:");
                }
            }

            if (xDoc != null && xDoc.Root != null)
            {
                var docDescriptionAttr = xDoc.Root.Attribute("description");
                if (docDescriptionAttr != null)
                {
                    return docDescriptionAttr.Value;
                }
            }

            return string.Empty;
        }
    }
}
