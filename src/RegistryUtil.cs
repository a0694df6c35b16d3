using Microsoft.Win32;

namespace GaldeBex
{
    /// <summary>
    /// Reads the add-in's values from the current user's registry.
    /// </summary>
    class RegistryUtil
    {
        private const string KEY_NAME = @"Software\MilaNix\Outlook Add-in";

        /// <summary>
        /// Null when the key or the value is absent.
        /// </summary>
        public string Read(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KEY_NAME))
            {
                return (key == null) ? null : key.GetValue(name) as string;
            }
        }
    }
}
