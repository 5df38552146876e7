namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    using System;
    using System.Globalization;
    using Microsoft.Win32;

    /// <summary>
    /// This class contains extensions that augment the capabilities of
    /// <see cref="T:Microsoft.Win32.RegistryKey"/>.
    /// </summary>
    public static class RegistryKeyExtensions
    {
        /// <summary>
        /// Gets a string from the windows registry.
        /// </summary>
        /// <param name="key">The registry key.</param>
        /// <param name="valueName">The value name.</param>
        /// <returns>
        /// If the value stored within the registry at the
        /// <paramref name="key"/> and <paramref name="valueName"/> is a string, then
        /// the corresponding string is returned.
        /// 
        /// Otherwise, the value in the registry is either of a different type or
        /// does not exist, then null is returned.
        /// </returns>
        public static string GetStringValue(this RegistryKey key, string valueName)
        {
            // GetValue returns null for a missing value, so GetValueKind is only asked about
            // values that exist.
            var value = key.GetValue(valueName);
            // Only RegistryValueKind.String passes; ExpandString, MultiString and other kinds
            // yield null.
            if (value != null && key.GetValueKind(valueName) != RegistryValueKind.String)
            {
                value = null;
            }

            return (string)value;
        }

        /// <summary>
        /// Gets a boolean value from the Windows Registry.
        /// </summary>
        /// <param name="key">The registry key.</param>
        /// <param name="valueName">The value name.</param>
        /// <returns>
        /// If the value stored within the registry at the
        /// <paramref name="key"/> and <paramref name="valueName"/> is a DWORD (integer type) then
        /// the corresponding boolean is returned.
        /// 
        /// Otherwise, the value in the registry is either of a different type or
        /// does not exist, then null is returned.
        /// </returns>
        public static bool? GetBoolValue(this RegistryKey key, string valueName)
        {
            var value = key.GetValue(valueName);
            // Only DWORD passes; QWORD or string values such as "true" yield null.
            if (value != null && key.GetValueKind(valueName) != RegistryValueKind.DWord)
            {
                value = null;
            }

            // 0 maps to false and any nonzero DWORD maps to true, for example 1 or 2.
            return value == null
                       ? null
                       : (bool?)Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
    }
}
