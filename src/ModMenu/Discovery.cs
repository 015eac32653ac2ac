using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ModMenu;

/// A loaded plugin as seen by discovery.
public sealed class PluginRef
{
    public string Name;
    public string? Version;

    /// BepInEx runtime instance, if the plugin has one.
    public object? Instance;

    /// Loaded assembly, if known.
    public Assembly? Assembly;
}

/// One settings file and the name the list shows for it.
public sealed class ModConfig
{
    public string Title;
    public string? Version;
    public ConfigFile File;
}

public sealed class Discovery
{
    public List<ModConfig> Mods;

    /// Files in the config directory that no ConfigFile object claims.
    public List<string> OrphanFiles;
}

/// Finds every ConfigFile the loaded plugins hold, through their instances and through
/// static fields in their assemblies.
///
/// Both walks cross assembly boundaries, so they are guarded per type and per member: one
/// type whose static initialiser throws costs its own config, never every mod's.
public static class ConfigSources
{
    private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public static Discovery Discover(
        IEnumerable<PluginRef> plugins,
        ConfigFile? core,
        string configDir,
        Action<string> warn)
    {
        // Sorting by name makes the first-holder rule deterministic, so a shared file goes to the
        // alphabetically first plugin regardless of load order.
        List<PluginRef> ordered = [.. plugins.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)];

        // Each file belongs to the first plugin found holding it.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new Dictionary<PluginRef, List<ConfigFile>>();
        foreach (PluginRef p in ordered)
        {
            found[p] = [];
        }

        if (core is not null)
        {
            // The core file is claimed before any scan, so a plugin that holds a reference to it
            // never lists it as its own.
            claimed.Add(Path.GetFullPath(core.ConfigFilePath));
        }

        void Attach(PluginRef plugin, ConfigFile? file)
        {
            // Full paths compared case-insensitively, so two ConfigFile objects for the same file
            // count once.
            if (file is not null && claimed.Add(Path.GetFullPath(file.ConfigFilePath)))
            {
                found[plugin].Add(file);
            }
        }

        // One failing scan loses only that plugin's remaining files from this walk; files already
        // attached stay.
        void Scan(PluginRef plugin, Func<List<ConfigFile>> scan)
        {
            try
            {
                foreach (ConfigFile file in scan())
                {
                    Attach(plugin, file);
                }
            }
            catch (Exception e)
            {
                warn($"Skipped part of {plugin.Name}: {e.Message}");
            }
        }

        // Instance fields run before static fields, so a file reachable both ways is found first
        // through the instance.
        foreach (PluginRef p in ordered.Where(p => p.Instance is not null))
        {
            Scan(p, () => InstanceConfigs(p.Instance!, warn));
        }

        foreach (PluginRef p in ordered.Where(p => p.Assembly is not null))
        {
            Scan(p, () => StaticConfigs(p.Assembly!, warn));
        }

        var mods = new List<ModConfig>();
        foreach (PluginRef p in ordered)
        {
            // Files with no bound entries are hidden, but they stay claimed and so never appear as
            // orphans either.
            var owned = found[p].Where(f => f.Count > 0).ToList();
            for (var n = 0; n < owned.Count; n++)
            {
                mods.Add(new ModConfig
                {
                    Title = n == 0 ? p.Name : $"{p.Name} ({Path.GetFileName(owned[n].ConfigFilePath)})",
                    Version = p.Version,
                    File = owned[n],
                });
            }
        }

        if (core is not null && core.Count > 0)
        {
            mods.Add(new ModConfig
            {
                Title = "BepInEx",
                Version = typeof(ConfigFile).Assembly.GetName().Version?.ToString(),
                File = core,
            });
        }

        // Walks subdirectories too; a missing config directory yields no orphans rather than
        // throwing.
        List<string> orphans = Directory.Exists(configDir)
            ? [.. Directory
                .EnumerateFiles(configDir, "*", SearchOption.AllDirectories)
                .Where(f => !claimed.Contains(Path.GetFullPath(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)]
            : [];

        return new Discovery { Mods = mods, OrphanFiles = orphans };
    }

    /// The ConfigFile objects held in the plugin instance's own fields and readable,
    /// non-indexed properties, including those declared on its base types.
    private static List<ConfigFile> InstanceConfigs(object instance, Action<string> warn)
    {
        var files = new List<ConfigFile>();
        Type? type = instance.GetType();
        // DeclaredOnly plus walking BaseType reaches private fields of base classes, which a
        // single flattened lookup would miss.
        while (type is not null)
        {
            foreach (FieldInfo field in Guarded(type, () =>
                type.GetFields(AnyInstance), warn))
            {
                if (Is(field, () => field.FieldType == typeof(ConfigFile), warn)
                    && Read(() => field.GetValue(instance), field, warn) is ConfigFile file)
                {
                    files.Add(file);
                }
            }

            foreach (PropertyInfo property in Guarded(type, () =>
                type.GetProperties(AnyInstance), warn))
            {
                if (Is(property, () =>
                        property.PropertyType == typeof(ConfigFile) && property.CanRead
                        && property.GetIndexParameters().Length == 0, warn)
                    && Read(() => property.GetValue(instance), property, warn) is ConfigFile file)
                {
                    files.Add(file);
                }
            }

            type = type.BaseType;
        }

        return files;
    }

    /// Every ConfigFile held in a static field of any non-generic type in the plugin's
    /// assembly. Types that fail to load are skipped.
    private static List<ConfigFile> StaticConfigs(Assembly assembly, Action<string> warn)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException loadError)
        {
            // Types that failed to load come back as null entries and are dropped; the rest are
            // still scanned.
            types = [.. loadError.Types.Where(t => t is not null)!];
        }

        var files = new List<ConfigFile>();
        foreach (Type type in types)
        {
            // Open generic types are skipped because reading their static fields throws.
            if (!Is(type, () => !type.ContainsGenericParameters, warn))
            {
                continue;
            }

            foreach (FieldInfo field in Guarded(type, () => type.GetFields(AnyStatic), warn))
            {
                if (Is(field, () => field.FieldType == typeof(ConfigFile), warn)
                    && Read(() => field.GetValue(null), field, warn) is ConfigFile file)
                {
                    files.Add(file);
                }
            }
        }

        return files;
    }

    /// One type's members, or nothing if the type cannot even be inspected.
    private static T[] Guarded<T>(Type type, Func<T[]> get, Action<string> warn)
    {
        try
        {
            return get();
        }
        catch (Exception e)
        {
            warn($"Skipped {type.FullName}: {e.Message}");
            return [];
        }
    }

    /// A predicate on a member; a member it cannot inspect is skipped.
    private static bool Is(MemberInfo member, Func<bool> check, Action<string> warn)
    {
        try
        {
            return check();
        }
        catch (Exception e)
        {
            warn($"Skipped {member.DeclaringType?.FullName}.{member.Name}: {e.Message}");
            return false;
        }
    }

    /// Reading a static member can run its type's static initialiser. Logged, because a
    /// plugin whose config we could never read is invisible otherwise.
    private static object? Read(Func<object?> get, MemberInfo member, Action<string> warn)
    {
        try
        {
            return get();
        }
        catch (Exception e)
        {
            // Reflection wraps a throwing initialiser twice, first in an invocation exception and
            // then a type-initialisation one, so the innermost message names the real cause.
            warn($"Cannot read {member.DeclaringType?.FullName}.{member.Name}: {e.InnerException?.InnerException?.Message ?? e.InnerException?.Message ?? e.Message}");
            return null;
        }
    }
}
