using System;
using LorveVo.LibV.Encoder;
using LorveVo.LibV.Exceptions;

namespace LorveVo.LibV.Structures
{
    /// <summary>
    /// Represents a service to be installed with a DirectAccess package
    /// </summary>
    public class VirtualService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:VirtualService"/> class.
        /// </summary>
        /// <param name="name">service key name</param>
        /// <param name="displayName">name to be displayed in the list of services</param>
        /// <param name="description">short service description</param>
        /// <param name="path">executable file path</param>
        /// <param name="logOnAccount">name of account used to run the service, should be specified in format
        /// <c>&lt;domain&gt;\&lt;username&gt;</c>, or <c>.\&lt;username&gt;</c> for local accounts, or <c>NT AUTHORITY\LocalService</c> for System accounts.</param>
        /// <param name="startupType">The service startup type.</param>
        /// <param name="errorControl">The service error control mode.</param>
        /// <param name="type">Type of the service.</param>
        /// <param name="dependOnService">services, which must be loaded before this one,
        /// so that this service will work properly.</param>
        /// <param name="group">group, which contains service to be put in.</param>
        /// <param name="dependOnGroup">groups of services, which must be loaded
        /// before this one</param>
        /// <param name="tag">service tag</param>
        public VirtualService(
               string name, 
               string displayName,
               string description,
               string path,
               string logOnAccount,
               ServiceStartupType startupType,
               ServiceErrorControl errorControl,
               ServiceType type,
               string[ ] dependOnService,
               string group,
               string[ ] dependOnGroup,
               uint? tag
            )
        {
            // The arrays are stored by reference, so a caller who changes them later also changes
            // this service. IsAutostartDelayed, RequiredPrivileges and FailureActions are not set
            // by any constructor and start as null.
            this.Name = name;
            this.DisplayName = displayName;
            this.Description = description;
            this.ImagePath = path;
            this.ObjectName = logOnAccount;

            this.StartupType = startupType;
            this.ErrorControl = errorControl;
            this.ServiceType = type;
            this.DependOnService = dependOnService;
            this.Group = group;
            this.DependOnGroup = dependOnGroup;
            this.Tag = tag;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="T:VirtualService"/> class.
        /// </summary>
        /// <param name="name">service name</param>
        /// <param name="displayName">service display name.</param>
        /// <param name="description">service short description.</param>
        /// <param name="path">Service executable path.</param>
        public VirtualService(
            string name,
            string displayName,
            string description,
            string path
            )
            : this(name, displayName, description, path,
                null,
                ServiceStartupType.Automatic,
                ServiceErrorControl.IgnoreProblemAndDisplayNoError,
                LorveVo.LibV.Structures.ServiceType.Service,
                null,
                null,
                null,
                null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VirtualService"/> class.
        /// </summary>
        /// <param name="name">service name</param>
        /// <param name="displayName">service display name.</param>
        /// <param name="path">Service executable path.</param>
        public VirtualService(
            string name,
            string displayName,
            string path
            )
                : this(name, displayName, "", path)
        {
        }
        
        /// <summary>
        /// Gets or sets the service name.
        /// </summary>
        /// <value>The service name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the executable path.
        /// </summary>
        /// <value>The executable path.</value>
        public string ImagePath { get; set; }

        /// <summary>
        /// Gets or sets the service startup type.
        /// </summary>
        /// <value>The startup type.</value>
        public ServiceStartupType StartupType { get; set; }

        /// <summary>
        /// Gets or sets the error control mode.
        /// </summary>
        /// <value>The error control mode.</value>
        public ServiceErrorControl ErrorControl { get; set; }

        /// <summary>
        /// Gets or sets the type of the service.
        /// </summary>
        /// <value>The Service Type.</value>
        public ServiceType ServiceType { get; set; }

        /// <summary>
        /// Gets or sets the name of the account as which service will work.
        /// </summary>
        /// <value>The name of the account in format <c>&lt;domain&gt;\&lt;username&gt;</c>,
        /// or <c>.\&lt;username&gt;</c> for local accounts,
        /// or <c>NT AUTHORITY\LocalService</c> for System accounts.</value>
        public string ObjectName { get; set; }

        /// <summary>
        /// Gets or sets the services, that must be loaded before this one.
        /// </summary>
        /// <value>The depend on services.</value>
        public string[ ] DependOnService { get; set; }

        /// <summary>
        /// Gets or sets the groups, that must be loaded before this one.
        /// </summary>
        /// <value>The depend on groups.</value>
        public string[ ] DependOnGroup { get; set; }

        /// <summary>
        /// Gets or sets name of the group to put this service into.
        /// </summary>
        /// <value>The name of the group.</value>
        public string Group { get; set; }       
        
        /// <summary>
        /// Gets or sets tag of the service. Should be greater than 0 and not greater than 4000h.
        /// </summary>
        /// <value> Service tag, or <c>null</c> value if tag is not used. </value>
        public uint? Tag { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance has autostart on.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has autostart on; otherwise, <c>false</c>.
        /// </value>
        public bool? IsAutostartDelayed { get; set; }

        /// <summary>
        /// Gets or sets the required privileges which are assigned to be service at startup.
        /// </summary>
        /// <value>The required privileges.</value>
        public string[ ] RequiredPrivileges { get; set; }

        /// <summary>
        /// Gets the encoded service failure actions.
        /// </summary>
        /// <value>The failure actions.</value>
        public byte[] FailureActions { get; set; }

        #region Clone

        /// <summary>
        /// Creates a copy of the instance.
        /// </summary>
        /// <returns>
        /// A copy of the instance
        /// </returns>
        internal VirtualService Clone()
        {
            // The dependency arrays are passed as null here and copied element by element below,
            // so the clone never shares an array with the original.
            VirtualService clone = new VirtualService(
                this.Name,
                this.DisplayName,
                this.Description,
                this.ImagePath,
                this.ObjectName,
                this.StartupType,
                this.ErrorControl,
                this.ServiceType,
                null,
                this.Group,
                null,
                this.Tag);

            // A null array stays null in the clone, while an empty array becomes a new empty
            // array. Strings are immutable, so copying the references is enough.
            if( this.DependOnService != null)
            {
                clone.DependOnService = new String[ this.DependOnService.Length ];
                for( int i = 0; i < this.DependOnService.Length; i++ )
                    clone.DependOnService[ i ] = this.DependOnService[ i ];
            }

            if( this.DependOnGroup != null )
            {
                clone.DependOnGroup = new String[ this.DependOnGroup.Length ];
                for( int i = 0; i < this.DependOnGroup.Length; i++ )
                    clone.DependOnGroup[ i ] = this.DependOnGroup[ i ];
            }

            //advanced section
            clone.IsAutostartDelayed = this.IsAutostartDelayed;
            // The advanced properties are not constructor parameters, so each one is copied by
            // hand. A null value stays null.
            if( this.RequiredPrivileges != null )
            {
                clone.RequiredPrivileges = new String[ this.RequiredPrivileges.Length ];
                for( int i = 0; i < this.RequiredPrivileges.Length; i++ )
                    clone.RequiredPrivileges[ i ] = this.RequiredPrivileges[ i ];
            }

            // FailureActions gets its own byte copy, so editing the clone's bytes leaves the
            // original unchanged.
            if( this.FailureActions != null )
            {
                clone.FailureActions = new byte[ this.FailureActions.Length ];
                for( int i = 0; i < this.FailureActions.Length; i++ )
                    clone.FailureActions[ i ] = this.FailureActions[ i ];
            }

            return clone;
        }

        #endregion

    }
}
