using System;
using System.Collections.Generic;
using LorveVo.LibV.Metadata;
using LorveVo.LibV.Metadata.Exceptions;
using LorveVo.LibV.Metadata.Osd;
using LorveVo.LibV.Metadata.Structures;

namespace Ⴀ
{
    /// <summary>
    /// Holds the package details of the document. Only Name and Version enforce limits; every other
    /// setter stores its value unchanged, null included.
    /// </summary>
    internal sealed class OsdSoftpkgElement : OsdElementBase
    {
        #region Attributes with accessors

        private string m_Name;
        private string m_Version;
        private IList<OsdShortcutElement> m_Shortcuts;
        private OsdFileAssociationsElement m_FileAssociations;
        private OsdDependencyElement m_Dependency;
        private System.Nullable<Guid> m_ApplicationIdentifier;
        private string m_ApplicationRootPath;
        private string m_ApplicationDetectionsPath;
        private string m_ApplicationDetectionContext;
        private string m_Description;
        private IList<OsdImplementationElement> m_Implementations;


        /// <summary>
        /// Gets or sets shorcut associated with an application.
        /// </summary>
        /// <value>Defines shortcut.</value>
        internal IList<OsdShortcutElement> Shortcuts
        {
            get { return m_Shortcuts; }
            set { m_Shortcuts = value; }
        }

        /// <summary>
        /// Gets or sets file associations that defines the OSD as a manifest.
        /// </summary>
        /// <value>The file associations object</value>

        internal OsdFileAssociationsElement FileAssociations
        {
            get { return m_FileAssociations; }
            set { m_FileAssociations = value; }
        }

        /// <summary>
        /// Gets or sets dependency object that define dependencies for this application
        /// </summary>
        /// <value>The dependency.</value>

        internal OsdDependencyElement Dependency
        {
            get { return m_Dependency; }
            set { m_Dependency = value; }
        }

        /// <summary>
        /// Gets or sets identifier of the application.
        /// </summary>
        /// <value>String representation of an identifier of an application.</value>

        internal System.Nullable<Guid> ApplicationIdentifier
        {
            get { return m_ApplicationIdentifier; }
            set { m_ApplicationIdentifier = value; }
        }

        /// <summary>
        /// Gets or sets unique name of the application package.
        /// </summary>
        /// <value>Unique name of the application package.</value>

        internal string Name
        {
            get { return m_Name; }
            set
            {
                // Names longer than 64 characters are cut to their first 64 characters without any
                // error, so a 70-character name keeps only its first 64. Null is stored as it is.
                if (value != null && value.Length > 64)
                    m_Name = value.Substring(0, 64);
                else
                    m_Name = value;
            }
        }

        /// <summary>
        /// Gets or sets unique version identifier of the application that identifies unique package set.
        /// </summary>
        /// <value>Unique application version.</value>
        internal string Version
        {
            get { return m_Version; }
            set
            {
                if (value != null && value.Length > 16)
                    m_Version = value.Substring(0, 16);
                else
                    m_Version = value;
            }
        }

        /// <summary>
        /// Gets or sets application root path.
        /// </summary>
        /// <value>The application root path.</value>

        internal string ApplicationRootPath
        {
            get { return m_ApplicationRootPath; }
            set { m_ApplicationRootPath = value; }
        }

        /// <summary>
        /// Gets or sets application detections path.
        /// </summary>
        /// <value>The application detections path.</value>

        internal string ApplicationDetectionsPath
        {
            get { return m_ApplicationDetectionsPath; }
            set { m_ApplicationDetectionsPath = value; }
        }

        /// <summary>
        /// Gets or sets application detection context.
        /// </summary>
        /// <value>The application detection context.</value>

        internal string ApplicationDetectionContext
        {
            get { return m_ApplicationDetectionContext; }
            set { m_ApplicationDetectionContext = value; }
        }

        /// <summary>
        /// Gets or sets application description.
        /// </summary>
        /// <value>The application description.</value>

        internal string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        /// <summary>
        /// Gets or sets list of all application implementations.
        /// </summary>
        /// <value>The list of application implementations.</value>

        internal IList<OsdImplementationElement> Implementations
        {
            get { return m_Implementations; }
            set { m_Implementations = value; }
        }


        #endregion

        #region Higher level logic



        /// <summary>
        /// Gets the first implementation element of the application, or null if there is none.
        /// </summary>

        internal OsdImplementationElement CurrentImplementation
        {
            // Returns the first implementation, not a chosen one. A null list and an empty list
            // both give null, so callers must check before use.
            get { if (m_Implementations == null) return null; if (m_Implementations.Count == 0) return null; return m_Implementations[0]; }
        }

        #endregion
    }
}
