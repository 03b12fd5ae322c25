/*
 * Decodes a CP container read from a seekable stream into a VirtualEnvironmentConfiguration
 * holding a virtual registry tree, filesystem mappings, object exclusions and virtual services.
 * Initialize or OpenFile must run before DecodeEnvironment. DecodeEnvironment checks the
 * signature, reads the header, then loads each section's bytes from a chain of sections whose data
 * is split across chained pages. Registry sections become key trees merged into one tree, and
 * mapping, font and entry sections feed BuildFilesystemTree, which hands its result to the
 * directory given to Initialize. Stages report percentages through decodingProgress, and errors
 * tolerated under IGNORE_VE_ERRORS set the warning flags instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using LorveVo.LibV.Decoder;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Structures;

namespace App.SftEncoding {
    internal sealed partial class CpFileDecoder :
    IDisposable {

        // Fields
        private const int MinFontEntrySize = 20;
        /// <summary>
        /// Size in bytes of one fixed record in the legacy system registry section.
        /// ParseLegacyRegistryEntries uses this constant in its bounds check but repeats the
        /// literal 72 for the string table offset and the record step, so a change has to touch all
        /// three places.
        /// </summary>
        private const int LegacyRegistryRecordSize = 72;
        /// <summary>
        /// Matches the literal 32-byte minimum that ParseFilesystemMapping checks, which covers its
        /// six four-byte fields from offset 8 through 31.
        /// </summary>
        private const int MinMappingEntrySize = 32;
        private const int MinFilesystemEntrySize = 32;
        /// <summary>
        /// Payload bytes carried by each page; ReadSections uses the literal 1024 for the same
        /// amount when it splits a section across its page chain.
        /// </summary>
        private const int PageDataSize = 1024;
        /// <summary>
        /// Backing delegate for the DecodingProgress event. The parsers invoke it directly without
        /// a null check, which holds because the constructor subscribes defaultProgressHandler
        /// before any decoding can run.
        /// </summary>
        private EventHandler<DecodingProgressEventArgs> decodingProgress;
        /// <summary>
        /// Source set by Initialize. Every reader seeks to absolute offsets, so it must support
        /// both reading and seeking. CloseStream and Dispose close it.
        /// </summary>
        private Stream stream;
        /// <summary>
        /// Result object for the current decode, replaced at the start of each DecodeEnvironment
        /// call. The registry parsers attach it to entries as their parent environment, and
        /// BuildFilesystemTree writes into it.
        /// </summary>
        private VirtualEnvironmentConfiguration configuration;
        private Thread[] workerThreads;
        private object[] workerStates;
        /// <summary>
        /// Set by Dispose(bool), so the stream is closed at most once through that path.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Becomes true only when Initialize completes; DecodeEnvironment refuses to run otherwise.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Directory passed to Initialize. BuildFilesystemTree populates its VFS child, and a null
        /// value skips population entirely.
        /// </summary>
        private VirtualDirectory contents;
        /// <summary>
        /// Source path prefix handed to Initialize. Only its length is used, as the point where
        /// BuildFilesystemTree stops creating parent directory mappings.
        /// </summary>
        private string rootPath;
        /// <summary>
        /// Warning flags raised when IGNORE_VE_ERRORS lets a decode continue past a problem.
        /// Nothing here clears them, so they stay set for later decodes on the same instance.
        /// </summary>
        private bool hasRegistryWarnings;
        private bool hasFilesystemWarnings;
        private bool hasFontWarnings;
        /// <summary>
        /// Shared no-op handler. The first constructor call assigns it once, and each instance
        /// subscribes it so the progress delegate is never null.
        /// </summary>
        private static EventHandler<DecodingProgressEventArgs> defaultProgressHandler;

#region Public event declarations

        /// <summary>
        /// Lock-free event accessors. Each one reads the current delegate, builds the combined or
        /// reduced delegate, and publishes it only if the field still holds the value it read;
        /// otherwise the loop retries with the newer value, so concurrent subscriptions are not
        /// lost.
        /// </summary>
        public event EventHandler<DecodingProgressEventArgs> DecodingProgress {

            add {
                EventHandler<DecodingProgressEventArgs> current = decodingProgress;
                EventHandler<DecodingProgressEventArgs> previous;
                do {
                    previous = current;
                    EventHandler<DecodingProgressEventArgs> combined = (EventHandler<DecodingProgressEventArgs>)
                        Delegate.Combine(previous, value);
                    // CompareExchange returns the value that was in the field. If it differs from
                    // previous, another thread changed the list in between and the combine is
                    // redone on top of that change.
                    current = Interlocked.CompareExchange(ref decodingProgress, combined, previous);
                }
                while (current != previous);
            }

            remove {
                EventHandler<DecodingProgressEventArgs> current = decodingProgress;
                EventHandler<DecodingProgressEventArgs> previous;
                do {
                    previous = current;
                    EventHandler<DecodingProgressEventArgs> reduced = (EventHandler<DecodingProgressEventArgs>)
                        Delegate.Remove(previous, value);
                    // Same retry rule as add. Delegate.Remove returns the list unchanged when
                    // value is not subscribed, so the loop still ends after one successful swap.
                    current = Interlocked.CompareExchange(ref decodingProgress, reduced, previous);
                }
                while (current != previous);
            }
        }

#endregion

#region Private methods

        /// <summary>
        /// Reads a run of variable-length font entries, each starting with its own total byte size
        /// as a 32-bit unsigned value. Entries are copied out one at a time and decoded by
        /// ParseFontEntry, and names are appended in file order. Example: with entry sizes 40 and
        /// 36 in 80 bytes, offsets 0 and 40 are parsed, then the loop reads offset 76, where a zero
        /// size ends the list.
        /// </summary>
        private bool ParseFontList(byte[] data, ICollection<string> fonts) {
            uint offset = 0, entrySize = 0;
            byte[] entry = null;
            string font;

            do {
                // Read entry size
                entrySize = BitConverter.ToUInt32(data, (int) offset);
                // A zero size ends the list early and leaves any bytes after it unread. Without
                // this stop the offset would not advance and the loop would never end.
                if (entrySize == 0)
                    break;

                // An entry that claims more bytes than remain fails the whole list instead of
                // reading past the buffer.
                if (entrySize > data.Length - offset)
                    return false;

                // Copy the entry
                entry = new byte[entrySize];
                Buffer.BlockCopy(data, (int) offset, entry, 0, entry.Length);

                // One bad entry returns false, but fonts added before it stay in the caller's
                // collection. DecodeEnvironment then throws or only sets HasFontWarnings.
                if (!ParseFontEntry(entry, out font))
                    return false;

                fonts.Add(font);

                // Move pointer
                offset += entrySize;
            }
            while (offset < data.Length);

            return true;
        }

        /// <summary>
        /// Decodes one font entry. The UTF-16 name lies inside the entry at the byte offset stored
        /// at 12, with its byte length stored at 16. Any exception while decoding, such as an
        /// offset or length outside the entry, makes the method return false.
        /// </summary>
        private bool ParseFontEntry(byte[] entry, out string font) {
            font = null;

            // Length must be at least 20 bytes
            if (entry == null)
                return false;

            // Twenty bytes cover the size prefix and the fields at 8, 12 and 16, so the fixed
            // reads below cannot run past the array.
            if (entry.Length < 20)
                return false;

            try {
                BitConverter.ToInt32(entry, 8);

                // Read UTF-16 offset and length
                int offset = BitConverter.ToInt32(entry, 12);
                int length = BitConverter.ToInt32(entry, 16);

                // A zero or negative length leaves font null yet returns true, so the caller adds
                // a null name for such an entry.
                if (length > 0) {
                    // Length counts bytes, not characters: offset 20 with length 14 yields seven
                    // UTF-16 characters.
                    font = Encoding.Unicode.GetString(entry, offset, length);

                    // Once any trailing NUL is present, TrimEnd removes all of them, so padded
                    // names come back without terminators.
                    if (font.EndsWith("\0"))
                        font = font.TrimEnd(new char[] {
                            '\0'
                        });
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds service descriptions from the merged registry. It walks MACHINE, SYSTEM,
        /// CurrentControlSet and Services, then treats each subkey name under sft-managed-services
        /// as a service whose settings are read from the same-named key directly under Services. A
        /// missing step or an empty managed list returns false with nothing added;
        /// DecodeEnvironment ignores that result and still assigns the list.
        /// </summary>
        private bool ParseVirtualServices(VirtualRegistryKey registry, IList<VirtualService> services) {
            // HKLM\System
            VirtualRegistryKey key = registry.GetKey("MACHINE");
            if (key == null)
                return false;

            key = key.GetKey("SYSTEM");
            if (key == null)
                return false;

            key = key.GetKey("CurrentControlSet");
            if (key == null)
                return false;

            // Get services key
            VirtualRegistryKey servicesKey = key.GetKey("Services");
            if (servicesKey == null)
                return false;

            // Get SFT-managed key
            VirtualRegistryKey managedKey = servicesKey.GetKey("sft-managed-services");
            if (managedKey == null)
                return false;

            // Walk through the subkeys
            if ((managedKey.Keys == null) || (managedKey.Keys.Count == 0))
                return false;

            // Only the names of the managed subkeys are used; their own values are not read.
            foreach (VirtualRegistryKey managedService in managedKey.Keys) {
                // A managed name without a matching Services key throws. DecodeEnvironment does
                // not catch this, so the whole decode fails.
                if (!servicesKey.ContainsKey(managedService.Name))
                    throw new SftParsingException(
                        "List of virtual services refer to service that has no entry inside Services -key", null);

                VirtualRegistryKey serviceKey = servicesKey.GetKey(managedService.Name);

                // Get virtual service parameters
                string displayName = null;
                // String settings are read with 'as string', so a value of another type becomes
                // null instead of throwing; absent values also stay null.
                if (serviceKey.ContainsValue("DisplayName"))
                    displayName = serviceKey.GetValue("DisplayName").Data as string;

                string imagePath = null;
                if (serviceKey.ContainsValue("ImagePath"))
                    imagePath = serviceKey.GetValue("ImagePath").Data as string;

                string objectName = null;
                if (serviceKey.ContainsValue("ObjectName"))
                    objectName = serviceKey.GetValue("ObjectName").Data as string;

                string description = null;
                if (serviceKey.ContainsValue("Description"))
                    description = serviceKey.GetValue("Description").Data as string;

                // Defaults when a value is absent: Boot start, IgnoreProblemAndDisplayNoError
                // error control and a zero service type. These casts unbox Data directly and throw
                // InvalidCastException when the stored object is not of a compatible type.
                ServiceStartupType startupType = ServiceStartupType.Boot;
                if (serviceKey.ContainsValue("Start"))
                    startupType = (ServiceStartupType) serviceKey.GetValue("Start").Data;

                ServiceErrorControl errorControl = ServiceErrorControl.IgnoreProblemAndDisplayNoError;
                if (serviceKey.ContainsValue("ErrorControl"))
                    errorControl = (ServiceErrorControl) serviceKey.GetValue("ErrorControl").Data;

                ServiceType serviceType = 0;
                if (serviceKey.ContainsValue("Type"))
                    serviceType = (ServiceType) serviceKey.GetValue("Type").Data;

                // Multi-string settings are cast to string[], so Data must already hold an array.
                string[] dependOnService = null;
                if (serviceKey.ContainsValue("DependOnService"))
                    dependOnService = (string[]) serviceKey.GetValue("DependOnService").Data;

                string[] dependOnGroup = null;
                if (serviceKey.ContainsValue("DependOnGroup"))
                    dependOnGroup = (string[]) serviceKey.GetValue("DependOnGroup").Data;

                string group = null;
                if (serviceKey.ContainsValue("Group"))
                    group = serviceKey.GetValue("Group").Data as string;

                // Nullable fields keep 'not present' distinct from a stored value, which a plain
                // uint or bool could not.
                uint? tag = null;
                if (serviceKey.ContainsValue("Tag"))
                    tag = (uint) serviceKey.GetValue("Tag").Data;

                bool? delayedAutostart = null;
                // Only a stored 1 counts as delayed. Any other number gives false, while an absent
                // value leaves null.
                if (serviceKey.ContainsValue("DelayedAutostart"))
                    delayedAutostart = ((uint) serviceKey.GetValue("DelayedAutostart").Data == 1);

                string[] requiredPrivileges = null;
                if (serviceKey.ContainsValue("RequiredPrivileges"))
                    requiredPrivileges = (string[]) serviceKey.GetValue("RequiredPrivileges").Data;

                byte[] failureActions = null;
                if (serviceKey.ContainsValue("FailureActions"))
                    failureActions = (byte[]) serviceKey.GetValue("FailureActions").Data;

                // Argument order matters here: description comes before imagePath, and group comes
                // before dependOnGroup, unlike the read order above.
                VirtualService service = new VirtualService(managedService.Name,
                    displayName,
                    description,
                    imagePath,
                    objectName,
                    startupType,
                    errorControl,
                    serviceType,
                    dependOnService,
                    group,
                    dependOnGroup,
                    tag
                    );
                // These three settings are not constructor parameters, so they are assigned
                // afterwards, and they stay null when absent.
                service.IsAutostartDelayed = delayedAutostart;
                service.RequiredPrivileges = requiredPrivileges;
                service.FailureActions = failureActions;

                services.Add(service);
            }

            return true;
        }

        /// <summary>
        /// Parses the legacy system section. It starts with a 12-byte header: an int at 0 that this
        /// method does not use, the record count at 4 and the string table size at 8. Then come
        /// count fixed 72-byte records, then the string table. Each record becomes an entry through
        /// ParseEntryFromBuffers, and its last 16 bytes become a RegistryEntryIndexes. The two
        /// lists share positions, so entries[i] pairs with indexes[i]. Problems throw; the method
        /// never returns false.
        /// </summary>
        private bool ParseLegacyRegistryEntries(byte[] data, out List<VirtualRegistryEntry> entries, out List<RegistryEntryIndexes> indexes) {
            int position = 12;
            BitConverter.ToInt32(data, 0);
            int count = BitConverter.ToInt32(data, 4),
                stringsSize = BitConverter.ToInt32(data, 8);

            // The product is computed in long, so a huge count cannot wrap around. Example: count
            // 3 and string size 100 need 3*72 + 12 + 100 = 328 bytes, with records at 12..227 and
            // strings at 228..327.
            if ((count < 0) || (stringsSize < 0) ||
                ((long) count*LegacyRegistryRecordSize + 12 + stringsSize > data.Length))
                throw new SftParsingException("Legacy registry section has invalid entry count or string table size", null);

            byte[] strings = new byte[stringsSize];
            // After the check, count*72 + 12 is at most the array length, so this int arithmetic
            // cannot overflow.
            Buffer.BlockCopy(data, (count*72) + 12, strings, 0, strings.Length);

            entries = new List<VirtualRegistryEntry>(count);
            indexes = new List<RegistryEntryIndexes>(count);

            for (int index = 0; index < count; index++) {
                VirtualRegistryEntry entry = VirtualRegistryEntry.ParseEntryFromBuffers(data, strings, position);
                // Every legacy entry is tagged as coming from the explicit system registry.
                // MergeRegistryHives later carries that marking onto the matching keys of the main
                // tree.
                entry.InExplicitSystemRegistry = true;
                entries.Add(entry);

                // Bytes 56, 60, 64 and 68 of the record hold the parent key, value, key and name
                // indexes into this same entry list; uint.MaxValue there means none.
                RegistryEntryIndexes entryIndexes = new RegistryEntryIndexes(BitConverter.ToUInt32(data, position + 56), BitConverter.ToUInt32(data, position + 60),
                    BitConverter.ToUInt32(data, position + 64), BitConverter.ToUInt32(data, position + 68));
                indexes.Add(entryIndexes);

                // Advance by one record, matching the record size used in the bounds check.
                position += 72;
            }

            return true;
        }

        /// <summary>
        /// Links the flat legacy entries into a tree using their indexes. For entry i, KeyIndex
        /// names a child key to hang under it, ParentKeyIndex names the key it belongs to, and
        /// ValueIndex names a value to add to it; child links apply only when entry i is a key.
        /// Name clashes throw unless ignoreErrors is set, in which case the later node is dropped
        /// and HasRegistryWarnings is set. The root is the entry named REGISTRY, or null if there
        /// is none.
        /// </summary>
        private bool BuildLegacyRegistry(IList<VirtualRegistryEntry> entries, IList<RegistryEntryIndexes> indexes, bool ignoreErrors, out VirtualRegistryKey root) {
            double progress = 0;
            int processed = 0, index = 0;

            RegistryEntryIndexes entryIndexes;
            VirtualRegistryEntry entry;

            root = null;

            while (index < entries.Count) {
                processed++;
                // Progress runs over the entries: with 4 entries the reported values are 25, 50,
                // 75 and 100.
                progress = (processed*1.0/(entries.Count*1.0))*100;

                // The guard keeps the byte conversion in range; progress above 100 is simply not
                // reported.
                if (progress < 101)
                    decodingProgress(this, new DecodingProgressEventArgs(Convert.ToByte(Math.Floor(progress)), SftDecodingPhase.VirtualRegistryParse));

                entryIndexes = indexes[index];
                entry = entries[index];

                // Resolve parent node
                VirtualRegistryKey parent = null;
                VirtualRegistryKey childKey = null;
                VirtualRegistryValue childValue = null;

                // The current node is either a key or a value
                VirtualRegistryKey key = entry as VirtualRegistryKey;
                VirtualRegistryValue value = entry as VirtualRegistryValue;

                // Index targets are cast to VirtualRegistryKey or VirtualRegistryValue. A KeyIndex
                // or ParentKeyIndex that points at a value, or a ValueIndex that points at a key,
                // throws InvalidCastException.
                if (entryIndexes.KeyIndex != uint.MaxValue) {
                    childKey = (VirtualRegistryKey) entries[(int) entryIndexes.KeyIndex];

                    if (key != null) {
                        // Containment is checked before the name test. A link recorded both as
                        // this KeyIndex and as the child's ParentKeyIndex is therefore added once
                        // and not reported as a duplicate.
                        if (!key.Keys.Contains(childKey)) {
                            // Check that the node does not have duplicate keys
                            if (key.ContainsKey(childKey.Name)) {
                                if (!ignoreErrors)
                                    throw new VirtualEnvironmentParsingException(
                                        "Duplicate decoded key name detected in the virtual registry: " + childKey.Path);

                                HasRegistryWarnings = true;
                            }
                            else
                                key.Add(childKey);
                        }
                    }
                }

                // Entry i is attached to its parent either as a subkey or, when it is not a key,
                // as a value.
                if (entryIndexes.ParentKeyIndex != uint.MaxValue) {
                    parent = (VirtualRegistryKey) entries[(int) entryIndexes.ParentKeyIndex];

                    if (key != null) {
                        if (!parent.Keys.Contains(key)) {
                            if (parent.ContainsKey(key.Name)) {
                                if (!ignoreErrors)
                                    throw new VirtualEnvironmentParsingException(
                                        "Duplicate decoded key name detected in the virtual registry: " + key.Path);

                                HasRegistryWarnings = true;
                            }
                            else
                                parent.Add(key);
                        }
                    }
                    else if (!parent.Values.Contains(value)) {
                        // This is a value of the parent key
                        if (parent.ContainsValue(value.Name)) {
                            if (!ignoreErrors)
                                throw new VirtualEnvironmentParsingException(
                                    "Multiple identically decoded names for values in the same virtual registry key '" +
                                    parent.Path + "'!");

                            HasRegistryWarnings = true;
                        }
                        else
                            parent.Add(value);
                    }
                }

                // Value links come only from ValueIndex on keys. A value already present by name
                // is treated as a clash.
                if (entryIndexes.ValueIndex != uint.MaxValue) {
                    childValue = (VirtualRegistryValue) entries[(int) entryIndexes.ValueIndex];

                    if (key != null) {
                        if (key.ContainsValue(childValue.Name)) {
                            if (!ignoreErrors)
                                throw new VirtualEnvironmentParsingException(
                                    "Multiple identically decoded names for values in the same virtual registry key '" +
                                    key.Path + "'!");

                            HasRegistryWarnings = true;
                        }
                        else
                            key.Add(childValue);
                    }
                }

                // If several entries carry this raw name, the last one visited becomes the root.
                if (entry.RawName.Equals("REGISTRY"))
                    root = (VirtualRegistryKey) entry;

                index++;
            }

            return true;
        }

        /// <summary>
        /// Same length-prefixed walk as ParseFontList, but the size is read only while bytes
        /// remain, so empty data returns true with no exclusions. A zero size stops the walk. A
        /// size larger than the remaining bytes, or a bad entry, returns false, and
        /// DecodeEnvironment then always throws.
        /// </summary>
        private bool ParseObjectExclusions(byte[] data, ICollection<string> exclusions) {
            uint offset = 0, entrySize = 0;
            byte[] entry = null;
            string exclusion;

            while (offset < data.Length) {
                // Read entry size
                entrySize = BitConverter.ToUInt32(data, (int) offset);
                if (entrySize == 0)
                    break;

                if (entrySize > data.Length - offset)
                    return false;

                // Copy the entry
                entry = new byte[entrySize];
                Buffer.BlockCopy(data, (int) offset, entry, 0, entry.Length);

                if (!ParseObjectExclusionEntry(entry, out exclusion))
                    return false;

                exclusions.Add(exclusion);

                // Move pointer
                offset += entrySize;
            }

            return true;
        }

        /// <summary>
        /// Decodes one exclusion, with the byte length at 8 and the byte offset at 12, the reverse
        /// order of the font entry fields. There is no minimum size test, so a short entry makes
        /// the fixed reads throw and the method returns false.
        /// </summary>
        private bool ParseObjectExclusionEntry(byte[] entry, out string exclusion) {
            exclusion = null;

            if (entry == null)
                return false;

            try {
                // Read UTF-16 length and offset
                int length = BitConverter.ToInt32(entry, 8);
                int offset = BitConverter.ToInt32(entry, 12);

                exclusion = Encoding.Unicode.GetString(entry, offset, length);

                // Trimming happens only when the text ends in at least two NULs; a single trailing
                // NUL, as in "a\0", is kept.
                if (exclusion.EndsWith("\0\0"))
                    exclusion = exclusion.TrimEnd(new char[] {
                        '\0'
                    });
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads length-prefixed mapping entries into SourceMappingTarget objects in file order,
        /// keeping the raw paths; trailing separators are removed later in BuildFilesystemTree.
        /// There is no zero-size stop: a zero size produces an empty entry that
        /// ParseFilesystemMapping rejects, so the walk returns false instead of looping. Mappings
        /// parsed before a failure stay in the collection.
        /// </summary>
        private bool ParseFilesystemMappings(byte[] data, ICollection<SourceMappingTarget> mappings) {
            uint offset = 0, entrySize = 0;
            byte[] entry = null;
            string virtualPath, sourcePath;
            VirtualFilesystemAttributes attributes;
            VirtualFilesystemMappingAttributes mappingAttributes;

            while (offset < data.Length) {
                // Read entry size and copy the entry
                entrySize = BitConverter.ToUInt32(data, (int) offset);
                if (entrySize > data.Length - offset)
                    return false;

                entry = new byte[entrySize];
                Buffer.BlockCopy(data, (int) offset, entry, 0, entry.Length);

                if (!ParseFilesystemMapping(entry, out virtualPath, out sourcePath, out attributes, out mappingAttributes))
                    return false;

                SourceMappingTarget mapping = new SourceMappingTarget();
                mapping.Source = sourcePath;
                mapping.RawVirtualPath = virtualPath;
                mapping.Attributes = attributes;
                mapping.MappingAttributes = mappingAttributes;

                mappings.Add(mapping);

                // Move pointer
                offset += entrySize;
            }

            return true;
        }

        /// <summary>
        /// Decodes one mapping entry of at least 32 bytes. The virtual path length and offset sit
        /// at 8 and 12, the source path length and offset at 16 and 20, mapping attributes at 24
        /// and attributes at 28. Lengths and offsets are in bytes, so a virtual path at offset 32
        /// with length 20 yields ten UTF-16 characters. On failure the out values may already hold
        /// the attributes read, but the caller discards them because false is returned.
        /// </summary>
        private bool ParseFilesystemMapping(byte[] entry, out string virtualPath, out string sourcePath,
            out VirtualFilesystemAttributes attributes, out VirtualFilesystemMappingAttributes mappingAttributes) {
            sourcePath = null;
            virtualPath = null;
            attributes = VirtualFilesystemAttributes.None;
            mappingAttributes = VirtualFilesystemMappingAttributes.None;

            if (entry == null)
                return false;

            if (entry.Length < 32)
                return false;

            try {
                // Read UTF-16 lengths and offsets of both paths
                int virtualLength = BitConverter.ToInt32(entry, 8);
                int virtualOffset = BitConverter.ToInt32(entry, 12);
                int sourceLength = BitConverter.ToInt32(entry, 16);
                int sourceOffset = BitConverter.ToInt32(entry, 20);

                mappingAttributes = (VirtualFilesystemMappingAttributes) BitConverter.ToUInt32(entry, 24);
                attributes = (VirtualFilesystemAttributes) BitConverter.ToUInt32(entry, 28);

                virtualPath = Encoding.Unicode.GetString(entry, virtualOffset, virtualLength);
                sourcePath = Encoding.Unicode.GetString(entry, sourceOffset, sourceLength);
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepares mappings for the filesystem tree. First it groups mappings by source path and
        /// records, under a lower-cased key, the first spelling seen for each source. Then, for
        /// each mapping, it removes trailing separators in place and climbs the source and virtual
        /// paths together, one level at a time. It creates directory mappings in parentMappings for
        /// ancestors that have none, until either path runs out of separators or the source shrinks
        /// to the root length. The results go to PopulateFilesystem along with the fonts.
        /// </summary>
        private bool BuildFilesystemTree(ICollection<TreeNode> entries, List<SourceMappingTarget> mappings, IList<string> fonts,
            string root, VirtualDirectory directory) {
            // Maps each trimmed source path to all mappings that use it; several virtual targets
            // can share one source.
            SortedList<string, IList<SourceMappingTarget>> mappingsBySource =
                new SortedList<string, IList<SourceMappingTarget>>();
            // Synthetic directory mappings for unmapped ancestors, keyed by the canonical spelling
            // chosen through sourcePaths.
            SortedList<string, IList<SourceMappingTarget>> parentMappings =
                new SortedList<string, IList<SourceMappingTarget>>();
            // Lower-cased path to the first spelling seen, so ancestors that differ only in case
            // share one key.
            SortedList<string, string> sourcePaths = new SortedList<string, string>();
            // Ancestors whose source path is no longer than the root never get mappings.
            int rootLength = root.Length;
            double progress = 0;
            int processed = 0;

            // Group mappings by their source path
            foreach (SourceMappingTarget mapping in mappings) {
                processed++;
                // Both loops share one counter over twice the mapping count, so each loop covers
                // half the range. With 10 mappings the first loop reports 5 to 50 and the second
                // 55 to 100.
                progress = (processed*1.0/(mappings.Count*2.0))*100;

                if (progress < 101)
                    decodingProgress(this, new DecodingProgressEventArgs(Convert.ToByte(Math.Floor(progress)), SftDecodingPhase.VirtualFilesystemParse));

                string source = mapping.Source;
                // The lower-cased key is taken before the trailing separator is removed below,
                // while the stored spelling is the trimmed one.
                string lowerSource = source.ToLowerInvariant();

                // Only one trailing backslash is stripped.
                if (source.EndsWith("\\"))
                    source = source.Substring(0, source.Length - 1);

                if (!sourcePaths.ContainsKey(lowerSource))
                    sourcePaths.Add(lowerSource, source);

                // Grouping keys are case-sensitive, so sources that differ only in case form
                // separate groups.
                if (mappingsBySource.ContainsKey(source)) {
                    mappingsBySource[source].Add(mapping);
                }
                else {
                    mappingsBySource.Add(source, new List<SourceMappingTarget>());
                    mappingsBySource[source].Add(mapping);
                }
            }

            // Create mappings for the parent directories of each mapping
            foreach (SourceMappingTarget mapping in mappings) {
                processed++;
                progress = (processed*1.0/(mappings.Count*2.0))*100;

                if (progress < 101)
                    decodingProgress(this, new DecodingProgressEventArgs(Convert.ToByte(Math.Floor(progress)), SftDecodingPhase.VirtualFilesystemParse));

                string source = mapping.Source;
                string virtualPath = mapping.RawVirtualPath;

                if (source.EndsWith("\\"))
                    source = source.Substring(0, source.Length - 1);

                if (virtualPath.EndsWith("\\"))
                    virtualPath = virtualPath.Substring(0, virtualPath.Length - 1);

                // The trimmed paths are written back into the mapping itself, so later consumers
                // see them without a trailing separator.
                mapping.Source = source;
                mapping.RawVirtualPath = virtualPath;

                string parentSource = source;
                string lowerParentSource = source.ToLowerInvariant();
                string parentVirtualPath = virtualPath;
                IList<SourceMappingTarget> sourceMappings = null;
                string mappedVirtualPath = null;

                // Climb one level per pass. Example with root "C:\Root" (length 7), source
                // "C:\Root\App\Bin\x.dll" and virtual "V\App\Bin\x.dll": the first pass gives
                // "C:\Root\App\Bin" and "V\App\Bin", and the second gives "C:\Root\App" and
                // "V\App". The third yields "C:\Root", whose length 7 stops the climb. Each
                // unmapped ancestor gets one directory mapping.
                while (true) {
                    int sourceSeparator = parentSource.LastIndexOf('\\');
                    int virtualSeparator = parentVirtualPath.LastIndexOf('\\');

                    // A path without separators has no parent, so both paths must still have one;
                    // the climb ends as soon as either runs out.
                    if ((sourceSeparator < 0) || (virtualSeparator < 0))
                        break;

                    parentSource = parentSource.Substring(0, sourceSeparator);
                    // The lower-cased copy is trimmed in step with the original, so the two stay
                    // aligned for the sourcePaths lookup.
                    lowerParentSource = lowerParentSource.Substring(0, sourceSeparator);
                    parentVirtualPath = parentVirtualPath.Substring(0, virtualSeparator);

                    // Stop at the root path
                    if (parentSource.Length <= rootLength)
                        break;

                    string parentKey;
                    // Reuse the first spelling recorded for this ancestor in any case form;
                    // otherwise register the current one.
                    if (sourcePaths.ContainsKey(lowerParentSource)) {
                        parentKey = sourcePaths[lowerParentSource];
                    }
                    else {
                        parentKey = parentSource;
                        sourcePaths.Add(lowerParentSource, parentKey);
                    }

                    // A directly mapped ancestor needs no synthetic entry. When it has exactly one
                    // mapping, that mapping's virtual path minus its last segment is kept in
                    // mappedVirtualPath for the higher ancestors of this climb.
                    if (mappingsBySource.ContainsKey(parentKey)) {
                        // Parent is mapped directly, follow its virtual path
                        sourceMappings = mappingsBySource[parentKey];

                        if ((sourceMappings != null) && (sourceMappings.Count == 1)) {
                            mappedVirtualPath = sourceMappings[0].RawVirtualPath;
                            int mappedSeparator = mappedVirtualPath.LastIndexOf('\\');
                            mappedVirtualPath = mappedVirtualPath.Substring(0, mappedSeparator);
                        }

                        continue;
                    }

                    // The first time this ancestor is seen, create its directory mapping, copying
                    // the attributes of the mapping the climb started from.
                    if (!parentMappings.ContainsKey(parentKey)) {
                        parentMappings.Add(parentKey, new List<SourceMappingTarget>());

                        SourceMappingTarget parentMapping;

                        // If a mapped ancestor was passed lower in this climb, the virtual path is
                        // derived from it by dropping one more segment. Otherwise the path reached
                        // by climbing the mapping's own virtual path is used. Example:
                        // mappedVirtualPath "V\Data\Sub" gives "V\Data".
                        if ((mappedVirtualPath != null) && (mappedVirtualPath.LastIndexOf('\\') > 0)) {
                            parentMapping = new SourceMappingTarget();
                            parentMapping.Attributes = mapping.Attributes;
                            parentMapping.MappingAttributes = mapping.MappingAttributes;
                            parentMapping.Source = parentSource;
                            parentMapping.RawVirtualPath = mappedVirtualPath.Substring(0, mappedVirtualPath.LastIndexOf('\\'));
                        }
                        else {
                            parentMapping = new SourceMappingTarget();
                            parentMapping.Attributes = mapping.Attributes;
                            parentMapping.MappingAttributes = mapping.MappingAttributes;
                            parentMapping.Source = parentSource;
                            parentMapping.RawVirtualPath = parentVirtualPath;
                        }

                        // Synthetic entries describe directories, so ExistingDirectory is forced
                        // on. Font and Deleted inherited from the child are cleared; each XOR runs
                        // only after checking that the bit is set, so it always clears.
                        if ((parentMapping.Attributes & VirtualFilesystemAttributes.ExistingDirectory) != VirtualFilesystemAttributes.ExistingDirectory)
                            parentMapping.Attributes |= VirtualFilesystemAttributes.ExistingDirectory;

                        if ((parentMapping.Attributes & VirtualFilesystemAttributes.Font) == VirtualFilesystemAttributes.Font)
                            parentMapping.Attributes ^= VirtualFilesystemAttributes.Font;

                        if ((parentMapping.Attributes & VirtualFilesystemAttributes.Deleted) == VirtualFilesystemAttributes.Deleted)
                            parentMapping.Attributes ^= VirtualFilesystemAttributes.Deleted;

                        parentMappings[parentKey].Add(parentMapping);
                        continue;
                    }

                    // An ancestor already recorded whose virtual path equals its source path gets
                    // no extra entry.
                    if (parentVirtualPath.Equals(parentSource))
                        continue;

                    // Otherwise the same source directory may appear under a different virtual
                    // path. One more mapping is added unless an entry with this exact virtual path
                    // already exists.
                    bool found = false;
                    foreach (SourceMappingTarget existing in parentMappings[parentKey]) {
                        if (existing.RawVirtualPath.Equals(parentVirtualPath))
                            found = true;
                    }

                    if (!found) {
                        SourceMappingTarget parentMapping = new SourceMappingTarget();
                        parentMapping.Attributes = mapping.Attributes;
                        parentMapping.MappingAttributes = mapping.MappingAttributes;
                        parentMapping.Source = parentSource;
                        parentMapping.RawVirtualPath = parentVirtualPath;

                        parentMappings[parentKey].Add(parentMapping);
                    }
                }
            }

            // With no directory the mappings are still normalised, but nothing is populated. The
            // VFS child is cast to VirtualDirectory, which throws if it is another node type.
            if (directory != null) {
                VirtualDirectory vfs = (VirtualDirectory) directory["VFS"];
                PopulateFilesystem(vfs, mappingsBySource, parentMappings, sourcePaths, fonts);
            }

            // The parsed filesystem entry nodes are stored as the configuration's object exclusion
            // rules; they are not used in any other way here. The method returns true on every
            // path.
            configuration.ObjectExclusionRules = entries;

            return true;
        }

        /// <summary>
        /// Decodes a stream of length-prefixed registry records into a tree under a new REGISTRY
        /// root. Keys are indexed by raw path. A value record belongs to the most recent accepted
        /// key, and values seen before any key are dropped. Keys whose parent is already known are
        /// attached at once; the rest are queued and linked after the stream, creating missing
        /// intermediate keys. Every exception, including the deliberate duplicate errors, is
        /// rethrown wrapped in VirtualEnvironmentParsingException, so the method only ever returns
        /// true.
        /// </summary>
        private bool ParseRegistry(byte[] data, bool userRegistry, bool ignoreErrors, out VirtualRegistryKey root) {
            uint offset = 0, entrySize = 0;
            VirtualRegistryKey currentKey = null;

            SortedDictionary<string, VirtualRegistryKey> keys =
                new SortedDictionary<string, VirtualRegistryKey>();
            // Keys whose parent had not been seen when they were read.
            List<VirtualRegistryKey> pendingKeys = new List<VirtualRegistryKey>();
            // Names of values already added to currentKey, used for duplicate detection and reset
            // whenever a new key is accepted.
            SortedDictionary<string, VirtualRegistryEntry> currentValues =
                new SortedDictionary<string, VirtualRegistryEntry>();

            // Reset context
            root = new VirtualRegistryKey("REGISTRY");
            root._parentEnvironment = configuration;
            // Registering the root lets a key whose parent path equals the root's raw path attach
            // straight to it.
            keys.Add(root.RawPath, root);

            #region Decode virtualization records
            try {
                // Decode virtualization records
                do {
                    // Progress follows the byte offset: at offset 512 of a 2048-byte section it
                    // reports 25.
                    double progress = (offset*1.0/(data.Length*1.0))*100;

                    if (progress < 101)
                        decodingProgress(this, new DecodingProgressEventArgs(Convert.ToByte(Math.Floor(progress)), SftDecodingPhase.VirtualRegistryParse));

                    // Each record starts with its total size. A zero size ends the records and
                    // leaves later bytes unread; the stop is needed because the offset would
                    // otherwise not advance.
                    entrySize = VirtualRegistryEntry.ReadUInt32(data, (int) offset);
                    if (entrySize == 0)
                        break;

                    // ParseEntry reads the record at the current offset and yields either a key or
                    // a value object; the size read above only decides how far to step.
                    // DecodeEnvironment passes userRegistry false for the section that becomes the
                    // main tree and true for the user hive.
                    VirtualRegistryEntry entry = VirtualRegistryEntry.ParseEntry(data, (int) offset);

                    // Set registry source
                    if (userRegistry)
                        entry.InExplicitUserRegistry = true;
                    else
                        entry.InMainRegistry = true;

                    entry._parentEnvironment = configuration;

                    if (entry is VirtualRegistryKey) {
                        // Process entry as a key
                        VirtualRegistryKey key = (VirtualRegistryKey) entry;

                        // Check for duplicate keys in the system
                        if (keys.ContainsKey(entry.RawPath)) {
                            // With ignoreErrors, the repeated key record is skipped and the key
                            // already indexed is kept.
                            if (!ignoreErrors)
                                throw new VirtualEnvironmentParsingException("Duplicate key detected in the virtual registry: " +
                                                                             entry.RawPath);

                            HasRegistryWarnings = true;
                        }
                        else {
                            // Add to system-level registry
                            keys.Add(entry.RawPath, key);

                            // Clear value map, it is key specific
                            currentValues.Clear();

                            // Resolve path
                            int separator = entry.RawPath.LastIndexOf('\\');

                            // A separator past position 0 means the key has a parent path; a key
                            // without one is queued for the final pass.
                            if (separator > 0) {
                                // Has separation at least on one level with a parent node
                                string parentPath = entry.RawPath.Substring(0, separator);

                                // If registry key's parent has already been defined, append there, otherwise save it for later processing
                                if (keys.ContainsKey(parentPath)) {
                                    // Adding to the parent immediately handles the
                                    // parent-before-child order directly; out-of-order keys wait
                                    // in pendingKeys.
                                    keys[parentPath].Add(key);
                                }
                                else {
                                    // Keys can be recorded in random order
                                    pendingKeys.Add(key);
                                }
                            }
                            else {
                                // No '\' inside path, root node
                                pendingKeys.Add(key);
                            }

                            // Following values belong to this key
                            currentKey = key;
                        }
                    }
                    else if (currentKey != null) {
                        // Process entry as a value
                        // Check for duplicate values in the key
                        if (currentValues.ContainsKey(entry.Name)) {
                            // This exception is raised inside the try, so callers receive it as
                            // the inner exception of the wrapping
                            // VirtualEnvironmentParsingException.
                            if (!ignoreErrors)
                                throw new CpDecodingException(
                                    "Multiple identically named values in the same virtual registry key '" +
                                    currentKey.Path + "'!");

                            HasRegistryWarnings = true;
                        }
                        else {
                            // Add entry to the key
                            currentKey.Add(entry);
                            currentValues.Add(entry.Name, entry);
                        }
                    }

                    // Move pointer
                    offset += entrySize;
                }
                while (offset < data.Length);

                // Do path decoding, finished by looping list of saved keys which were not yet inserted
                foreach (VirtualRegistryKey pendingKey in pendingKeys) {
                    // Get path from this node
                    VirtualRegistryKey node = pendingKey;
                    // The display path and the raw path are climbed in step but split at their own
                    // last separators, since encoded names can make them differ in length.
                    string path = node.Path;
                    string rawPath = node.RawPath;

                    int pathSeparator = path.LastIndexOf('\\');
                    // Example: records "A\B\C" then "A" leave "A\B\C" queued. Here "A\B" is
                    // unknown, so key B is created, C is added under it and B is registered. Then
                    // "A" is found, B is added there, and the climb ends.
                    int rawSeparator = rawPath.LastIndexOf('\\');

                    // Travel the node structure until there are no more nodes to add
                    while (rawSeparator > 0) {
                        // Get the parent part
                        path = node.Path.Substring(0, pathSeparator);
                        rawPath = node.RawPath.Substring(0, rawSeparator);

                        // Ensure parent is in detected registry, if not have to create parent key
                        if (keys.ContainsKey(rawPath)) {
                            // Add entry to it
                            keys[rawPath].Add(node);
                            break;
                        }

                        // Create a new entry for this key
                        VirtualRegistryKey parent = new VirtualRegistryKey(path.Substring(path.LastIndexOf('\\') + 1));
                        // Created intermediate keys are marked as not coming from the main
                        // registry, which distinguishes them from keys read from records.
                        parent.InMainRegistry = false;

                        // Unset virtualization flag
                        parent.RegistryAttributes = parent.RegistryAttributes ^ VirtualRegistryAttributes.CapturedWhileMonitoring;

                        parent.RawPath = rawPath;

                        // A created key whose display path differs from its raw path is flagged as
                        // having encoded names.
                        if (!path.Equals(rawPath))
                            parent.IntermediateValueEncodingStatus = parent.IntermediateValueEncodingStatus | VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues;

                        // Add to registry
                        parent.Add(node);

                        // Registering the created key lets later pending keys under the same
                        // branch stop here instead of creating a second copy.
                        keys.Add(parent.RawPath, parent);

                        // Process this output in the next iteration
                        node = parent;

                        pathSeparator = path.LastIndexOf('\\');
                        rawSeparator = rawPath.LastIndexOf('\\');
                    }
                }
            }
            catch (Exception ex) {
                throw new LorveVo.LibV.Exceptions.VirtualEnvironmentParsingException("Cannot decode virtual registry",
                    ex);
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Overlays the user hive and then the system hive onto target with an explicit-stack
        /// depth-first walk, keeping target and source cursors in step. On each first visit it
        /// copies registry origin flags to the target key and to same-named existing values. A
        /// source subkey missing from target is added as the same object, so its whole subtree
        /// joins target. target must be non-null whenever a hive is, which DecodeEnvironment
        /// ensures.
        /// </summary>
        private void MergeRegistryHives(VirtualRegistryKey target, VirtualRegistryKey userHive, VirtualRegistryKey systemHive) {
            if ((userHive == null) && (systemHive == null))
                return;

            if (userHive != null) {
                // Traverse the user registry tree without recursion
                Stack<VirtualRegistryKey> targetStack = new Stack<VirtualRegistryKey>();
                // For each level, the four stacks hold the target key, source key, child index and
                // visited flag to resume with once a subtree is done.
                Stack<VirtualRegistryKey> sourceStack = new Stack<VirtualRegistryKey>();
                Stack<int> indexStack = new Stack<int>();
                Stack<bool> visitedStack = new Stack<bool>();

                VirtualRegistryKey targetKey = target;
                VirtualRegistryKey sourceKey = userHive;
                int childIndex = 0;
                bool visited = false;

                // Walk order for a root with children A and B, where A has child C: root, A, C,
                // back to A, back to root, then B, and finally back to root with no children left.
                while (sourceKey != null) {
                    if (!visited) {
                        if (sourceKey.InExplicitUserRegistry)
                            targetKey.InExplicitUserRegistry = true;

                        if (sourceKey.InImplicitUserRegistry)
                            targetKey.InImplicitUserRegistry = true;

                        // Only values that already exist by name in target get the flag; missing
                        // values are not copied here.
                        if (sourceKey.Values != null)
                            if (sourceKey.Values.Count > 0) {
                                foreach (VirtualRegistryValue value in sourceKey.Values)
                                    if (targetKey.ContainsValue(value.Name))
                                        targetKey.GetValue(value.Name).InExplicitUserRegistry = true;
                            }

                        visited = true;
                    }

                    // True while a child remains at childIndex; otherwise the loop climbs back to
                    // the parent.
                    if (sourceKey.Keys.Count >= (childIndex + 1)) {
                        // Push parent state and index for unwinding process
                        targetStack.Push(targetKey);
                        sourceStack.Push(sourceKey);
                        indexStack.Push(childIndex);
                        visitedStack.Push(visited);

                        sourceKey = sourceKey.Keys[childIndex];
                        // When the child is missing, the source key object itself is inserted.
                        // GetKey then returns that same object, and its subtree is walked against
                        // itself.
                        if (!targetKey.ContainsKey(sourceKey.Name))
                            targetKey.Add(sourceKey);

                        targetKey = targetKey.GetKey(sourceKey.Name);

                        // Reset indices for the next key
                        childIndex = 0;
                        // A new key starts at its first child and gets its flags applied on the
                        // next pass.
                        visited = false;
                    }
                    else {
                        // Unwind to the parent
                        if (sourceStack.Count == 0)
                            break;

                        // The stack empties only at the hive root, where the user pass breaks out
                        // so the system pass can run. Resuming the parent restores visited as
                        // true, so its flags are not applied again.
                        targetKey = targetStack.Pop();
                        sourceKey = sourceStack.Pop();

                        // Move index at the next unwound scope
                        childIndex = indexStack.Pop() + 1;

                        visited = visitedStack.Pop();
                    }
                }
            }

            // The system pass marks every visited target key as coming from the explicit system
            // registry, whatever the source key's own flags are.
            if (systemHive != null) {
                // Traverse the system registry tree without recursion
                Stack<VirtualRegistryKey> targetStack = new Stack<VirtualRegistryKey>();
                Stack<VirtualRegistryKey> sourceStack = new Stack<VirtualRegistryKey>();
                Stack<int> indexStack = new Stack<int>();
                Stack<bool> visitedStack = new Stack<bool>();

                VirtualRegistryKey targetKey = target;
                VirtualRegistryKey sourceKey = systemHive;
                int childIndex = 0;
                bool visited = false;

                while (sourceKey != null) {
                    if (!visited) {
                        targetKey.InExplicitSystemRegistry = true;

                        if (sourceKey.Values != null)
                            if (sourceKey.Values.Count > 0) {
                                foreach (VirtualRegistryValue value in sourceKey.Values)
                                    if (targetKey.ContainsValue(value.Name))
                                        targetKey.GetValue(value.Name).InExplicitSystemRegistry = true;
                            }

                        visited = true;
                    }

                    if (sourceKey.Keys.Count >= (childIndex + 1)) {
                        // Push parent state and index for unwinding process
                        targetStack.Push(targetKey);
                        sourceStack.Push(sourceKey);
                        indexStack.Push(childIndex);
                        visitedStack.Push(visited);

                        // Add the key to the target if it is missing
                        sourceKey = sourceKey.Keys[childIndex];
                        if (!targetKey.ContainsKey(sourceKey.Name))
                            targetKey.Add(sourceKey);

                        targetKey = targetKey.GetKey(sourceKey.Name);

                        // Reset indices for the next key
                        childIndex = 0;
                        visited = false;
                    }
                    else {
                        // Unwind to the parent
                        if (sourceStack.Count == 0)
                            return;

                        // Leaving the system root returns from the method, since the system pass
                        // runs last.
                        targetKey = targetStack.Pop();
                        sourceKey = sourceStack.Pop();

                        // Move index at the next unwound scope
                        childIndex = indexStack.Pop() + 1;

                        visited = visitedStack.Pop();
                    }
                }
            }
        }

        #endregion

#region Public methods

        /// <summary>
        /// Decodes a VE from a CP file
        /// </summary>
        /// <param name="options">Options which affect decoding process</param>
        /// <returns>VE configuration with virtual registry object representing virtualization records inside a CP file and virtual filesystem object representing file mappings encoded into a CP file.</returns>
        public VirtualEnvironmentConfiguration DecodeEnvironment(SftDecodingOptions options) {
            // Decodes the whole environment in a fixed order: signature, header, sections,
            // registry hives, filesystem, exclusions and services. The stream, root path and
            // target directory come from Initialize, so that call must come first.
            if (!initialized) {
                throw new InvalidOperationException("CP decoder engine has not been initialized properly");
            }

            // Initialize VE configuration container
            configuration = new VirtualEnvironmentConfiguration();

            // The signature check and the header read both seek to the start themselves, so the
            // stream's current position does not matter.
            if (!CheckSignature())
                throw new InvalidFileformatException("Signature does not match CP file", null);

            // Decode header
            uint firstSectionOffset = 0, pageCount = 0;

            if (!ReadHeader(configuration, out firstSectionOffset, out pageCount)) {
                throw new VirtualEnvironmentParsingException(
                    "Could not parse CP file header", (Exception) null);
            }

            #region Parse sections

            // Decode all sections into the memory
            SortedList<CpSectionTypeIdentifier, byte[]> sections = new SortedList<CpSectionTypeIdentifier, byte[]>();

            // With IGNORE_VE_ERRORS, a failure while reading sections keeps the sections read
            // before it and only sets HasRegistryWarnings.
            try {
                ReadSections(firstSectionOffset, sections, pageCount);
            }
            catch (Exception ec) {
                if ((options & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS) {
                    throw ec;
                }

                HasRegistryWarnings = true;
            }

            // The package counts as 64-bit purely by the presence of this section type.
            if (sections.ContainsKey(CpSectionTypeIdentifier.X64_VIRTUAL_ENVIRONMENT))
                configuration.Is64BitPackage = true;
            else
                configuration.Is64BitPackage = false;

            #region Parse virtual registry (VR)

            decodingProgress(this, new DecodingProgressEventArgs(0, SftDecodingPhase.VirtualRegistryParse));

            // Final virtual registry object to store virtual registry hive
            VirtualRegistryKey mainRegistry = null;

            // This section becomes the main tree and is parsed with userRegistry false, so its
            // entries are marked InMainRegistry.
            if (sections.ContainsKey(CpSectionTypeIdentifier.VR_EXPLICIT_USER_REGISTRY_KEYS)) {
                ParseRegistry(sections[CpSectionTypeIdentifier.VR_EXPLICIT_USER_REGISTRY_KEYS], false,
                    (options & SftDecodingOptions.IGNORE_VE_ERRORS) == SftDecodingOptions.IGNORE_VE_ERRORS, out mainRegistry);
            }

            VirtualRegistryKey userRegistry = null;

            // This section is parsed with userRegistry true and later merged into the main tree as
            // the user hive.
            if (sections.ContainsKey(CpSectionTypeIdentifier.VR_IMPLICIT_USER_REGISTRY_KEYS)) {
                ParseRegistry(sections[CpSectionTypeIdentifier.VR_IMPLICIT_USER_REGISTRY_KEYS], true,
                    (options & SftDecodingOptions.IGNORE_VE_ERRORS) == SftDecodingOptions.IGNORE_VE_ERRORS, out userRegistry);
            }

            VirtualRegistryKey systemRegistry = null;

            // The legacy section uses a separate format of flat fixed-size records linked by
            // index, and the tree built from it becomes the system hive.
            if (sections.ContainsKey(CpSectionTypeIdentifier.VR_LEGACY_HKLM_SYSTEM_REGISTRY)) {
                List<VirtualRegistryEntry> entries = null;
                List<RegistryEntryIndexes> indexes = null;
                ParseLegacyRegistryEntries(sections[CpSectionTypeIdentifier.VR_LEGACY_HKLM_SYSTEM_REGISTRY], out entries, out indexes);

                BuildLegacyRegistry(entries, indexes, (options & SftDecodingOptions.IGNORE_VE_ERRORS) == SftDecodingOptions.IGNORE_VE_ERRORS, out systemRegistry);
            }

            // Combine registry hives
            if ((mainRegistry == null) && ((userRegistry != null) || (systemRegistry != null))) {
                // A bare root is created only when a hive exists without a main tree, so
                // MergeRegistryHives always has a target. With no hives at all, mainRegistry stays
                // null and the merge returns at once.
                mainRegistry = new VirtualRegistryKey("REGISTRY");
                mainRegistry._parentEnvironment = configuration;
            }

            // Merging changes mainRegistry in place and may insert whole subtrees from the hives
            // into it.
            MergeRegistryHives(mainRegistry, userRegistry, systemRegistry);
            userRegistry = null;
            systemRegistry = null;

            // Merge trees
            configuration.VirtualRegistry = mainRegistry;
            #endregion

            #region Parse virtual filesystem (VFW & VFS)
            // The registry phase is closed at 100 before the filesystem phase starts at 0, so
            // listeners see each phase complete.
            decodingProgress(this, new DecodingProgressEventArgs(100, SftDecodingPhase.VirtualRegistryParse));
            decodingProgress(this, new DecodingProgressEventArgs(0, SftDecodingPhase.VirtualFilesystemParse));

            List<SourceMappingTarget> mappings = new List<SourceMappingTarget>();

            // Mapping, font and entry parsing must finish before BuildFilesystemTree, which
            // consumes all three lists. Partial results from a tolerated failure are still passed
            // on.
            if (sections.ContainsKey(CpSectionTypeIdentifier.VW_VIRTUAL_FILESYSTEM)) {
                if (!ParseFilesystemMappings(sections[CpSectionTypeIdentifier.VW_VIRTUAL_FILESYSTEM], mappings)) {
                    if ((options & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS)
                        throw new SftParsingException("Error while parsing VFS mappings", null);

                    HasFilesystemWarnings = true;
                }
            }

            List<string> fonts = new List<string>();
            if (sections.ContainsKey(CpSectionTypeIdentifier.VF_FONT_LIST_DIFFERENCES)) {
                if (!ParseFontList(sections[CpSectionTypeIdentifier.VF_FONT_LIST_DIFFERENCES], fonts)) {
                    if ((options & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS)
                        throw new SftParsingException("Error while parsing virtual font list", null);

                    HasFontWarnings = true;
                }
            }

            List<TreeNode> filesystemEntries = new List<TreeNode>();
            if (sections.ContainsKey(CpSectionTypeIdentifier.VFW_VIRTUAL_FILESYSTEM)) {
                if (!ParseFilesystemEntries(sections[CpSectionTypeIdentifier.VFW_VIRTUAL_FILESYSTEM], filesystemEntries)) {
                    if ((options & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS)
                        throw new SftParsingException("Error while parsing VFS entries", null);

                    HasFilesystemWarnings = true;
                }
            }

            // rootPath and contents come from Initialize.
            if (!BuildFilesystemTree(filesystemEntries, mappings, fonts, rootPath, contents)) {
                if ((options & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS)
                    throw new SftParsingException("Error while constructing Virtual Filesystem (VFS) tree", null);

                HasFilesystemWarnings = true;
            }
            #endregion

            #region Parse object exclusions

            List<string> exclusions = new List<string>();
            if (sections.ContainsKey(CpSectionTypeIdentifier.GVFS_GLOBAL_VIRTUAL_FILESYSTEM_OBJECT_EXCLUSIONS)) {
                // Exclusion failures throw even under IGNORE_VE_ERRORS.
                if (!ParseObjectExclusions(sections[CpSectionTypeIdentifier.GVFS_GLOBAL_VIRTUAL_FILESYSTEM_OBJECT_EXCLUSIONS], exclusions))
                    throw new SftParsingException("Error while parsing object exclusions", null);
            }

            configuration.ObjectExclusions = exclusions;

            #endregion

            #region Parse services

            // Parse virtual services
            if (mainRegistry != null) {
                // Services are read only when a registry tree exists. If the managed services path
                // is absent or empty, the configuration still gets an empty list.
                List<VirtualService> services = new List<VirtualService>();
                ParseVirtualServices(mainRegistry, services);
                configuration.VirtualServices = services;
            }
            #endregion

            #endregion

            // The final report closes the filesystem phase; exclusions and services report no
            // progress of their own.
            decodingProgress(this, new DecodingProgressEventArgs(100, SftDecodingPhase.VirtualFilesystemParse));

            return configuration;
        }
#endregion

        // Methods
        private void ReadSections(uint firstSectionOffset, IDictionary<CpSectionTypeIdentifier, byte[]> sections, uint pageCount) {
            // Loads every section into memory. Sections form a chain: each 40-byte header gives
            // the type as a 16-bit value at 0, the data size at 28, the first page at 32 and the
            // next section at 36, with uint.MaxValue ending the chain. Each page starts with a
            // 12-byte header whose next-page offset sits at 8, and the page data follows directly.
            // Offsets and sizes are checked against the stream length before use.
            if (firstSectionOffset > stream.Length)
                throw new SftParsingException("Unexpected end of CP file", null);

            // Read headers
            uint sectionOffset = firstSectionOffset;
            uint pageOffset = 0;
            uint remaining = 0;
            byte[] sectionHeader = new byte[40];
            byte[] pageHeader = new byte[12];

            // sectionHeader:
            // 0: section type
            // 28: section data size
            // 32: first page offset
            // 36: next section offset

            // pageHeader:
            // 8: next page offset

            int read = 0;
            double progress = 0;
            int processed = 0;

            do {
                processed++;
                // Progress counts sections against the header's page count: with pageCount 8, the
                // first section reports 12.
                progress = (processed*1.0/(pageCount*1.0))*100;
                if (progress < 101)
                    decodingProgress(this, new DecodingProgressEventArgs(Convert.ToByte(Math.Floor(progress)), SftDecodingPhase.VirtualEnvironmentScan));

                if (sectionOffset > stream.Length)
                    throw new SftParsingException("CP file section has invalid offset", null);

                // Seek to section header offset
                stream.Seek(sectionOffset, SeekOrigin.Begin);

                read = stream.Read(sectionHeader, 0, sectionHeader.Length);
                if (read != sectionHeader.Length)
                    throw new SftParsingException("Could not read CP file's section header: expected " +
                        sectionHeader.Length + " bytes, got " + read + " bytes", null);

                CpSectionTypeIdentifier sectionType = (CpSectionTypeIdentifier) BitConverter.ToUInt16(sectionHeader, 0);
                // A size above the stream length is rejected before the buffer is allocated.
                remaining = BitConverter.ToUInt32(sectionHeader, 28);
                if (remaining > stream.Length)
                    throw new SftParsingException("CP file section has invalid size", null);

                byte[] sectionData = new byte[remaining];
                int dataOffset = 0;

                // Both offsets are taken before the page reads move the stream; the next section
                // is visited after this one's pages.
                pageOffset = BitConverter.ToUInt32(sectionHeader, 32);
                sectionOffset = BitConverter.ToUInt32(sectionHeader, 36);

                // Follow the chain of pages holding the section data
                while (pageOffset != uint.MaxValue) {
                    // Pages are followed until the chain ends, whatever remains. Once remaining
                    // reaches 0, any further page reads zero bytes and passes the length check.
                    if (pageOffset > stream.Length)
                        throw new SftParsingException("CP file page has invalid offset", null);

                    stream.Seek(pageOffset, SeekOrigin.Begin);
                    read = stream.Read(pageHeader, 0, pageHeader.Length);
                    if (read != pageHeader.Length)
                        throw new SftParsingException("Could not read CP file's page header: expected " +
                            pageHeader.Length + " bytes, got " + read + " bytes", null);

                    // The stream now stands just after the page header, which is where that page's
                    // data begins.
                    pageOffset = BitConverter.ToUInt32(pageHeader, 8);

                    // Each page holds at most 1024 bytes of section data
                    if (remaining > 1024) {
                        // Full pages carry 1024 bytes and the last one carries the remainder: a
                        // 2500-byte section reads 1024, 1024 and then 452.
                        read = stream.Read(sectionData, dataOffset, 1024);
                        dataOffset += read;
                        remaining -= (uint) read;
                        if (read != 1024)
                            throw new SftParsingException("Could not read CP file's page: expected " + 1024 +
                                " bytes, got " + read + " bytes", null);
                    }
                    else {
                        read = stream.Read(sectionData, dataOffset, (int) remaining);
                        if (read != remaining)
                            throw new SftParsingException("Could not read CP file's page: expected " + remaining +
                                " bytes, got " + read + " bytes", null);

                        dataOffset += read;
                        remaining -= (uint) read;
                    }
                }

                // Add throws on a second section of the same type, which ends the read.
                sections.Add(sectionType, sectionData);
            }
            while (sectionOffset != uint.MaxValue);
        }

        /// <summary>
        /// Reads the fixed 56-byte header: first section offset at 4, header size at 12, the
        /// environment GUID in bytes 16 to 31 and the page count at 32. A header size above 36 adds
        /// two versions of four 16-bit parts, read from the highest offset down: 46, 44, 42, 40 and
        /// then 54, 52, 50, 48. Otherwise the configuration is marked locked and no versions are
        /// set. All 56 bytes are read whatever the stated size, and the method either throws or
        /// returns true.
        /// </summary>
        private bool ReadHeader(VirtualEnvironmentConfiguration target, out uint firstSectionOffset, out uint pageCount) {
            byte[] header;

            // Read header
            stream.Seek(0, SeekOrigin.Begin);
            header = new byte[56];
            int read = stream.Read(header, 0, header.Length);

            if (read != header.Length)
                throw new SftParsingException("Unexpected end of CP file while parsing header", null);

            // Process it
            firstSectionOffset = BitConverter.ToUInt32(header, 4);

            uint headerSize = BitConverter.ToUInt32(header, 12);

            // Get VE GUID
            byte[] id = new byte[16];
            Buffer.BlockCopy(header, 16, id, 0, id.Length);
            target.Id = new Guid(id);

            // Get VE page count
            pageCount = BitConverter.ToUInt32(header, 32);

            if (headerSize <= 36)
                target.IsLocked = true;

            // Get libv client compatibility version *pre-libv 4.0 doesn't have this*
            if (headerSize > 36)
                target.requiredClient = new ClientVersion(
                    BitConverter.ToUInt16(header, 46),
                    BitConverter.ToUInt16(header, 44),
                    BitConverter.ToUInt16(header, 42),
                    BitConverter.ToUInt16(header, 40));

            // Get libv sequencer compatibility version *pre-libv 4.0 doesn't have this*
            if (headerSize > 36)
                target.sequencerVersion = new SequencerVersion(
                    BitConverter.ToUInt16(header, 54),
                    BitConverter.ToUInt16(header, 52),
                    BitConverter.ToUInt16(header, 50),
                    BitConverter.ToUInt16(header, 48));

            return true;
        }

        /// <summary>
        /// Compares the first four bytes of the stream with a fixed four-byte signature; read
        /// failures are rethrown as SftReadException.
        /// </summary>
        private bool CheckSignature() {
            stream.Seek(0, SeekOrigin.Begin);

            byte[] signature = new byte[4];

            try {
                stream.Read(signature, 0, 4);
            } catch (Exception ex) {
                throw new SftReadException("Could not read CP file signature", ex);
            }

            return SftSectionDetector.ArraysEqual(signature, new byte[] {
                0x00,
                0x00,
                0x01,
                0x00
            });
        }

        /// <summary>
        /// Binds the decoder to a stream and to the filesystem target. The stream field is assigned
        /// before the capability check, so after a failed check it still refers to the rejected
        /// stream while initialized stays false.
        /// </summary>
        public void Initialize(Stream source, string root, VirtualDirectory directory) {
            stream = source;

            if (!stream.CanRead || !stream.CanSeek)
                throw new SftReadException(
                    "Specified stream does not support seeking and/or reading, preventing proper decoding", null);

            // Contents are to be stored to the parameter structure
            contents = directory;

            rootPath = root;

            initialized = true;
        }

        /// <summary>
        /// Opens path read-only with FileShare.Read and hands the stream to Initialize. The decoder
        /// then owns that stream and closes it in CloseStream or Dispose.
        /// </summary>
        public void OpenFile(string path, string root, VirtualDirectory directory) {
            // The existence test gives a FileNotFoundException; any later open error is wrapped in
            // SftReadException.
            if (!File.Exists(path))
                throw new FileNotFoundException("Specified path '" + path + "' is invalid");

            Stream source = null;

            try {
                source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            } catch (Exception ex) {
                throw new SftReadException("Could not open specified CP file '" + path + "'", ex);
            }

            Initialize(source, root, directory);
        }

        /// <summary>
        /// Set only by the decoding methods when IGNORE_VE_ERRORS lets them continue past a
        /// registry problem, including a failed section read.
        /// </summary>
        internal bool HasRegistryWarnings {
            get {
                return hasRegistryWarnings;
            }

            private set {
                hasRegistryWarnings = value;
            }
        }

        /// <summary>
        /// Set when filesystem mappings, entries or tree building fail under IGNORE_VE_ERRORS.
        /// </summary>
        internal bool HasFilesystemWarnings {
            get {
                return hasFilesystemWarnings;
            }

            private set {
                hasFilesystemWarnings = value;
            }
        }

        /// <summary>
        /// Set when the font list fails to parse under IGNORE_VE_ERRORS.
        /// </summary>
        internal bool HasFontWarnings {
            get {
                return hasFontWarnings;
            }

            private set {
                hasFontWarnings = value;
            }
        }

        /// <summary>
        /// Closes the stream but keeps the reference, so decoding from it again fails until
        /// Initialize supplies a new stream.
        /// </summary>
        public void CloseStream() {
            if (stream != null)
                stream.Close();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the stream is released. disposed is set on every call, so later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing)
                    CloseStream();
            }

            disposed = true;
        }

        /// <summary>
        /// Creates one thread object per processor, with a minimum of two. It also subscribes the
        /// shared no-op progress handler, so decodingProgress is never null when the parsers call
        /// it.
        /// </summary>
        public CpFileDecoder() {
            // ProcessorCount is at least 1, so only a single-processor machine is raised to two.
            int threadCount = Environment.ProcessorCount;

            // Use at least two worker threads
            if (threadCount == 1)
                threadCount++;

            workerThreads = new Thread[threadCount];
            workerStates = new object[threadCount];

            ParameterizedThreadStart start = ProgressWorker;

            for (int index = 0; index < workerThreads.Length; index++) {
                workerThreads[index] = new Thread(start);
            }

            // The static handler is created once and shared by all instances.
            if (defaultProgressHandler == null)
                defaultProgressHandler = OnDefaultProgress;

            this.DecodingProgress += defaultProgressHandler;
        }

        private void ProgressWorker(object state) {}

        /// <summary>
        /// Empty handler whose only role is to keep the progress delegate non-null through its
        /// subscription.
        /// </summary>
        private static void OnDefaultProgress(object sender, DecodingProgressEventArgs args) {}

        /// <summary>
        /// Holds the four indexes read from bytes 56 to 71 of a legacy record, each pointing into
        /// the same record list; uint.MaxValue marks an absent link. BuildLegacyRegistry reads
        /// ParentKeyIndex, ValueIndex and KeyIndex but not NameIndex.
        /// </summary>
        private sealed class RegistryEntryIndexes {

            // Fields
            private uint parentKeyIndex;
            private uint valueIndex;
            private uint keyIndex;
            private uint nameIndex;

            public uint ParentKeyIndex {
                get {
                    return parentKeyIndex;
                }

                private set {
                    parentKeyIndex = value;
                }
            }

            public uint ValueIndex {
                get {
                    return valueIndex;
                }

                private set {
                    valueIndex = value;
                }
            }

            public uint KeyIndex {
                get {
                    return keyIndex;
                }

                private set {
                    keyIndex = value;
                }
            }

            public uint NameIndex {
                get {
                    return nameIndex;
                }

                private set {
                    nameIndex = value;
                }
            }

            /// <summary>
            /// Parameter order follows the record layout: parent key at 56, value at 60, key at 64
            /// and name at 68.
            /// </summary>
            public RegistryEntryIndexes(uint parentKey, uint value, uint key, uint name) {
                this.ParentKeyIndex = parentKey;
                this.ValueIndex = value;
                this.KeyIndex = key;
                this.NameIndex = name;
            }
        }

        /// <summary>
        /// Progress event data: a whole percentage from 0 to 100 and the decoding phase it belongs
        /// to, both passed unchanged to the base class.
        /// </summary>
        public sealed class DecodingProgressEventArgs : SftDecoderBase.SftDecodingEventArgs {
            public DecodingProgressEventArgs(byte progress, SftDecodingPhase phase) : base(progress, phase) {}
        }
    }
}
