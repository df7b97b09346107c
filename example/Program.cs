// Plays MelonLoader and the game for the mod, no more: it loads the mod as MelonLoader does, then
// spawns a wave for each line of standard input (the seconds since deployment) and prints each
// unit's stats after the mod has scaled it.
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using Unity.Entities;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var deployment = CreateWorld();
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var mod = LoadMod();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!float.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                {
                    Console.Error.WriteLine($"Not a number of seconds since deployment: {line}");
                    continue;
                }
                entityManager.SetComponentData(deployment, new DeploymentStateComponent { timePassed = seconds });
                SpawnWave(entityManager);
            }
            mod.OnDeinitializeMelon();
        }

        /// <summary>
        /// Makes the default world with the deployment state's entity, which it returns.
        /// </summary>
        public static Entity CreateWorld()
        {
            World.DefaultGameObjectInjectionWorld = new World("Default World");
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var deployment = entityManager.CreateEntity();
            entityManager.AddComponentData(deployment, new DeploymentStateComponent());
            return deployment;
        }

        /// <summary>
        /// As MelonLoader does: the mod that the assembly's MelonInfo names, its Harmony patches,
        /// then OnInitializeMelon.
        /// </summary>
        public static MelonMod LoadMod()
        {
            var assembly = Assembly.Load("EnemyScalingMod");
            var mod = (MelonMod)Activator.CreateInstance(assembly.GetCustomAttribute<MelonInfoAttribute>().ModType);
            new Harmony(assembly.GetName().Name).PatchAll(assembly);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void SpawnWave(EntityManager entityManager)
        {
            var brute = CreateUnit(entityManager, 500, 250, (10, 6), (16, 30), (46, 12), (8, 5), (30, 0.5f), (0, 1));
            entityManager.AddComponentData(brute, new XPDropConfigComponent { dropXP = 50 });
            var wave = new (FEntity Unit, Entity Entity)[]
            {
                (new EnemyEntity { name = "Grunt" }, CreateUnit(entityManager, 100, 100, (10, 3), (16, 10))),
                (new EnemyEntity { name = "Brute" }, brute),
                (new FEntity { name = "Ally" }, CreateUnit(entityManager, 100, 100, (10, 3))),
            };
            foreach (var (unit, entity) in wave)
            {
                Spawn(entityManager, unit, entity);
                var health = entityManager.GetComponentData<HealthComponent>(entity);
                var stats = entityManager.GetBuffer<StatValueECS>(entity);
                Console.WriteLine(FormattableString.Invariant(
                    $"{unit.name}: health {health.health:F1}/{health.maxHealth:F1}, speed {stats[10].GetTotalValue():F2}, melee {stats[16].GetTotalValue():F1}, projectile {stats[46].GetTotalValue():F1}, armour {stats[8].GetTotalValue():F1}, fire rate {stats[30].GetTotalValue():F2}, ability recharge {stats[0].GetTotalValue():F2}, XP {stats[7].GetTotalValue():F2}"));
            }
        }

        /// <summary>
        /// An entity with a HealthComponent and a 65-stat buffer: max health (stat 39) and the given
        /// stats set, every other stat 0.
        /// </summary>
        public static Entity CreateUnit(EntityManager entityManager, float maxHealth, float health, params (int Index, float Value)[] stats)
        {
            var entity = entityManager.CreateEntity();
            entityManager.AddComponentData(entity, new HealthComponent { health = health, maxHealth = maxHealth, preHealthCalculated = maxHealth });
            var buffer = entityManager.AddBuffer<StatValueECS>(entity);
            for (var i = 0; i < 65; i++) buffer.Add(new StatValueECS());
            buffer[39] = new StatValueECS { baseValue = maxHealth };
            foreach (var (index, value) in stats) buffer[index] = new StatValueECS { baseValue = value };
            return entity;
        }

        /// <summary>
        /// Spawns the unit through UnitModel.Init, where the mod's postfix runs.
        /// </summary>
        public static void Spawn(EntityManager entityManager, FEntity unit, Entity entity) =>
            new UnitModel { UnitEntity = unit, _entityManager = entityManager, _entity = entity }.Init(default);
    }
}
