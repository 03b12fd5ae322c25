/*
 * Turns a configured SftPackage into one byte stream made of an environment header followed by
 * packetized sections. Configure stores the package and format version. WriteToStream then builds
 * the header and calls EncodeCpStreams, which converts the registry tree, file system mappings,
 * font list, exclusions and environment id into byte arrays keyed by section type.
 * EncodeDynamicStreamSection writes each array as a 40-byte section header followed by packets of
 * 12 header bytes and 1024 data bytes. The header is written first with placeholder fields and
 * rewritten at offset zero once the last section's offset is known. Tree walks use explicit stacks
 * rather than recursion, and integers are written with BitConverter in the machine's byte order.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Microsoft.Win32;

using LorveVo.LibV;
using LorveVo.LibV.Encoder;
using LorveVo.LibV.Structures;
using LorveVo.LibV.Exceptions;

namespace App.SftEncoding
{
	#region CP encoder subclass
	/// <summary>
	/// Compressed package encoder. Serializes all information nodes of a <see cref="LorveVo.LibV.SftPackage"/>
	/// virtual environment as a streamable SFT compressed package.
	/// </summary>
	internal sealed partial class SftPackageEncoder
	{
		protected const int    STRINGENTRY_HEADERSIZE     = 20;
		/// <summary>
		/// Registry index section header: format tag, node count and name/data area length, four
		/// bytes each.
		/// </summary>
		protected const int    VRHSECTION_HEADERSIZE      = 12;
		/// <summary>
		/// Fixed size of one registry index node. Bytes 56 to 71 hold the parent, first value,
		/// first subkey and next sibling links, which the second pass of EncodeRegistrySection
		/// fills in.
		/// </summary>
		protected const int    REGISTRYINDEX_NODESIZE     = 72;
		/// <summary>
		/// Header of one mapping entry: eight 4-byte fields ahead of the source and virtual path
		/// strings.
		/// </summary>
		protected const int    MAPPINGENTRY_HEADERSIZE    = 32;
		/// <summary>
		/// Header of one exclusion entry, ahead of its UTF-16 string.
		/// </summary>
		protected const int    EXCLUSIONENTRY_HEADERSIZE  = 20;
		protected const int    sMAX_CHECKSUMSIZE          = 32;
		/// <summary>
		/// Header of one self-contained registry stream entry, ahead of its name and data.
		/// </summary>
		protected const int    REGISTRYNODE_HEADERSIZE    = 52;
		/// <summary>
		/// Header written before the packet chain of every section.
		/// </summary>
		protected const int    sSECTION_HEADERSIZE        = 40;
		/// <summary>
		/// Header of each packet: a constant, a zero field and the offset of the next packet.
		/// </summary>
		protected const int    PACKET_HEADERSIZE          = 12;
		/// <summary>
		/// Data bytes carried by each packet. The last packet of a section is zero padded up to
		/// this size.
		/// </summary>
		protected const int    sMAX_BUFFSIZE              = 1024;
		
		#region --- Encoder event ---
		/// <summary>
		/// Progress event data. The percentage and phase are passed unchanged to the base class.
		/// </summary>
		public sealed class EncodingProgressEventArgs : SftEncoderBase.SftEncodingEventArgs
		{
			#region - [cTor:] EncodingProgressEventArgs: Class constructor -
			public EncodingProgressEventArgs(Byte processedPercentage, SftEncodingPhase phase) : base(processedPercentage, phase)
			{
			}
			#endregion
		} // () class EncodingProgressEventArgs
		#endregion

		/// <summary>
		/// The constructor subscribes the shared static handler, so this event is non-null on a new
		/// instance.
		/// </summary>
		public event EventHandler<EncodingProgressEventArgs> ProgressChanged;
		#region --- Encoder members ---
		/// <summary>
		/// Set by Configure and read by WriteToStream, together with sourcePackage and
		/// isEncoderReady.
		/// </summary>
		SftFileformatVersion sourcePackageFileformatVersion;
		SftPackage           sourcePackage;
		Thread[]             encoderThreads;
		object[]             encoderThreadStates;
		/// <summary>
		/// False until Configure runs. WriteToStream throws InvalidOperationException while it is
		/// false.
		/// </summary>
		bool                 isEncoderReady;
		/// <summary>
		/// Static, so one delegate instance is shared and attached to the ProgressChanged event of
		/// every encoder constructed.
		/// </summary>
		static EventHandler<EncodingProgressEventArgs> enclosingEventHandler;
		#endregion

		#region --- Encoding methods ---
		#region - [Method:] EncodeStringListSection -> Byte[] -
		/// <summary>
		/// Encodes the specified <see cref="List&lt;String&gt;">string list</see> using the SFT specific encoding rules for string lists.
		/// </summary>
		/// <param name="stringList">A <see cref="List&lt;String&gt;">string list</see> that should be encoded.</param>
		/// <param name="encodingVersion">The encoding version of the CP file that should be used for encoding.</param>
		/// <returns>An array of bytes that represents the encoded source.</returns>
		private Byte[] EncodeStringListSection(IEnumerable<String> stringList, SftFileformatVersion encodingVersion)
		{
			Byte[]          statusHashed, encodedHashed = null;
			Int32           encodedSize = 0;
			List<Byte[]>    encodedStrings = new List<Byte[]>();
			List<String>    processedStrings = new List<String>();

			// Encode strings but omit duplicate strings
			foreach (String stringObj in stringList) {
				// Duplicates are found by exact, case-sensitive comparison with the strings
				// already emitted. Only the first occurrence is encoded, and the output keeps
				// input order.
				if (processedStrings.Contains(stringObj))
					continue;
				
				statusHashed   = this.EncodeStringListStringObject(stringObj, encodingVersion);
				encodedStrings.Add(statusHashed);
				// The running total decides the size of the flat buffer allocated below.
				encodedSize   += statusHashed.Length;
				processedStrings.Add(stringObj);
			}
			
			// Four bytes beyond the entries stay zero. EncodeCpStreams treats a result of exactly
			// four bytes as having no entries. Example: entries of 26 and 30 bytes give a 60-byte
			// array with bytes 56 to 59 zero.
			encodedHashed    = new Byte[encodedSize + 4];
			Int32 stringIdx  = 0;

			// Copy generated stream to flat encoded source
			foreach (Byte[] stringHashed in encodedStrings) {
				Buffer.BlockCopy(stringHashed, 0, encodedHashed, stringIdx, stringHashed.Length);
				stringIdx += stringHashed.Length;
			}

			encodedStrings.Clear();

			return encodedHashed;
		}
		#endregion

		#region - [Method:] EncodeStringListStringObject -> Byte[] -
		/// <summary>
		/// Encodes the specified <see cref="String"/> using the SFT specific encoding rules for string objects in a string list environment.
		/// </summary>
		/// <param name="stringObject">An instance of <see cref="String"/> that should be encoded.</param>
		/// <param name="encodingVersion">The encoding version of the CP file that should be used for encoding.</param>
		/// <returns>An array of bytes that represents the encoded source.</returns>
		/// <remarks>
		///   String list environment encoding overhead is 20 bytes.
		/// </remarks>
		private Byte[] EncodeStringListStringObject(String stringObject, SftFileformatVersion encodingVersion)
		{
			Byte[]   encodedStatus, stringBytes;

			// From format version 4 on, each string carries one terminating null character. It is
			// added only when the string does not already end with one, so the terminator is not
			// doubled.
			if ((Int32) encodingVersion >= 4 && !stringObject.EndsWith("\0", StringComparison.Ordinal))
				stringObject += "\0";

			stringBytes   = Encoding.Unicode.GetBytes(stringObject);
			// Entry layout: total length at byte 0, the constant 20 at bytes 4 and 12, the
			// constant 1 at byte 8, the UTF-16 byte count at byte 16, then the string. Example:
			// "ab" at version 4 becomes "ab\0", which is 6 bytes, so the entry is 26 bytes with 26
			// at byte 0 and 6 at byte 16.
			encodedStatus = new Byte[20 + stringBytes.Length];
			Buffer.BlockCopy(BitConverter.GetBytes(encodedStatus.Length), 0, encodedStatus, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(20), 0, encodedStatus, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(1), 0, encodedStatus, 8, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(20), 0, encodedStatus, 12, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(stringBytes.Length), 0, encodedStatus, 16, 4);
			Buffer.BlockCopy(stringBytes, 0, encodedStatus, 20, stringBytes.Length);

			return encodedStatus;
		}
		#endregion

		#region - [Method:] EncodeRegistrySection -> Byte[] -
		/// <summary>
		/// Encodes the index nodes of the specified <see cref="LorveVo.LibV.Structures.VirtualRegistryKey"/> together with
		/// their name and data streams.
		/// </summary>
		/// <param name="registry">An instance of <see cref="LorveVo.LibV.Structures.VirtualRegistryKey"/> that should be encoded.</param>
		/// <param name="encodingVersion">The encoding version of the CP file that should be used for encoding.</param>
		/// <returns>An array of bytes that represents the encoded source.</returns>
		/// <remarks>
		///   The first pass encodes every system registry key, followed by its subkeys and then its values. The second pass
		///   links the index nodes: parent node, first value, first subkey and next sibling.
		/// </remarks>
		private Byte[] EncodeRegistrySection(VirtualRegistryKey registry, SftFileformatVersion encodingVersion)
		{
			Byte[] encodedStream = null;
			// These four stacks save a parent key, the index of the child being visited and the
			// two walk flags, so the tree can be walked depth-first without recursion. They are
			// always pushed and popped together.
			Stack<VirtualRegistryKey> keyStack     = new Stack<VirtualRegistryKey>();
			Stack<Int32>              indexStack   = new Stack<Int32>();
			Stack<Boolean>            walkedStack  = new Stack<Boolean>();
			Stack<Boolean>            valuesStack  = new Stack<Boolean>();
			
			VirtualRegistryKey node    = registry;
			VirtualRegistryKey parent  = null;
			Int32 index       = 0;
			Boolean isWalked  = false;
			Boolean isValuesWalked = false;

			List<Byte[]>          encodedStatusList = new List<Byte[]>();
			// Maps each encoded key or value to its position in encodedStatusList, which is its
			// node number. The linking pass writes these numbers, not byte offsets, into the link
			// fields.
			Dictionary<VirtualRegistryEntry, UInt32> offsetTable = new Dictionary<VirtualRegistryEntry, UInt32>();
			List<Byte[]>          encodedRegistryStream = new List<Byte[]>();
			
			// Index nodes byte length
			Int32 regBufferSz  = 0;
			// Name and data stream byte length
			Int32 idxBufferSz  = 0;
			// Holds a sub-stream that is temporarily being encoded
			IList<Byte[]>         subStream = null;
			Byte[]                regStatus, indexNode;

			#region - encoding -
			// First pass. A key is encoded when it is first reached (pre-order), but its values
			// are encoded only after all of its subkeys have been walked. A key's values therefore
			// get node numbers larger than those of every node beneath it.
			while (node != null) {
				if (!isWalked) {
					if (node.InExplicitSystemRegistry || node.InImplicitSystemRegistry) {
						// idxBufferSz is where this entry's name will land within the name/data
						// area. That is why it is passed in before the returned substreams advance
						// it.
						regStatus    = this.EncodeRegistryIndexNode(node, idxBufferSz, out subStream);
						regBufferSz += regStatus.Length;
						encodedStatusList.Add(regStatus);

						// subStream holds the name and then the optional data. Summing them moves
						// the offset to where the next entry's name starts.
						foreach (Byte[] subStatus in subStream)
							idxBufferSz += subStatus.Length;

						encodedRegistryStream.AddRange(subStream);
						// Dictionary.Add throws on a repeated entry, so an entry reached twice in
						// the walk stops encoding here.
						offsetTable.Add(node, (UInt32) offsetTable.Count);
					}
					isWalked = true;
				}

				// Walk subnodes if there are any
				if (node.Keys.Count >= index + 1) {
					// Save the current frame. When the child finishes, the pop below resumes this
					// key at its next child index with its flags restored.
					keyStack.Push(node);
					indexStack.Push(index);
					walkedStack.Push(isWalked);
					valuesStack.Push(isValuesWalked);

					node           = node.Keys[index];
					index          = 0;
					isWalked       = false;
					isValuesWalked = false;
					continue;
				}

				// Values are encoded after all subkeys
				if (!isValuesWalked) {
					// Values are indexed only when their key belongs to the system registry, and
					// each value must carry a system registry flag of its own. Other values are
					// skipped and get no node number.
					if ((node.InExplicitSystemRegistry || node.InImplicitSystemRegistry) && node.Values != null && node.Values.Count > 0) {
						foreach (VirtualRegistryValue value in node.Values) {
							if (!value.InExplicitSystemRegistry && !value.InImplicitSystemRegistry)
								continue;

							regStatus    = this.EncodeRegistryIndexNode(value, idxBufferSz, out subStream);
							regBufferSz += regStatus.Length;
							encodedStatusList.Add(regStatus);

							foreach (Byte[] subStatus in subStream)
								idxBufferSz += subStatus.Length;

							encodedRegistryStream.AddRange(subStream);
							offsetTable.Add(value, (UInt32) offsetTable.Count);
						}
					}
					isValuesWalked = true;
				}

				// Do not walk 
				if (keyStack.Count == 0)
					break;

				// Walk up the tree hierarchy
				node           = keyStack.Pop();
				// Resume the parent at its next child. Its isWalked flag comes back as true, so it
				// is not encoded again.
				index          = indexStack.Pop() + 1;
				isWalked       = walkedStack.Pop();
				isValuesWalked = valuesStack.Pop();
			}
			#endregion

			#region - linking -
			// Second pass. It repeats the same walk in the same order, so each encoded node can
			// find its buffer through offsetTable and patch its link fields.
			keyStack    = new Stack<VirtualRegistryKey>();
			indexStack  = new Stack<Int32>();
			walkedStack = new Stack<Boolean>();
			node        = registry;
			parent      = null;
			index       = 0;
			isWalked    = false;

			while (node != null) {
				if (!isWalked) {
					if (node.InExplicitSystemRegistry || node.InImplicitSystemRegistry) {
						// The buffers in encodedStatusList are patched in place, and the final
						// copy into encodedStream picks up these writes.
						indexNode = encodedStatusList[(Int32) offsetTable[node]];

						// Parent key
						if (parent != null)
							Buffer.BlockCopy(BitConverter.GetBytes(offsetTable[parent]), 0, indexNode, 56, 4);
						else
							Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, indexNode, 56, 4);

						// First value
						Int32 firstValue = -1;
						// The first value in list order that carries a system registry flag is
						// linked at byte 60. If no such value is found, or it has no node number,
						// byte 60 gets UInt32.MaxValue.
						if (node.Values != null && node.Values.Count > 0) {
							for (Int32 i = 0; i < node.Values.Count; i++) {
								if (node.Values[i].InExplicitSystemRegistry || node.Values[i].InImplicitSystemRegistry) {
									firstValue = i;
									break;
								}
							}
						}

						if (firstValue > -1 && offsetTable.ContainsKey(node.Values[firstValue]))
							Buffer.BlockCopy(BitConverter.GetBytes(offsetTable[node.Values[firstValue]]), 0, indexNode, 60, 4);
						else
							Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, indexNode, 60, 4);

						// First subkey
						UInt32 firstKey = UInt32.MaxValue;
						// A subkey has a node number only if it was encoded. The first subkey
						// found in offsetTable becomes the first-child link at byte 64, and
						// UInt32.MaxValue marks a key with none.
						if (node.Keys != null && node.Keys.Count > 0) {
							for (Int32 i = 0; i < node.Keys.Count; i++) {
								if (offsetTable.ContainsKey(node.Keys[i])) {
									firstKey = offsetTable[node.Keys[i]];
									break;
								}
							}
						}
						Buffer.BlockCopy(BitConverter.GetBytes(firstKey), 0, indexNode, 64, 4);

						// Next sibling key
						UInt32 nextKey = UInt32.MaxValue;
						// indexStack still holds this node's position among its parent's keys,
						// pushed on the descent that reached it, so adding one gives the following
						// sibling. Only that one sibling is examined.
						if (parent != null) {
							Int32 siblingIdx = indexStack.Peek() + 1;
							if (parent.Keys.Count > siblingIdx && offsetTable.ContainsKey(parent.Keys[siblingIdx]))
								nextKey = offsetTable[parent.Keys[siblingIdx]];
						}
						Buffer.BlockCopy(BitConverter.GetBytes(nextKey), 0, indexNode, 68, 4);

						// Value chain
						if (node.Values != null && node.Values.Count > 0) {
							// The values form a chain under their key. Each gets a parent link to
							// the key, no value or subkey links, and a next link to the next
							// flagged value in list order.
							for (Int32 valueIdx = 0; valueIdx < node.Values.Count; valueIdx++) {
								VirtualRegistryValue value = node.Values[valueIdx];
								if (!value.InExplicitSystemRegistry && !value.InImplicitSystemRegistry)
									continue;

								indexNode = encodedStatusList[(Int32) offsetTable[value]];
								Buffer.BlockCopy(BitConverter.GetBytes(offsetTable[node]), 0, indexNode, 56, 4);
								Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, indexNode, 60, 4);
								Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, indexNode, 64, 4);

								UInt32 nextValue = UInt32.MaxValue;
								for (Int32 nextIdx = valueIdx + 1; nextIdx < node.Values.Count; nextIdx++) {
									if (node.Values[nextIdx].InExplicitSystemRegistry || node.Values[nextIdx].InImplicitSystemRegistry) {
										nextValue = offsetTable[node.Values[nextIdx]];
										break;
									}
								}
								Buffer.BlockCopy(BitConverter.GetBytes(nextValue), 0, indexNode, 68, 4);
							}
						}
					}
					// Set for every node, encoded or not, so the walk back up does not revisit it.
					isWalked = true;
				}

				// Walk subnodes if there are any
				if (node.Keys.Count >= index + 1) {
					keyStack.Push(node);
					indexStack.Push(index);
					walkedStack.Push(isWalked);
					// parent is not restored on the way up. It is read only when a node is linked
					// for the first time, and that always happens right after this assignment.
					parent = node;

					node     = node.Keys[index];
					index    = 0;
					isWalked = false;
					continue;
				}

				if (keyStack.Count == 0)
					break;

				// Walk up the tree hierarchy
				node     = keyStack.Pop();
				index    = indexStack.Pop() + 1;
				isWalked = walkedStack.Pop();
			}
			#endregion

			// Merge encoded streams
			encodedStream     = new Byte[VRHSECTION_HEADERSIZE + regBufferSz + idxBufferSz];
			// Layout: the 12-byte header, then all 72-byte index nodes in node-number order, then
			// all names and data. Example: 3 nodes with 40 bytes of names and data give 12 + 216 +
			// 40 = 268 bytes, with the name/data area starting at byte 228.
			encodedStream.Initialize();

			// The format tag is 2 for encoding versions above 2, and 1 otherwise.
			if ((Int32) encodingVersion > 2)
				Buffer.BlockCopy(BitConverter.GetBytes(2), 0, encodedStream, 0, 4);
			else
				Buffer.BlockCopy(BitConverter.GetBytes(1), 0, encodedStream, 0, 4);

			// Node count goes at byte 4 and the name/data area length at byte 8. EncodeCpStreams
			// drops the section when only this 12-byte header is present.
			Buffer.BlockCopy(BitConverter.GetBytes(encodedStatusList.Count), 0, encodedStream, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(idxBufferSz), 0, encodedStream, 8, 4);

			Int32 streamIdx = VRHSECTION_HEADERSIZE;

			// Copy index nodes into flat buffer
			foreach (Byte[] streamObj in encodedStatusList) {
				Buffer.BlockCopy(streamObj, 0, encodedStream, streamIdx, streamObj.Length);
				streamIdx += streamObj.Length;
			}

			// Copy name and data streams after the index nodes
			foreach (Byte[] streamObj in encodedRegistryStream) {
				Buffer.BlockCopy(streamObj, 0, encodedStream, streamIdx, streamObj.Length);
				streamIdx += streamObj.Length;
			}

			// Only the local working lists are cleared. The returned array already holds copies of
			// their bytes.
			encodedStatusList.Clear();
			encodedRegistryStream.Clear();

			// Clear name offset table
			offsetTable.Clear();

			return encodedStream;
		}
		#endregion

		#region - [Method:] EncodeRegistryIndexNode -> Byte[] -
		/// <summary>
		/// Builds one 72-byte index node for a key or value and returns its name and optional data
		/// through subStream, in that order. nameOffset is where the name will sit in the name/data
		/// area, and the data is placed directly after it. The link fields at bytes 56 to 71 are
		/// left zero here for EncodeRegistrySection to fill.
		/// </summary>
		private Byte[] EncodeRegistryIndexNode(VirtualRegistryEntry node, Int32 nameOffset, out IList<Byte[]> subStream)
		{
			Byte[]  encStatus = new Byte[REGISTRYINDEX_NODESIZE];
			Byte[]  nodeName, nodeData = null;
			RegistryValueKind    valueType = RegistryValueKind.Unknown;
			VirtualRegistryKey   key = null;
			VirtualRegistryValue value;

			encStatus.Initialize();
			subStream = new List<Byte[]>();
			// The node stores RawName, not the full path. Its place in the tree is carried by the
			// link fields.
			nodeName  = Encoding.Unicode.GetBytes(node.RawName);
			subStream.Add(nodeName);

			if (node is VirtualRegistryValue) {
				value = (VirtualRegistryValue) node;
				// A value flagged as deleted contributes no data. Its data offset becomes
				// UInt32.MaxValue and its data length 0.
				if ((value.RegistryAttributes & VirtualRegistryAttributes.ValueIsDeleted) != VirtualRegistryAttributes.ValueIsDeleted)
					nodeData = value.SerializeData(true);
				valueType = value.ValueType;
			} else {
				key = (VirtualRegistryKey) node;
				// For the three root paths, the attributes are reset to None on the key object
				// itself, so encoding changes the package. These keys carry no data and keep the
				// Unknown value kind.
				if (key.RawPath == @"\REGISTRY" || key.RawPath == @"\REGISTRY\MACHINE" || key.RawPath == @"\REGISTRY\USER")
					key.RegistryAttributes = VirtualRegistryAttributes.None;
				else if (key.Default != null) {
					// A key's default value supplies the key's data and value kind. A key without
					// a default is typed String and has no data.
					nodeData  = key.Default.SerializeData(true);
					valueType = key.Default.ValueType;
				} else
					valueType = RegistryValueKind.String;
			}

			if (nodeData != null)
				subStream.Add(nodeData);

			// Bytes 0 to 15 hold the name offset, name length, data offset and data length.
			// Example: nameOffset 100 with a 10-byte name puts the data offset at 110.
			Buffer.BlockCopy(BitConverter.GetBytes(nameOffset), 0, encStatus, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(nodeName.Length), 0, encStatus, 4, 4);

			if (nodeData != null) {
				Buffer.BlockCopy(BitConverter.GetBytes(nameOffset + nodeName.Length), 0, encStatus, 8, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(nodeData.Length), 0, encStatus, 12, 4);
			} else {
				Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, encStatus, 8, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(0), 0, encStatus, 12, 4);
			}

			// Bytes 24 to 31 get the last-write time as a UTC FILETIME. Entries with no time, and
			// keys at the three root paths, keep zeros there.
			if (node.LastWritten > DateTime.MinValue && !node.RawPath.Equals(@"\REGISTRY") &&
				!node.RawPath.Equals(@"\REGISTRY\MACHINE") && !node.RawPath.Equals(@"\REGISTRY\USER")) {
				Int64 fileTime = node.LastWritten.ToFileTimeUtc();
				Buffer.BlockCopy(BitConverter.GetBytes(fileTime), 0, encStatus, 24, 8);
			}

			// Attributes occupy bytes 36 to 39. The flag writes below add to or overwrite single
			// bytes inside this field and later ones.
			Buffer.BlockCopy(BitConverter.GetBytes((UInt32) node.RegistryAttributes), 0, encStatus, 36, 4);

			// Byte 38 gains 1 when the data has encoded values and 2 when the name or path does.
			// With both set, 3 is added to whatever the attribute copy left in that byte.
			if ((node.IntermediateValueEncodingStatus & VirtualRegistryIMStatusAttributes.DataHasEncodedValues) == VirtualRegistryIMStatusAttributes.DataHasEncodedValues)
				encStatus[38]++;
			if ((node.IntermediateValueEncodingStatus & VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues) == VirtualRegistryIMStatusAttributes.NameOrPathHasEncodedValues)
				encStatus[38]+=2;

			// Bytes 40 to 43 identify the entry kind: 2 for a value, 1 for a key.
			if (node is VirtualRegistryValue)
				Buffer.BlockCopy(BitConverter.GetBytes(2), 0, encStatus, 40, 4);
			if (node is VirtualRegistryKey)
				Buffer.BlockCopy(BitConverter.GetBytes(1), 0, encStatus, 40, 4);

			Buffer.BlockCopy(BitConverter.GetBytes((Int32) valueType), 0, encStatus, 44, 4);

			// Byte 48 is set to 1 for every value and for keys flagged as renamed.
			if (key == null)
				encStatus[48] = 1;
			if ((node.RegistryAttributes & VirtualRegistryAttributes.KeyWasRenamed) == VirtualRegistryAttributes.KeyWasRenamed)
				encStatus[48] = 1;
			if ((node.RegistryAttributes & VirtualRegistryAttributes.KeyIsDeleted) == VirtualRegistryAttributes.KeyIsDeleted)
				encStatus[44] = 1;

			return encStatus;
		}
		#endregion

		#region - [Method:] EncodeExclusionListSection -> Byte[] -
		/// <summary>
		/// Encodes the specified object exclusion list, omitting duplicate entries.
		/// </summary>
		private Byte[] EncodeExclusionListSection(IEnumerable<String> exclusionList, SftFileformatVersion encodingVersion)
		{
			Byte[]          encodedExclusion, encodedList;
			Int32           encodedSize = 0, listIdx = 0;
			List<Byte[]>    encodedExclusions = new List<Byte[]>();
			List<String>    processedExclusions = new List<String>();

			// Deduplication works as in EncodeStringListSection: exact comparison, first
			// occurrence kept, input order preserved.
			foreach (String exclusion in exclusionList) {
				if (processedExclusions.Contains(exclusion))
					continue;

				encodedExclusion = this.EncodeExclusionListStringObject(exclusion, encodingVersion);
				encodedExclusions.Add(encodedExclusion);
				encodedSize     += encodedExclusion.Length;
				processedExclusions.Add(exclusion);
			}

			// As with the string list, four zero bytes follow the entries. EncodeCpStreams leaves
			// the section out when nothing but those bytes is present.
			encodedList = new Byte[encodedSize + 4];
			encodedList.Initialize();

			foreach (Byte[] exclusionBytes in encodedExclusions) {
				Buffer.BlockCopy(exclusionBytes, 0, encodedList, listIdx, exclusionBytes.Length);
				listIdx += exclusionBytes.Length;
			}

			encodedExclusions.Clear();

			return encodedList;
		}
		#endregion

		#region - [Method:] EncodeExclusionListStringObject -> Byte[] -
		/// <summary>
		/// Builds one exclusion entry: total length at byte 0, 20 at bytes 4 and 12, the UTF-16
		/// byte count at byte 8, zero at bytes 16 to 19, then the string from byte 20. Compared
		/// with a string list entry, the byte count sits at byte 8 instead of 16.
		/// </summary>
		private Byte[] EncodeExclusionListStringObject(String exclusion, SftFileformatVersion encodingVersion)
		{
			Byte[]   encodedStatus, stringBytes;

			// From version 4 on, two null characters are appended unless the string already ends
			// with two. Example: "ab" becomes "ab\0\0", which is 8 bytes, giving a 28-byte entry;
			// "ab\0" gains two more and ends up with three.
			if ((Int32) encodingVersion >= 4 && !exclusion.EndsWith("\0\0", StringComparison.Ordinal))
				exclusion += "\0\0";

			stringBytes   = Encoding.Unicode.GetBytes(exclusion);
			encodedStatus = new Byte[EXCLUSIONENTRY_HEADERSIZE + stringBytes.Length];
			encodedStatus.Initialize();
			Buffer.BlockCopy(BitConverter.GetBytes(encodedStatus.Length), 0, encodedStatus, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(20), 0, encodedStatus, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(stringBytes.Length), 0, encodedStatus, 8, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(20), 0, encodedStatus, 12, 4);
			Buffer.BlockCopy(stringBytes, 0, encodedStatus, 20, stringBytes.Length);

			return encodedStatus;
		}
		#endregion

		#region - [Method:] EncodeMappingStreamSection -> Byte[] -
		/// <summary>
		/// Flattens the mapping matrix into consecutive mapping entries. Keys are taken in
		/// SortedList order and each key's targets in list order. A virtual path already emitted is
		/// skipped, so when several sources map the same virtual path, only the first in key order
		/// is written. No trailing bytes are added, so an empty matrix yields an empty array.
		/// </summary>
		private Byte[] EncodeMappingStreamSection(SortedList<String, IList<SourceMappingTarget>> mappingMatrix, IDictionary<String, Boolean> vfsIsLibrary, IDictionary<String, Boolean> vfsIsNew)
		{
			List<Byte[]> encodedStatus  = new List<Byte[]>();
			List<String> processedPaths = new List<String>(mappingMatrix.Count);
			Byte[] encIndexStatus, retStatus;
			Int32 vfsSummedLength = 0;

			#region - collect -
			for (Int32 i = 0; i < mappingMatrix.Count; i++) {
				foreach (SourceMappingTarget vfsMapping in mappingMatrix.Values[i]) {
					if (processedPaths.Contains(vfsMapping.RawVirtualPath))
						continue;

					// Both flags are looked up by the matrix key. BuildFilesystemStream adds
					// entries to all three collections under the same keys; a key missing from
					// either dictionary would throw KeyNotFoundException.
					encIndexStatus = this.EncodeMappingStreamEntry(vfsMapping, vfsIsLibrary[mappingMatrix.Keys[i]], vfsIsNew[mappingMatrix.Keys[i]]);
					encodedStatus.Add(encIndexStatus);
					vfsSummedLength += encIndexStatus.Length;
					processedPaths.Add(vfsMapping.RawVirtualPath);
				}
			}
			#endregion
			
			retStatus               = new Byte[vfsSummedLength];
			retStatus.Initialize();
			// vfsSummedLength is reused here as the write position while the entries are
			// concatenated.
			vfsSummedLength         = 0;

			foreach (Byte[] retFrags in encodedStatus) {
				Buffer.BlockCopy(retFrags, 0, retStatus, vfsSummedLength, retFrags.Length);
				vfsSummedLength += retFrags.Length;
			}
			
			encodedStatus.Clear();

			return retStatus;
		}
		#endregion

		#region - [Method:] EncodeMappingStreamEntry -> Byte[] -
		/// <summary>
		/// Builds one mapping entry: a 32-byte header, then the source path, then the virtual path,
		/// both UTF-16. Header fields in order: total length, 32, virtual path length, virtual path
		/// offset, source length, 32, mapping attributes, file system attributes.
		/// </summary>
		private Byte[] EncodeMappingStreamEntry(SourceMappingTarget mapping, Boolean isLibrary, Boolean isNew)
		{
			String sourcePath  = mapping.Source;
			String virtualPath = mapping.RawVirtualPath;
			VirtualFilesystemAttributes        attributes        = mapping.Attributes;
			VirtualFilesystemMappingAttributes mappingAttributes = mapping.MappingAttributes;
			Byte[] sourceBytes, virtualBytes, encIndexStatus;

			// The \??\ prefix is added only when missing, so paths that already carry it are not
			// doubled.
			if (!sourcePath.StartsWith(@"\??\"))
				sourcePath = @"\??\" + sourcePath;
			if (!virtualPath.StartsWith(@"\??\"))
				virtualPath = @"\??\" + virtualPath;

			// Directories end with a backslash
			if (isLibrary) {
				if (!sourcePath.EndsWith(@"\"))
					sourcePath += @"\";
				if (!virtualPath.EndsWith(@"\"))
					virtualPath += @"\";
			}

			sourceBytes    = Encoding.Unicode.GetBytes(sourcePath);
			virtualBytes   = Encoding.Unicode.GetBytes(virtualPath);
			// Example: a 30-byte source and a 20-byte virtual path give an 82-byte entry, with the
			// virtual path starting at offset 62.
			encIndexStatus = new Byte[MAPPINGENTRY_HEADERSIZE + sourceBytes.Length + virtualBytes.Length];
			encIndexStatus.Initialize();

			Buffer.BlockCopy(BitConverter.GetBytes(encIndexStatus.Length), 0, encIndexStatus, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(32), 0, encIndexStatus, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(virtualBytes.Length), 0, encIndexStatus, 8, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(32 + sourceBytes.Length), 0, encIndexStatus, 12, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(sourceBytes.Length), 0, encIndexStatus, 16, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(32), 0, encIndexStatus, 20, 4);
			Buffer.BlockCopy(BitConverter.GetBytes((UInt32) mappingAttributes), 0, encIndexStatus, 24, 4);
			Buffer.BlockCopy(BitConverter.GetBytes((UInt32) attributes), 0, encIndexStatus, 28, 4);

			Buffer.BlockCopy(sourceBytes, 0, encIndexStatus, 32, sourceBytes.Length);
			Buffer.BlockCopy(virtualBytes, 0, encIndexStatus, 32 + sourceBytes.Length, virtualBytes.Length);

			return encIndexStatus;
		}
		#endregion

		#region - [Method:] EncodeRegistryStreamSection -> Byte[] -
		/// <summary>
		/// Encodes the keys and values of either the main registry or the user registry of the specified virtual registry.
		/// </summary>
		private Byte[] EncodeRegistryStreamSection(VirtualRegistryKey registry, Boolean isMainRegistry)
		{
			Stack<VirtualRegistryKey> keyStack     = new Stack<VirtualRegistryKey>();
			Stack<Int32>              indexStack   = new Stack<Int32>();
			Stack<Boolean>            walkedStack  = new Stack<Boolean>();

			VirtualRegistryKey node  = registry;
			Int32 index              = 0;
			Boolean isWalked         = false;
			Boolean isIncluded;
			List<Byte[]> encodedNodes = new List<Byte[]>();
			Int32 encodedSize = 0, streamIdx = 0;
			Byte[] encodedNode, encodedStream;

			// Pre-order walk. Each included key is emitted before its values, and both come before
			// any of its subkeys, so a key's entry precedes everything beneath it.
			while (node != null) {
				if (!isWalked) {
					// The main pass takes keys flagged InMainRegistry. The user pass takes keys
					// flagged for the implicit or explicit user registry.
					if (isMainRegistry)
						isIncluded = node.InMainRegistry;
					else
						isIncluded = node.InImplicitUserRegistry || node.InExplicitUserRegistry;

					if (isIncluded) {
						// SortChildren runs before this node's Keys are indexed by the walk below.
						// EncodeCpStreams also calls this method before EncodeRegistrySection, so
						// both walks see the order SortChildren leaves.
						node.SortChildren();

						// The \REGISTRY root itself is not emitted, but its values still are.
						if (!node.RawPath.Equals(@"\REGISTRY")) {
							encodedNode  = this.EncodeRegistryEntryNode(node);
							encodedSize += encodedNode.Length;
							encodedNodes.Add(encodedNode);
						}

						if (node.Values != null && node.Values.Count > 0) {
							foreach (VirtualRegistryValue value in node.Values) {
								// In the user pass, a value must carry a user registry flag of its
								// own. The main pass takes every value of an included key.
								if (!isMainRegistry && !value.InExplicitUserRegistry && !value.InImplicitUserRegistry)
									continue;

								encodedNode  = this.EncodeRegistryEntryNode(value);
								encodedSize += encodedNode.Length;
								encodedNodes.Add(encodedNode);
							}
						}
					}
					isWalked = true;
				}

				// Walk subnodes if there are any
				if (node.Keys.Count >= index + 1) {
					keyStack.Push(node);
					indexStack.Push(index);
					walkedStack.Push(isWalked);

					node     = node.Keys[index];
					index    = 0;
					isWalked = false;
					continue;
				}

				if (keyStack.Count == 0)
					break;

				// Walk up the tree hierarchy
				node     = keyStack.Pop();
				index    = indexStack.Pop() + 1;
				isWalked = walkedStack.Pop();
			}

			// Four zero bytes follow the entries. A result of exactly four bytes means nothing was
			// included.
			encodedStream = new Byte[encodedSize + 4];
			encodedStream.Initialize();

			foreach (Byte[] nodeObj in encodedNodes) {
				Buffer.BlockCopy(nodeObj, 0, encodedStream, streamIdx, nodeObj.Length);
				streamIdx += nodeObj.Length;
			}

			encodedNodes.Clear();

			return encodedStream;
		}
		#endregion

		#region - [Method:] EncodeRegistryEntryNode -> Byte[] -
		/// <summary>
		/// Builds one self-contained registry entry: a 52-byte header, the UTF-16 name, then the
		/// serialized data. A key's name is its full RawPath, while a value's name is only its
		/// RawName.
		/// </summary>
		private Byte[] EncodeRegistryEntryNode(VirtualRegistryEntry node)
		{
			Byte[]  encStatus;
			Byte[]  nodeName;
			Byte[]  encRegistrySection = null;
			Boolean hasData = false, isKey = false, hasDefault = false;
			RegistryValueKind    valueType = RegistryValueKind.Unknown;
			VirtualRegistryKey   key;
			VirtualRegistryValue value;

			if (node is VirtualRegistryKey)
				nodeName = Encoding.Unicode.GetBytes(node.RawPath);
			else
				nodeName = Encoding.Unicode.GetBytes(node.RawName);

			if (node is VirtualRegistryValue) {
				value = (VirtualRegistryValue) node;
				// A deleted value keeps hasData set but gets no bytes. The length check below then
				// leaves the data offset and length fields zero.
				if ((value.RegistryAttributes & VirtualRegistryAttributes.ValueIsDeleted) != VirtualRegistryAttributes.ValueIsDeleted)
					encRegistrySection = value.SerializeData(true);
				hasData   = true;
				valueType = value.ValueType;
			} else {
				key   = (VirtualRegistryKey) node;
				isKey = true;
				if (key.Default != null) {
					hasDefault         = true;
					encRegistrySection = key.Default.SerializeData(true);
					valueType          = key.Default.ValueType;
					hasData            = true;
				}
			}

			if (encRegistrySection == null)
				encRegistrySection = new Byte[0];

			// Example: a key with a 2-character RawPath (4 bytes) and no default gives 52 + 4 + 0
			// = 56 bytes, with 56 at byte 0 and 4 at byte 16.
			encStatus        = new Byte[REGISTRYNODE_HEADERSIZE + nodeName.Length + encRegistrySection.Length];
			encStatus.Initialize();
			// Header fields: total length, 52, entry kind at byte 8 (1 for a key, 2 for a value),
			// 52 again, name length at 16, then data offset and data length at 20 and 24.
			Buffer.BlockCopy(BitConverter.GetBytes(encStatus.Length), 0, encStatus, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(52), 0, encStatus, 4, 4);
			
			if (node is VirtualRegistryValue)
				Buffer.BlockCopy(BitConverter.GetBytes(2), 0, encStatus, 8, 4);
			if (node is VirtualRegistryKey)
				Buffer.BlockCopy(BitConverter.GetBytes(1), 0, encStatus, 8, 4);
			
			Buffer.BlockCopy(BitConverter.GetBytes(52), 0, encStatus, 12, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(nodeName.Length), 0, encStatus, 16, 4);

			if (hasData && encRegistrySection.Length > 0) {
				Buffer.BlockCopy(BitConverter.GetBytes(52 + nodeName.Length), 0, encStatus, 20, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(encRegistrySection.Length), 0, encStatus, 24, 4);
			}

			// Attributes go at byte 28, the last-write FILETIME at 32 when one is set, the value
			// kind at 40, the existence flag at 44 and the intermediate encoding status at 48.
			Buffer.BlockCopy(BitConverter.GetBytes((UInt32) node.RegistryAttributes), 0, encStatus, 28, 4);
			
			if (node.LastWritten > DateTime.MinValue) {
				Int64 fileTime = node.LastWritten.ToFileTimeUtc();
				Buffer.BlockCopy(BitConverter.GetBytes(fileTime), 0, encStatus, 32, 8);
			}

			// Keys without a default value are typed as string
			if (isKey && !hasDefault)
				Buffer.BlockCopy(BitConverter.GetBytes(1), 0, encStatus, 40, 4);
			else
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) valueType), 0, encStatus, 40, 4);

			// Existing keys are flagged, deleted keys and values are not
			if (isKey && (node.RegistryAttributes & VirtualRegistryAttributes.KeyIsDeleted) != VirtualRegistryAttributes.KeyIsDeleted)
				encStatus[44] = 1;
			else
				encStatus[44] = 0;

			// Here the intermediate status is copied as a full 32-bit value, unlike the index
			// node, which folds it into byte 38.
			Buffer.BlockCopy(BitConverter.GetBytes((Int32) node.IntermediateValueEncodingStatus), 0, encStatus, 48, 4);

			// The guards skip zero-length copies for an empty name or a value with no data.
			if (nodeName.Length > 0)
				Buffer.BlockCopy(nodeName, 0, encStatus, 52, nodeName.Length);
			if (encRegistrySection.Length > 0)
				Buffer.BlockCopy(encRegistrySection, 0, encStatus, 52 + nodeName.Length, encRegistrySection.Length);

			return encStatus;
		}
		#endregion

		#region - [Method:] EncodeDynamicStreamSection -> void -
		/// <summary>
		/// Writes every prepared section to cpSink in the key order of inputStreams. Offsets are
		/// absolute positions in cpSink. The out parameter returns the position of the last section
		/// header, or UInt32.MaxValue when there are no sections.
		/// </summary>
		private void EncodeDynamicStreamSection(Stream cpSink, SortedList<CpSectionTypeIdentifier, Byte[]> inputStreams, out UInt32 sectionOffset)
		{
			UInt32  lastSectionOffset = 0;
			
			Byte[]  encodedHeader, encodedBuffer, streamBuffer = new Byte[sMAX_BUFFSIZE], chkSumBuffer = new Byte[PACKET_HEADERSIZE];
			
			Int32   streamLength   = 0,
			        inputLength    = 0,
			        paddingLength  = 0,
			        residualLength = 0;

			// UInt32.MaxValue is what the first section header records as its predecessor.
			sectionOffset = UInt32.MaxValue;
			
			for (Int32 i = 0; i < inputStreams.Count; i++) {
				encodedHeader = new Byte[sSECTION_HEADERSIZE];
				// The first packet starts right after the 40-byte header, so its offset is known
				// before anything is written.
				lastSectionOffset = (UInt32) cpSink.Position + (UInt32) encodedHeader.Length;

				// The length at byte 28 is the original array length, so an empty section records
				// 0 even though one padded packet follows it.
				this.EncodeStreamSection(encodedHeader, inputStreams.Keys[i], sectionOffset, inputStreams.Values[i].Length, lastSectionOffset);
				
				// Each section header points back to the previous one
				sectionOffset = (UInt32) cpSink.Position;
				cpSink.Write(encodedHeader, 0, encodedHeader.Length);
				
				// Packet header: 1 in bytes 0 to 3, zero in 4 to 7, and the next packet's offset
				// in 8 to 11. Only the offset changes between the packets of a section.
				this.ClearBuffer(chkSumBuffer);
				Buffer.BlockCopy(BitConverter.GetBytes(1), 0, chkSumBuffer, 0, 4);
				
				encodedBuffer = inputStreams.Values[i];
				streamLength  = 0;
				
				// An empty section becomes a single zero byte, so one all-zero packet is still
				// written and the packet chain is never empty.
				if (inputStreams.Values[i].Length == 0) {
					encodedBuffer = new Byte[1];
					encodedBuffer.Initialize();
				}
				
				// Example: 2500 bytes produce packets carrying 1024, 1024 and 452 bytes, the last
				// padded with 572 zeros. The first two point 1036 bytes ahead, and the last holds
				// UInt32.MaxValue. The loop ends once the cursor, advanced by 1024 each time,
				// reaches the length.
				do {
					residualLength = encodedBuffer.Length - streamLength;
					
					if (residualLength > sMAX_BUFFSIZE) {
						// Point to the next packet (12 bytes header + 1024 bytes data)
						paddingLength     = 0;
						lastSectionOffset = (UInt32) cpSink.Position + (UInt32) chkSumBuffer.Length + 1024u;
						inputLength       = sMAX_BUFFSIZE;
					} else {
						// Last packet of the section
						paddingLength     = sMAX_BUFFSIZE - residualLength;
						lastSectionOffset = UInt32.MaxValue;
						inputLength       = residualLength;
						
						// Only the final packet needs clearing, because full packets overwrite all
						// 1024 bytes of the reused buffer. Clearing keeps leftover bytes from the
						// previous packet out of the padding.
						if (paddingLength > 0)
							this.ClearBuffer(streamBuffer);
					}
					
					Buffer.BlockCopy(BitConverter.GetBytes(lastSectionOffset), 0, chkSumBuffer, 8, 4);
					cpSink.Write(chkSumBuffer, 0, chkSumBuffer.Length);
					
					Buffer.BlockCopy(encodedBuffer, streamLength, streamBuffer, 0, inputLength);
					// The full 1024 bytes are always written, padding included.
					cpSink.Write(streamBuffer, 0, sMAX_BUFFSIZE);
					
					streamLength += sMAX_BUFFSIZE;
				} while (streamLength < encodedBuffer.Length);
			}
		}
		#endregion

		#region - [Method:] EncodeStreamSection -> void -
		/// <summary>
		/// Fills a 40-byte section header: section type as 16 bits at byte 0, data length at 28,
		/// first packet offset at 32 and previous header offset at 36. The virtual registry type
		/// leaves bytes 4 to 11 zero. The file system mapping type returns with bytes 4 to 27 zero.
		/// Every other type also gets 2 at byte 4 and 5 at byte 8.
		/// </summary>
		private void EncodeStreamSection(Byte[] secBuffer, CpSectionTypeIdentifier sectionType, UInt32 sectionOffset, Int32 sectionLength, UInt32 nextPacketOffset)
		{
			// The buffer is cleared first, so any field not set below is zero.
			this.ClearBuffer(secBuffer);
			Buffer.BlockCopy(BitConverter.GetBytes((UInt16) sectionType), 0, secBuffer, 0, 2);
			Buffer.BlockCopy(BitConverter.GetBytes(sectionLength), 0, secBuffer, 28, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(nextPacketOffset), 0, secBuffer, 32, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(sectionOffset), 0, secBuffer, 36, 4);
			
			if (sectionType != CpSectionTypeIdentifier.VirtualRegistry) {
				if (sectionType == CpSectionTypeIdentifier.FilesystemMappingStream)
					return;
				
				Buffer.BlockCopy(BitConverter.GetBytes(2), 0, secBuffer, 4, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(5), 0, secBuffer, 8, 4);
			}
			
			// Every type except the mapping stream gets 1 at byte 12 and UInt32.MaxValue at bytes
			// 16, 20 and 24.
			Buffer.BlockCopy(BitConverter.GetBytes(1), 0, secBuffer, 12, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, secBuffer, 16, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, secBuffer, 20, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue), 0, secBuffer, 24, 4);
		}
		#endregion

		#region - [Method:] ClearBuffer -> void -
		/// <summary>
		/// Zeroes the whole buffer, so reused header and packet buffers carry no bytes from earlier
		/// writes.
		/// </summary>
		private void ClearBuffer(Byte[] buffer)
		{
			for (Int32 i = 0; i < buffer.Length; i++)
				buffer[i] = 0;
		}
		#endregion
		#endregion
		#region -- Feature methods --
		#region - [Method:] EncodeCpStreams -> void -
		/// <summary>
		/// Encodes each section of the package into encodedSections, keyed by section type.
		/// EncodeDynamicStreamSection writes them in key order, not in the order they are added
		/// here. SortedList.Add throws if a type is added twice.
		/// </summary>
		private void EncodeCpStreams(SftPackage sourcePackage, SftFileformatVersion encodingVersion, SortedList<CpSectionTypeIdentifier, Byte[]> encodedSections, Boolean is64BitPackage)
		{
			// Encoded output streams
			Byte[]  oS_registryStream, oS_userRegistryStream, oS_registryIndices, oS_mappingStream, oS_virtualfonts;
			Byte[]  oS_exclusionRules, oS_environmentUUID, oS_objectExclusions, oS_reserved;
			
			// Mapping stream
			SortedList<String, IList<SourceMappingTarget>>  mappingMatrix = null;
			SortedList<String, Boolean> vfsIsLibrary = null, vfsIsNew = null;
			
			// List with all virtual font paths
			IList<String> virtualFontPaths = null;

			// Encode main registry section
			oS_registryStream = this.EncodeRegistryStreamSection(sourcePackage.VirtualEnvironment.VirtualRegistry, true);
			// A length of 4 means only the trailing zeros, i.e. no registry entries, and such a
			// section is left out.
			if (oS_registryStream.Length > 4)
				encodedSections.Add(CpSectionTypeIdentifier.VirtualRegistry, oS_registryStream);
			
			// Encode user registry section, empty sections are kept from format version 2 on
			oS_userRegistryStream = this.EncodeRegistryStreamSection(sourcePackage.VirtualEnvironment.VirtualRegistry, false);
			// The user registry section is kept even when empty if the format version is 2 or
			// higher.
			if (oS_userRegistryStream.Length > 4 || (oS_userRegistryStream.Length == 4 && (Int32) encodingVersion >= 2))
				encodedSections.Add(CpSectionTypeIdentifier.UserRegistry, oS_userRegistryStream);
			
			// Encode virtual registry indices section
			oS_registryIndices = this.EncodeRegistrySection(sourcePackage.VirtualEnvironment.VirtualRegistry, encodingVersion);
			// A length of 12 is the bare index header with no nodes.
			if (oS_registryIndices.Length > 12)
				encodedSections.Add(CpSectionTypeIdentifier.RegistryMetadataIndices, oS_registryIndices);

			// Build mapping matrix and virtual font list
			this.BuildFilesystemStream(sourcePackage, out mappingMatrix, out vfsIsLibrary, out vfsIsNew, out virtualFontPaths);

			// The mapping section is always added, even when empty. An empty one becomes a single
			// zero-filled packet when written.
			oS_mappingStream       = this.EncodeMappingStreamSection(mappingMatrix, vfsIsLibrary, vfsIsNew);
			encodedSections.Add(CpSectionTypeIdentifier.FilesystemMappingStream, oS_mappingStream);
			
			// Encode exclusion rules
			if (sourcePackage.VirtualEnvironment.ObjectExclusionRules != null && sourcePackage.VirtualEnvironment.ObjectExclusionRules.Count > 0) {
				oS_exclusionRules = this.EncodeObjectExclusionRules(sourcePackage.VirtualEnvironment.ObjectExclusionRules);
				encodedSections.Add(CpSectionTypeIdentifier.ObjectExclusionRules, oS_exclusionRules);
			}

			// Encode virtual fonts
			if (virtualFontPaths.Count == 0)
				oS_virtualfonts = new Byte[4];
			else
				oS_virtualfonts = this.EncodeStringListSection(virtualFontPaths, encodingVersion);
			encodedSections.Add(CpSectionTypeIdentifier.VirtualFontTable, oS_virtualfonts);

			// The environment id is stored as the 16 bytes of Guid.ToByteArray. The same id also
			// goes into the header at byte 16.
			oS_environmentUUID     = sourcePackage.VirtualEnvironment.Id.ToByteArray();
			encodedSections.Add(CpSectionTypeIdentifier.EnvironmentUuid, oS_environmentUUID);
			
			// Encode exclusions
			oS_objectExclusions = this.EncodeExclusionListSection(sourcePackage.VirtualEnvironment.ObjectExclusions, encodingVersion);
			// An exclusion list holding only the four trailing zeros is left out.
			if (oS_objectExclusions.Length > 4)
				encodedSections.Add(CpSectionTypeIdentifier.ObjectExclusions, oS_objectExclusions);
			
			// From format version 4 on, 64-bit packages get an extra 4-byte zero section.
			if ((Int32) encodingVersion >= 4 && is64BitPackage) {
				oS_reserved = new Byte[4];
				encodedSections.Add(CpSectionTypeIdentifier.Reserved64Bit, oS_reserved);
			}
		}
		#endregion

		#region - [Method:] WriteToStream -> void -
		/// <summary>
		/// Writes the configured package as an SFT compressed package to the specified stream.
		/// </summary>
		/// <param name="cpStream">The target stream, which must be seekable.</param>
		public void WriteToStream(Stream cpStream)
		{
			UInt32	sectionOffset;
			Byte[]  envPayload;
			SortedList<CpSectionTypeIdentifier, Byte[]> encodedSections;
			
			// Configure must have been called first.
			if (!this.isEncoderReady)
				throw new InvalidOperationException("CP encoder engine has not been initialized properly");

			// Encoded environment metadata
			envPayload      = this.EncodeEnvironmentEncapsulation(this.sourcePackage.VirtualEnvironment, this.sourcePackageFileformatVersion);
			encodedSections = new SortedList<CpSectionTypeIdentifier, Byte[]>();
			this.EncodeCpStreams(this.sourcePackage, this.sourcePackageFileformatVersion, encodedSections, this.sourcePackage.VirtualEnvironment.Is64BitPackage);

			// Byte 32 of the header holds the section count plus one.
			System.Buffer.BlockCopy(BitConverter.GetBytes(encodedSections.Count + 1), 0, envPayload, 32, 4);

			// Intermediate step
			cpStream.Write(envPayload, 0, envPayload.Length);
			
			// Write encoded sections in sorted order to CP stream
			sectionOffset = 0;
			
			// Section offsets come from cpStream.Position, and the header is later rewritten at
			// position zero, so the stream is expected to start empty at position zero. The first
			// header write reserves the space, with the last-section field at byte 4 still zero.
			this.EncodeDynamicStreamSection(cpStream, encodedSections, out sectionOffset);
			
			// Rewrite the header with the offset of the last section
			System.Buffer.BlockCopy(BitConverter.GetBytes(sectionOffset), 0, envPayload, 4, 4);
			
			// Rewriting needs a seekable stream. The header is the same length both times, so
			// exactly the placeholder bytes are overwritten, and the stream is left positioned
			// just after the header.
			cpStream.Seek(0, SeekOrigin.Begin);
			cpStream.Write(envPayload, 0, envPayload.Length);
		}
		#endregion

		#region - [Method:] BuildFilesystemStream -> void -
		/// <summary>
		/// Walks the directory tree below the root's VFS entry. For every override-mode directory
		/// or file that has targets, it collects mappings whose source is %SFT_MNT%\ plus its path,
		/// with library and new flags stored under the same key. Virtual font files are gathered
		/// whatever their mode. When there is no VFS entry, all four outputs come back empty, not
		/// null.
		/// </summary>
		private void BuildFilesystemStream(SftPackage sourcePackage, out SortedList<String, IList<SourceMappingTarget>> mappingMatrix, 
			out SortedList<String, Boolean> vfsIsLibrary, out SortedList<String, Boolean> vfsIsNew, out IList<String> virtualFontPaths)
		{
			Int32  loopIter         = 0;
			Boolean isWalked        = false;
			Stack<VirtualDirectory> walkStack  = new Stack<VirtualDirectory>();
			Stack<Int32> indexStack = new Stack<Int32>();
			Stack<Boolean> wIterationStack = new Stack<Boolean>();
			VirtualDirectory node;
			
			mappingMatrix    = new SortedList<String, IList<SourceMappingTarget>>();
			vfsIsLibrary     = new SortedList<String, Boolean>();
			vfsIsNew         = new SortedList<String, Boolean>();
			virtualFontPaths = new List<String>();

			node = sourcePackage.Filesystem.DirectoryRoot;
			if (node["VFS"] == null)
				return;

			node = (VirtualDirectory) node["VFS"];
			
			// This is the same stack walk as in the registry passes. Directories are processed
			// pre-order, and a directory's files come before its subdirectories.
			while (node != null) {
				if (!isWalked) {
					// Directories are recorded as libraries, which makes EncodeMappingStreamEntry
					// end both of their paths with a backslash.
					if (node.VfsMode == VirtualFilesystemMode.Override && node.MapsTo != null) {
						String masterkey = "%SFT_MNT%\\" + node.Path;
						IList<SourceMappingTarget>  mappings = new List<SourceMappingTarget>(node.MapsTo.Count);
						SourceMappingTarget mse;
						
						foreach (VfsMappingTarget vdm in node.MapsTo) {
							mse = new SourceMappingTarget(vdm);
							mse.Source = masterkey;
							mappings.Add(mse);
						}
						// SortedList.Add rejects a key that is already present, so two entries
						// with the same path raise CpEncodingException with the original error
						// inside.
						try {
							mappingMatrix.Add(masterkey, mappings);
						} catch (Exception e) {
							throw new CpEncodingException("Could not create VFS mappings for virtual directory '" + masterkey + "'", e);
						}
						
						vfsIsLibrary.Add(masterkey, true);
						vfsIsNew.Add   (masterkey, node.IsNew);
					}
					
					foreach (VirtualFile vf in node.Files) {
						// Fonts are recorded before the mode check, so a font file without
						// mappings is still listed.
						if (vf.IsVirtualFont)
							virtualFontPaths.Add("%SFT_MNT%\\" + vf.Path);
						
						if (vf.VfsMode != VirtualFilesystemMode.Override || vf.MapsTo == null)
							continue;

						String masterkey = "%SFT_MNT%\\" + vf.Path;
						IList<SourceMappingTarget>  mappings = new List<SourceMappingTarget>(vf.MapsTo.Count);
						SourceMappingTarget mse;
						
						foreach (VfsMappingTarget vdm in vf.MapsTo) {
							mse = new SourceMappingTarget(vdm);
							mse.Source = masterkey;
							mappings.Add(mse);
						}
						try {
							mappingMatrix.Add(masterkey, mappings);
						} catch (Exception e) {
							throw new CpEncodingException("Could not create VFS mappings for virtual file '" + masterkey + "'", e);
						}

						vfsIsLibrary.Add(masterkey, false);
						vfsIsNew.Add(masterkey, vf.IsNew);
					}
					isWalked = true;
				}

				// Walk subnodes if there are any
				if (node.Directories.Count >= loopIter + 1) {
					walkStack.Push(node);
					indexStack.Push(loopIter);
					wIterationStack.Push(isWalked);
					
					node = node.Directories[loopIter];
					loopIter = 0;
					isWalked = false;
					continue;
				}
				
				// Do not walk
				if (walkStack.Count == 0)
					break;

				// Walk up the tree hierarchy
				node     = walkStack.Pop();
				// Resume the parent directory at its next subdirectory. Its restored flag keeps
				// its files from being processed again.
				loopIter = indexStack.Pop() + 1;
				isWalked = wIterationStack.Pop();
			}
		}
		#endregion
		#endregion
		#region -- Header methods --
		#region - [Method:] EncodeEnvironmentEncapsulation -> Byte[] -
		/// <summary>
		/// Builds the package header. It is 36 bytes long, or 56 bytes with client and sequencer
		/// version fields when the version is 2 or higher and the configuration is locked. Bytes 4
		/// and 32 are left zero for WriteToStream to fill.
		/// </summary>
		private Byte[] EncodeEnvironmentEncapsulation(VirtualEnvironmentConfiguration msv, SftFileformatVersion contentFileformatVersion)
		{
			Byte[] encodedPayload = null;
			Guid uuid;
			
			// For three known versions, fixed sequencer and client versions are set first; other
			// versions keep their values. IsLocked is then cleared on the configuration, so
			// encoding the same package a second time produces the short header.
			if ((Int32) contentFileformatVersion >= 2 && msv.IsLocked) {
				switch (contentFileformatVersion) {
					case SftFileformatVersion.Version4x:
						msv.sequencerVersion = new SequencerVersion(4, 0, 0, 0);
						msv.requiredClient = new ClientVersion(3, 1, 0, 0);
						break;
					case SftFileformatVersion.Version45:
						msv.sequencerVersion = new SequencerVersion(4, 5, 0, 1485);
						msv.requiredClient = new ClientVersion(3, 1, 0, 0);
						break;
					case SftFileformatVersion.Version46:
						msv.sequencerVersion = new SequencerVersion(4, 6, 0, 1523);
						msv.requiredClient = new ClientVersion(3, 1, 0, 0);
						break;
				}
				
				msv.IsLocked   = false;
				encodedPayload = new Byte[56];
			} else
				encodedPayload = new Byte[36];
			
			// Byte 2 is set to 1, and bytes 8 to 11 get UInt32.MaxValue minus one.
			encodedPayload[2] = 1;
			Buffer.BlockCopy(BitConverter.GetBytes(UInt32.MaxValue-1), 0, encodedPayload, 8, 4);
			
			// The header length goes at byte 12, and the environment id fills bytes 16 to 31.
			Buffer.BlockCopy(BitConverter.GetBytes(encodedPayload.Length), 0, encodedPayload, 12, 4);
			uuid = msv.Id;
			Buffer.BlockCopy(uuid.ToByteArray(), 0, encodedPayload, 16, 16);
			if (encodedPayload.Length > 36) {
				// Each version part takes the first two bytes of its Int32 form, build first and
				// major last. The required client fills bytes 40 to 47 and the sequencer bytes 48
				// to 55, while bytes 36 to 39 stay zero.
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.RequiredClient.Build), 0, encodedPayload, 40, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.RequiredClient.Patch), 0, encodedPayload, 42, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.RequiredClient.Minor), 0, encodedPayload, 44, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.RequiredClient.Major), 0, encodedPayload, 46, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.Sequencer.Build), 0, encodedPayload, 48, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.Sequencer.Patch), 0, encodedPayload, 50, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.Sequencer.Minor), 0, encodedPayload, 52, 2);
				Buffer.BlockCopy(BitConverter.GetBytes((Int32) msv.Sequencer.Major), 0, encodedPayload, 54, 2);
			}

			return encodedPayload;
		}
		#endregion
		#endregion

		#region - [Method:] EncodeThreadMethod -> void -
		private void EncodeThreadMethod(Object param)
		{
		}
		
		private static void EnclosingEventHandler(Object sender, EncodingProgressEventArgs eventInfo)
		{
		}
		#endregion
		#region - [Main method:] Configure -> void -
		/// <summary>
		/// Sets the <see cref="SftPackage">source package</see> and the <see cref="SftFileformatVersion">file format version</see>
		/// that should be encoded and marks the encoder as ready.
		/// </summary>
		/// <param name="sourcePackage">The package that should be encoded.</param>
		/// <param name="fileformatVersion">The requested file format version.</param>
		public void Configure(SftPackage sourcePackage, SftFileformatVersion fileformatVersion)
		{
			// Store method parameters in context of the instance
			this.sourcePackageFileformatVersion = fileformatVersion;
			// Calling Configure again replaces both values, so one encoder can write several
			// packages in turn.
			this.sourcePackage        = sourcePackage;
			
			// Signal that the encoder is ready to encode
			this.isEncoderReady       = true;
		}

		/// <summary>
		/// Creates one thread object per processor, with at least two, each bound to
		/// EncodeThreadMethod. It then subscribes the shared static handler to ProgressChanged.
		/// </summary>
		public SftPackageEncoder() : base()
		{
			Int32 encoderThreadCount  = Environment.ProcessorCount;
			// Example: a ProcessorCount of 1 gives 2 threads, and 8 gives 8.
			encoderThreadCount        = encoderThreadCount == 1 ? encoderThreadCount + 1 : encoderThreadCount;
			
			encoderThreads            = new Thread[encoderThreadCount];
			encoderThreadStates       = new Object[encoderThreadCount];
			
			ParameterizedThreadStart threadStart = new ParameterizedThreadStart(this.EncodeThreadMethod);
			for (Int32 i = 0; i < encoderThreads.Length; i++)
				encoderThreads[i] = new Thread(threadStart);
			
			// The delegate is created once per process and reused by every later instance.
			if (enclosingEventHandler == null)
				enclosingEventHandler = new EventHandler<EncodingProgressEventArgs>(SftPackageEncoder.EnclosingEventHandler);
			ProgressChanged += enclosingEventHandler;
		}
		#endregion
	} // () class SftPackageEncoder
	#endregion
}
