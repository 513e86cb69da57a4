/*
 * Reads from keys under HKEY_LOCAL_MACHINE, opening the named subkey read-only on each call and
 * disposing it once the value names or value have been read.
 */
using System.Diagnostics.Eventing;
using Microsoft.Win32;

namespace Ec2ConfigLibrary.Utils
{
    public static class RegistryProvider
    {        
        public static string[] GetValueNames(string keyName)
        {
            using ( RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName) )
            {
                return key.GetValueNames();
            }
        }
        public static object GetValue(string keyName, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                // For a value name the key does not hold, RegistryKey.GetValue returns null rather
                // than throwing.
                return key.GetValue(valueName);
            }
        }
    }
}
