using System;
using System.IO;
using System.Text.Json;
using MelonLoader;

namespace SharedModConfig
{
    public class EnemyScalingSettings
    {
        public bool Enabled { get; set; } = true;
        public bool ShowDebugMessages { get; set; }
        public float HealthMultiplier { get; set; } = 1f;
        public float DamageMultiplier { get; set; } = 1f;
        public float MovementSpeedMultiplier { get; set; } = 1f;
        public float ArmorMultiplier { get; set; } = 1f;
        public float ProjectileFireRateMultiplier { get; set; } = 1f;
        public float AbilityCooldownMultiplier { get; set; } = 1f;
        public bool ScaleWithTime { get; set; }
        public float TimeScalingFactor { get; set; } = 0.1f;
        public bool ScaleXPWithStats { get; set; }
    }

    public class ConfigData
    {
        public EnemyScalingSettings EnemyScaling { get; set; } = new EnemyScalingSettings();
    }

    /// <summary>
    /// Loads UserData/SharedModConfig.json under the working directory (MelonLoader's UserData
    /// folder beside the game) and reloads it whenever the file changes.
    /// </summary>
    public static class ModConfig
    {
        private const string FileName = "SharedModConfig.json";
        private static FileSystemWatcher watcher;

        public static ConfigData Config { get; private set; }

        public static event Action<ConfigData> OnConfigReloaded;

        public static void Initialize()
        {
            var directory = Path.GetFullPath("UserData");
            var path = Path.Combine(directory, FileName);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(directory);
                File.WriteAllText(path, JsonSerializer.Serialize(new ConfigData(), new JsonSerializerOptions { WriteIndented = true }));
            }
            Load(path);

            // An editor saves either in place (Changed) or by renaming a new file over the old one.
            watcher = new FileSystemWatcher(directory, FileName);
            watcher.Changed += Reload;
            watcher.Renamed += Reload;
            watcher.EnableRaisingEvents = true;
        }

        private static void Reload(object sender, FileSystemEventArgs e)
        {
            if (Load(e.FullPath)) OnConfigReloaded?.Invoke(Config);
        }

        /// <summary>
        /// A file that can't be read or parsed is reported, and Config stays as it was.
        /// </summary>
        private static bool Load(string path)
        {
            try
            {
                Config = JsonSerializer.Deserialize<ConfigData>(File.ReadAllText(path));
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Could not load {path}: {e.Message}");
                return false;
            }
        }
    }
}
