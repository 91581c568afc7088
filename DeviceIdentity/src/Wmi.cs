namespace DeviceIdentity;

using System.Management;

/// <summary>
/// <c>ManagementObjectSearcher</c> helper; returns <c>null</c> when the class/property
/// isn't available or the query fails.
/// </summary>
internal static class Wmi
    {
        /// <summary>Value of <c>[class].[property]</c> from the first instance, or null.</summary>
        internal static string? FirstValue(string className, string propertyName)
        {
            // Both names are spliced into the WQL text, so only letters, digits and underscores
            // pass; anything else returns null without running a query.
            if (!IsPlainName(className) || !IsPlainName(propertyName)) return null;
            try
            {
                using ManagementObjectSearcher searcher = new($"SELECT {propertyName} FROM {className}");
                // Only the first instance with a non-blank value is returned; later instances are
                // never read.
                foreach (ManagementObject obj in searcher.Get().Cast<ManagementObject>())
                {
                    // Each instance is disposed whether it is returned from or skipped.
                    using (obj)
                    {
                        string? value = obj[propertyName]?.ToString();
                        // A null, empty or whitespace property is treated as absent and the next
                        // instance is tried.
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                }
            }
            catch
            {
            } // Management namespace missing or failed query → no value
            return null;
        }

        private static bool IsPlainName(string? name) =>
            !string.IsNullOrEmpty(name) && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
    }
