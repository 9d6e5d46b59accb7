using Microsoft.Win32;

namespace Alvono.Obretix.Utility
{
    /// <summary>
    /// Tools for reading from the Windows registry, with exception handling,
    /// for when the results are not what we expected.
    /// </summary>
    public class SafeRegistry
    {
        /// <summary>
        /// Reads a string value from the Windows registry, ignoring exceptions.
        /// </summary>
        public static string ReadString(RegistryKey Registry, string Name, string Default)
        {
            try
            {
                // GetValue returns Default when the value is missing. ToString turns a number
                // stored in the registry into text.
                return Registry.GetValue(Name, Default).ToString();
            }
            catch
            {
                return Default;
            }
        }

        /// <summary>
        /// Reads an int value from the Windows registry, ignoring exceptions.
        /// </summary>
        public static int ReadInt(RegistryKey Registry, string Name, int Default)
        {
            try
            {
                // The unboxing cast succeeds only for a value stored as a 32-bit integer. A string
                // or a 64-bit value throws, so Default is returned.
                return (int)Registry.GetValue(Name);
            }
            catch
            {
                return Default;
            }
        }

        /// <summary>
        /// Reads a long value from the Windows registry, ignoring exceptions.
        /// </summary>
        public static long ReadLong(RegistryKey Registry, string Name, long Default)
        {
            try
            {
                // Only a value stored as a 64-bit integer unboxes to long. A 32-bit value throws
                // here and falls back to Default.
                return (long)Registry.GetValue(Name);
            }
            catch
            {
                return Default;
            }
        }

        /// <summary>
        /// Reads a boolean value from the Windows registry, ignoring exceptions.
        /// </summary>
        public static bool ReadBool(RegistryKey Registry, string Name, bool Default)
        {
            try
            {
                // A missing value yields Default.ToString(), "True" or "False", which bool.Parse
                // reads back.
                string val = Registry.GetValue(Name, Default).ToString();

                try
                {
                    // Any integer text counts as true only when it is 1. "0" and "2" are both
                    // false.
                    int result = int.Parse(val);
                    return result == 1;
                }
                catch
                {
                    // Text that is not "True" or "False" (ignoring case) throws here and falls
                    // back to Default.
                    return bool.Parse(val);
                }
            }
            catch
            {
                return Default;
            }
        }
    }
}
