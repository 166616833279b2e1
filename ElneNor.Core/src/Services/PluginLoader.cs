/*
 * Loads sensor providers from every DLL in an ElneNor plugins folder under the user's application
 * data. It creates each concrete class that implements ISensorProvider, and returns the instances
 * with display labels.
 */
using System.IO;
using System.Reflection;
using ElneNor.Core.Sensors;
namespace ElneNor.Core.Services
{
    public static class PluginLoader
    {
        public static string PluginDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneNor", "plugins");
        public static IReadOnlyList<ISensorProvider> LoadAll(out List<string> loadedNames)
        {
            loadedNames = new List<string>();
            var result = new List<ISensorProvider>();
            // If the folder can't be created or listed, an empty list is returned.
            try
            {
                Directory.CreateDirectory(PluginDirectory);
                foreach (var dll in Directory.GetFiles(PluginDirectory, "*.dll"))
                {
                    try
                    {
                        var asm = Assembly.LoadFrom(dll);
                        foreach (var type in asm.GetTypes())
                        {
                            if (!typeof(ISensorProvider).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface) continue;
                            // CreateInstance needs a public parameterless constructor. Any
                            // exception skips the rest of that DLL, but providers already added
                            // from it stay.
                            if (Activator.CreateInstance(type) is ISensorProvider provider)
                            {
                                result.Add(provider);
                                // Labels give the provider's Name, then the DLL file name in
                                // parentheses.
                                loadedNames.Add(provider.Name + " (" + Path.GetFileName(dll) + ")");
                            }
                        }
                    }
                    catch { /* skip bad plugin */ }
                }
            }
            catch { }
            return result;
        }
    }
}
