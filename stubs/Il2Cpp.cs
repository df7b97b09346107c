// Stand-in for the game's Il2Cpp types: plain classes and components, just what the mod, the
// example and the tests use. The game itself is not here.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;

namespace Il2Cpp
{
    public class FEntity : UnityEngine.Object
    {
    }

    public class EnemyEntity : FEntity
    {
    }

    public class UnitModel
    {
        public FEntity UnitEntity;
        public EntityManager _entityManager;
        public Entity _entity;

        // The game sets the unit up here; the stand-in's units come ready made, so it has nothing to
        // do. NoInlining keeps every call going through the method, where the mod's postfix sits.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(float3 positionToSpawn)
        {
        }
    }

    public enum StatLogicType
    {
        Flat,
        Muliplicative
    }

    public struct StatModifierECS
    {
        public int statIndex;
        public StatLogicType statLogicType;
        public float value;
    }

    /// <summary>
    /// One stat of a unit: (base + the Flat modifiers) x the product of the Muliplicative ones.
    /// </summary>
    public struct StatValueECS
    {
        public float baseValue;
        private StatModifierECS[] modifiers;

        /// <summary>
        /// Returns this element with the modifier added; the element itself is left as it was. The
        /// stand-in totals on read, so it has no use for the second argument.
        /// </summary>
        public StatValueECS AddStatModifier(StatModifierECS modifier, bool recalculate)
        {
            var changed = this;
            changed.modifiers = (modifiers ?? Array.Empty<StatModifierECS>()).Append(modifier).ToArray();
            return changed;
        }

        public float GetTotalValue()
        {
            float flat = baseValue, product = 1f;
            foreach (var modifier in modifiers ?? Array.Empty<StatModifierECS>())
            {
                if (modifier.statLogicType == StatLogicType.Flat) flat += modifier.value;
                else product *= modifier.value;
            }
            return flat * product;
        }
    }

    public struct HealthComponent
    {
        public float health;
        public float maxHealth;
        public float preHealthCalculated;
    }

    public struct XPDropConfigComponent
    {
        public int dropXP;
    }

    public struct DeploymentStateComponent
    {
        public float timePassed;
    }

    public static class StatManager
    {
        // The game recomputes what it derives from a unit's stats here. The stand-in derives nothing:
        // every total is computed when it is read.
        public static void RefreshAllStatsForEntity(EntityManager entityManager, Entity entity)
        {
        }
    }
}
