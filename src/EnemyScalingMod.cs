/*
 * Scales up the combat stats and XP rewards of each enemy as it spawns, using multipliers from the
 * shared mod config. A Harmony postfix on UnitModel.Init checks the config and unit type, then
 * passes the unit's ECS entity to ApplyStatScaling. ApplyStatScaling reads the entity's stat
 * buffer, adds multiplicative (and sometimes flat) modifiers through ApplyStatModifierDirect, and
 * keeps the HealthComponent in step with the new max health. It then asks StatManager to refresh
 * the entity. When time scaling is on, GetCurrentSurviveTime supplies the elapsed deployment time
 * from a singleton component. The MelonMod class only loads the config and logs its values on each
 * reload.
 */
using System;
using Il2Cpp;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using HarmonyLib;
using MelonLoader;
using SharedModConfig;
using Object = UnityEngine.Object;

[assembly: MelonInfo(typeof(EnemyScalingMod.EnemyScalingMod), "Enemy Scaling Mod", "1.0.0", "Enemy Scaling Mod developers")]

namespace EnemyScalingMod
{
    /// <summary>
    /// Entry point registered by the MelonInfo attribute. It sets up configuration and reporting
    /// only; the scaling itself runs from the Harmony patch class below.
    /// </summary>
    public class EnemyScalingMod : MelonMod
    {
        /// <summary>
        /// Initializes the shared config before subscribing, so ModConfig.Config is available by
        /// the time enemies spawn and the patch reads it.
        /// </summary>
        public override void OnInitializeMelon()
        {
            MelonLogger.Msg("Enemy Scaling Mod loaded! Enemies will now scale with configurable multipliers.");
            
            // Initialize configuration system
            ModConfig.Initialize();
            ModConfig.OnConfigReloaded += OnConfigReloaded;
        }

        /// <summary>
        /// Removes the handler that was added in OnInitializeMelon, so the static event keeps no
        /// reference to this mod after it unloads.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            // Cleanup event handler
            ModConfig.OnConfigReloaded -= OnConfigReloaded;
        }

        /// <summary>
        /// Only logs the new settings. Scaling reads ModConfig.Config each time a unit spawns, so a
        /// reload affects enemies spawned after it, not ones already scaled.
        /// </summary>
        private static void OnConfigReloaded(ConfigData newConfig)
        {
            var settings = newConfig.EnemyScaling;
            MelonLogger.Msg($"Enemy Scaling Mod config reloaded - Enabled: {settings.Enabled}, ShowDebugMessages: {settings.ShowDebugMessages}");
            
            // The multiplier and scaling details are printed only when the feature is enabled; a
            // disabled config logs just the one summary line.
            if (settings.Enabled)
            {
                MelonLogger.Msg($"  Multipliers:");
                MelonLogger.Msg($"    Health: {settings.HealthMultiplier:F1}x");
                MelonLogger.Msg($"    Damage: {settings.DamageMultiplier:F1}x");
                MelonLogger.Msg($"    Speed: {settings.MovementSpeedMultiplier:F1}x");
                MelonLogger.Msg($"    Armor: {settings.ArmorMultiplier:F1}x");
                MelonLogger.Msg($"    Fire Rate: {settings.ProjectileFireRateMultiplier:F1}x");
                MelonLogger.Msg($"    Ability CD: {settings.AbilityCooldownMultiplier:F1}x");
                
                if (settings.ScaleWithTime)
                {
                    MelonLogger.Msg($"  Time Scaling: Enabled (Factor: {settings.TimeScalingFactor:F2})");
                }
                else
                {
                    MelonLogger.Msg($"  Time Scaling: Disabled");
                }
                
                if (settings.ScaleXPWithStats)
                {
                    MelonLogger.Msg($"  XP Scaling: Stat-based Enabled");
                }
                else
                {
                    MelonLogger.Msg($"  XP Scaling: Stat-based Disabled");
                }
            }
        }
    }

    public static class EnemyScalingPatches
    {
        /// <summary>
        /// Applies every stat change to one enemy entity, in order: health, speed, both damage
        /// stats, armor, fire rate, ability recharge, then XP. Each "before" value is read before
        /// its modifier is added, and each "after" value is read straight after.
        /// StatManager.RefreshAllStatsForEntity runs only at the end, once all modifiers are in the
        /// buffer. Any exception is logged and swallowed, so a failure leaves whatever modifiers
        /// were already added in place.
        /// </summary>
        private static void ApplyStatScaling(EntityManager entityManager, Entity entity, EnemyScalingSettings settings)
        {
            try
            {
                // Entities without the stat buffer are left untouched; the error is logged and
                // nothing else runs.
                if (!entityManager.HasBuffer<StatValueECS>(entity))
                {
                    MelonLogger.Error("Entity does not have StatValueECS buffer");
                    return;
                }

                // Get the stat buffer directly
                var statBuffer = entityManager.GetBuffer<StatValueECS>(entity);
                
                // Verify buffer has expected structure
                if (statBuffer.Length != 65) // STAT_COUNT from reference
                {
                    // A buffer of any other length is rejected before any hard-coded index below
                    // is used, so the fixed indices never read past the end.
                    MelonLogger.Error($"Stat buffer has incorrect length: {statBuffer.Length}, expected 65");
                    return;
                }
                
                // Calculate time-based multiplier if enabled
                float timeMultiplier = 1f;
                if (settings.ScaleWithTime)
                {
                    // Minutes of survival scale linearly. For example, 600 seconds with
                    // TimeScalingFactor 0.1 gives 1 + 10 × 0.1 = 2.0, so a health multiplier of
                    // 1.5 becomes an applied factor of 3.0.
                    var surviveTime = GetCurrentSurviveTime();
                    // Convert seconds to minutes and apply scaling factor
                    timeMultiplier = 1f + ((surviveTime / 60f) * settings.TimeScalingFactor);
                }
                
                // Printed for every scaled enemy, even when time scaling is off and the value is
                // 1.00.
                if (settings.ShowDebugMessages)
                {
                    MelonLogger.Msg($"[EnemyScaling] Time scaling: {timeMultiplier:F2}");
                }
                
                // Apply health scaling - STAT_MAX_HEALTH = 39 (from reference)
                if (settings.HealthMultiplier > 1f || settings.ScaleWithTime)
                {
                    // Each stat applies its modifier only when its multiplier is above 1 or time
                    // scaling is on. The extra check for a positive value keeps a zero or negative
                    // setting from being applied while time scaling is active. Without time
                    // scaling, a multiplier at or below 1 leaves the stat unchanged.
                    if (settings.HealthMultiplier > 0)
                    {
                        // Reads the total before adding the modifier, for the debug log only.
                        var currentMaxHealth = statBuffer[39].GetTotalValue();
                        ApplyStatModifierDirect(statBuffer, 39, StatLogicType.Muliplicative, settings.HealthMultiplier * timeMultiplier);
                        var newMaxHealth = statBuffer[39].GetTotalValue();
                        
                        // Update HealthComponent to match new max health
                        if (entityManager.HasComponent<HealthComponent>(entity))
                        {
                            // Health is rescaled so the fraction of health left stays the same.
                            // For example, 50 of 100 health with a new max of 200 becomes 100 of
                            // 200. A freshly spawned unit at full health stays at full.
                            var healthComp = entityManager.GetComponentData<HealthComponent>(entity);
                            
                            // Calculate how much health should be added (preserve proportional health)
                            float healthPercentage = healthComp.health / healthComp.maxHealth;
                            
                            // Update max health
                            healthComp.maxHealth = newMaxHealth;
                            
                            // Set current health to maintain same percentage
                            healthComp.health = newMaxHealth * healthPercentage;
                            
                            // Also update preHealthCalculated
                            healthComp.preHealthCalculated = newMaxHealth;
                            
                            // HealthComponent is a component value read as a copy, so the changes
                            // count only once it is written back here.
                            entityManager.SetComponentData(entity, healthComp);
                        }
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Health: {currentMaxHealth:F1} -> {newMaxHealth:F1} (multiplier: {settings.HealthMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply MOVEMENT_SPEED scaling - STAT_MOVEMENT_SPEED = 10 (from reference)
                if (settings.MovementSpeedMultiplier > 1f || settings.ScaleWithTime)
                {
                    if (settings.MovementSpeedMultiplier > 0)
                    {
                        var currentSpeed = statBuffer[10].GetTotalValue();
                        ApplyStatModifierDirect(statBuffer, 10, StatLogicType.Muliplicative, settings.MovementSpeedMultiplier * timeMultiplier);
                        var newSpeed = statBuffer[10].GetTotalValue();
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Movement Speed: {currentSpeed:F2} -> {newSpeed:F2} (multiplier: {settings.MovementSpeedMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply melee damage scaling - STAT_PHYSICAL_POWER = 16 (from reference)
                if (settings.DamageMultiplier > 1f || settings.ScaleWithTime)
                {
                    // DamageMultiplier drives two separate stats: the physical power block here
                    // and the spell power block below. Both get the same factor.
                    if (settings.DamageMultiplier > 0)
                    {
                        var currentMeleeDamage = statBuffer[16].GetTotalValue();
                        ApplyStatModifierDirect(statBuffer, 16, StatLogicType.Muliplicative, settings.DamageMultiplier * timeMultiplier);
                        var newMeleeDamage = statBuffer[16].GetTotalValue();
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Melee Damage: {currentMeleeDamage:F1} -> {newMeleeDamage:F1} (multiplier: {settings.DamageMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply projectile damage scaling - STAT_SPELL_POWER = 46 (from reference)
                if (settings.DamageMultiplier > 1f || settings.ScaleWithTime)
                {
                    // Same condition and factor as the melee block, applied to the projectile
                    // damage stat.
                    if (settings.DamageMultiplier > 0)
                    {
                        var currentProjectileDamage = statBuffer[46].GetTotalValue();
                        ApplyStatModifierDirect(statBuffer, 46, StatLogicType.Muliplicative, settings.DamageMultiplier * timeMultiplier);
                        var newProjectileDamage = statBuffer[46].GetTotalValue();
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Projectile Damage: {currentProjectileDamage:F1} -> {newProjectileDamage:F1} (multiplier: {settings.DamageMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply armor scaling - STAT_NORMAL_PHYSICAL_RESISTANCE = 8 (from reference)
                // Get current armor BEFORE any modifications
                var baseArmor = statBuffer[8].GetTotalValue();
                
                // If base armor is 0, add a base value first
                if (baseArmor <= 0f)
                {
                    // Add a base armor value of 1 using Flat type
                    ApplyStatModifierDirect(statBuffer, 8, StatLogicType.Flat, 1f);
                    // Once the stat is no longer zero, this flat point of armor is added whatever
                    // ArmorMultiplier is set to, as long as the enemy was scaled at all. Setting
                    // baseArmor by hand keeps the debug line below showing the value the
                    // multiplier now works on.
                    baseArmor = 1f;
                    
                    if (settings.ShowDebugMessages)
                    {
                        MelonLogger.Msg($"[EnemyScaling] Added base armor: 0 -> 1.0");
                    }
                }
                
                if (settings.ArmorMultiplier > 1f || settings.ScaleWithTime)
                {
                    if (settings.ArmorMultiplier > 0)
                    {
                        ApplyStatModifierDirect(statBuffer, 8, StatLogicType.Muliplicative, settings.ArmorMultiplier * timeMultiplier);
                        var newArmor = statBuffer[8].GetTotalValue();
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Armor: {baseArmor:F1} -> {newArmor:F1} (multiplier: {settings.ArmorMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply projectile fire rate scaling - STAT_PROJECTILE_PER_SECOND = 30 (from reference)
                // Get current fire rate BEFORE any modifications
                var baseFireRate = statBuffer[30].GetTotalValue();
                
                // If base fire rate is 0 (enemies can't shoot), add 0.2 shots per second (1 shot every 5 seconds)
                if (baseFireRate <= 0f)
                {
                    // Only add base fire rate if user has set a multiplier > 1.0
                    if (settings.ProjectileFireRateMultiplier > 1f || settings.ScaleWithTime)
                    {
                        // Unlike armor, the flat fire rate is added only when fire-rate scaling
                        // will also be applied. A config that leaves this multiplier at 1 without
                        // time scaling does not give shooting to enemies that had none.
                        if (settings.ProjectileFireRateMultiplier > 0)
                        {
                            // Add 0.2 shots per second using Flat type (1 shot every 5 seconds = 0.2 shots/sec)
                            ApplyStatModifierDirect(statBuffer, 30, StatLogicType.Flat, 0.2f);
                            // Set by hand so the log below reports the flat value the multiplier
                            // starts from, not the zero read earlier.
                            baseFireRate = 0.2f; // Update baseFireRate for debug message
                            
                            if (settings.ShowDebugMessages)
                            {
                                MelonLogger.Msg($"[EnemyScaling] Added base fire rate: 0 -> 0.2 (1 shot every 5 seconds)");
                            }
                        }
                    }
                }
                
                if (settings.ProjectileFireRateMultiplier > 1f || settings.ScaleWithTime)
                {
                    if (settings.ProjectileFireRateMultiplier > 0)
                    {
                        // With time scaling on, the time factor is also applied here. For example,
                        // ProjectileFireRateMultiplier 1.5 and a time factor of 2.0 give a factor
                        // of 3.0 on the fire rate stat.
                        ApplyStatModifierDirect(statBuffer, 30, StatLogicType.Muliplicative, settings.ProjectileFireRateMultiplier * timeMultiplier);
                        var newFireRate = statBuffer[30].GetTotalValue();
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Projectile Fire Rate: {baseFireRate:F2} -> {newFireRate:F2} (multiplier: {settings.ProjectileFireRateMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply ability recharge speed scaling - STAT_CD_ABILITY_CHARGE_GAIN = 0 (from reference)
                // This stat affects how fast abilities recharge - higher value = faster recharge
                // Get current ability recharge speed BEFORE any modifications
                var baseAbilityRechargeSpeed = statBuffer[0].GetTotalValue();
                
                // If base ability recharge speed is 0, add a base value first
                if (baseAbilityRechargeSpeed <= 0f)
                {
                    // Only add base ability recharge speed if user has set a multiplier > 1.0
                    if (settings.AbilityCooldownMultiplier > 1f || settings.ScaleWithTime)
                    {
                        // Same pattern as fire rate: a flat 1.0 is added only to a zero stat, and
                        // only when the multiplier below will also run.
                        if (settings.AbilityCooldownMultiplier > 0)
                        {
                            // Add 1.0 ability charge gain (normal recharge speed)
                            ApplyStatModifierDirect(statBuffer, 0, StatLogicType.Flat, 1f);
                            baseAbilityRechargeSpeed = 1f;
                            
                            if (settings.ShowDebugMessages)
                            {
                                MelonLogger.Msg($"[EnemyScaling] Added base ability charge gain: 0 -> 1.0 (normal recharge speed)");
                            }
                        }
                    }
                }
                
                // The factor is applied to a recharge-speed stat, so values above 1 make abilities
                // recharge faster even though the setting and the log call it a cooldown.
                if (settings.AbilityCooldownMultiplier > 1f || settings.ScaleWithTime)
                {
                    if (settings.AbilityCooldownMultiplier > 0)
                    {
                        // Higher AbilityRecharge value = faster ability recharge (opposite of cooldown)
                        ApplyStatModifierDirect(statBuffer, 0, StatLogicType.Muliplicative, settings.AbilityCooldownMultiplier * timeMultiplier);
                        var newAbilityRechargeSpeed = statBuffer[0].GetTotalValue();
                        
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Ability Cooldown: {baseAbilityRechargeSpeed:F2} -> {newAbilityRechargeSpeed:F2} (multiplier: {settings.AbilityCooldownMultiplier * timeMultiplier:F2})");
                        }
                    }
                }
                
                // Apply XP drop scaling based on stats and time
                if (settings.ScaleXPWithStats || settings.ScaleWithTime)
                {
                    // Check if enemy has XP drop config component
                    if (entityManager.HasComponent<XPDropConfigComponent>(entity))
                    {
                        // Only dropXP is read from this component; the XP scaling itself goes
                        // through stat 7 in the buffer, and the component is never written back.
                        var xpDropConfig = entityManager.GetComponentData<XPDropConfigComponent>(entity);
                        
                        // Only scale if base XP is positive
                        if (xpDropConfig.dropXP > 0)
                        {
                            // Get current XP multiplier stat
                            var currentXPMultiplier = statBuffer[7].GetTotalValue();
                            
                            // If XP multiplier is 0, add a base value first
                            if (currentXPMultiplier <= 0f)
                            {
                                // A zero XP multiplier would cancel any multiplicative bonus, so
                                // it is raised to a flat 1.0 first.
                                ApplyStatModifierDirect(statBuffer, 7, StatLogicType.Flat, 1f);
                                currentXPMultiplier = 1f;
                                
                                if (settings.ShowDebugMessages)
                                {
                                    MelonLogger.Msg($"[EnemyScaling] Set base XP multiplier: 0 -> 1.0 (base XP: {xpDropConfig.dropXP})");
                                }
                            }
                            
                            // Calculate stat-based XP bonus
                            float statXPBonus = 0f;
                            
                            if (settings.ScaleXPWithStats)
                            {
                                // These reads come after the health and speed modifiers were added
                                // above, so the XP bonus is based on the scaled values. For
                                // example, 300 max health gives a ratio of 3 and (3 − 1) / 4 × 0.3
                                // = +15%. Health of 100 or less gives no bonus.
                                var maxHealth = statBuffer[39].GetTotalValue(); // STAT_MAX_HEALTH
                                var movementSpeed = statBuffer[10].GetTotalValue(); // STAT_MOVEMENT_SPEED
                                
                                // XP bonus based on health (higher health = more XP)
                                float healthRatio = maxHealth / 100f; // Normalize to 100 health = 1.0x
                                float healthXPBonus = Mathf.Clamp01((healthRatio - 1f) / 4f) * 0.3f; // Up to 30% bonus for 500+ health
                                
                                // XP bonus based on speed (faster enemies = more XP)  
                                float speedRatio = movementSpeed / 3f; // Normalize to 3 speed = 1.0x
                                // A speed of 3 or less gives nothing, and 6 or more gives the full
                                // +20%. For example, 4.5 gives (1.5 − 1) × 0.2 = +10%.
                                float speedXPBonus = Mathf.Clamp01(speedRatio - 1f) * 0.2f; // Up to 20% bonus for 6+ speed
                                
                                statXPBonus += healthXPBonus + speedXPBonus;
                                
                                if (settings.ShowDebugMessages)
                                {
                                    MelonLogger.Msg($"[EnemyScaling] XP Stat Scaling: Health={maxHealth:F1} ({healthRatio:F1}x, +{healthXPBonus:P1}), Speed={movementSpeed:F2} ({speedRatio:F1}x, +{speedXPBonus:P1}), Total Stat Bonus={healthXPBonus + speedXPBonus:P1}");
                                }
                            }
                            
                            // Apply time-based XP scaling
                            if (settings.ScaleWithTime)
                            {
                                // Reads the survive time a second time, separate from the value
                                // used for timeMultiplier earlier in this call.
                                var timeMinutes = GetCurrentSurviveTime() / 60f;
                                // Linear up to 24 minutes, then capped. For example, 12 minutes
                                // gives +50% and 30 minutes gives +100%.
                                float timeXPBonus = Mathf.Clamp01(timeMinutes / 24f); // +100% after 24 minutes
                                statXPBonus += timeXPBonus;
                                
                                if (settings.ShowDebugMessages)
                                {
                                    MelonLogger.Msg($"[EnemyScaling] XP Time Scaling: {timeMinutes:F1} minutes (+{timeXPBonus:P1})");
                                }
                            }
                            
                            // The bonuses are added, not multiplied. For example, +15% health,
                            // +10% speed and +50% time give 1.75, applied on top of whatever XP
                            // multiplier the stat already has.
                            float totalXPMultiplier = 1f + statXPBonus;
                            
                            // Apply the calculated XP multiplier
                            ApplyStatModifierDirect(statBuffer, 7, StatLogicType.Muliplicative, totalXPMultiplier);
                            // The final-XP figure in the log below is dropXP times this stat
                            // total. The value is taken before the stat refresh and is reported
                            // only, never written anywhere.
                            var finalXPMultiplier = statBuffer[7].GetTotalValue();
                            
                            if (settings.ShowDebugMessages)
                            {
                                MelonLogger.Msg($"[EnemyScaling] XP Multiplier: {currentXPMultiplier:F2} -> {finalXPMultiplier:F2} (total bonus: +{statXPBonus:P1}, multiplier: {totalXPMultiplier:F2}, final XP: {xpDropConfig.dropXP * finalXPMultiplier:F0})");
                            }
                        }
                        else
                        {
                            if (settings.ShowDebugMessages)
                            {
                                MelonLogger.Msg($"[EnemyScaling] Enemy has no base XP drop (dropXP: {xpDropConfig.dropXP}), skipping XP scaling");
                            }
                        }
                    }
                    else
                    {
                        if (settings.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Enemy has no XPDropConfigComponent, skipping XP scaling");
                        }
                    }
                }

                
                // Call RefreshAllStatsForEntity on the ECS object to update the entity
                Il2Cpp.StatManager.RefreshAllStatsForEntity(entityManager, entity);
                
                // Log final stats if debug messages enabled
                if (settings.ShowDebugMessages)
                {
                    // Read after RefreshAllStatsForEntity, so these show the totals once the game
                    // has recalculated them.
                    var finalHealth = statBuffer[39].GetTotalValue();
                    var finalSpeed = statBuffer[10].GetTotalValue();
                    var finalMeleeDamage = statBuffer[16].GetTotalValue();
                    var finalProjectileDamage = statBuffer[46].GetTotalValue();
                    var finalArmor = statBuffer[8].GetTotalValue();
                    var finalFireRate = statBuffer[30].GetTotalValue();
                    var finalAbilityRechargeSpeed = statBuffer[0].GetTotalValue();
                    
                    MelonLogger.Msg($"[EnemyScaling] Final Stats - Health: {finalHealth:F1}, Speed: {finalSpeed:F2}, Melee: {finalMeleeDamage:F1}, Projectile: {finalProjectileDamage:F1}, Armor: {finalArmor:F1}, Fire Rate: {finalFireRate:F2}, Ability CD: {finalAbilityRechargeSpeed:F2}");
                }
            }
            catch (Exception e)
            {
                // Errors from the whole method end up here, including a failed buffer access or
                // stat refresh.
                MelonLogger.Error($"Error in ApplyStatScaling: {e}");
            }
        }
        
        /// <summary>
        /// Adds one modifier to one stat slot. Every stat change in ApplyStatScaling goes through
        /// here. Errors are logged and swallowed, so the caller goes on to its next stat even if
        /// this one fails.
        /// </summary>
        private static void ApplyStatModifierDirect(DynamicBuffer<StatValueECS> statBuffer, int statIndex, StatLogicType logicType, float value)
        {
            try
            {
                // The index is checked against the actual buffer length, so a bad index is logged
                // and skipped rather than throwing.
                if (statIndex < 0 || statIndex >= statBuffer.Length)
                {
                    MelonLogger.Error($"Invalid stat index: {statIndex}");
                    return;
                }

                // Takes the element out of the buffer; after the modifier is added, the result is
                // written back into the same slot so the buffer holds the updated entry.
                var statValue = statBuffer[statIndex];
                
                var modifier = new StatModifierECS
                {
                    statIndex = statIndex,
                    statLogicType = logicType,
                    value = value
                };

                // The returned value, not the local the call was made on, is what gets stored
                // back.
                statValue = statValue.AddStatModifier(modifier, false);
                statBuffer[statIndex] = statValue;
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Error applying stat modifier (index {statIndex}): {e}");
            }
        }
        
        /// <summary>
        /// Returns DeploymentStateComponent.timePassed, which callers treat as seconds. It returns
        /// 0 when there is no usable world, no matching entity, or an exception, so time scaling
        /// then has no effect.
        /// </summary>
        private static float GetCurrentSurviveTime()
        {
            try
            {
                // Uses the default injection world, not the EntityManager passed to
                // ApplyStatScaling.
                var world = World.DefaultGameObjectInjectionWorld;
                if (world == null || !world.IsCreated) return 0f;

                // A fresh query is built on every call and disposed before the method returns from
                // either of its normal paths.
                var query = world.EntityManager.CreateEntityQuery(new ComponentType[]
                {
                    ComponentType.ReadOnly<DeploymentStateComponent>()
                });

                // No deployment entity, for example outside a run, counts as zero elapsed time.
                if (query.IsEmpty)
                {
                    query.Dispose();
                    return 0f;
                }

                // GetSingleton expects exactly one matching entity; any exception it throws is
                // caught below and turned into 0.
                var comp = query.GetSingleton<DeploymentStateComponent>();
                query.Dispose();
                
                return comp.timePassed;
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Error getting survive time: {e}");
                return 0f;
            }
        }

        // Patch Il2Cpp.UnitModel.Init - called when enemy spawns
        [HarmonyPatch(typeof(Il2Cpp.UnitModel), "Init")]
        public static class UnitModelInitPatches
        {
            /// <summary>
            /// Runs after the game's Init, so the entity and its stat buffer have already been set
            /// up when scaling reads and changes them.
            /// </summary>
            [HarmonyPostfix]
            public static void ApplyEnemyScaling(Il2Cpp.UnitModel __instance, Unity.Mathematics.float3 positionToSpawn)
            {
                try
                {
                    // A missing config is logged once for each spawned unit and skips scaling,
                    // rather than letting the null reach ApplyStatScaling.
                    if (ModConfig.Config?.EnemyScaling == null)
                    {
                        MelonLogger.Error("[EnemyScaling] Config not available - mod may not be properly initialized");
                        return;
                    }

                    // Only scale enemies, not bosses or other unit types
                    var enemyEntity = __instance.UnitEntity as EnemyEntity;
                    // Units whose UnitEntity is not an EnemyEntity are ignored without logging.
                    if (enemyEntity == null) return;
                    
                    // Check configuration for enabled flag
                    if (!ModConfig.Config.EnemyScaling.Enabled) return;

                    // Get EntityManager and entity fields directly
                    var entityManager = __instance._entityManager;
                    // Both values come from UnitModel's own fields and are passed unchanged to
                    // ApplyStatScaling.
                    var entity = __instance._entity;

                    // Scaling runs only for an entity that still exists in this EntityManager;
                    // otherwise the spawn passes with no change and no log.
                    if (entityManager.Exists(entity))
                    {
                        // Passes the settings object live from ModConfig.Config, so each spawn
                        // uses whatever values were loaded most recently.
                        ApplyStatScaling(entityManager, entity, ModConfig.Config.EnemyScaling);
                        
                        if (ModConfig.Config.EnemyScaling.ShowDebugMessages)
                        {
                            MelonLogger.Msg($"[EnemyScaling] Applied scaling to {enemyEntity.name}");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures in the patch itself, so an error here is logged and does
                    // not propagate out of the game's Init call.
                    MelonLogger.Error($"Error applying enemy scaling: {e}");
                }
            }
        }
    }
}
