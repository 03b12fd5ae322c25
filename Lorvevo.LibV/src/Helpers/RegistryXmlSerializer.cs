/*
 * Converts a package's virtual registry to and from the appv Include and Delete XML sections of a
 * dynamic configuration. When reading, ReadRegistrySection picks the machine or user root, ReadKey
 * walks each Key path and creates missing keys under that root, and ReadValue attaches the key's
 * values. When writing, WriteRegistry flattens each root with LimitedDepthFirstEnumerate, splits
 * the keys on IsDeleted, and builds Include and Delete elements with paths under \REGISTRY\.
 * Reading and writing share only the package's key tree. The class keeps no state of its own.
 */
namespace Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Globalization;

    using Lorvevo.LibV;
    using Lorvevo.LibV.IntegrationSubsystems;
    using Lorvevo.LibV.Exceptions;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.PackageFiles;

    internal static class RegistryXmlSerializer
    {
        /// <summary>
        /// Adds one appv:Value node to key. A non-empty Name makes a named value, which is added to
        /// the key even when there is no Data attribute. An empty Name sets the key's default
        /// value, and only when Data is present.
        /// </summary>
        internal static void ReadValue(
            XmlNode valueNode,
            VirtualizedRegistryKey key)
        {
            // Both attributes are checked before anything is read, so a node missing either one
            // throws before the key is changed.
            if (!valueNode.HasAttribute("Name"))
            {
                throw new MissingDynamicConfigurationAttributeException("Name");
            }

            if (!valueNode.HasAttribute("Type"))
            {
                throw new MissingDynamicConfigurationAttributeException("Type");
            }

            string valueName = valueNode.GetAttributeString("Name", null);
            string valueTypeText = valueNode.GetAttributeString("Type", null);

            // The parse ignores case, so "reg_dword" and "REG_DWORD" give the same kind. Text that
            // names no member makes Enum.Parse throw an ArgumentException.
            VirtualizedRegistryValueKind valueType =
              (VirtualizedRegistryValueKind)Enum.Parse(
              typeof(VirtualizedRegistryValueKind),
              valueTypeText,
              true);

            // This stays null for the default value. Each branch below checks valueName again
            // before it dereferences newValue.
            VirtualizedRegistryValue newValue = null;
            if (!string.IsNullOrEmpty(valueName))
            {
                newValue = new VirtualizedRegistryValue(valueName, valueType, key.Package);
                key.Add(newValue);
            }

            string valueData = null;
            if (valueNode.HasAttribute("Data"))
            {
                valueData = valueNode.GetAttributeString("Data", null);
            }

            // Without a Data attribute a named value keeps whatever data its constructor gave it,
            // and no default value is created.
            if (valueData != null)
            {
                switch (valueType)
                {
                    case VirtualizedRegistryValueKind.REG_SZ:
                    case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                        if (!string.IsNullOrEmpty(valueName))
                        {
                            ((ParseableString)newValue.Data).Encoded = valueData;
                        }
                        else
                        {
                            key.AddDefaultValue(valueType, valueData);
                        }

                        break;
                    // uint.Parse throws on text that is not a number or does not fit 32 bits. For
                    // example, "42" stores 42u, while "4294967296" throws an OverflowException.
                    case VirtualizedRegistryValueKind.REG_DWORD:
                        if (!string.IsNullOrEmpty(valueName))
                        {
                            newValue.Data = uint.Parse(valueData);
                        }
                        else
                        {
                            key.AddDefaultValue(valueType, uint.Parse(valueData));
                        }

                        break;
                    case VirtualizedRegistryValueKind.REG_QWORD:
                        if (!string.IsNullOrEmpty(valueName))
                        {
                            newValue.Data = ulong.Parse(valueData);
                        }
                        else
                        {
                            key.AddDefaultValue(valueType, ulong.Parse(valueData));
                        }

                        break;
                    // Binary data is not read. A REG_BINARY value is still added to the key by
                    // name, but its data is left unchanged. Kinds with no case here are handled
                    // the same way.
                    case VirtualizedRegistryValueKind.REG_BINARY:
                        break;
                }
            }
        }

        /// <summary>
        /// Resolves the Path attribute to a key under user, which may be the user or the machine
        /// root despite the name. It creates any missing keys on the way. An exclusion then marks
        /// the final key deleted; an inclusion reads its values instead.
        /// </summary>
        internal static void ReadKey(
            XmlNode keyNode,
            XmlNamespaceManager ns,
            VirtualizedRegistryKey user,
            bool isExclusion)
        {
            VirtualizedRegistryKey newKey = null;
            if (keyNode.HasAttribute("Path"))
            {
                string path = keyNode.GetAttributeString("Path", null);
                string lowerPath = path.ToLower(CultureInfo.InvariantCulture);
                string rootSegment = null;
                // Root names are compared exactly and with case, so only a root encoded as "USER"
                // or "MACHINE" selects a prefix. Any other root leaves rootSegment null and throws
                // below.
                if (user.Name.Encoded.Equals("USER"))
                {
                    rootSegment = @"\registry\user";

                    if (!lowerPath.StartsWith(rootSegment))
                    {
                        if (!isExclusion)
                        {
                            throw new DecodingException(String.Format(CultureInfo.InvariantCulture, "User registry contains included key with invalid path '{0}'", path));
                        }
                        else
                        {
                            throw new DecodingException(String.Format(CultureInfo.InvariantCulture, "User registry contains deleted key with invalid path '{0}'", path));
                        }
                    }
                }

                if (user.Name.Encoded.Equals("MACHINE"))
                {
                    rootSegment = @"\registry\machine";
                    if (!lowerPath.StartsWith(rootSegment))
                    {
                        if (!isExclusion)
                        {
                            throw new DecodingException(String.Format(CultureInfo.InvariantCulture, "Machine registry contains included key with invalid path '{0}'", path));
                        }
                        else
                        {
                            throw new DecodingException(String.Format(CultureInfo.InvariantCulture, "Machine registry contains deleted key with invalid path '{0}'", path));
                        }
                    }
                }

                if (rootSegment == null)
                {
                    throw new DecodingException(
                        string.Format(
                        CultureInfo.InvariantCulture,
                        "Unknown registry path '{0}' in dynamic configuation file",
                        path));
                }

                // The prefix length is taken from rootSegment but the cut is made on the original
                // path, so the segment names keep their case. For example,
                // "\REGISTRY\USER\Software\Foo" gives subPath "\Software\Foo" and the segments
                // "Software" and "Foo".
                string subPath = path.Substring(rootSegment.Length);
                // RemoveEmptyEntries drops the empty segments from leading or doubled backslashes.
                // A path that is exactly the root prefix gives no segments, so the root itself
                // becomes the target key.
                string[] subPathSegments = subPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                //We need walk the path as we go locating any sub keys that
                //don't exist yet
                VirtualizedRegistryKey curKey = user;
                for (int i = 0; i < subPathSegments.Length; i++)
                {
                    //If we don't already have the key
                    if (!curKey.ContainsKey(subPathSegments[i], true))
                    {
                        VirtualizedRegistryKey intermediateKey =
                          new VirtualizedRegistryKey(subPathSegments[i], user.Package);
                        // Each key created here, including the final one, is marked OverrideLocal
                        // as it is added.
                        intermediateKey.OverrideLocal = true;
                        curKey.Add(intermediateKey);
                    }

                    // The key is looked up again after the Add, so curKey is whatever instance the
                    // parent holds under that name, whether the key is new or already existed.
                    curKey = curKey.GetKey(subPathSegments[i], true);
                }

                newKey = curKey;
            }

            if (isExclusion)
            {
                // A deleted key has its IsDeleted flag set, and any Value children under a Delete
                // entry are not read.
                newKey.IsDeleted = true;
            }
            else
            {
                //Parse any values
                XmlNodeList valueNodes = keyNode.SelectNodes("appv:Value", ns);
                if (valueNodes != null)
                {
                    foreach (XmlNode valueNode in valueNodes)
                    {
                        ReadValue(valueNode, newKey);
                    }
                }
            }
        }

        /// <summary>
        /// Reads every Include key first and every Delete key afterwards into one root. Because
        /// GetKey returns the same instance, a path listed in both sections ends up with IsDeleted
        /// set.
        /// </summary>
        internal static void ReadRegistrySection(
            XmlNode rootNode,
            XmlNamespaceManager ns,
            AppVPackage package,
            VirtualRegistrySubsystem subsystem,
            DynamicConfigurationContext context)
        {
            // If the subsystem has no configuration text, nothing is read and the registry tree is
            // left as it is.
            if (string.IsNullOrEmpty(subsystem.Configuration))
            {
                return;
            }

            // Only the machine deployment context targets the machine root. Every other context
            // writes into the user root.
            VirtualizedRegistryKey registryRoot =
                (context == DynamicConfigurationContext.DeploymentMachineConfiguration) ?
                subsystem.MachineRoot : subsystem.UserRoot;

            XmlNodeList includeNodes = rootNode.SelectNodes("appv:Include/appv:Key", ns);
            if (includeNodes != null)
            {
                foreach (XmlNode includeNode in includeNodes)
                {
                    ReadKey(includeNode, ns, registryRoot, false);
                }
            }

            XmlNodeList excludeNodes = rootNode.SelectNodes("appv:Delete/appv:Key", ns);
            if (excludeNodes != null)
            {
                foreach (XmlNode deleteNode in excludeNodes)
                {
                    ReadKey(deleteNode, ns, registryRoot, true);
                }
            }
        }

        /// <summary>
        /// Lists a key tree in pre-order, parents before children. It uses explicit stacks instead
        /// of recursion. The roots encoded as "MACHINE" or "USER" are left out. For a root with
        /// children A (which has child A1) and B, it returns A, A1, B.
        /// </summary>
        private static List<VirtualizedRegistryKey> LimitedDepthFirstEnumerate(
            VirtualizedRegistryKey root)
        {
            // The count times two is only a starting capacity. The list grows as needed for deeper
            // trees.
            List<VirtualizedRegistryKey> returnValue = new List<VirtualizedRegistryKey>(root.Keys.Count * 2);

            VirtualizedRegistryKey curKey = root;
            int nextKeyIndex = 0;
            // This is true when the loop has just climbed back to a key. It stops that key from
            // being added to the list a second time while its remaining children are visited.
            bool inSelfKey = false;

            Stack<int> indexStack = new Stack<int>();
            Stack<bool> inSelfKeyStack = new Stack<bool>();

            Stack<VirtualizedRegistryKey> parentKeyStack = new Stack<VirtualizedRegistryKey>();

            do
            {
                if (!inSelfKey && !curKey.Path.Encoded.Equals("MACHINE") && !curKey.Path.Encoded.Equals("USER"))
                {
                    returnValue.Add(curKey);
                }

                if (nextKeyIndex < curKey.Keys.Count)
                {
                    // The parent, the index of the child being entered, and a true flag are pushed
                    // together. On return, all three pops restore the parent and move on to its
                    // next child.
                    inSelfKeyStack.Push(true);
                    parentKeyStack.Push(curKey);

                    indexStack.Push(nextKeyIndex);
                    curKey = curKey.Keys[nextKeyIndex];

                    nextKeyIndex = 0;
                    inSelfKey = false;
                }
                else if (parentKeyStack.Count > 0)
                {
                    inSelfKey = inSelfKeyStack.Pop();
                    curKey = parentKeyStack.Pop();

                    // The popped index is the child just finished, so adding one moves to its next
                    // sibling.
                    nextKeyIndex = indexStack.Pop() + 1;
                }
            } while (parentKeyStack.Count > 0 || nextKeyIndex < curKey.Keys.Count);

            return returnValue;
        }

        /// <summary>
        /// Writes the machine tree and then the user tree, each gated by its flag and a non-null
        /// root. Each tree adds an Include element for live keys and a Delete element for deleted
        /// keys, but only when that group is non-empty.
        /// </summary>
        internal static void WriteRegistry(
            XmlNode rootNode,
            XmlNamespaceManager ns,
            AppVPackage package,
            VirtualRegistrySubsystem subsystem,
            ApplicationsSubsystem apps,
            bool containsUserProfile,
            bool containsMachine)
        {
            XmlNode registryNode = rootNode.SelectSingleNode("appv:Registry", ns);
            List<VirtualizedRegistryKey> addedKeys = new List<VirtualizedRegistryKey>(10);
            List<VirtualizedRegistryKey> removedKeys = new List<VirtualizedRegistryKey>(10);

            if (containsMachine && subsystem.MachineRoot != null)
            {
                List<VirtualizedRegistryKey> allKeys =
                    RegistryXmlSerializer.LimitedDepthFirstEnumerate(subsystem.MachineRoot);

                foreach (VirtualizedRegistryKey key in allKeys)
                {
                    if (!key.IsDeleted)
                    {
                        addedKeys.Add(key);
                    }
                    else
                    {
                        removedKeys.Add(key);
                    }
                }

                if (addedKeys.Count > 0)
                {
                    // The element is built detached, with a null parent. Its Key children are
                    // appended to it, and it is attached to registryNode only after it is
                    // complete.
                    XmlElement includedRegistry = package.AppendElement("Include", null, package.GetNamespaceMap()["appv"], "appv");

                    foreach (VirtualizedRegistryKey key in addedKeys)
                    {
                        XmlElement includedRegistryKey = package.AppendElement("Key", includedRegistry, package.GetNamespaceMap()["appv"], "appv");
                        // The uppercase \REGISTRY\ prefix still passes ReadKey's check, because
                        // ReadKey lowercases the path before comparing.
                        includedRegistryKey.SetAttributeString("Path", string.Format(CultureInfo.InvariantCulture, @"\REGISTRY\{0}", key.Path));

                        //Build a list of values
                        List<VirtualizedRegistryValue> values = new List<VirtualizedRegistryValue>(key.GetKeyCount() + 1);
                        if (key.Default != null)
                        {
                            // The default value is written first, ahead of the named values.
                            values.Add(key.Default);
                        }

                        values.AddRange(key.Values);

                        foreach (VirtualizedRegistryValue value in values)
                        {
                            XmlElement valueElement = package.AppendElement("Value", includedRegistryKey, package.GetNamespaceMap()["appv"], "appv");

                            valueElement.SetAttributeString("Type", value.ValueType.ToString());
                            // A value whose encoded name is null is written with an empty Name.
                            // ReadValue treats an empty Name as the default value.
                            valueElement.SetAttributeString("Name", value.Name.Encoded ?? String.Empty);

                            switch (value.ValueType)
                            {
                                case VirtualizedRegistryValueKind.REG_SZ:
                                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                                    valueElement.SetAttributeString("Data", ((ParseableString)value.Data).Encoded ?? String.Empty);
                                    break;
                                case VirtualizedRegistryValueKind.REG_DWORD:
                                    valueElement.SetAttributeString("Data", ((uint)value.Data).ToString(CultureInfo.InvariantCulture));
                                    break;
                                case VirtualizedRegistryValueKind.REG_QWORD:
                                    valueElement.SetAttributeString("Data", ((ulong)value.Data).ToString(CultureInfo.InvariantCulture));
                                    break;
                                // Binary and any other kinds are written with empty Data. This
                                // matches ReadValue, which does not parse binary data.
                                default:
                                    valueElement.SetAttributeString("Data", String.Empty);
                                    break;
                            }
                        }
                    }

                    // The finished Include element gets the appv namespace applied before it is
                    // inserted into the Registry node.
                    XmlHelper.SafeInsertNode(registryNode, XmlHelper.ApplyNamespace(includedRegistry, String.Empty, ns.LookupNamespace("appv")), null, true);
                }

                if (removedKeys.Count > 0)
                {
                    XmlElement deletedRegistry = package.AppendElement("Delete", null, package.GetNamespaceMap()["appv"], "appv");

                    foreach (VirtualizedRegistryKey key in removedKeys)
                    {
                        XmlElement deletedRegistryKey = package.AppendElement("Key", deletedRegistry, package.GetNamespaceMap()["appv"], "appv");
                        deletedRegistryKey.SetAttributeString("Path", string.Format(CultureInfo.InvariantCulture, @"\REGISTRY\{0}", key.Path));
                    }

                    XmlHelper.SafeInsertNode(registryNode, XmlHelper.ApplyNamespace(deletedRegistry, String.Empty, ns.LookupNamespace("appv")), null, true);
                }
            }

            if (containsUserProfile && subsystem.UserRoot != null)
            {
                // The lists are cleared here so that machine keys collected above are not written
                // again in the user sections.
                addedKeys.Clear();
                removedKeys.Clear();

                List<VirtualizedRegistryKey> allKeys =
                    RegistryXmlSerializer.LimitedDepthFirstEnumerate(subsystem.UserRoot);

                foreach (VirtualizedRegistryKey key in allKeys)
                {
                    if (!key.IsDeleted)
                    {
                        addedKeys.Add(key);
                    }
                    else
                    {
                        removedKeys.Add(key);
                    }
                }

                if (addedKeys.Count > 0)
                {
                    XmlElement includedUserRegistry = package.AppendElement("Include", null, package.GetNamespaceMap()["appv"], "appv");

                    foreach (VirtualizedRegistryKey key in addedKeys)
                    {
                        XmlElement includedRegistryKey = package.AppendElement("Key", includedUserRegistry, package.GetNamespaceMap()["appv"], "appv");
                        includedRegistryKey.SetAttributeString("Path", string.Format(CultureInfo.InvariantCulture, @"\REGISTRY\{0}", key.Path));

                        //Build a list of values
                        List<VirtualizedRegistryValue> values = new List<VirtualizedRegistryValue>(key.GetValueCount() + 1);
                        if (key.Default != null)
                        {
                            values.Add(key.Default);
                        }

                        values.AddRange(key.Values);

                        foreach (VirtualizedRegistryValue value in values)
                        {
                            XmlElement valueElement = package.AppendElement("Value", includedRegistryKey, package.GetNamespaceMap()["appv"], "appv");
                            valueElement.SetAttributeString("Type", value.ValueType.ToString());
                            valueElement.SetAttributeString("Name", value.Name.Encoded ?? String.Empty);
                            switch (value.ValueType)
                            {
                                case VirtualizedRegistryValueKind.REG_SZ:
                                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                                    valueElement.SetAttributeString("Data", ((ParseableString)value.Data).Encoded ?? String.Empty);
                                    break;
                                case VirtualizedRegistryValueKind.REG_DWORD:
                                    valueElement.SetAttributeString("Data", ((uint)value.Data).ToString(CultureInfo.InvariantCulture));
                                    break;
                                case VirtualizedRegistryValueKind.REG_QWORD:
                                    valueElement.SetAttributeString("Data", ((ulong)value.Data).ToString(CultureInfo.InvariantCulture));
                                    break;
                                default:
                                    valueElement.SetAttributeString("Data", String.Empty);
                                    break;
                            }
                        }
                    }

                    XmlHelper.SafeInsertNode(registryNode, XmlHelper.ApplyNamespace(includedUserRegistry, String.Empty, ns.LookupNamespace("appv")), null, true);
                }

                if (removedKeys.Count > 0)
                {
                    XmlElement deletedUserRegistry = package.AppendElement("Delete", null, package.GetNamespaceMap()["appv"], "appv");

                    foreach (VirtualizedRegistryKey key in removedKeys)
                    {
                        // Deleted keys are written by path only, with no values. This matches
                        // ReadKey, which ignores values under an exclusion.
                        XmlElement deletedRegistryKey = package.AppendElement("Key", deletedUserRegistry, package.GetNamespaceMap()["appv"], "appv");
                        deletedRegistryKey.SetAttributeString("Path", string.Format(CultureInfo.InvariantCulture, @"\REGISTRY\{0}", key.Path));
                    }

                    XmlHelper.SafeInsertNode(registryNode, XmlHelper.ApplyNamespace(deletedUserRegistry, String.Empty, ns.LookupNamespace("appv")), null, true);
                }
            }
        }
    }
}
