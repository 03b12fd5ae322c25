using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using VALVINEX.Common.Logging;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Registry changes as the msigrm driver reports them: new keys, deleted keys, values set where
    /// there were none, values changed, values deleted.
    /// </summary>
    public enum RegistryOperation
    {
        CreateKey = 1,
        DeleteKey = 2,
        SetValue = 3,
        ModifyValue = 4,
        DeleteValue = 5
    }

    /// <summary>
    /// One registry change. In the driver's buffer a record is six 32-bit fields (record size,
    /// operation, value type, byte lengths of key name, value name and data) followed by the
    /// UTF-16 key name (kernel form, \REGISTRY\...), the UTF-16 value name and the data.
    /// </summary>
    public class RegistryEvent : MonitoringEvent
    {
        private const int HeaderSize = 24;
        private static List<KeyValuePair<string, string>> _keyPrefixes = KeyPrefixes(null);

        public RegistryOperation Operation { get; private set; }
        public string KeyName { get; private set; }
        public string ValueName { get; private set; }
        public uint ValueType { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>
        /// Kernel key names of the current user (\REGISTRY\USER\&lt;SID&gt;) become HKEY_CURRENT_USER;
        /// call once before reading events.
        /// </summary>
        public static void PrepareFixKeyName()
        {
            string sid = null;
            try
            {
                sid = WindowsIdentity.GetCurrent().User?.Value;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, ex, "Current user's SID unknown: its keys stay under HKEY_USERS");
            }
            _keyPrefixes = KeyPrefixes(sid);
        }

        private static List<KeyValuePair<string, string>> KeyPrefixes(string sid)
        {
            var prefixes = new List<KeyValuePair<string, string>>();
            if (!string.IsNullOrEmpty(sid))
            {
                prefixes.Add(new KeyValuePair<string, string>(@"\REGISTRY\USER\" + sid + "_Classes", @"HKEY_CURRENT_USER\Software\Classes"));
                prefixes.Add(new KeyValuePair<string, string>(@"\REGISTRY\USER\" + sid, "HKEY_CURRENT_USER"));
            }
            prefixes.Add(new KeyValuePair<string, string>(@"\REGISTRY\MACHINE", "HKEY_LOCAL_MACHINE"));
            prefixes.Add(new KeyValuePair<string, string>(@"\REGISTRY\USER", "HKEY_USERS"));
            return prefixes;
        }

        /// <summary>
        /// Reads the record at data + processed and moves processed past it. False for a record
        /// that is not queued: an unknown operation or a key outside the machine and user hives.
        /// </summary>
        public bool GetFromData(IntPtr data, ref uint processed)
        {
            IntPtr record = IntPtr.Add(data, (int)processed);
            int size = Marshal.ReadInt32(record, 0);
            int keyLength = Marshal.ReadInt32(record, 12);
            int valueNameLength = Marshal.ReadInt32(record, 16);
            int dataLength = Marshal.ReadInt32(record, 20);
            if (size < HeaderSize + keyLength + valueNameLength + dataLength)
            {
                throw new SystemMonitoringException("Broken registry event record");
            }
            processed += (uint)size;

            Operation = (RegistryOperation)Marshal.ReadInt32(record, 4);
            ValueType = (uint)Marshal.ReadInt32(record, 8);
            string rawKeyName = Marshal.PtrToStringUni(IntPtr.Add(record, HeaderSize), keyLength / 2);
            ValueName = Marshal.PtrToStringUni(IntPtr.Add(record, HeaderSize + keyLength), valueNameLength / 2);
            Data = new byte[dataLength];
            Marshal.Copy(IntPtr.Add(record, HeaderSize + keyLength + valueNameLength), Data, 0, dataLength);

            foreach (var prefix in _keyPrefixes)
            {
                if (rawKeyName.StartsWith(prefix.Key, StringComparison.OrdinalIgnoreCase)
                    && (rawKeyName.Length == prefix.Key.Length || rawKeyName[prefix.Key.Length] == '\\'))
                {
                    KeyName = prefix.Value + rawKeyName.Substring(prefix.Key.Length);
                    break;
                }
            }
            return KeyName != null && Enum.IsDefined(typeof(RegistryOperation), Operation);
        }

        public override void ApplyTo(DiffFileData diff)
        {
            switch (Operation)
            {
                case RegistryOperation.CreateKey:
                    diff.KeyChanged(KeyName, ChangeState.Added);
                    break;
                case RegistryOperation.DeleteKey:
                    diff.KeyChanged(KeyName, ChangeState.Removed);
                    break;
                case RegistryOperation.SetValue:
                    diff.ValueChanged(KeyName, ValueName, ChangeState.Added, ValueType, Data);
                    break;
                case RegistryOperation.ModifyValue:
                    diff.ValueChanged(KeyName, ValueName, ChangeState.Changed, ValueType, Data);
                    break;
                case RegistryOperation.DeleteValue:
                    diff.ValueChanged(KeyName, ValueName, ChangeState.Removed, ValueType, Data);
                    break;
            }
        }

        public override string ToString()
        {
            return Operation + " " + KeyName + (string.IsNullOrEmpty(ValueName) ? string.Empty : " : " + ValueName);
        }
    }
}
