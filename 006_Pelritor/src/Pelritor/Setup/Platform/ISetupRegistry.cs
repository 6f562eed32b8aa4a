using Microsoft.Win32;
using System.Collections.Generic;

namespace Pelritor.Setup.Platform
{
    /// <summary>Which hive an entry belongs in - machine-wide, or the signed-in user's.</summary>
    public enum Hive
    {
        /// <summary>HKEY_LOCAL_MACHINE.</summary>
        LocalMachine,
        /// <summary>HKEY_CURRENT_USER.</summary>
        CurrentUser,
    }

    /// <summary>The registry as the setup reads and writes it.</summary>
    public interface ISetupRegistry
    {
        /// <summary>Whether a key is there at all.</summary>
        bool KeyExists(Hive hive, string key);

        /// <summary>A value and what it is.</summary>
        RegistryEntry Get(Hive hive, string key, string name);

        /// <summary>The names of every value on a key.</summary>
        IReadOnlyList<string> ValueNames(Hive hive, string key);

        /// <summary>
        /// When expandable is true, the string is stored as a kind that expands environment
        /// variables when read.
        /// </summary>
        void SetString(Hive hive, string key, string name, string value, bool expandable = false);
        /// <summary>
        /// Numbers are stored as 32-bit values.
        /// </summary>
        void SetNumber(Hive hive, string key, string name, int value);
        /// <summary>
        /// DeleteValue removes one named value and leaves the key; DeleteKey removes the key
        /// itself.
        /// </summary>
        void DeleteValue(Hive hive, string key, string name);
        void DeleteKey(Hive hive, string key);
    }
}
