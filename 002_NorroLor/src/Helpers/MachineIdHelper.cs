namespace NorroLor.Helpers
{
    using System;
    using System.Management;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Helper for creating a stable hardware hash for Alsatia licensing.
    /// Uses DMTF-standard UUID (Win32_ComputerSystemProduct) + BIOS/Board Serial — survives Windows reinstalls.
    /// </summary>
    public static class MachineIdHelper
    {
        /// <summary>
        /// Cached machine ID to avoid repeated WMI queries.
        /// </summary>
        private static string? _cachedMachineId = null;

        /// <summary>
        /// Generates or retrieves the cached hardware hash for the current machine.
        /// </summary>
        public static string GetMachineId()
        {
            // This is a lock-free fast path once the ID is cached. It reads a reference, and the
            // value never changes after it is first set.
            if (_cachedMachineId != null)
                return _cachedMachineId;

            lock (_lock)
            {
                // The check is repeated inside the lock so two threads racing past the first check
                // generate the ID only once.
                if (_cachedMachineId != null)
                    return _cachedMachineId;

                _cachedMachineId = GenerateMachineId();
                return _cachedMachineId;
            }
        }

        /// <summary>
        /// Reads the first meaningful value of a property from the given WMI class.
        /// </summary>
        private static string? GetWmiValue(string wmiClass, string property)
        {
            try
            {
                // The query text is built from the arguments. Only the fixed class and property
                // names in GenerateMachineId reach it.
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    // The first instance with a usable value wins. Blank values and common
                    // firmware placeholder strings are skipped so they do not feed into the
                    // identity.
                    var value = obj[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value) &&
                        value != "To Be Filled By O.E.M." &&
                        value != "Default string" &&
                        value != "None")
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // Ignore and return null
            }
            // Null means "no usable value", whether because of a WMI failure, no instances or only
            // placeholders. Callers turn it into an empty string.
            return null;
        }

        /// <summary>
        /// Concatenates the baseboard serial number and the DMTF UUID, then hashes them to generate a
        /// deterministic machine ID that survives Windows reinstalls.
        /// </summary>
        private static string GenerateMachineId()
        {
            try
            {
                // Primary: baseboard serial number.
                var baseboardSerial = GetWmiValue("Win32_BaseBoard", "SerialNumber") ?? "";

                // Secondary: SMBIOS UUID.
                var smbiosUuid = GetWmiValue("Win32_ComputerSystemProduct", "UUID") ?? "";

                // Build a stable combined identity string
                var identity = $"{baseboardSerial}:{smbiosUuid}";

                // Hash it to create a deterministic, fixed-length ID
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
                // The result is 64 lowercase hex characters (32 SHA-256 bytes). If both WMI values
                // are missing, the identity is just ":", which gives the same ID on every such
                // machine.
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
            catch (Exception)
            {
                // Last-resort fallback (e.g. WMI unavailable) — still stable for this machine.
                var fallback = $"{Environment.MachineName}:{Environment.UserName}:{Environment.ProcessorCount}";
                // This path only runs if hashing or formatting throws, because GetWmiValue already
                // swallows WMI errors. It depends on the user name, so it differs between accounts
                // on one machine.
                var fallbackBytes = SHA256.HashData(Encoding.UTF8.GetBytes(fallback));
                return Convert.ToHexString(fallbackBytes).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Object used for lock synchronization.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
