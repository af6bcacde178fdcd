// Stand-in for BepInEx, the mod loader that runs inside the game: the plugin types src/ calls, and
// a program that does the loader's part from a game folder: patchers first, then plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }

    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }
}

public abstract class BaseUnityPlugin
{
}

static class Loader
{
    /// <summary>
    /// Usage: BepInEx &lt;game folder&gt;. Loads BepInEx/patchers, then BepInEx/plugins.
    /// </summary>
    static void Main(string[] args)
    {
        string bepInEx = Path.Combine(args[0], "BepInEx");

        // A patcher is a public static class with TargetDLLs and Patch(AssemblyDefinition).
        List<Type> patchers = Load(Path.Combine(bepInEx, "patchers")).SelectMany(dll => dll.GetExportedTypes())
            .Where(type => type.IsAbstract && type.IsSealed && type.GetProperty("TargetDLLs") != null &&
                type.GetMethod("Patch", new[] { typeof(AssemblyDefinition) }) != null).ToList();
        foreach (Type patcher in patchers)
        {
            foreach (string name in (IEnumerable<string>)patcher.GetProperty("TargetDLLs").GetValue(null))
            {
                using AssemblyDefinition assembly =
                    AssemblyDefinition.ReadAssembly(Path.Combine(args[0], "valheim_Data", "Managed", name));
                patcher.GetMethod("Patch").Invoke(null, new object[] { assembly });
            }
        }
        foreach (Type patcher in patchers)
        {
            patcher.GetMethod("Finish", Type.EmptyTypes)?.Invoke(null, null);
        }

        // Plugins load one DLL at a time, so a mod that loads later is seen by those before it.
        foreach (Assembly dll in Load(Path.Combine(bepInEx, "plugins")))
        {
            foreach (Type type in dll.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin))))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null)
                {
                    continue;
                }
                Console.WriteLine($"Loading [{info.Name} {info.Version}]");
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(Activator.CreateInstance(type), null);
            }
        }
    }

    // The DLLs in a folder and its subfolders, in a fixed order, each loaded only when reached.
    static IEnumerable<Assembly> Load(string folder) => Directory.Exists(folder)
        ? Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
            .Select(Assembly.LoadFrom)
        : Enumerable.Empty<Assembly>();
}
