/*
 * Builds a machine identifier from a fixed sequence of hardware and system identifiers. Each one
 * is read first through WMI queries and then, when that gives nothing acceptable, from registry
 * values. Every reader returns the first candidate that passes IsValidSerial, or an empty string,
 * and catches its own exceptions, so a missing key, denied access or failed query just moves on to
 * the next source. BuildIdentifier calls the readers in pairs, using the second of a pair only
 * when the first comes back empty, then prefixes each hit with a label text and joins them. The
 * last-resort value is hashed with StableHash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace CallRecords
{
    /// <summary>
    /// Hardware fingerprinting used to bind a license to a machine
    /// </summary>
    public static class Fingerprint
    {
        /// <summary>
        /// Generates a combined hardware identifier
        /// </summary>
        /// <returns>Joined hardware characteristics</returns>
        public static string BuildIdentifier()
        {
            // Each source group has its own try, so an exception in one group drops only that
            // group's entry. The order of the groups and their label prefixes fix the resulting
            // string, so reordering them changes the identifier produced for the same machine.
            try
            {
                // Holds at most five labelled entries, one per group. A group with no usable value
                // adds nothing, so the number of entries varies between machines.
                var fingerprintData = new List<string>();
                
                try
                {
                    var machineId = GetRegistryMachineId();
                    if (!string.IsNullOrEmpty(machineId))
                    {
                        // The label prefix records which source gave the value, so a machine that
                        // falls back to the motherboard serial produces a different entry than one
                        // with a registry machine id, even if the raw values were equal.
                        fingerprintData.Add(App.UiText.dyy() + machineId);
                    }
                    else
                    {
                        var motherboardSerial = GetMotherboardSerial();
                        if (!string.IsNullOrEmpty(motherboardSerial))
                        {
                            fingerprintData.Add(App.UiText.dyz() + motherboardSerial);
                        }
                    }
                }
                catch 
                {
                }
                
                try
                {
                    var processorId = GetProcessorId();
                    if (!string.IsNullOrEmpty(processorId))
                    {
                        fingerprintData.Add(App.UiText.dza() + processorId);
                    }
                    else
                    {
                        // Only reached when the processor id is empty. GetBiosSerial may already
                        // add its own dzr label, so this entry can carry two prefixes in a row.
                        var biosSerial = GetBiosSerial();
                        if (!string.IsNullOrEmpty(biosSerial))
                        {
                            fingerprintData.Add(App.UiText.dzb() + biosSerial);
                        }
                    }
                }
                catch 
                {
                }
                
                try
                {
                    var cpuRegistryId = GetCpuRegistryId();
                    if (!string.IsNullOrEmpty(cpuRegistryId))
                    {
                        fingerprintData.Add(App.UiText.dzc() + cpuRegistryId);
                    }
                    else
                    {
                        // Only reached when GetCpuRegistryId returns empty, so at most one of
                        // these two values ever appears in the result.
                        var systemSerial = GetSystemSerial();
                        if (!string.IsNullOrEmpty(systemSerial))
                        {
                            fingerprintData.Add(App.UiText.dzd() + systemSerial);
                        }
                    }
                }
                catch 
                {
                }
                
                try
                {
                    var productIdentifier = GetProductIdentifier();
                    if (!string.IsNullOrEmpty(productIdentifier))
                    {
                        fingerprintData.Add(App.UiText.dze() + productIdentifier);
                    }
                }
                catch 
                {
                }
                
                try
                {
                    // GetFallbackIdentifier's hash path does not depend on hardware, so this entry
                    // is present unless that method throws internally, even when every other group
                    // is empty.
                    var fallbackIdentifier = GetFallbackIdentifier();
                    if (!string.IsNullOrEmpty(fallbackIdentifier))
                    {
                        fingerprintData.Add(App.UiText.dzf() + fallbackIdentifier);
                    }
                }
                catch 
                {
                }
                
                // Example: with only the product and fallback entries present, the result is those
                // two labelled strings separated by the dxu text. If all five groups are empty,
                // string.Join returns an empty string.
                return string.Join(App.UiText.dxu(), fingerprintData);
            }
            catch (Exception)
            {
                // Basic hardware-independent fingerprint as fallback
                return $"{App.UiText.dzg()}{Environment.ProcessorCount}";
            }
        }
        
        /// <summary>
        /// Gets motherboard serial number
        /// </summary>
        public static string GetMotherboardSerial()
        {
            // WMI is tried first. The first returned object whose value passes IsValidSerial wins,
            // so the order of the results decides which value is used when several objects exist.
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.dzh()))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        var serial = obj[App.UiText.dzi()]?.ToString()?.Trim();
                        if (IsValidSerial(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            // Alternative method: read from registry
            try
            {
                // OpenSubKey returns null when the key is absent. The null-conditional chain then
                // yields null, which IsValidSerial rejects, so an absent key falls through to the
                // empty result.
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.dzj()))
                {
                    // The three values are tried in this fixed order, and the first valid one is
                    // returned.
                    foreach (var valueName in new[] { App.UiText.dzk(), App.UiText.dzl(), App.UiText.dzi() })
                    {
                        var identifier = key?.GetValue(valueName)?.ToString()?.Trim();
                        if (IsValidSerial(identifier))
                        {
                            return identifier;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            return string.Empty;
        }
        
        /// <summary>
        /// Gets a machine identifier from registry values
        /// </summary>
        public static string GetRegistryMachineId()
        {
            try
            {
                // Reads only the registry, through ReadRegistryString, so multi-string values are
                // joined into one text before validation.
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.dzj()))
                {
                    foreach (var valueName in new[] { App.UiText.dzm(), App.UiText.dzn(), App.UiText.dzo() })
                    {
                        var value = ReadRegistryString(key, valueName);
                        if (IsValidSerial(value))
                        {
                            return value;
                        }
                    }
                }
                return string.Empty;
            }
            catch 
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets BIOS serial number
        /// </summary>
        public static string GetBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.dzp()))
                {
                    // For each object the first property is preferred. The second property is
                    // checked only if the first fails validation, and a value from it is returned
                    // with the dzr label, which keeps it distinct from a first-property value with
                    // the same text.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var serial = obj[App.UiText.dzi()]?.ToString()?.Trim();
                        if (IsValidSerial(serial))
                        {
                            return serial;
                        }
                        var alternative = obj[App.UiText.dzq()]?.ToString()?.Trim();
                        if (IsValidSerial(alternative))
                        {
                            return App.UiText.dzr() + alternative;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.dzj()))
                {
                    // A single registry value is the only fallback here.
                    var regId = key?.GetValue(App.UiText.dzs())?.ToString()?.Trim();
                    if (IsValidSerial(regId))
                    {
                        return regId;
                    }
                }
            }
            catch 
            {
            }
            
            return string.Empty;
        }
        
        /// <summary>
        /// Gets the processor identifier
        /// </summary>
        public static string GetProcessorId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.dzt()))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // Reads the same property name, dzq, that GetBiosSerial checks as its
                        // alternative.
                        var cpuId = obj[App.UiText.dzq()]?.ToString()?.Trim();
                        if (IsValidSerial(cpuId))
                        {
                            return cpuId;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            // Registry fallback
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.dzj()))
                {
                    // Three registry values are tried in order. ReadRegistryString trims them and
                    // joins multi-string data before IsValidSerial sees them.
                    foreach (var valueName in new[] { App.UiText.dzu(), App.UiText.dzv(), App.UiText.dzw() })
                    {
                        var value = ReadRegistryString(key, valueName);
                        if (IsValidSerial(value))
                        {
                            return value;
                        }
                    }
                }
                return string.Empty;
            }
            catch 
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets the system serial number
        /// </summary>
        public static string GetSystemSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.dzx()))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        var serial = obj[App.UiText.dzi()]?.ToString()?.Trim();
                        if (IsValidSerial(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.dzj()))
                {
                    // Reads the dzk value, which is also the first value GetMotherboardSerial
                    // tries, so both readers can return the same text.
                    var value = key?.GetValue(App.UiText.dzk())?.ToString()?.Trim();
                    if (IsValidSerial(value))
                    {
                        return value;
                    }
                }
            }
            catch 
            {
            }
            
            return string.Empty;
        }
        
        /// <summary>
        /// Gets a CPU-related identifier, falling back to the registry
        /// </summary>
        public static string GetCpuRegistryId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.dzy()))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // Reads the dzz property, the same property GetProductIdentifier checks
                        // first on its own query.
                        var value = obj[App.UiText.dzz()]?.ToString()?.Trim();
                        if (IsValidSerial(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.dzj()))
                {
                    // Reuses the dzv value that GetProcessorId tries second, so the two readers
                    // can return the same text.
                    var value = ReadRegistryString(key, App.UiText.dzv());
                    if (IsValidSerial(value))
                    {
                        return value;
                    }
                }
                return string.Empty;
            }
            catch 
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets a hash derived from the system drive
        /// </summary>
        public static string GetVolumeHash()
        {
            try
            {
                var drive = new DriveInfo(App.UiText.eaa());
                // When the drive is not ready, an empty string is returned without touching
                // RootDirectory.
                if (drive.IsReady)
                {
                    var driveHash = drive.RootDirectory.FullName.GetHashCode();
                    // The string hash of the root path is formatted with the eab format text.
                    return driveHash.ToString(App.UiText.eab());
                }
                return string.Empty;
            }
            catch 
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets a serial number from WMI or from registry subkeys
        /// </summary>
        public static string GetSerialFromSubkeys()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.eac()))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        var serial = obj[App.UiText.dzi()]?.ToString()?.Trim();
                        if (IsValidSerial(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            try
            {
                // Each of the three registry paths is scanned subkey by subkey. The first subkey
                // whose dzi value passes validation ends the whole search, so the enumeration
                // order of GetSubKeyNames decides which serial wins.
                foreach (var path in new[] { App.UiText.ead(), App.UiText.eae(), App.UiText.eaf() })
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(path))
                    {
                        // A missing path is skipped, and the loop continues with the next one.
                        if (key != null)
                        {
                            foreach (var subKeyName in key.GetSubKeyNames())
                            {
                                // Each subkey is opened and disposed within one iteration, so
                                // handles do not pile up during the scan.
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    var serial = subKey?.GetValue(App.UiText.dzi())?.ToString()?.Trim();
                                    if (IsValidSerial(serial))
                                    {
                                        return serial;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch 
            {
            }
            
            return string.Empty;
        }
        
        /// <summary>
        /// Gets a product identifier from the registry or WMI
        /// </summary>
        public static string GetProductIdentifier()
        {
            try
            {
                // Registry.GetValue takes a full key path. It returns the supplied default when
                // the value is absent, or null when the key itself does not exist, and both cases
                // fall through to WMI.
                var installId = Registry.GetValue(
                    App.UiText.eag(), 
                    App.UiText.eah(), App.UiText.dtb())?.ToString()?.Trim();
                    
                // This source is checked only against empty and the single eai text, not the full
                // IsValidSerial list, so values IsValidSerial would reject can still be returned
                // here.
                if (!string.IsNullOrEmpty(installId) && installId != App.UiText.eai())
                {
                    return App.UiText.eaj() + installId;
                }
            }
            catch 
            {
            }
            
            try
            {
                using (var searcher = new ManagementObjectSearcher(App.UiText.eak()))
                {
                    // For each object, the dzz property (labelled eal) takes priority over the eam
                    // property (labelled ean), and the label shows which one was used.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var value = obj[App.UiText.dzz()]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value) && value != App.UiText.eai())
                        {
                            return App.UiText.eal() + value;
                        }
                        var serial = obj[App.UiText.eam()]?.ToString()?.Trim();
                        if (IsValidSerial(serial))
                        {
                            return App.UiText.ean() + serial;
                        }
                    }
                }
            }
            catch 
            {
            }
            
            return string.Empty;
        }
        
        /// <summary>
        /// Gets the machine GUID from the registry
        /// </summary>
        public static string GetMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(App.UiText.eao()))
                {
                    // The value is not trimmed and is checked only against the eai text.
                    var guid = key?.GetValue(App.UiText.eap())?.ToString();
                    if (!string.IsNullOrEmpty(guid) && guid != App.UiText.eai())
                    {
                        return guid;
                    }
                }
                return string.Empty;
            }
            catch 
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Gets a registry identifier, or a hash of machine data as fallback
        /// </summary>
        public static string GetFallbackIdentifier()
        {
            try
            {
                var identifier = App.UiText.dtb();
                // Registry.GetValue can return a non-string object. The as cast turns that into
                // null, so execution goes to the hash path just as it would for an absent value.
                identifier = Registry.GetValue(App.UiText.eaq(), App.UiText.ear(), App.UiText.dtb()) as string;
                if (!string.IsNullOrEmpty(identifier))
                {
                    return identifier;
                }
                // The three parts are joined without separators. For example, machine A with user
                // B and 8 processors hashes the text AB8, so the result differs for each signed-in
                // user and changes if any of the three changes.
                identifier = Environment.MachineName + Environment.UserName + Environment.ProcessorCount.ToString();
                return StableHash(identifier).ToString(App.UiText.eas());
            }
            catch 
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Hash of a string that stays the same across process runs
        /// </summary>
        private static int StableHash(string text)
        {
            // Only the first four of the 32 digest bytes are used, read by BitConverter in the
            // machine's byte order. The result can be any int, including negative values, before
            // formatting.
            var digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToInt32(digest, 0);
        }
        
        /// <summary>
        /// Reads a registry value as trimmed text, joining multi-string values
        /// </summary>
        private static string ReadRegistryString(RegistryKey? key, string valueName)
        {
            // A null key, as produced when OpenSubKey found nothing, gives an empty string, so
            // callers need no null check.
            if (key == null)
            {
                return string.Empty;
            }
            
            var value = key.GetValue(valueName);
            if (value == null)
            {
                return string.Empty;
            }
            
            // Multi-string registry data arrives as string[]. Blank entries are dropped and the
            // rest are trimmed and joined with the eat text, so {" A ", "", "B"} becomes A, the
            // eat text, then B.
            if (value is string[] values)
            {
                return string.Join(App.UiText.eat(), values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
            }
            
            // Any other data type, such as a DWORD, becomes its ToString text.
            return value.ToString()?.Trim() ?? string.Empty;
        }
        
        /// <summary>
        /// Validates that a serial number is not empty or default/placeholder value
        /// </summary>
        /// <param name="serial">Serial number to validate</param>
        /// <returns>True if valid serial, false otherwise</returns>
        private static bool IsValidSerial(string? serial)
        {
            // Null and empty are rejected first. The trim below keeps whitespace-only input from
            // passing the final length rule, which needs at least two characters, so 7 fails while
            // 7A passes unless it contains a listed text.
            if (string.IsNullOrEmpty(serial))
                return false;
                
            // Remove whitespace
            serial = serial.Trim();
                
            // Check for common placeholder/default values
            var invalidValues = new[] {
                App.UiText.eai(), App.UiText.eau(), App.UiText.eav(), App.UiText.eaw(),
                App.UiText.eax(), App.UiText.eay(), App.UiText.eaz(), App.UiText.eba(),
                App.UiText.ebb(), App.UiText.ebc(), App.UiText.ebd()
            };
            
            // The match is a case-insensitive substring test, so any serial that contains one of
            // the listed texts anywhere is rejected, not only an exact match.
            if (invalidValues.Any(invalid => 
                serial.Contains(invalid, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            
            // Must be at least 2 characters
            return serial.Length >= 2;
        }
    }
}
