// Stand-in de BepInEx 6 (IL2CPP), que le jeu charge : seuls les membres appelés par les perks.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID => guid;
        public string Name => name;
        public string Version => version;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ConfigFile Config { get; }
        public ManualLogSource Log { get; }

        /// <summary>Comme BepInEx : BepInEx/config/&lt;GUID&gt;.cfg et un log au nom du plug-in.</summary>
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            // The path is relative to the working directory here, whereas BepInEx uses its
            // Paths.ConfigPath under the game folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Log = new ManualLogSource(info.Name);
        }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>(T value)
    {
        /// <summary>
        /// Setting Value here does not clamp to the acceptable values, save the file or raise
        /// SettingChanged, unlike BepInEx, whose setter does all three.
        /// </summary>
        public T Value { get; set; } = value;
    }

    public class ConfigDescription(string description, object? acceptableValues = null)
    {
        public string Description => description;
        public object? AcceptableValues => acceptableValues;
    }

    public class AcceptableValueList<T>(params T[] values)
    {
        public T[] AcceptableValues => values;
    }

    /// <summary>Un fichier .cfg : lu à l'ouverture, réécrit à chaque Bind avec toutes les entrées liées.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new();
        private readonly List<(string Section, string Text)> _bound = new();

        public ConfigFile(string path)
        {
            _path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                var eq = line.IndexOf('=');
                if (line.StartsWith('['))
                    section = line.Trim().Trim('[', ']');
                else if (eq > 0 && !line.StartsWith('#'))
                    _read[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out var text))
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (description.AcceptableValues is AcceptableValueList<T> list && !list.AcceptableValues.Contains(value))
                value = list.AcceptableValues[0];

            _bound.Add((section, $"## {description.Description}\n# Défaut : {Str(defaultValue)}\n{key} = {Str(value)}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, string.Concat(_bound.GroupBy(e => e.Section)
                .Select(g => $"[{g.Key}]\n\n{string.Join("\n", g.Select(e => e.Text))}\n")));
            return new ConfigEntry<T>(value);
        }

        private static string? Str(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string name)
    {
        /// <summary>
        /// Lines go straight to the console here, not through BepInEx's log listeners and log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{name}] {data}");
    }
}
