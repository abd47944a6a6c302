using System.Collections.Generic;
using System.IO;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>Keeps the mod's categories in their own file, ActuallyWorkingEmployees.cfg, and saves it after a change.</summary>
    internal static class OptionsFile
    {
        internal static string Path => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "ActuallyWorkingEmployees.cfg");

        static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        internal static void Attach(IEnumerable<MelonPreferences_Category> categories)
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            foreach (var c in categories)
            {
                c.SetFilePath(Path);
                _categories.Add(c);
            }
            Save();
        }

        /// <summary>Writes the file now, so a changed value is read back on the next start.</summary>
        internal static void Save()
        {
            if (_categories.Count > 0) _categories[0].SaveToFile();
        }
    }
}
