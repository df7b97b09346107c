/*
 * Tests the enemy scaling mod end to end, driving it the way Example.Program does. The static
 * constructor loads the mod once, so all tests share one mod, one EntityManager, one deployment
 * entity and one ModConfig.Config. Each test that spawns first sets the settings it depends on,
 * either by replacing ModConfig.Config.EnemyScaling or by rewriting the file and waiting for the
 * watcher. It then spawns through Program.Spawn so the patched UnitModel.Init runs, and checks
 * stat totals and the captured log lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Example;
using Il2Cpp;
using MelonLoader;
using SharedModConfig;
using Unity.Entities;
using Xunit;

/// <summary>
/// Loads the mod once, as the example does, in a fresh working directory, and spawns through the
/// patched UnitModel.Init. The mod's state is static, so every test is in this one class, and
/// xunit runs them one at a time.
/// </summary>
public class EnemyScalingModTests
{
    private const string ConfigPath = "UserData/SharedModConfig.json";
    /// <summary>
    /// MelonLogger.Msg and Error write to Console.Out and Console.Error, so the mod's messages
    /// collect in these two writers.
    /// </summary>
    private static readonly StringWriter Output = new StringWriter(), Errors = new StringWriter();
    private static readonly TextWriter SyncedOutput = TextWriter.Synchronized(Output), SyncedErrors = TextWriter.Synchronized(Errors);
    private static readonly Entity Deployment;
    private static readonly EntityManager Entities;
    private static readonly MelonMod Mod;
    /// <summary>
    /// The default file is read once, right after loading, because later tests overwrite it.
    /// </summary>
    private static readonly string WrittenAtStart;

    static EnemyScalingModTests()
    {
        // ModConfig resolves "UserData" against the working directory, so a new temporary
        // directory starts with no config file.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(SyncedOutput);
        Console.SetError(SyncedErrors);
        // This is the same order as Main: the world and the deployment entity exist before the mod
        // is loaded, and the console is redirected before loading so the startup line is captured.
        Deployment = Program.CreateWorld();
        Entities = World.DefaultGameObjectInjectionWorld.EntityManager;
        Mod = Program.LoadMod();
        WrittenAtStart = File.ReadAllText(ConfigPath);
    }

    [Fact]
    public void Start_logs_its_line_and_writes_the_default_config()
    {
        Assert.Contains("Enemy Scaling Mod loaded!", Read(SyncedOutput, Output));
        var written = JsonSerializer.Deserialize<ConfigData>(WrittenAtStart).EnemyScaling;
        // These are the property defaults of EnemyScalingSettings, serialized because no file
        // existed yet.
        Assert.Equal((true, false, 1f, 1f, 0.1f, false), (written.Enabled, written.ScaleWithTime, written.HealthMultiplier, written.AbilityCooldownMultiplier, written.TimeScalingFactor, written.ScaleXPWithStats));
        // WriteIndented puts each property on its own line indented by two spaces.
        Assert.Contains("\n  ", WrittenAtStart);
    }

    [Fact]
    public void Reload_logs_the_settings_and_later_spawns_follow_them_until_unload()
    {
        WriteConfig(3f);
        Assert.Contains("Enemy Scaling Mod config reloaded", Read(SyncedOutput, Output));
        Assert.Contains("Health: 3.0x", Read(SyncedOutput, Output));
        // A maximum health of 100 (stat 39) times the reloaded 3 gives 300.
        Assert.Equal(300f, Stat(SpawnEnemy(Program.CreateUnit(Entities, 100, 100)), 39));

        Mod.OnDeinitializeMelon();
        // Only output written after unloading is checked, so the earlier reload message doesn't
        // count.
        var logged = Read(SyncedOutput, Output).Length;
        // WriteConfig still waits for Config to change, so the watcher keeps reloading; the test
        // expects only the mod's log line to stop.
        WriteConfig(4f);
        Assert.DoesNotContain("config reloaded", Read(SyncedOutput, Output).Substring(logged));
    }

    [Fact]
    public void Config_file_that_does_not_parse_is_reported_and_the_old_settings_stay()
    {
        var before = ModConfig.Config;
        // The text is cut off mid-object, so deserializing throws, Load catches it, and Config
        // keeps the same reference.
        File.WriteAllText(ConfigPath, "{ \"EnemyScaling\": ");
        WaitFor(() => Read(SyncedErrors, Errors).Contains("Could not load"));
        Assert.Same(before, ModConfig.Config);
    }

    [Fact]
    public void Enemy_is_scaled_once_on_spawn_and_keeps_its_share_of_health()
    {
        // This replaces the settings on the shared Config object, with no file write or reload.
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings
        {
            HealthMultiplier = 2f, MovementSpeedMultiplier = 2f, DamageMultiplier = 2f, ArmorMultiplier = 2f,
            ProjectileFireRateMultiplier = 2f, AbilityCooldownMultiplier = 2f, ShowDebugMessages = true
        };
        var brute = Program.CreateUnit(Entities, 500, 250, (10, 6), (16, 30), (46, 12), (8, 5), (30, 0.5f), (0, 1));
        Program.Spawn(Entities, new EnemyEntity { name = "Brute" }, brute);

        var health = Entities.GetComponentData<HealthComponent>(brute);
        // Doubling keeps the 250/500 share: 250 becomes 500 out of 1000.
        Assert.Equal((500f, 1000f, 1000f), (health.health, health.maxHealth, health.preHealthCalculated));
        // The stats are speed 6, melee 30, projectile 12, armour 5, fire rate 0.5 and recharge 1,
        // and each one doubles.
        Assert.Equal(new[] { 12f, 60f, 24f, 10f, 1f, 2f }, new[] { 10, 16, 46, 8, 30, 0 }.Select(index => Stat(brute, index)));
        Assert.Contains("[EnemyScaling] Applied scaling to Brute", Read(SyncedOutput, Output));
    }

    [Fact]
    public void Time_since_deployment_raises_every_multiplier()
    {
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { ScaleWithTime = true, TimeScalingFactor = 0.1f, HealthMultiplier = 1.5f };
        SetTime(600);
        var grunt = SpawnEnemy(Program.CreateUnit(Entities, 100, 100, (10, 3)));
        // At 600 s with factor 0.1, every multiplier doubles: health 1.5 × 2 = 3 gives 300, and
        // speed 1 × 2 turns 3 into 6.
        Assert.Equal(300f, Stat(grunt, 39), 3);
        Assert.Equal(6f, Stat(grunt, 10), 3);
    }

    [Fact]
    public void Enemy_that_drops_XP_gets_a_multiplier_from_its_stats_and_the_time()
    {
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { ScaleXPWithStats = true };
        Assert.Equal(1.5f, Stat(SpawnEnemy(UnitDroppingXP(50, 500, 6)), 7), 3);

        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { ScaleWithTime = true, TimeScalingFactor = 0f };
        SetTime(720);
        // Stat-based XP is off and the time factor is 0, yet the test expects 1.5 at 720 s.
        Assert.Equal(1.5f, Stat(SpawnEnemy(UnitDroppingXP(50, 100, 3)), 7), 3);
        // An enemy that drops 0 XP keeps an XP stat of 0.
        Assert.Equal(0f, Stat(SpawnEnemy(UnitDroppingXP(0, 100, 3)), 7));
    }

    [Fact]
    public void Allies_and_enemies_spawned_while_disabled_or_without_config_keep_their_stats()
    {
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { HealthMultiplier = 2f };
        var ally = Program.CreateUnit(Entities, 100, 100);
        // An FEntity that is not an EnemyEntity is left unscaled.
        Program.Spawn(Entities, new FEntity { name = "Ally" }, ally);
        Assert.Equal(100f, Stat(ally, 39));

        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { HealthMultiplier = 2f, Enabled = false };
        Assert.Equal(100f, Stat(SpawnEnemy(Program.CreateUnit(Entities, 100, 100)), 39));

        // This leaves EnemyScaling null on the shared Config until a later test replaces it.
        ModConfig.Config.EnemyScaling = null;
        Assert.Equal(100f, Stat(SpawnEnemy(Program.CreateUnit(Entities, 100, 100)), 39));
        Assert.Contains("Config not available", Read(SyncedErrors, Errors));
    }

    [Fact]
    public void Enemy_without_a_65_stat_buffer_is_reported_and_left_alone()
    {
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { HealthMultiplier = 2f };
        var noBuffer = Entities.CreateEntity();
        Entities.AddComponentData(noBuffer, new HealthComponent { health = 100, maxHealth = 100 });
        SpawnEnemy(noBuffer);
        Assert.Contains("Entity does not have StatValueECS buffer", Read(SyncedErrors, Errors));
        Assert.Equal(100f, Entities.GetComponentData<HealthComponent>(noBuffer).maxHealth);

        var shortBuffer = Entities.CreateEntity();
        var buffer = Entities.AddBuffer<StatValueECS>(shortBuffer);
        // With 64 elements instead of 65, the mod leaves every element at 1.
        for (var i = 0; i < 64; i++) buffer.Add(new StatValueECS { baseValue = 1 });
        SpawnEnemy(shortBuffer);
        Assert.Contains("Stat buffer has incorrect length: 64, expected 65", Read(SyncedErrors, Errors));
        Assert.All(Enumerable.Range(0, 64), index => Assert.Equal(1f, Stat(shortBuffer, index)));
    }

    [Fact]
    public void Multiplier_of_zero_is_never_applied_even_with_time_scaling()
    {
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { ScaleWithTime = true, TimeScalingFactor = 0.1f, HealthMultiplier = 0f };
        SetTime(600);
        var grunt = SpawnEnemy(Program.CreateUnit(Entities, 100, 100, (10, 3)));
        // A health multiplier of 0 leaves health at 100 even though time scaling doubles the
        // speed.
        Assert.Equal(100f, Stat(grunt, 39));
        Assert.Equal(6f, Stat(grunt, 10), 3);
    }

    [Fact]
    public void Base_fire_rate_and_recharge_are_added_only_when_their_scaling_runs_and_armour_always()
    {
        ModConfig.Config.EnemyScaling = new EnemyScalingSettings();
        var plain = SpawnEnemy(Program.CreateUnit(Entities, 100, 100));
        // With every multiplier at 1, an empty unit reads armour 1, fire rate 0 and recharge 0; at
        // 2 they read 2, 0.4 and 2.
        Assert.Equal(new[] { 1f, 0f, 0f }, new[] { 8, 30, 0 }.Select(index => Stat(plain, index)));

        ModConfig.Config.EnemyScaling = new EnemyScalingSettings { ArmorMultiplier = 2f, ProjectileFireRateMultiplier = 2f, AbilityCooldownMultiplier = 2f };
        var scaled = SpawnEnemy(Program.CreateUnit(Entities, 100, 100));
        Assert.Equal(new[] { 2f, 0.4f, 2f }, new[] { 8, 30, 0 }.Select(index => Stat(scaled, index)));
    }

    private static Entity SpawnEnemy(Entity entity)
    {
        // Spawning as an EnemyEntity is what makes the mod scale the unit.
        Program.Spawn(Entities, new EnemyEntity { name = "Enemy" }, entity);
        return entity;
    }

    private static Entity UnitDroppingXP(int dropXP, float maxHealth, float speed)
    {
        // Health starts full, and speed is stat 10.
        var entity = Program.CreateUnit(Entities, maxHealth, maxHealth, (10, speed));
        Entities.AddComponentData(entity, new XPDropConfigComponent { dropXP = dropXP });
        return entity;
    }

    /// <summary>
    /// GetTotalValue applies the modifiers the mod added, not just the base value.
    /// </summary>
    private static float Stat(Entity entity, int index) => Entities.GetBuffer<StatValueECS>(entity)[index].GetTotalValue();

    /// <summary>
    /// This sets the time on the deployment entity made by CreateWorld.
    /// </summary>
    private static void SetTime(float seconds) =>
        Entities.SetComponentData(Deployment, new DeploymentStateComponent { timePassed = seconds });

    /// <summary>
    /// Writes the file in place, as an editor does, and waits until the watcher has reloaded it.
    /// </summary>
    private static void WriteConfig(float healthMultiplier)
    {
        var config = new ConfigData { EnemyScaling = new EnemyScalingSettings { HealthMultiplier = healthMultiplier } };
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config));
        WaitFor(() => ModConfig.Config?.EnemyScaling?.HealthMultiplier == healthMultiplier);
    }

    /// <summary>
    /// Waits up to ten seconds for the condition, then a little longer, so that the watcher's
    /// later events for the same write land before the test goes on.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
        Assert.True(condition());
        // One write can raise several Changed events, and this pause lets them finish before the
        // next step.
        Thread.Sleep(500);
    }

    // The log's writer is synchronised on itself, and the watcher writes from another thread.
    private static string Read(TextWriter synced, StringWriter log)
    {
        // Taking the writer's own lock means a read never overlaps a write from the watcher
        // thread.
        lock (synced) return log.ToString();
    }
}
