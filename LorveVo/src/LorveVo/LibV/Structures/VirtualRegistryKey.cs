using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using App.SftEncoding;
using LorveVo.LibV;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Platform;
using LorveVo.LibV.Utility;
using Microsoft.Win32;

namespace LorveVo.LibV.Structures
{

    /// <summary>
    /// A registry key
    /// </summary>
    public class VirtualRegistryKey : VirtualRegistryEntry,
                                      IComparable<VirtualRegistryKey>
    {
        /// <summary>
        /// Default value of this key
        /// </summary>
        private VirtualRegistryValue _defaultValue;

        /// <summary>
        /// Dictionary to have a fast access to all the subkeys which belong to this
        /// key
        /// </summary>
        private readonly SortedList<string, VirtualRegistryKey> _subKeys =
            new SortedList<string, VirtualRegistryKey>();

        /// <summary>
        /// Dictionary to have a fast access to all the values which belong to this
        /// key
        /// </summary>
        private readonly SortedList<string, VirtualRegistryValue> _values =
            new SortedList<string, VirtualRegistryValue>();

        #region Registry Uses Ordered Lists

        private readonly List<VirtualRegistryKey> _subKeyList = new List<VirtualRegistryKey>( );
        private volatile Object _subKeyLock = new Object( );
        private readonly List<VirtualRegistryValue> _valueList = new List<VirtualRegistryValue>( );
        private volatile Object _valueLock = new Object( );
        internal void SortChildren( )
        {
            // Both lists are sorted here without taking their locks, so callers must make sure no
            // add or remove runs at the same time.
            _subKeyList.Sort( new IgnoreCaseNameComparer( ) );
            _valueList.Sort( new VirtualRegistryValue.OrdinalIgnoreCaseNameComparer( ) );
        }

        #endregion
        #region Registry Key Flags

        /// <summary>
        /// Checks if this registry key has subkeys (at all, not considering delete flags)
        /// </summary>
        public bool HasKeys
        {
            get
            {
                bool retval = false;

                lock( _subKeyLock )
                {
                    retval = (_subKeyList.Count > 0 );
                }

                return retval;
            }
        }

        /// <summary>
        /// Checks if this registry key has values (at all, not considering delete flags)
        /// </summary>
        public bool HasValues
        {
            get
            {
                bool retval = false;

                lock( _valueLock )
                {
                    retval = (_valueList.Count > 0);
                }

                return retval;
            }
        }

        /// <summary>
        /// Gets or sets the registry attributes
        /// </summary>
        public new VirtualRegistryAttributes RegistryAttributes
        {
            get
            {
                return base.RegistryAttributes;
            }
            set
            {
                // The new attributes are stored before the propagation below so that the parent
                // walk reads this key's final state.
                _registryAttributes = value;

                VirtualRegistryAttributes flagsToMerge =
                    _registryAttributes & VirtualRegistryAttributes.KeyOverridesLocal;

                // Proceed depending on the value we have in the attributes now
                if( flagsToMerge == VirtualRegistryAttributes.KeyOverridesLocal )
                {
                    // If it is set, we're supposed to merge it into our subkeys.
                    lock( _subKeyLock )
                    {
                        // Each subkey uses this same setter, so the flag spreads down the whole
                        // subtree one level per recursive call.
                        foreach( VirtualRegistryKey subregKey in _subKeyList )
                        {
                            subregKey.RegistryAttributes |= flagsToMerge;
                        }
                    }
                }
                else
                {
                    // If it isn't set, we're supposed to merge it UP into our parent keys.
                    // Note that we're going to stop when either we reach a key which has already
                    // set the flags on themselves or if we're reaching the root element (where it makes 
                    // no difference)
                    VirtualRegistryKey parent = Parent;

                    // The walk stops at the first ancestor that already has the flag, or at the
                    // root. Ancestors above that point were handled when that key got the flag.
                    while( parent != null &&
                           ( parent._registryAttributes & VirtualRegistryAttributes.KeyOverridesLocal )
                           != VirtualRegistryAttributes.KeyOverridesLocal )
                    {
                        // Set the flag..
                        parent._registryAttributes ^= VirtualRegistryAttributes.KeyOverridesLocal;
                        // ..and go to the parent
                        parent = parent.Parent;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Default .CTOR - for internal use only. Used to create the root registry key
        /// </summary>
        internal VirtualRegistryKey()
        {
        }

        #region Transaction handling, register at keys to be notified on sub-keys sorting changes

        /// <summary>
        /// Gets called when a child within the registry runs a rename
        /// </summary>
        /// <param name="sender">
        /// The renamed child
        /// </param>
        /// <param name="args">
        /// Rename info
        /// </param>
        private void HandleChildRename( object sender, RenameEventArgs args )
        {
            // If the sender's current name matches the new name without regard to case, the
            // lower-cased index key does not change and no re-indexing is needed.
            if( String.Equals( ( ( VirtualRegistryEntry ) sender ).Name, args.NewName,
                               StringComparison.OrdinalIgnoreCase ) )
            {
                return; // Sorting stayed the same
            }

            if( args.Target == RenameTarget.RegistryKey )
            {
                // We have to update our index dictionaries..
                lock( _subKeyLock )
                {
                    // The index is keyed by invariant lower-case names. Remove followed by Add
                    // keeps exactly one entry per child. Add throws if another child already holds
                    // the target key.
                    _subKeys.Remove( args.NewName.ToLower( CultureInfo.InvariantCulture ) );
                    _subKeys.Add( ( ( VirtualRegistryEntry ) sender ).Name.ToLower( CultureInfo.InvariantCulture ),
                                  ( VirtualRegistryKey ) args.Subject );
                }
            }
            else if( args.Target == RenameTarget.RegistryValue )
            {
                lock( _valueLock )
                {
                    _values.Remove( args.NewName.ToLower( CultureInfo.InvariantCulture ) );
                    _values.Add( ( ( VirtualRegistryEntry ) sender ).Name.ToLower( CultureInfo.InvariantCulture ),
                                 ( VirtualRegistryValue ) args.Subject );
                }
            }
        }

        #endregion

        #region Naming

        /// <summary>
        /// Sets the internal name of the key, encoding it where required
        /// </summary>
        /// <param name="keyName">
        /// The new name of the key
        /// </param>
        private void SetName( String keyName )
        {
            // The cached decoded name and the encoded flag are reset first, so a name with nothing
            // to encode leaves no stale state from an earlier name.
            _decodedName = null;
            // OR followed by XOR always clears the flag, whatever its previous value was.
            IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
            IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;

            if( keyName == null )
            {
                _name = null;
                return;
            }

            IList<int> encodedPositions = new List<int>( 0 );
            String encodedName = null;

            // The name is encoded only when the parent has no encoded name or path. Below an
            // encoded parent, encodedName stays null and encodedPositions stays empty, so the
            // plain name is stored.
            if( Parent == null ||
                ( Parent.IntermediateValueEncodingStatus & VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues ) !=
                VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues )
            {
                // When there is no environment, the encoder for the unknown file format version is
                // used, so a detached key can still be named.
                encodedName = _parentEnvironment != null ?
                                  IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).EncodeString( keyName, false, true, false, true, out encodedPositions ) :
                                  IntermediateValueManager.Version( SftFileformatVersion.Unknown ).EncodeString( keyName, false, true, false, true, out encodedPositions );
            }

            // The duplicate check runs only when encoding took place. It looks up the plain
            // lower-cased name in the parent's index.
            if( _parentKey != null && encodedName != null &&
                _parentKey._subKeys.ContainsKey( keyName.ToLowerInvariant() ) )
            {
                throw new ArgumentException( "Key with specified name exists already in parent registry key!" );
            }

            // The encoded form is stored only when at least one position was actually encoded.
            // Otherwise the name is kept as given, and the flag stays cleared from above.
            if( encodedPositions.Count > 0 )
            {
                _name = encodedName;
                IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
            }
            else
            {
                _name = keyName;
            }
        }

        /// <summary>
        /// Gets or sets the name of the key
        /// </summary>
        public new String Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                String previousRawName = null;

                // The root of an environment keeps its name, because the environment refers to it
                // as its registry.
                if( _parentEnvironment != null && _parentEnvironment.VirtualRegistry == this )
                {
                    throw new InvalidOperationException( "Registry root can not be renamed" );
                }

                // Nested names are rejected here. A rename changes only this key's own segment.
                Check( value, false );

                // A change of case alone counts as no rename: lookups ignore case, so the index
                // and the order stay the same.
                if( Name.ToLowerInvariant().Equals( value.ToLowerInvariant() ) )
                {
                    return;
                }

                // The old raw name is captured before SetName overwrites it, so the rename event
                // can report it and the final comparison can detect a change.
                previousRawName = RawName;
                SetName( value );

                if( _parentKey != null )
                {
                    // An encoded parent marks the child as encoded as well, because the raw path
                    // built next includes the parent's encoded path.
                    if( ( _parentKey.IntermediateValueEncodingStatus &
                          VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues ) ==
                        VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues )
                    {
                        IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
                    }

                    // Example: with the parent path "\A" and the new name "B", this gives "\A\B".
                    RawPath = _parentKey.RawPath + "\\" + _name;
                }
                else
                {
                    RawPath = "\\" + _name;
                }

                // The count is read before the lock is taken. The lock then guards the actual
                // iteration over the subkeys.
                if( _subKeyList.Count > 0 )
                {
                    lock( _subKeyLock )
                    {
                        foreach( VirtualRegistryKey subregKey in _subKeyList )
                        {
                            SyncRawNames( subregKey );
                        }
                    }
                }

                // This runs after RawPath is set above, because every descendant path is built
                // from this key's path.
                UpdateRawPaths();

                // Flags are refreshed and listeners notified only when the raw name really
                // changed, not when only the decoded form differs.
                if( !previousRawName.Equals( RawName ) )
                {
                    UpdateRegistryFlags();
                    OnChanged( new RenameEventArgs( this, previousRawName, RenameTarget.RegistryKey ) );
                }
            }
        }

        /// <summary>
        /// Sets up the key with its name and default value
        /// </summary>
        /// <param name="keyName">
        /// Name of the key
        /// </param>
        /// <param name="defaultValue">
        /// Default value of the key
        /// </param>
        private void Setup( String keyName, VirtualRegistryValue defaultValue )
        {
            // Keys built through these constructors start out as part of the main registry.
            _inMainRegistry = true;
            SetName( keyName );

            _defaultValue = defaultValue;
            _lastWrite = DateTime.Now;

            // A key with no parent gets a root-level path. Example: the raw name "Software" gives
            // "\Software".
            if( RawPath == null )
            {
                RawPath = "\\" + RawName;
            }

            UpdateRegistryFlags();
        }

        /// <summary>
        /// Checks a registry key name
        /// </summary>
        /// <param name="registryKeyName">
        /// Name to check
        /// </param>
        /// <param name="allowNested">
        /// <c>true</c> if the name may contain backslashes
        /// </param>
        private void Check( String registryKeyName, Boolean allowNested )
        {
            // Null and empty names are rejected in every mode. Backslashes are rejected only when
            // nesting is not allowed.
            if( String.IsNullOrEmpty( registryKeyName ) )
            {
                throw new ArgumentException( "Registry key name cannot be null or empty", "registryKeyName" );
            }

            if( !allowNested && registryKeyName.Contains( "\\" ) )
            {
                throw new ArgumentException( "Registry key name cannot contain backslash", "registryKeyName" );
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Setup internal stuff
        /// </summary>
        /// <param name="keyName">
        /// Name of the key to add
        /// </param>
        /// <param name="defaultValue">
        /// Default value of a newly created registry key
        /// </param>
        public VirtualRegistryKey( String keyName, VirtualRegistryValue defaultValue )
        {
            // Nested names such as "A\B" are allowed here and split below. Empty segments from
            // doubled or trailing backslashes are dropped.
            Check( keyName, true );

            if( keyName.IndexOf( "\\" ) >= 0 )
            {
                // Required to create more than one subkey in a call
                String[] keys = keyName.Split( new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries );

                VirtualRegistryKey parent = this;
                for( Int32 i = 0; i < keys.Length; i++ )
                {
                    VirtualRegistryKey temp = null;

                    // An existing segment is reused rather than duplicated. AddKey throws if a key
                    // with that name is already present.
                    if( !parent.ContainsKey( keys[i] ) )
                    {
                        // Only the last segment receives the default value. The intermediate
                        // segments are created without one.
                        if( i < keys.Length - 1 )
                        {
                            temp = new VirtualRegistryKey( keys[i], null );
                        }
                        else
                        {
                            temp = new VirtualRegistryKey( keys[i], defaultValue );
                        }
                    }
                    else
                    {
                        temp = parent.GetKey( keys[i] );
                    }

                    parent.AddKey( temp );
                    parent = temp;
                }

                // After the loop, this instance takes the first segment as its own name.
                Setup( keys[0], null );
            }
            else
            {
                Setup( keyName, defaultValue );
            }
        }

        /// <summary>
        /// Setup internal stuff
        /// </summary>
        /// <param name="keyName">
        /// Name of the key to setup
        /// </param>
        public VirtualRegistryKey( String keyName )
        {
            // Nested names are allowed here. The first segment names this instance and the rest
            // become a chain of subkeys below it.
            Check( keyName, true );

            // Check if the keyname specifies more than one key to add
            if( keyName.IndexOf( "\\" ) >= 0 )
            {
                // Required to create more than one subkey in a call
                String[] keys = keyName.Split( new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries );

                // Create the first key and add the remaining keys
                Setup( keys[0], null );

                // Example: "A\B\C" names this key "A" and hangs "B", then "C" below it.
                if( keys.Length > 1 )
                {
                    VirtualRegistryKey parent = this;
                    for( Int32 i = 1; i < keys.Length; i++ )
                    {
                        VirtualRegistryKey temp = null;

                        if( !parent.ContainsKey( keys[i] ) )
                        {
                            temp = new VirtualRegistryKey( keys[i] );
                        }
                        else
                        {
                            temp = parent.GetKey( keys[i] );
                        }

                        parent.AddKey( temp );
                        parent = temp;
                    }
                }
            }
            else
            {
                Setup( keyName, null );
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualRegistryKey"/> class. 
        /// </summary>
        /// <param name="physicalKey">
        /// Reads the specified key of the local computer to setup a virtual key environment
        /// </param>
        public VirtualRegistryKey( RegistryKey physicalKey )
        {
            // The physical key supplies the name, the default value and the last-write time, so it
            // must be present.
            if( physicalKey == null )
            {
                throw new ArgumentNullException( "physicalKey" );
            }

            // Set up the registry key and its key's default value
            int indexOfRegistryName = physicalKey.Name.LastIndexOf( @"\" );
            string registryName = null;
            VirtualRegistryValue defaultValue = null;

            // A top-level hive name has no backslash, so registryName stays null and SetName
            // stores a null name.
            if( indexOfRegistryName >= 0 )
            {
                registryName = physicalKey.Name.Substring( indexOfRegistryName + 1 );
            }

            // Passing null as the value name reads the default value. Environment variables are
            // kept unexpanded so the stored data matches the registry as written.
            object defaultData = physicalKey.GetValue( null, null, RegistryValueOptions.DoNotExpandEnvironmentNames );
            if( defaultData != null )
            {
                RegistryValueKind defaultKind = physicalKey.GetValueKind( null );
                defaultValue = new VirtualRegistryValue();
                defaultValue.ValueType = defaultKind;
                defaultValue.Name = null;
                defaultValue.Data = defaultData;
            }

            Setup( registryName, defaultValue );

            // unchecked allows the hive constants with the high bit set to be used as uint without
            // an overflow check.
            unchecked
            {
                uint predefinedKeyIndex = 0;

                // This array will contain the actual hive key (removed) and the hive key path
                string[] hiveSplitted = physicalKey.Name.Split( new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries );
                // A bare hive name has no path part. In that case the hive itself is opened with
                // an empty subpath.
                string actualHiveKey = hiveSplitted.Length == 2 ? hiveSplitted[ 0 ] : physicalKey.Name;
                string actualKeyPath = hiveSplitted.Length == 2 ? hiveSplitted[ 1 ] : "";
                switch( actualHiveKey )
                {
                    case "HKEY_LOCAL_MACHINE":
                        predefinedKeyIndex = 0x80000002u;
                        break;

                    case "HKEY_USERS":
                        predefinedKeyIndex = 0x80000003u;
                        break;

                    case "HKEY_CURRENT_USER":
                        predefinedKeyIndex = 0x80000001u;
                        break;

                    case "HKEY_CLASSES_ROOT":
                        predefinedKeyIndex = 0x80000000u;
                        break;

                    // Only the four hives listed above are accepted. Any other prefix is rejected.
                    default:
                        throw new ArgumentOutOfRangeException( "physicalKey", "Registry key refers to unknown hive" );
                }

                UIntPtr predefinedKey = new UIntPtr( predefinedKeyIndex );
                UIntPtr userRegistryHandle = UIntPtr.Zero;
                try
                {
                    // RegOpenKeyEx fails if the key cannot be found
                    Win32Api.RegOpenKeyEx( predefinedKey, actualKeyPath, 0, 1u, out userRegistryHandle );

                    StringBuilder classNameBuffer = new StringBuilder( 4096 );
                    uint onlyNeeded_4096 = ( UInt32 )classNameBuffer.Capacity;
                    uint subKeys = 0;
                    uint maxSubKeyLen = 0;
                    uint maxClassLen = 0;
                    uint values = 0;
                    uint maxValueNameLen = 0;
                    uint maxValueLen = 0;
                    uint securityDescriptor = 0;
                    long lastWriteTime;

                    // The buffer capacity is passed as the class-name length. Only the last-write
                    // time is used from the result.
                    Int32 retCode = Win32Api.RegQueryInfoKey( userRegistryHandle, null, ref onlyNeeded_4096,
                                                              IntPtr.Zero, out subKeys, out maxSubKeyLen, out maxClassLen,
                                                              out values, out maxValueNameLen, out maxValueLen,
                                                              out securityDescriptor, out lastWriteTime );

                    // A zero return code means success. On failure, _lastWrite keeps the local
                    // time set by Setup.
                    if( retCode == 0 )
                    {
                        // The registry reports the last-write time as a UTC file time.
                        _lastWrite = DateTime.FromFileTimeUtc( lastWriteTime );
                    }
                }
                catch( Exception ex )
                {
                    // Every failure while reading the key is wrapped with the full key name.
                    throw new SftException( "Cannot virtualize registry key '" + physicalKey.Name + "'", ex );
                }
                finally
                {
                    // The handle is closed even if reading failed, but only if opening actually
                    // produced one.
                    if( userRegistryHandle != UIntPtr.Zero )
                    {
                        Win32Api.RegCloseKey( userRegistryHandle );
                    }
                }
            }
        }

        #endregion

        #region Value Handling

        /// <summary>
        /// Gets or sets the default value of the key
        /// </summary>
        public VirtualRegistryValue Default
        {
            get
            {
                return _defaultValue;
            }

            set
            {
                _defaultValue = value;

                // The data-encoded flag and both value flags are cleared first, using OR then XOR.
                // A null default therefore leaves all three cleared.
                IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                IntermediateValueEncodingStatus ^= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;

                _registryAttributes |= VirtualRegistryAttributes.ValueHasData;
                _registryAttributes ^= VirtualRegistryAttributes.ValueHasData;

                _registryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;
                _registryAttributes ^= VirtualRegistryAttributes.ValueIsVirtualized;

                if( _defaultValue == null )
                {
                    return;
                }

                // The default value becomes owned by this key before its state is merged into the
                // key's flags.
                _defaultValue.ParentKey = this;

                // The key is marked as holding encoded data only if the default value itself
                // carries encoded data.
                if( ( _defaultValue.IntermediateValueEncodingStatus & VirtualRegistryIMStatusAttributes.DataHasEncodedValues ) ==
                    VirtualRegistryIMStatusAttributes.DataHasEncodedValues )
                {
                    IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.DataHasEncodedValues;
                }

                _registryAttributes |= VirtualRegistryAttributes.ValueHasData;
                _registryAttributes |= VirtualRegistryAttributes.ValueIsVirtualized;

                // The default value is stored with a null raw name, which is how it is told apart
                // from named values.
                _defaultValue.RawName = null;
            }
        }

        #endregion

        /// <summary>
        /// Checks if the key with the specified raw registry name are added to this virtual
        /// registry key
        /// </summary>
        /// <param name="rawKeyName">Key name to search</param>
        /// <returns>True if the subkey of the currnet environment exists, false otherwise</returns>
        public Boolean ContainsKeyByRawName( String rawKeyName )
        {
            String keyName = null;

            // The raw name is decoded with the environment's format version, or with the unknown
            // version when the key is detached.
            keyName = _parentEnvironment != null ?
                          IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).DecodeString( rawKeyName ) :
                          IntermediateValueManager.Version( SftFileformatVersion.Unknown ).DecodeString( rawKeyName );
            return ContainsKey( keyName );
        }

        /// <summary>
        /// Checks if a given key name exists in this registry key
        /// </summary>
        /// <param name="keyName">
        /// The key name to search
        /// </param>
        /// <returns>
        /// True if a key with the given name exists, false otherwise
        /// </returns>
        public bool ContainsKey( String keyName )
        {
            String lower = null;
            
            // The name is lower-cased before the null check, so a null keyName throws rather than
            // returning false.
            lower = keyName.ToLowerInvariant();

            if( _subKeys == null )
            {
                return false;
            }
            else if( _subKeys.ContainsKey( lower ) )
            {
                return true;
            }
         
            return false;
        }

        /// <summary>
        /// Checks if the key with the specified raw registry name are added to this virtual
        /// registry key
        /// </summary>
        /// <param name="rawValueName">Value name to search</param>
        /// <returns>True if the value of the currnet environment exists, false otherwise</returns>
        public Boolean ContainsValueByRawName( String rawValueName )
        {
            String valueName = null;

            valueName = _parentEnvironment != null ?
                          IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).DecodeString( rawValueName ) :
                          IntermediateValueManager.Version( SftFileformatVersion.Unknown ).DecodeString( rawValueName );
            return ContainsValue( valueName );
        }

        /// <summary>
        /// Checks if a value with the given name exists
        /// </summary>
        /// <param name="valueName">
        /// The value's name to search
        /// </param>
        /// <returns>
        /// True if a value with the given name exists, false otherwise
        /// </returns>
        public bool ContainsValue( String valueName )
        {
            String lower;
            
            // This guard tests the subkey index, not the value index, before the value index is
            // used.
            if( _subKeys == null )
            {
                return false;
            }

            lower = valueName.ToLowerInvariant();

            if( _values.ContainsKey( lower ) )
            {
                return true;
            }

            return false;
        }        

        /// <summary>
        /// Gets a virtualized key of this registry key
        /// </summary>
        /// <param name="keyName">
        /// Key name to search
        /// </param>
        /// <returns>
        /// Returns the key with the given name or <c>null</c>
        /// in case the name wasn't found
        /// </returns>
        public VirtualRegistryKey GetKey( String keyName )
        {
            // A name containing a backslash is resolved one level at a time. A plain name is
            // looked up directly.
            if( keyName.IndexOf( '\\' ) >= 0 )
            {
                return GetKeyNested( keyName, false );
            }
            else
            {
                return GetKeyDirect( keyName, false );
            }
        }

        /// <summary>
        /// Gets a virtualized key of this registry key
        /// </summary>
        /// <param name="rawKeyName">
        /// Key name to search
        /// </param>
        /// <returns>
        /// Returns the key with the given name or <c>null</c>
        /// in case the name wasn't found
        /// </returns>
        public VirtualRegistryKey GetKeyByRawName( String rawKeyName )
        {
            if( rawKeyName.IndexOf( '\\' ) >= 0 )
            {
                return GetKeyNested( rawKeyName, true );
            }
            else
            {
                return GetKeyDirect( rawKeyName, true );
            }
        }

        /// <summary>
        /// Gets a key directly attached to the this key
        /// </summary>
        /// <param name="keyName">Name of the key</param>
        /// <param name="isRaw"><c>true</c> if the name is a raw name</param>
        /// <returns>The key if found, <c>null</c> otherwise</returns>
        private VirtualRegistryKey GetKeyDirect( String keyName, Boolean isRaw )
        {
            String keyNameActual = null;
            String keyNameActualLower = null;

            if( _subKeys == null )
            {
                return null;
            }

            // Raw names are decoded first, because the index is keyed by lower-cased decoded
            // names.
            keyNameActual = ( isRaw ? 
                          ( _parentEnvironment != null ?
                          IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).DecodeString( keyName ) :
                          IntermediateValueManager.Version( SftFileformatVersion.Unknown ).DecodeString( keyName ) ) :
                           keyName );
            keyNameActualLower = keyNameActual.ToLowerInvariant();

            if( _subKeys.ContainsKey( keyNameActualLower ) )
            {
                return _subKeys[ keyNameActualLower ];
            }

            return null;
        }

        /// <summary>
        /// Gets a key nested within another key
        /// </summary>
        /// <param name="keyName">
        /// Name of the key where \ is the separator for every subkey
        /// </param>
        /// <param name="isRaw"><c>true</c> if the first name is a raw name</param>
        /// <returns>The key if found, <c>null</c> otherwise</returns>
        private VirtualRegistryKey GetKeyNested( String keyName, Boolean isRaw )
        {
            // Split up string to check the name of the first sub key
            String[] keyNames = keyName.Split( new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries );

            // Yes..
            if( keyNames.Length == 1 )
            {
                // ..return it (if available)
                return GetKeyDirect( keyNames[ 0 ], isRaw );
            }
            else
            {
                // No... so check if it's available
                VirtualRegistryKey firstLevelKey = GetKeyDirect( keyNames[ 0 ], isRaw );

                // A missing intermediate key ends the lookup with null. The remainder is looked up
                // as a decoded name even when isRaw is true.
                if( firstLevelKey != null )
                {
                    // Jump in nested again
                    return firstLevelKey.GetKey( keyNames[ 1 ] );
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a virtualized value of this registry key
        /// </summary>
        /// <param name="rawValueName">
        /// Key name to search
        /// </param>
        /// <returns>
        /// Returns the value with the given name or <c>null</c>
        /// in case the name wasn't found
        /// </returns>
        public VirtualRegistryValue GetValueByRawName( String rawValueName )
        {
            String valueName = null;

            // This raw-name lookup encodes the name, while the other raw-name methods decode it.
            valueName = ( _parentEnvironment != null ?
                          IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).EncodeString( rawValueName ) :
                          IntermediateValueManager.Version( SftFileformatVersion.Unknown ).EncodeString( rawValueName ) );

            return GetValue( valueName );
        }

        /// <summary>
        /// Gets the value with the given name
        /// </summary>
        /// <param name="valueName">
        /// Value </param>
        /// <returns>
        /// The virtualized registry value or <c>null</c> if the value doesn't exist
        /// </returns>
        public VirtualRegistryValue GetValue( String valueName )
        {
            String valueNameLower;

            if( _values == null )
            {
                return null;
            }

            valueNameLower = valueName.ToLowerInvariant();
            if( _values.ContainsKey( valueNameLower ) )
            {
                return _values[ valueNameLower ];
            }

            return null;
        }

        #region Add, Enumerate Keys and Values


        /// <summary>
        /// Gets all the subkeys of this registry key
        /// </summary>
        public IList<VirtualRegistryKey> Keys
        {
            get
            {
                // The returned wrapper is read-only but reflects the live list, so later adds and
                // removes show through it.
                return new ReadOnlyCollection<VirtualRegistryKey>( _subKeyList );
            }
        }        

        /// <summary>
        /// Gets all the values of this registry key
        /// </summary>
        public IList<VirtualRegistryValue> Values
        {
            get
            {
                return new ReadOnlyCollection<VirtualRegistryValue>( _valueList );
            }
        }

        /// <summary>
        /// Sorts the sub keys
        /// </summary>
        internal void SortSubKeys( )
        {
            lock( _subKeyLock )
            {
                // The default comparison of the keys is used here, which orders by raw path and
                // falls back to the name.
                _subKeyList.Sort( );
            }
        }

        /// <summary>
        /// Sorts the values
        /// </summary>
        internal void SortValues( )
        {
            lock( _valueLock )
            {
                _valueList.Sort( );
            }
        }

        /// <summary>
        /// Removes a key of this key, ignoring case
        /// </summary>
        /// <param name="keyName">
        /// Key to remove
        /// </param>
        public void RemoveKey( String keyName )
        {
            String lower;

            lower = keyName.ToLowerInvariant();

            // Checking before we lock this key..
            if( !_subKeys.ContainsKey( lower ) )
            {
                return;
            }

            lock( _subKeyLock )
            {
                // The rename handler is detached first, so a removed child no longer updates this
                // key's index.
                _subKeys[ lower ].Changed -= HandleChildRename;
                _subKeyList.Remove( _subKeys[ lower ] );
                _subKeys.Remove( lower );
            }

            // Flags are refreshed after removal, because they depend on whether any children
            // remain.
            UpdateRegistryFlags( );
        }

        /// <summary>
        /// Removes a key of this key, ignoring case
        /// </summary>
        /// <param name="rawKeyName">
        /// Key to remove
        /// </param>
        public void RemoveKeyByRawName( String rawKeyName )
        {
            String keyName = null;

            keyName = ( _parentEnvironment != null ?
                        IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).DecodeString( rawKeyName ) :
                        IntermediateValueManager.Version( SftFileformatVersion.Unknown ).DecodeString( rawKeyName ) );
            RemoveKey( keyName );
        }

        /// <summary>
        /// Removes a value of this key, ignoring case
        /// </summary>
        /// <param name="valueName">
        /// Value to remove
        /// </param>
        public void RemoveValue( String valueName )
        {
            String lower;
            
            lower = valueName.ToLowerInvariant();

            // Checking before we lock this key
            if( !_values.ContainsKey( lower ) )
            {
                return;
            }

            lock( _valueLock )
            {
                _values[ lower ].Changed -= HandleChildRename;
                _valueList.Remove( _values[ lower ] );
                _values.Remove( lower );
            }

            UpdateRegistryFlags( );
        }

        /// <summary>
        /// Removes a value of this key, ignoring case
        /// </summary>
        /// <param name="rawValueName">
        /// Value to remove
        /// </param>
        public void RemoveValueByRawName( String rawValueName )
        {
            String valueName = null;

            valueName = ( _parentEnvironment != null ?
                          IntermediateValueManager.Version( _parentEnvironment.FileformatVersion ).DecodeString( rawValueName ) :
                          IntermediateValueManager.Version( SftFileformatVersion.Unknown ).DecodeString( rawValueName ) );
            RemoveValue( valueName );
        }

        /// <summary>
        /// Adds a key or value to this registry environment.
        /// </summary>
        /// <param name="keyOrValueToAdd">
        /// Item to add
        /// </param>
        public void Add( VirtualRegistryEntry keyOrValueToAdd )
        {
            // Parent and environment are set before insertion, because AddKey and AddValue build
            // paths and encoding state from them.
            keyOrValueToAdd.Parent = this;

            // An environment the child already has is kept. Only a detached child inherits this
            // key's environment.
            if( keyOrValueToAdd._parentEnvironment == null )
            {
                keyOrValueToAdd._parentEnvironment = _parentEnvironment;
            }

            // The rename handler is attached before the type-specific add. If that add throws, the
            // handler stays attached.
            keyOrValueToAdd.Changed += HandleChildRename;

            if( keyOrValueToAdd is VirtualRegistryKey )
            {
                AddKey( ( VirtualRegistryKey ) keyOrValueToAdd );
            }
            else if( keyOrValueToAdd is VirtualRegistryValue )
            {
                AddValue( ( VirtualRegistryValue ) keyOrValueToAdd );
            }

            keyOrValueToAdd.UpdateRegistryFlags( );
        }

        #region Add by Type

        #region Key

        /// <summary>
        /// Adds a key to this registry environment
        /// </summary>
        /// <param name="key">
        /// The subkey to add
        /// </param>
        private void AddKey( VirtualRegistryKey key )
        {
            String keysLower;

            // The environment root holds at most two subkeys, so a third add is refused.
            if( _parentEnvironment != null && _parentEnvironment.VirtualRegistry == this &&
                _subKeyList.Count == 2 )
            {
                throw new InvalidOperationException( "Registry root can not hold any other keys besides MACHINE and USER" );
            }

            // A key with a null name cannot be indexed, so it is rejected here.
            if( key._name == null )
            {
                throw new ArgumentException( "Can not add default key (null as name) as normal key" );
            }

            keysLower = key.Name.ToLowerInvariant();

            if( _subKeys.ContainsKey( keysLower ) )
            {
                throw new ArgumentException( "Key with specified name exists already" );
            }

            lock( _subKeyLock )
            {
                _subKeyList.Add( key );
                // The list is re-sorted on every insert, so Keys always returns children in the
                // order of CultureNameComparer.
                _subKeyList.Sort( new CultureNameComparer() );
                _subKeys.Add( keysLower, key );
            }

            #region SELF UPDATED

            // Under an encoded key, the child is marked encoded as well and its subtree takes over
            // its names as raw names.
            if( ( IntermediateValueEncodingStatus &
                  VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues ) ==
                VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues )
            {
                key.IntermediateValueEncodingStatus |= VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
                SyncRawNames( key );
            }

            // Example: with this key at "\A" and a child whose raw name is "B", the child's path
            // becomes "\A\B". Its descendants are refreshed next.
            key.RawPath = RawPath + @"\" + key.RawName;
            key.UpdateRawPaths();

            #endregion

            // A parent that overrides local keys passes that flag on to each new child, and the
            // setter carries it further down.
            if( ( _registryAttributes & VirtualRegistryAttributes.KeyOverridesLocal ) ==
                VirtualRegistryAttributes.KeyOverridesLocal )
            {
                key.RegistryAttributes |= VirtualRegistryAttributes.KeyOverridesLocal;
            }
        }

        /// <summary>
        /// Walks through the given key and all its subkeys and takes over names which differ
        /// from their raw names
        /// </summary>
        /// <param name="key">
        /// The registry key to start with
        /// </param>
        private void SyncRawNames( VirtualRegistryKey key )
        {
            // This is an iterative depth-first walk. Parallel stacks hold each ancestor, its next
            // child index and whether it was visited, so deep trees do not grow the call stack.
            Stack<VirtualRegistryKey> keyStack = new Stack<VirtualRegistryKey>();
            Stack<int> indexStack = new Stack<int>();
            Stack<bool> visitedStack = new Stack<bool>();

            VirtualRegistryKey currentChild = key;
            int currentChildIndex = 0;
            bool visited = false;

            while( currentChild != null )
            {
                if( !visited )
                {
                    // The starting key is included in the walk. Only this key itself is skipped.
                    // Each renamed descendant raises its own rename event.
                    if( currentChild != this && currentChild.Name != currentChild.RawName )
                    {
                        String previousRawName = currentChild.RawName;
                        currentChild.RawName = currentChild.Name;
                        currentChild.UpdateRegistryFlags();
                        currentChild.OnChanged( new RenameEventArgs( currentChild, previousRawName, RenameTarget.RegistryKey ) );
                    }

                    visited = true;
                }

                // Enumerate subchildren?
                if( currentChild._subKeyList.Count >= currentChildIndex + 1 )
                {
                    keyStack.Push( currentChild );
                    indexStack.Push( currentChildIndex );
                    visitedStack.Push( visited );

                    currentChild = currentChild._subKeyList[ currentChildIndex ];
                    currentChildIndex = 0;
                    visited = false;
                }
                else if( keyStack.Count != 0 )
                {
                    currentChild = keyStack.Pop();
                    // After returning to a parent, the walk continues with its next child. The
                    // visited flag prevents that parent from being processed twice.
                    currentChildIndex = indexStack.Pop() + 1;
                    visited = visitedStack.Pop();
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Updates the raw paths of all subkeys and values below this key
        /// </summary>
        internal void UpdateRawPaths()
        {
            Stack<VirtualRegistryKey> keyStack = new Stack<VirtualRegistryKey>();
            Stack<int> indexStack = new Stack<int>();
            Stack<bool> visitedStack = new Stack<bool>();
            Stack<string> pathStack = new Stack<string>();

            VirtualRegistryKey currentChild = this;
            int currentChildIndex = 0;
            bool visited = false;
            string currentPath = RawPath;
            // The encoding state of this key decides, for the whole subtree, whether descendants
            // are marked as encoded.
            bool pathIsEncoded = ( IntermediateValueEncodingStatus &
                                   VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues ) ==
                                 VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;

            while( currentChild != null )
            {
                if( !visited )
                {
                    if( currentChild != this )
                    {
                        // Child paths are built from each key's own stored name on top of the path
                        // of the parent in the walk.
                        currentChild.RawPath = currentPath + "\\" + currentChild._name;

                        // Update registry value paths
                        if( currentChild._valueList != null && currentChild._valueList.Count > 0 )
                        {
                            foreach( VirtualRegistryValue childValue in currentChild._valueList )
                            {
                                // Values share their key's path, because a value adds no path
                                // segment of its own.
                                childValue.RawPath = currentChild.RawPath;
                                childValue.UpdateRegistryFlags();
                            }
                        }

                        if( pathIsEncoded )
                        {
                            currentChild.IntermediateValueEncodingStatus |=
                                VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;
                        }

                        // Only a default value that holds data receives the new path.
                        if( currentChild._defaultValue != null && currentChild._defaultValue.Data != null )
                        {
                            currentChild._defaultValue.RawPath = currentChild.RawPath;
                            currentChild._defaultValue.UpdateRegistryFlags();
                        }

                        currentChild.UpdateRegistryFlags();
                    }

                    visited = true;
                }

                // Enumerate subchildren?
                if( currentChild._subKeyList.Count >= currentChildIndex + 1 )
                {
                    keyStack.Push( currentChild );
                    indexStack.Push( currentChildIndex );
                    visitedStack.Push( visited );
                    // The parent's path is saved so that siblings later rebuild their paths from
                    // the same base.
                    pathStack.Push( currentPath );

                    currentPath = currentChild.RawPath;
                    currentChild = currentChild._subKeyList[ currentChildIndex ];
                    currentChildIndex = 0;
                    visited = false;
                }
                else if( keyStack.Count != 0 )
                {
                    currentChild = keyStack.Pop();
                    currentChildIndex = indexStack.Pop() + 1;
                    visited = visitedStack.Pop();
                    currentPath = pathStack.Pop();
                }
                else
                {
                    return;
                }
            }
        }

        #endregion

        #region Value

        /// <summary>
        /// Adds a value to this registry environment
        /// </summary>
        /// <param name="value">
        /// Value to add
        /// </param>
        private void AddValue( VirtualRegistryValue value )
        {
            String valuesLower;

            // The environment root holds only keys, never values.
            if( _parentEnvironment != null && _parentEnvironment.VirtualRegistry == this )
            {
                throw new InvalidOperationException( "Registry root can not hold values" );
            }

            // Named values only. The default value goes through the Default property instead.
            if( value.RawName == null )
            {
                throw new ArgumentException( "Cannot add values with null as name" );
            }

            valuesLower = value.Name.ToLowerInvariant();
            if( _values.ContainsKey( valuesLower ) )
            {
                throw new ArgumentException( "Value with specified name exists" );
            }

            lock( _valueLock )
            {
                _valueList.Add( value );
                // The value list is re-sorted on every insert, so Values stays in culture name
                // order.
                _valueList.Sort( new VirtualRegistryValue.CultureNameComparer() );
                _values.Add( valuesLower, value );
            }

            value.RawPath = RawPath;
        }

        #endregion

        #endregion

        #endregion

        #region Cloning stuff

        /// <summary>
        /// Clones the registry key, optionally together with all its sub keys
        /// </summary>
        /// <param name="recursive">
        /// <c>true</c> to clone all subkeys, false otherwise
        /// </param>
        /// <param name="virtualEnvironmentConfiguration">
        /// Virtual Environment Configuration to use
        /// </param>
        /// <returns>
        /// A cloned registry key
        /// </returns>
        internal VirtualRegistryKey CloneForEnvironment( Boolean recursive,
                                                         VirtualEnvironmentConfiguration virtualEnvironmentConfiguration )
        {
            // The internal constructor skips Setup, so every field the clone needs is copied
            // explicitly below.
            VirtualRegistryKey newKey = new VirtualRegistryKey();
            if( _defaultValue != null )
            {
                newKey._defaultValue = _defaultValue.CloneForEnvironment( virtualEnvironmentConfiguration );
            }

            newKey._registryAttributes = _registryAttributes;
            newKey.IntermediateValueEncodingStatus = IntermediateValueEncodingStatus;
            newKey._lastWrite = _lastWrite;
            newKey.RawPath = this.RawPath;
            // The stored name is copied as it is, already encoded where that applies, so it is not
            // encoded a second time.
            newKey._name = _name;

            // Keep internal flags as normal flags will be set up while adding
            newKey._parentEnvironment = virtualEnvironmentConfiguration;

            newKey._inMainRegistry = _inMainRegistry;
            newKey.InExplicitUserRegistry = InExplicitUserRegistry;
            newKey.InImplicitUserRegistry = InImplicitUserRegistry;
            newKey.InExplicitSystemRegistry = InExplicitSystemRegistry;
            newKey.InImplicitSystemRegistry = InImplicitSystemRegistry;

            // Clone all subentries to the new key
            if( recursive )
            {
                // Children are added with AddKey and AddValue, not Add. No rename handlers and no
                // child parent links are set up in the clone here.
                foreach( VirtualRegistryKey subregKey in _subKeyList )
                {
                    newKey.AddKey( subregKey.CloneForEnvironment( recursive, virtualEnvironmentConfiguration ) );
                }

                foreach( VirtualRegistryValue valueKey in _valueList )
                {
                    newKey.AddValue( valueKey.CloneForEnvironment( virtualEnvironmentConfiguration ) );
                }
            }

            // Done; AddKey will take care about the key and create/update all flags
            return newKey;
        }

        #endregion

        #region IComparable<VirtualRegistryKey> Members

        /// <summary>
        /// Compares two virtual registry keys
        /// </summary>
        /// <param name="other">
        /// Registry key to compare
        /// </param>
        /// <returns>
        /// 1: Other is lower in the sorting than the current instance
        /// 0: Both key entries are sorted the same
        /// -1: Other is higher in the sorting than the current instance
        /// </returns>
        Int32 IComparable<VirtualRegistryKey>.CompareTo( VirtualRegistryKey other )
        {
            if( other == null )
            {
                return 1;
            }

            // Keys are ordered by raw path when one is set, with an ordinal-sensitive culture
            // comparison. Without a path, the name decides.
            if( RawPath != null )
            {
                return RawPath.CompareTo( other.RawPath );
            }

            // Fallback

            return Name.CompareTo( other.Name );
        }

        #endregion

        #region SortSubkeys

        /// <summary>
        /// Orders subkeys by their stored (possibly encoded) names with invariant culture and
        /// string sort, so hyphens and apostrophes take part in the order like other symbols.
        /// AddKey re-sorts the list with this comparer after every insert.
        /// </summary>
        internal sealed class CultureNameComparer : IComparer<VirtualRegistryKey>
        {
            #region IComparer<VirtualRegistryKey> Members

            public Int32 Compare( VirtualRegistryKey x, VirtualRegistryKey y )
            {
                return String.Compare( x._name, y._name, CultureInfo.InvariantCulture,
                                       CompareOptions.StringSort );
            }

            #endregion
        }

        /// <summary>
        /// Orders subkeys by stored name with an ordinal comparison that ignores case. SortChildren
        /// uses it, and the result can differ from the order CultureNameComparer produces.
        /// </summary>
        internal sealed class IgnoreCaseNameComparer : IComparer<VirtualRegistryKey>
        {
            public Int32 Compare( VirtualRegistryKey x, VirtualRegistryKey y )
            {
                return String.Compare( x._name, y._name, CultureInfo.InvariantCulture,
                                       CompareOptions.OrdinalIgnoreCase );
            }
        }

        #endregion
    }
}
