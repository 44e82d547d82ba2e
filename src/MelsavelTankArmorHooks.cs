/*
 * Hooks the game's HealthHandler.TakeDamage and Explosion.Explode through Harmony to replace, cap
 * or cancel damage dealt to Melsavel tanks and to the two newer AT guns. The damage comes from
 * per-matchup hit-count tables and fixed shell values. ExplosionPrefix records each damaging blast
 * in a short-lived list. DamagePrefixGameRules398 later uses that list to tie ownerless damage to
 * a shooter and to suppress splash that follows a shell. Death blasts of destroyed Melsavel tanks
 * are recorded so that nearby living Melsavel tanks take no damage from them, and
 * ExplosionPostfix169 writes back the velocities those tanks had before Explode. Install must run
 * before any hook fires; all state is static and timed by Time.time, and nested TakeDamage calls
 * made from here are flagged by static booleans so the prefix passes them through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    /// <summary>
    /// Harmony hooks on damage and explosions for Melsavel tanks and AT guns. All state is static,
    /// and every timing window is in Time.time seconds.
    /// </summary>
    internal static class MelsavelTankArmorHooks
    {
        // * TankDeathBlastSentinel-v169: a destroyed Melsavel tank's own death blast must not damage nearby Melsavel tanks.
        private sealed class TankDeathBlast168
        {
            public Unit DestroyedTank;
            public Vector3 Point;
            /// <summary>
            /// Stored as at least 0.1 by RecordTankDeathExplosion168; IsProtectedFromDeathBlast168
            /// adds HullClearance to it to form the protected zone.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Time.time when the blast was recorded; PruneTankDeathBlasts168 drops the entry once
            /// it is older than DeathBlastCallbackWindow168.
            /// </summary>
            public float Time;
        }
        /// <summary>
        /// A Melsavel tank seen dead, with the position it was at, so an ownerless explosion
        /// shortly afterwards can be tied to the wreck even if the blast carries no owner.
        /// </summary>
        private sealed class RecentlyDestroyedTank168
        {
            public Unit Tank;
            public Vector3 Point;
            public float Time;
        }
        /// <summary>
        /// A tank that has just taken a hit large enough to kill it, recorded before the game marks
        /// it dead, so a death blast fired during that same damage call can still be matched to it.
        /// </summary>
        private sealed class ImpendingTankDeath169
        {
            public Unit Tank;
            public Vector3 Point;
            public float Time;
        }
        /// <summary>
        /// Velocity and angular velocity of one non-kinematic Rigidbody, captured before Explode
        /// runs and written back by ExplosionPostfix169.
        /// </summary>
        private sealed class TankRigidMotion169
        {
            public Rigidbody Body;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;
        }
        /// <summary>
        /// The list capacity is only an initial size; each add site below caps the list at 24
        /// entries by removing index 0, the oldest, since entries are appended in time order.
        /// </summary>
        private static readonly List<TankDeathBlast168> TankDeathBlasts168 = new List<TankDeathBlast168>(12);
        private static readonly List<RecentlyDestroyedTank168> DestroyedTanks168 = new List<RecentlyDestroyedTank168>(16);
        private static readonly List<ImpendingTankDeath169> ImpendingDeaths169 = new List<ImpendingTankDeath169>(20);
        /// <summary>
        /// Death blast records older than this are pruned, so protection of nearby Melsavel tanks
        /// lasts at most 0.28 s after the Explode call that recorded it.
        /// </summary>
        private const float DeathBlastCallbackWindow168 = 0.28f;
        /// <summary>
        /// This and the next three fields each hold the earliest Time.time at which their log line
        /// may print again; they only limit log volume.
        /// </summary>
        private static float nextDeathTimingLog169;
        private static float nextExplosionProbeLog169;
        private static float nextDeathBlastLog168;
        private static float nextDeathBlastBlockedLog168;
        /// <summary>
        /// Lifetime of RecentBlasts entries and of RecentlyDestroyedTank168 records; readers ignore
        /// or prune anything older.
        /// </summary>
        private const float BlastLifetimeSeconds = 0.45f;
        /// <summary>
        /// Added to a blast radius in every containment test here, so a unit whose reference point
        /// lies up to 3.5 m beyond the radius still counts as covered.
        /// </summary>
        private const float HullClearance = 3.50f;
        /// <summary>
        /// A side shot that triggers the ammo rack has its replaced shell damage multiplied by
        /// this.
        /// </summary>
        private const float AmmoRackMultiplier0931240 = 4f;
        /// <summary>
        /// Direct impacts and pending ammo-rack hits must be matched within 0.22 s or they are
        /// discarded.
        /// </summary>
        private const float AmmoRackEventWindow0931240 = 0.22f;
        /// <summary>
        /// Set only while ResolvePendingAmmoRackFromBlast0931240 calls TakeDamage;
        /// DamagePrefixGameRules398 then lets the bonus through and DamagePrefix marks it a side
        /// hit.
        /// </summary>
        private static bool applyingAmmoRackBonus0931240;
        /// <summary>
        /// Set only while ApplyInfantryATImpact204 calls TakeDamage, so the prefix passes that
        /// amount through instead of replacing it.
        /// </summary>
        private static bool applyingInfantryAT204;
        /// <summary>
        /// Next Time.time at which CleanupDeadAmmoRacks146 sweeps both progress dictionaries.
        /// </summary>
        private static float nextAmmoRackCleanup146;
        /// <summary>
        /// A second shell from the same shooter on the same victim within this many seconds is
        /// cancelled instead of applied again.
        /// </summary>
        private const float ShellHitCooldown = 0.65f;
        /// <summary>
        /// An unattributed blast hit on a victim within this many seconds of the previous one is
        /// cancelled.
        /// </summary>
        private const float UnattributedBlastCooldown = 0.35f;
        /// <summary>
        /// Upper bound on the damage one unattributed blast may deal to a Melsavel tank.
        /// </summary>
        private const float UnattributedBlastMaxDamage = 400f;
        /// <summary>
        /// Created by Install only after both target methods are found; it stays null when
        /// installation bails out.
        /// </summary>
        private static Harmony armorHarmony;
        /// <summary>
        /// Set before patching is attempted, so Install runs its body at most once even when it
        /// fails.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// Next Time.time for the dead-pair sweep of ShotCountRolls160 and
        /// PantherKv2HitProgress160.
        /// </summary>
        private static float nextShotRollCleanup160;
        /// <summary>
        /// Next Time.time for the dead-pair sweep of the three ShotRoll421 tables.
        /// </summary>
        private static float nextRollCleanup421;
        /// <summary>
        /// Multiplier for small-arms hits on the halftrack: a 100 HP bullet becomes 10 HP.
        /// </summary>
        private const float HalftrackBulletMultiplier09312112 = 0.1f;
        /// <summary>
        /// Hits on the halftrack of this size or more are never treated as small arms.
        /// </summary>
        private const float HalftrackSmallArmsCeiling09312112 = 240f;
        /// <summary>
        /// Rate limit for the halftrack armor log, at most once every 2 s.
        /// </summary>
        private static float nextHalftrackArmorNotice09312112;

        /// <summary>
        /// Records a Melsavel tank as dying when this hit would leave it within 0.05 HP of zero or
        /// below. Example: health 300 and amount 299.96 gives 300 &gt; 300.01 false, so it is
        /// recorded; amount 299.9 gives 300 &gt; 299.95 true and nothing is recorded.
        /// </summary>
        private static void NoteLethalHit169(Unit tank, float amount)
        {
            if (tank == null || !IsMelsavelTank(tank) || tank.data == null || tank.data.Dead || amount <= 0f ||
                tank.data.health > amount + 0.05f)
            {
                return;
            }
            float now = Time.time;
            // Pruning first removes entries older than 0.5 s, so stale records do not take up
            // slots under the 24-entry cap below.
            PruneTankDeathBlasts168(now);
            ImpendingDeaths169.Add(new ImpendingTankDeath169
            {
                Tank = tank,
                Point = TankLocation168(tank),
                Time = now
            });
            // Appends keep the list in time order, so removing index 0 discards the oldest noted
            // death.
            if (ImpendingDeaths169.Count > 24)
            {
                ImpendingDeaths169.RemoveAt(0);
            }
            // Limits this log line to once every 0.25 s however many lethal hits arrive.
            if (now >= nextDeathTimingLog169)
            {
                nextDeathTimingLog169 = now + 0.25f;
                Debug.Log("[MelsavelDeathBlast-v169] Lethal damage recognized before tank death effect; awaiting native blast.");
            }
        }

        /// <summary>
        /// An explosion whose owner is a living Melsavel tank is that tank's shell and never a death
        /// blast. Otherwise a tank noted as dying within the last 0.40 s and within 6 m is
        /// preferred. Failing that, any dead Melsavel tank within 6 m matches, however long ago it
        /// died.
        /// </summary>
        private static Unit FindDyingTankAt169(Unit owner, Vector3 point, float now)
        {
            if (owner != null && IsMelsavelTank(owner) && owner.data != null && !owner.data.Dead)
            {
                return null;
            }
            // Scans newest first, so the most recently noted death within 6 m wins (36 is 6
            // squared); entries older than 0.40 s or stamped later than now are skipped.
            for (int i = ImpendingDeaths169.Count - 1; i >= 0; i--)
            {
                var impending = ImpendingDeaths169[i];
                if (now - impending.Time > 0.40f || now < impending.Time)
                {
                    continue;
                }
                if ((point - impending.Point).sqrMagnitude <= 36f)
                {
                    return impending.Tank;
                }
            }

            // The roster scan has no time limit, and the first dead tank within 6 m in roster
            // order is returned.
            foreach (Unit tank in MelsavelUnitRoster.All())
            {
                if (!IsDestroyedMelsavelTank168(tank))
                {
                    continue;
                }
                if ((point - TankLocation168(tank)).sqrMagnitude <= 36f)
                {
                    return tank;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every non-kinematic Rigidbody, inactive children included, of the living
        /// Melsavel tanks near a death blast, for ExplosionPostfix169 to restore. Example: radius 8
        /// searches 11.5 m; radius 0.1 searches 3.6 m; radius 150 is clamped to 40 m.
        /// </summary>
        private static List<TankRigidMotion169> SnapshotNearbyTankMotion169(
            Unit destroyed, Vector3 position, float range)
        {
            // A new list per call; it becomes the Harmony __state handed to ExplosionPostfix169
            // for this one Explode call.
            var bodies = new List<TankRigidMotion169>();
            float clampedRange = Mathf.Clamp(range + HullClearance, 3f, 40f);
            float rangeSq = clampedRange * clampedRange;

            foreach (Unit tank in MelsavelUnitRoster.All())
            {
                // Only living Melsavel tanks other than the destroyed one are restored. The wreck
                // itself keeps whatever push the blast gives it.
                if (tank == null || tank == destroyed || !IsMelsavelTank(tank) || tank.data == null ||
                    tank.data.Dead || (TankLocation168(tank) - position).sqrMagnitude > rangeSq)
                {
                    continue;
                }
                // The true argument includes inactive children, so bodies on disabled parts are
                // captured as well.
                Rigidbody[] rigidbodies = tank.GetComponentsInChildren<Rigidbody>(true);
                for (int j = 0; j < rigidbodies.Length; j++)
                {
                    Rigidbody body = rigidbodies[j];
                    // Kinematic bodies are not moved by forces, so there is nothing to restore on
                    // them.
                    if (body != null && !body.isKinematic)
                    {
                        bodies.Add(new TankRigidMotion169
                        {
                            Body = body,
                            Velocity = body.velocity,
                            AngularVelocity = body.angularVelocity
                        });
                    }
                }
            }
            return bodies;
        }

        // * TankDeathBlastVisualPhysics-v169:
        // VFX and force execute in the original Explode method. Disable neither. Afterwards restore
        // the velocity that nearby Melsavel tank Rigidbodies had before the force was applied.
        private static void ExplosionPostfix169(List<TankRigidMotion169> __state)
        {
            // __state is null whenever the prefix found no death blast, returned early, or threw
            // before assigning it.
            if (__state == null)
            {
                return;
            }

            for (int i = 0; i < __state.Count; i++)
            {
                TankRigidMotion169 item = __state[i];
                // A body may have been destroyed or made kinematic during Explode; either case is
                // skipped.
                if (item.Body == null || item.Body.isKinematic)
                {
                    continue;
                }
                // Setting velocity directly overwrites whatever push Explode just added, while the
                // visual effect of the blast is left alone.
                item.Body.velocity = item.Velocity;
                item.Body.angularVelocity = item.AngularVelocity;
            }
        }

        /// <summary>
        /// Position used for every distance test on tanks: the main rig when it exists, otherwise
        /// the unit transform. Any exception while reading data falls back to the transform, and a
        /// null unit gives the origin.
        /// </summary>
        private static Vector3 TankLocation168(Unit tank)
        {
            if (tank == null) return Vector3.zero;
            try
            {
                if (tank.data != null && tank.data.mainRig != null)
                    return tank.data.mainRig.position;
            }
            catch (Exception) { }
            return tank.transform.position;
        }

        private static bool IsDestroyedMelsavelTank168(Unit tank)
        {
            return tank != null && IsMelsavelTank(tank) && tank.data != null && tank.data.Dead;
        }

        /// <summary>
        /// Drops entries from the three death-tracking lists that are older than their own window
        /// (0.28 s, 0.45 s and 0.50 s) or stamped later than now; each loop runs backwards so
        /// RemoveAt does not skip elements.
        /// </summary>
        private static void PruneTankDeathBlasts168(float now)
        {
            for (int i = TankDeathBlasts168.Count - 1; i >= 0; i--)
            {
                if (now < TankDeathBlasts168[i].Time || now - TankDeathBlasts168[i].Time > DeathBlastCallbackWindow168)
                {
                    TankDeathBlasts168.RemoveAt(i);
                }
            }
            for (int i = DestroyedTanks168.Count - 1; i >= 0; i--)
            {
                if (now < DestroyedTanks168[i].Time || now - DestroyedTanks168[i].Time > BlastLifetimeSeconds)
                {
                    DestroyedTanks168.RemoveAt(i);
                }
            }
            for (int i = ImpendingDeaths169.Count - 1; i >= 0; i--)
            {
                if (now < ImpendingDeaths169[i].Time || now - ImpendingDeaths169[i].Time > 0.50f)
                {
                    ImpendingDeaths169.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Records where a Melsavel tank lies as a wreck, stamped with the current time; any other
        /// unit is ignored. The same tank may be recorded many times, each record in its own slot.
        /// </summary>
        internal static void NoteDestroyedTank168(Unit tank)
        {
            if (tank == null || !IsMelsavelTank(tank)) return;
            float now = Time.time;
            PruneTankDeathBlasts168(now);
            DestroyedTanks168.Add(new RecentlyDestroyedTank168
            {
                Tank = tank,
                Point = TankLocation168(tank),
                Time = now
            });
            // Capped at 24 records; removing index 0 drops the oldest.
            if (DestroyedTanks168.Count > 24)
                DestroyedTanks168.RemoveAt(0);
        }

        /// <summary>
        /// Decides whether an explosion is a Melsavel tank's death blast and, if so, appends a
        /// TankDeathBlast168. The tank is sought in order: the blast's parent unit when it is dead
        /// or was noted dying within 0.40 s, a dead owner, for ownerless blasts a wreck recorded
        /// within 0.25 s and 5 m, and finally FindDyingTankAt169. The chosen tank must then lie
        /// within 6 m of the blast at its current position or at any recorded position.
        /// </summary>
        private static bool RecordTankDeathExplosion168(
            Component blast, Unit owner, Vector3 blastPoint, float radius, float now)
        {
            Unit destroyed = null;
            // Any exception in this block leaves destroyed null, so the owner and position checks
            // below still run.
            try
            {
                Unit actual = blast.GetComponentInParent<Unit>();
                if (actual != null && IsMelsavelTank(actual))
                {
                    if (IsDestroyedMelsavelTank168(actual))
                    {
                        destroyed = actual;
                    }
                    else
                    {
                        for (int i = ImpendingDeaths169.Count - 1; i >= 0; i--)
                        {
                            var impending = ImpendingDeaths169[i];
                            // Both bounds are checked: the noted death must be no older than 0.40
                            // s and not stamped later than now.
                            if (impending.Tank == actual && now - impending.Time >= 0f && now - impending.Time <= 0.40f)
                            {
                                destroyed = actual;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            if (destroyed == null && IsDestroyedMelsavelTank168(owner))
                destroyed = owner;
            // Only ownerless blasts are matched against recorded wrecks; 25 is 5 m squared, and
            // only records from the last 0.25 s count.
            if (destroyed == null && owner == null)
            {
                for (int i = DestroyedTanks168.Count - 1; i >= 0; i--)
                {
                    var record = DestroyedTanks168[i];
                    if (now - record.Time > 0.25f || now < record.Time)
                        continue;
                    if ((record.Point - blastPoint).sqrMagnitude <= 25f)
                    {
                        destroyed = record.Tank;
                        break;
                    }
                }
            }
            // FindDyingTankAt169 returns null when the owner is a living Melsavel tank, so that
            // tank's own shell is never taken for a death blast.
            if (destroyed == null)
                destroyed = FindDyingTankAt169(owner, blastPoint, now);
            if (destroyed == null)
                return false;

            Vector3 tankPoint = TankLocation168(destroyed);
            // The wreck may have moved since it died, so recorded positions of the same tank are
            // tried when its current position is more than 6 m away.
            bool nearDestroyed = (blastPoint - tankPoint).sqrMagnitude <= 36f;
            if (!nearDestroyed)
            {
                for (int i = DestroyedTanks168.Count - 1; i >= 0; i--)
                {
                    var record = DestroyedTanks168[i];
                    if (record.Tank == destroyed && (record.Point - blastPoint).sqrMagnitude <= 36f)
                    {
                        nearDestroyed = true;
                        break;
                    }
                }
            }
            if (!nearDestroyed)
            {
                for (int i = ImpendingDeaths169.Count - 1; i >= 0; i--)
                {
                    var record = ImpendingDeaths169[i];
                    if (record.Tank == destroyed && (record.Point - blastPoint).sqrMagnitude <= 36f)
                    {
                        nearDestroyed = true;
                        break;
                    }
                }
            }
            if (!nearDestroyed)
                return false;

            // Appended last; ExplosionPrefix reads the final element right after this returns
            // true, so nothing may be added between the two calls.
            TankDeathBlasts168.Add(new TankDeathBlast168
            {
                DestroyedTank = destroyed,
                Point = blastPoint,
                Radius = Mathf.Max(0.1f, radius),
                Time = now
            });
            // Capped at 24 entries, dropping the oldest.
            if (TankDeathBlasts168.Count > 24)
                TankDeathBlasts168.RemoveAt(0);
            // The detection log prints at most once per second.
            if (now >= nextDeathBlastLog168)
            {
                nextDeathBlastLog168 = now + 1f;
                Debug.Log("[MelsavelDeathBlast-v169] DETECTED native tank death blast before splash/force: " +
                    "tank health protected; physical impulse restored (VFX retained).");
            }
            return true;
        }

        /// <summary>
        /// The destroyed tank is never protected from its own blast. A hit with a known source only
        /// counts as blast damage when that source is the destroyed tank. Example: a blast of
        /// radius 8 protects other Melsavel tanks within 11.5 m for 0.28 s.
        /// </summary>
        private static bool IsProtectedFromDeathBlast168(Unit victim, Unit source)
        {
            if (victim == null || !IsMelsavelTank(victim))
            {
                return false;
            }
            float now = Time.time;
            // Pruning first means only blasts recorded in the last 0.28 s can protect the victim.
            PruneTankDeathBlasts168(now);
            Vector3 victimPoint = TankLocation168(victim);
            for (int i = 0; i < TankDeathBlasts168.Count; i++)
            {
                var blast = TankDeathBlasts168[i];
                // A null source does not rule out a blast; a non-null source must be the destroyed
                // tank itself.
                if (victim == blast.DestroyedTank || (source != null && source != blast.DestroyedTank))
                {
                    continue;
                }
                float safeZone = blast.Radius + HullClearance;
                if ((victimPoint - blast.Point).sqrMagnitude <= safeZone * safeZone)
                {
                    if (now >= nextDeathBlastBlockedLog168)
                    {
                        nextDeathBlastBlockedLog168 = now + 1f;
                        Debug.Log("[MelsavelDeathBlast-v169] BLOCKED tank-death blast damage to nearby Melsavel tank (visual intact).");
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts side shots from a Panzer II Ausf. F on an enemy Melsavel tank and returns true on
        /// the third or fourth such shot, after which count and threshold reset. Progress is kept
        /// per victim in PanzerIIArcadeProgress060, so shots from different Panzer IIs add up on
        /// the same victim.
        /// </summary>
        internal static bool TryPanzerIIArcadeBonus060(Unit shooter, Unit victim)
        {
            if (!IsMelsavelTank(shooter) || !IsMelsavelTank(victim) || shooter == victim || shooter.Team == victim.Team ||
                victim.data == null || victim.data.Dead)
            {
                return false;
            }
            // Compares the raw entity name, not the catalogue label that IsMelsavelTank uses.
            if (shooter.unitBlueprint.Entity.Name != "Panzer II Ausf. F")
            {
                return false;
            }
            string ignored;
            // Only shots from the victim's left or right sector count; a front or rear shot leaves
            // the progress unchanged.
            if (!TryGameSide397(shooter, victim, out ignored))
            {
                return false;
            }

            // Sweeps dead victims at most every 12 s before the lookup below.
            CleanupDeadAmmoRacks146(Time.time);
            int id = victim.GetInstanceID();
            AmmoRackProgress146 progress;
            // A stored entry whose Victim is a different unit is replaced instead of reused.
            if (!PanzerIIArcadeProgress060.TryGetValue(id, out progress) || progress.Victim != victim)
            {
                progress = new AmmoRackProgress146 { Victim = victim, Hits = 0 };
                PanzerIIArcadeProgress060[id] = progress;
            }
            // RequiredHits of 0 means no threshold yet; Random.Range with integers excludes the
            // upper bound, so the roll is 3 or 4.
            if (progress.RequiredHits <= 0)
            {
                progress.RequiredHits = UnityEngine.Random.Range(3, 5);
            }
            // Example: threshold 3 gives false, false, then true on the third counted shot.
            bool bonus = ++progress.Hits >= progress.RequiredHits;
            UnityEngine.Debug.Log("[MelsavelP2Arcade060] game bonus progress " + progress.Hits + "/" +
                progress.RequiredHits + (bonus ? " bonus" : ""));
            if (bonus)
            {
                // Resetting RequiredHits to 0 makes the next shot roll a fresh threshold of 3 or
                // 4.
                progress.Hits = 0;
                progress.RequiredHits = 0;
            }
            return bonus;
        }

        // * MelsavelAmmoRackOneHit-v146: per-victim side-shot progress toward an ammo-rack trigger.
        private sealed class AmmoRackProgress146
        {
            /// <summary>
            /// The unit the entry belongs to; compared on lookup so an entry keyed to the same id
            /// but another unit is replaced.
            /// </summary>
            public Unit Victim;
            /// <summary>
            /// Counted shots since the last trigger.
            /// </summary>
            public int Hits;
            /// <summary>
            /// Threshold for the next trigger; 0 means not rolled yet.
            /// </summary>
            public int RequiredHits;
        }

        // Hit count rolled once per attacker/victim pair for the v160 balance table.
        private sealed class V160ShotCountRoll
        {
            public Unit Attacker;
            public Unit Victim;
            public int RequiredHits;
        }

        // * StandardRoster421: hit count and starting HP rolled once per attacker/victim pair.
        private sealed class ShotRoll421
        {
            internal Unit Attacker;
            internal Unit Victim;
            internal int Hits;
            /// <summary>
            /// Victim health when the pair was first rolled; every later shot of the pair divides
            /// this same value, whatever health the victim has by then.
            /// </summary>
            internal float StartHP;
        }
        /// <summary>
        /// Keyed by the victim's instance id alone, so side shots from different shooters add up
        /// toward the same trigger.
        /// </summary>
        private static readonly Dictionary<int, AmmoRackProgress146> AmmoRackByVictim146 =
            new Dictionary<int, AmmoRackProgress146>();
        /// <summary>
        /// Separate store for the Panzer II bonus, so its 3 to 4 shot count does not mix with the
        /// ammo-rack count.
        /// </summary>
        private static readonly Dictionary<int, AmmoRackProgress146> PanzerIIArcadeProgress060 =
            new Dictionary<int, AmmoRackProgress146>();
        private static int rackTraceCount0931262;
        /// <summary>
        /// Time.time of the last clearing of the three cooldown maps in PruneOldBlasts.
        /// </summary>
        private static float lastCacheClean;
        /// <summary>
        /// Time.time of the last clearing of LastATGunShell0931290.
        /// </summary>
        private static float lastATGunCacheReset0931290;

        /// <summary>
        /// Side shells needed before the ammo rack triggers, looked up by catalogue label: one for
        /// the listed tanks, one or two at even odds for IS-2 and both Tigers, and two for any
        /// other name.
        /// </summary>
        private static int RequiredSideShells146(string tankName)
        {
            tankName = MelsavelTestTankCatalog382.OriginalLabel(tankName);
            switch (tankName)
            {
                case "Panzer II Ausf. F (v93.12.42)":
                case "Panzer 38(t) Ausf. E (v93.12.46)":
                case "Panzer III Ausf. L (v93.12.42)":
                case "BT-7 Light Tank (v93.12.140)":
                case "T-34 (1940) L-11 (v93.12.153)":
                case "M4 Sherman 76mm (v93.12.163)":
                case "Sherman Firefly (v93.12.165)":
                case "KV-2 Heavy Tank (v93.12.187)":
                case "T-34 (v0.3.9)":
                case "Panzer IV (v0.3.9)":
                case "M4 Sherman (v0.3.9)":
                case "Char B1 bis (v93.12.46)":
                case "Matilda II A12 (v93.12.46)":
                case "KV-1 (ZiS-5) Heavy Tank (v93.12.142)":
                case "SU-85 (v333)":
                case "StuG III Ausf. G (v0.6.7)":
                case "Panther Ausf. G (v0.5.6)":
                    return 1;
                case "IS-2 (v0.3.9)":
                case "Tiger I (v0.6.1)":
                case "Tiger II (v93.12.40)":
                    // IS-2 and Tigers need one or two side shells.
                    return UnityEngine.Random.value < 0.50f ? 1 : 2;
                default:
                    return 2;
            }
        }

        private static void CleanupDeadAmmoRacks146(float now)
        {
            // If the schedule is more than 12 s ahead of now, the clock has moved back, so the
            // sweep is brought forward to now. Example: scheduled for 100 at now 80 gives 80 < 88,
            // so it runs at once.
            if (now < nextAmmoRackCleanup146 - 12f) nextAmmoRackCleanup146 = now;
            if (now < nextAmmoRackCleanup146) return;
            nextAmmoRackCleanup146 = now + 12f;

            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            var stale = new List<int>();
            foreach (var pair in AmmoRackByVictim146)
            {
                Unit victim = pair.Value.Victim;
                if (victim == null || victim.data == null || victim.data.Dead)
                    stale.Add(pair.Key);
            }
            for (int i = 0; i < stale.Count; i++)
                AmmoRackByVictim146.Remove(stale[i]);

            stale.Clear();
            foreach (var pair in PanzerIIArcadeProgress060)
            {
                Unit victim = pair.Value.Victim;
                if (victim == null || victim.data == null || victim.data.Dead)
                    stale.Add(pair.Key);
            }
            for (int i = 0; i < stale.Count; i++)
                PanzerIIArcadeProgress060.Remove(stale[i]);
        }

        /// <summary>
        /// Reports the victim's side facing the shooter when the shooter stands in the left or
        /// right sector of the hull. A shooter counts as side when |x| &gt;= |z| times
        /// tan(0.82030475 rad), about 1.072. Example: local direction (1, 0, 1) is not side, and
        /// (2, 0, 1) is on the right.
        /// </summary>
        private static bool TryGameSide397(Unit shooter, Unit victim, out string side)
        {
            // Shooter direction projected onto the victim hull's axes; only the side sectors count.
            side = "none";
            if (shooter == null || victim == null)
            {
                return false;
            }
            WW2TankVisual visual = victim.GetComponent<WW2TankVisual>();
            if (visual == null)
            {
                return false;
            }
            Transform hull;
            float chassisLength;
            float chassisWidth;
            if (!visual.TryGetAmmoRackFrame0931240(out hull, out chassisLength, out chassisWidth) || hull == null)
            {
                return false;
            }

            Vector3 toShooter = shooter.transform.position - hull.position;
            // Height is dropped, so a shooter above or below the tank is judged only by its
            // horizontal bearing.
            toShooter.y = 0f;
            // Closer than 1 m horizontally the bearing is not reliable, so no side is reported.
            if (toShooter.sqrMagnitude < 1f)
            {
                return false;
            }
            Vector3 local = hull.InverseTransformDirection(toShooter);
            if (Mathf.Abs(local.x) < Mathf.Abs(local.z) * Mathf.Tan(0.82030475f))
            {
                return false;
            }
            // Negative local x lies on the hull's left.
            side = local.x < 0f ? "left" : "right";
            return true;
        }

        /// <summary>
        /// True when a Firefly fires at a Tiger I, judged by balance id, so renamed catalogue
        /// variants of either tank match as well.
        /// </summary>
        private static bool FireflyTigerGamePair397(Unit shooter, Unit victim)
        {
            return shooter != null && victim != null &&
                shooter.unitBlueprint != null && shooter.unitBlueprint.Entity != null &&
                victim.unitBlueprint != null && victim.unitBlueprint.Entity != null &&
                TankBalanceId160(shooter.unitBlueprint.Entity.Name) == "Firefly" &&
                TankBalanceId160(victim.unitBlueprint.Entity.Name) == "Tiger1";
        }

        /// <summary>
        /// Advances the victim's side-shot counter and returns true when this shot reaches the
        /// threshold; the caller turns true into four times the damage. Progress lives per victim
        /// in AmmoRackByVictim146, so different shooters share it, and a trigger resets both count
        /// and threshold.
        /// </summary>
        internal static bool CountAmmoRackSideShot146(Unit shooter, Unit victim, out string side,
            bool verifiedInfantryAT204 = false)
        {
            side = "none";
            // Only enemy Melsavel tank victims count. The shooter must be a Melsavel tank, a Melsavel
            // AT gun, or an infantry AT carrier the caller has already confirmed.
            if (shooter == null || victim == null || shooter == victim || shooter.Team == victim.Team ||
                !IsMelsavelTank(victim) ||
                (!IsMelsavelTank(shooter) && !IsMelsavelATGun0931271(shooter) &&
                 (!verifiedInfantryAT204 || !MelsavelInfantryATWeapon204.CarriedBy(shooter))) ||
                victim.data == null || victim.data.Dead ||
                shooter.unitBlueprint == null || shooter.unitBlueprint.Entity == null ||
                victim.unitBlueprint == null || victim.unitBlueprint.Entity == null)
            {
                return false;
            }
            // The Panzer II uses its own arcade bonus instead.
            if (MelsavelTestTankCatalog382.OriginalLabel(shooter.unitBlueprint.Entity.Name) ==
                "Panzer II Ausf. F (v93.12.42)")
            {
                return false;
            }
            // A front or rear shot returns false here without counting, and side stays "none".
            if (!TryGameSide397(shooter, victim, out side))
            {
                return false;
            }

            // Sweeps dead victims at most every 12 s before the lookup.
            CleanupDeadAmmoRacks146(Time.time);
            int id = victim.GetInstanceID();
            AmmoRackProgress146 progress;
            if (!AmmoRackByVictim146.TryGetValue(id, out progress) || progress.Victim != victim)
            {
                progress = new AmmoRackProgress146 { Victim = victim, Hits = 0 };
                AmmoRackByVictim146[id] = progress;
            }
            // A threshold of 0 means none has been rolled since the last trigger, so
            // RequiredSideShells146 is asked again.
            if (progress.RequiredHits <= 0)
            {
                progress.RequiredHits = RequiredSideShells146(victim.unitBlueprint.Entity.Name);
            }
            // First-side criticals need one shell; otherwise the victim's rolled threshold applies.
            int need = FirstSideCritical421(shooter, victim) ? 1 : progress.RequiredHits;
            // The count goes up even when need is 1, so the trace shows 1/1 for critical pairs.
            progress.Hits++;
            // Example: threshold 2 with no critical pairing gives 1/2 saved, then 2/2 fatal and a
            // reset; with a critical pairing every counted side shot is fatal.
            bool fatal = progress.Hits >= need;
            int trace = progress.Hits;
            if (fatal)
            {
                progress.Hits = 0;
                // Roll a new threshold for this victim's next rack approach.
                progress.RequiredHits = 0;
            }
            // Printed for every counted side shot, not only in verbose mode.
            Debug.Log("[MelsavelAmmoRack-v148] " + victim.unitBlueprint.Entity.Name + " side=" + side +
                " shell=" + trace + "/" + need + " shooter=" + shooter.unitBlueprint.Entity.Name +
                (fatal ? " => 4x TRIGGER" : " => progress saved"));
            return fatal;
        }

        /// <summary>
        /// Finds HealthHandler.TakeDamage, the overload taking float, Vector3 and Unit first with
        /// four parameters, and the parameterless Explode by reflection, then patches both.
        /// DamagePrefix gets priority 800, so it runs before Harmony prefixes of lower priority on
        /// the same method.
        /// </summary>
        public static void Install()
        {
            if (attempted)
            {
                return;
            }
            // Set before the try block, so a thrown exception also prevents any later attempt.
            attempted = true;
            try
            {
                Type healthHandlerType = AccessTools.TypeByName("HealthHandler");
                Type explosionType = AccessTools.TypeByName("Explosion");
                if (healthHandlerType == null || explosionType == null)
                {
                    Debug.LogError("[MelsavelArmor] Missing HealthHandler or Explosion; armor filter NOT installed.");
                    return;
                }
                MethodInfo takeDamage = null;
                // The first overload whose first three parameter types match is taken; the fourth
                // parameter is not checked here, and DamagePrefix binds it as DamageType __3.
                foreach (MethodInfo method in healthHandlerType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "TakeDamage")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 4 && parameters[0].ParameterType == typeof(float) &&
                        parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Unit))
                    {
                        takeDamage = method;
                        break;
                    }
                }
                // Type.EmptyTypes selects the parameterless overload of Explode.
                MethodInfo explode = explosionType.GetMethod("Explode",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (takeDamage == null || explode == null)
                {
                    Debug.LogError("[MelsavelArmor] Expected TakeDamage/Explode not found; armor filter disabled.");
                    return;
                }

                armorHarmony = new Harmony("melsavel.tabs.ww2tanks.explosive.only.048");
                // Hooks are named by string; renaming ExplosionPrefix, ExplosionPostfix169,
                // DamagePrefix or DamagePostfix169 breaks the patch at run time, not at compile
                // time.
                armorHarmony.Patch(explode,
                    new HarmonyMethod(typeof(MelsavelTankArmorHooks), "ExplosionPrefix"),
                    new HarmonyMethod(typeof(MelsavelTankArmorHooks), "ExplosionPostfix169"));
                armorHarmony.Patch(takeDamage,
                    new HarmonyMethod(typeof(MelsavelTankArmorHooks), "DamagePrefix") { priority = 800 },
                    new HarmonyMethod(typeof(MelsavelTankArmorHooks), "DamagePostfix169"));
                Debug.Log("[MelsavelArmor-v147] ACTIVE: wider 66% side/diagonal rack zone; persistent 1/2/3 hit thresholds, " +
                    "4x on trigger; Panzer II uses separate 3-4 hit arcade bonus.");
                Debug.Log("[MelsavelBalance421] Private arcade damage overrides active; live HP snapshot, per-pair rolls, " +
                    "separate Char hull and Matilda side tables.");
                Debug.Log("[MelsavelBalance422] Easy Eight only: lowest outgoing and highest incoming hit counts; " +
                    "incoming wins mirror matchups.");
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelArmor] Installation failed: " + ex);
            }
        }

        /// <summary>
        /// Tries each candidate member name in order as a field, then as a property; the first
        /// whose type is Unit returns its value at once, even when that value is null. If no name
        /// fits, the Unit above the explosion component in the hierarchy is used.
        /// </summary>
        private static Unit ReadExplosionOwner(object instance)
        {
            foreach (string memberName in new[] { "ownUnit", "OwnUnit", "ownerUnit", "OwnerUnit", "sourceUnit" })
            {
                try
                {
                    FieldInfo field = instance.GetType().GetField(memberName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && typeof(Unit).IsAssignableFrom(field.FieldType))
                    {
                        return field.GetValue(instance) as Unit;
                    }
                    PropertyInfo property = instance.GetType().GetProperty(memberName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property != null && property.CanRead && typeof(Unit).IsAssignableFrom(property.PropertyType))
                    {
                        return property.GetValue(instance, null) as Unit;
                    }
                }
                catch (Exception) { }
            }
            try
            {
                Component component = instance as Component;
                return component != null ? component.GetComponentInParent<Unit>() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs before every Explode. It reads damage, percentDamage and radius by reflection,
        /// checks for a Melsavel death blast and, when it finds one, snapshots nearby tank motion
        /// into __state. A blast that can deal damage is then added to RecentBlasts and handed to
        /// MelsavelPossession424.CommanderBlast428 and MelsavelInfantryMorale206.ObserveBlast.
        /// </summary>
        private static void ExplosionPrefix(object __instance, ref List<TankRigidMotion169> __state)
        {
            try
            {
                Component explosion = __instance as Component;
                if (explosion == null)
                {
                    return;
                }
                float damage = FloatMember(__instance, "damage");
                float percentDamage = FloatMember(__instance, "percentDamage");
                bool damaging = damage > 0f || percentDamage > 0f;
                // A missing radius member reads as 0 and is clamped to 0.1.
                float radius = Mathf.Clamp(FloatMember(__instance, "radius"), 0.1f, 150f);
                float now = Time.time;
                // Also clears the three per-victim cooldown maps once every 15 s.
                PruneOldBlasts(now);
                Unit owner = ReadExplosionOwner(__instance);
                Vector3 position = explosion.transform.position;
                // The death-blast check comes before the damaging test, so velocities are restored
                // for death blasts that deal no damage as well.
                if (RecordTankDeathExplosion168(explosion, owner, position, radius, now))
                {
                    // RecordTankDeathExplosion168 appended this entry just now, so the last
                    // element is the blast being handled.
                    TankDeathBlast168 deathBlast = TankDeathBlasts168[TankDeathBlasts168.Count - 1];
                    __state = SnapshotNearbyTankMotion169(deathBlast.DestroyedTank, position, radius);
                }
                else if (now >= nextExplosionProbeLog169 && FindDyingTankAt169(owner, position, now) != null)
                {
                    nextExplosionProbeLog169 = now + 0.25f;
                    Debug.Log("[MelsavelDeathBlast-v169] PROBE explosion near dying tank: owner=" +
                        (owner == null ? "none" : owner.name) + ", damage=" + damage.ToString("F1") +
                        ", percent=" + percentDamage.ToString("F1") + ", radius=" + radius.ToString("F1"));
                }
                // Explosions with no damage and no percent damage are never recorded, so they
                // cannot be used to attribute later hits.
                if (!damaging)
                {
                    return;
                }
                MelsavelPossession424.CommanderBlast428(position, radius, damage, percentDamage);
                RecentBlasts.Add(new BlastRecord
                {
                    Position = position,
                    Radius = radius,
                    Timestamp = now,
                    Owner = owner
                });
                // Capped at 96 entries, dropping the oldest.
                if (RecentBlasts.Count > 96)
                {
                    RecentBlasts.RemoveAt(0);
                }
                MelsavelInfantryMorale206.ObserveBlast(position, radius);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MelsavelArmor] Blast tracking: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a numeric field, else a property, by name and converts it with Convert.ToSingle;
        /// gives 0 when neither exists. A value that cannot be converted throws, which
        /// ExplosionPrefix catches.
        /// </summary>
        private static float FloatMember(object instance, string name)
        {
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return Convert.ToSingle(field.GetValue(instance));
            }
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return Convert.ToSingle(property.GetValue(instance, null));
            }
            return 0f;
        }

        /// <summary>
        /// Drops RecentBlasts entries older than 0.45 s or stamped later than now. Once every 15 s,
        /// or when the clock moves back, it also empties the three cooldown maps at once.
        /// </summary>
        private static void PruneOldBlasts(float now)
        {
            for (int i = RecentBlasts.Count - 1; i >= 0; i--)
            {
                if (now - RecentBlasts[i].Timestamp > BlastLifetimeSeconds || now < RecentBlasts[i].Timestamp)
                {
                    RecentBlasts.RemoveAt(i);
                }
            }
            if (now - lastCacheClean > 15f || now < lastCacheClean)
            {
                LastShellBoost.Clear();
                LastRecognizedHitByVictim.Clear();
                LastUnknownBlastByVictim.Clear();
                lastCacheClean = now;
            }
        }

        /// <summary>
        /// Damaging explosions in time order, newest last; readers loop backwards so newer blasts
        /// are checked first.
        /// </summary>
        private static readonly List<BlastRecord> RecentBlasts = new List<BlastRecord>(32);
        /// <summary>
        /// Key is victim id shifted into the high 32 bits, XOR shooter id; value is the time of the
        /// last replaced shell for that pair.
        /// </summary>
        private static readonly Dictionary<long, float> LastShellBoost = new Dictionary<long, float>();
        /// <summary>
        /// Per victim, the time of the last replaced shell; splash within ShellHitCooldown after it
        /// is cancelled.
        /// </summary>
        private static readonly Dictionary<int, float> LastRecognizedHitByVictim = new Dictionary<int, float>();
        /// <summary>
        /// Per victim, the time of the last unattributed blast hit.
        /// </summary>
        private static readonly Dictionary<int, float> LastUnknownBlastByVictim = new Dictionary<int, float>();
        /// <summary>
        /// Same key scheme as LastShellBoost, for tank shells on the two newer AT guns.
        /// </summary>
        private static readonly Dictionary<long, float> LastATGunShell0931290 =
            new Dictionary<long, float>();

        // * StandardRoster421: every roll persists per attacker/victim until one of them dies.
        private static readonly Dictionary<long, ShotRoll421> NormalRolls421 =
            new Dictionary<long, ShotRoll421>();
        /// <summary>
        /// Char B1 hull gun rolls, kept apart so they do not replace the main gun's roll for the
        /// same pair.
        /// </summary>
        private static readonly Dictionary<long, ShotRoll421> HullRolls421 =
            new Dictionary<long, ShotRoll421>();
        /// <summary>
        /// Side-table rolls, kept apart from normal rolls of the same pair.
        /// </summary>
        private static readonly Dictionary<long, ShotRoll421> SideRolls421 =
            new Dictionary<long, ShotRoll421>();

        /// <summary>
        /// Per-hit damage for a tank matchup, tried in order: a Jagdtiger shooter kills any
        /// Melsavel tank, then the roster in TryRequestedDamage421, then the older table keyed by
        /// TankBalanceId160. False means no table covers the pair. charB1Hull75 selects the Char B1
        /// hull gun rows and their own roll.
        /// </summary>
        internal static bool TryGetRequestedTankDamage160(
            Unit attacker, Unit victim, bool charB1Hull75, out float damage)
        {
            damage = 0f;
            if (attacker == null || victim == null || attacker == victim || attacker.Team == victim.Team ||
                attacker.unitBlueprint == null || attacker.unitBlueprint.Entity == null ||
                victim.unitBlueprint == null || victim.unitBlueprint.Entity == null ||
                attacker.data == null || victim.data == null || attacker.data.Dead || victim.data.Dead)
            {
                return false;
            }
            // A Jagdtiger shooter always kills a Melsavel tank.
            if (MelsavelTestTankCatalog382.IsJagdtiger060(attacker) && IsMelsavelTank(victim))
            {
                // Always at least one more than current health. Example: health 7000 gives 7001;
                // health 2000 gives 6000.
                damage = Mathf.Max(6000f, victim.data.health + 1f);
                return true;
            }
            // The standard roster answers first.
            if (TryRequestedDamage421(attacker, victim, charB1Hull75, out damage))
            {
                return true;
            }

            // The hull gun uses its own "Char75" rows whatever the attacker's name.
            string attackerId = charB1Hull75 ? "Char75" : TankBalanceId160(attacker.unitBlueprint.Entity.Name);
            string victimId = TankBalanceId160(victim.unitBlueprint.Entity.Name);
            // Names unknown to TankBalanceId160 map to an empty string and leave the old table
            // unused.
            if (attackerId.Length == 0 || victimId.Length == 0)
            {
                return false;
            }
            int required = 0;
            int required2 = 0;
            // A Panzer IV F2 victim uses its own incoming table first.
            bool handled = victim.unitBlueprint.Entity.Name == "Panzer IV Ausf. F2"
                && F2IncomingHitRange403(attackerId, out required, out required2)
                || RequestedHitRange160(attackerId, victimId, out required, out required2);
            if (!handled)
            {
                return false;
            }

            // Reference HP is the id's full HP scaled by the entity name in PublicHPReference062;
            // an unknown id gives 0 and the method returns false.
            float enemyHP = PublicHPReference062(victim, TankFullHP160(victimId));
            if (enemyHP <= 0f)
            {
                return false;
            }
            // One hit count is rolled per attacker/victim pair and kept until either dies.
            long key = ((long)attacker.GetInstanceID() << 32) ^ (uint)victim.GetInstanceID() ^
                (charB1Hull75 ? long.MinValue : 0L);
            float now = Time.time;
            // Sweeps every 15 s, or at once when the clock has moved back by more than 12 s.
            if (now >= nextShotRollCleanup160 || now < nextShotRollCleanup160 - 12f)
            {
                nextShotRollCleanup160 = now + 15f;
                var dead = new List<long>();
                foreach (var pair in ShotCountRolls160)
                {
                    if (pair.Value.Attacker == null || pair.Value.Victim == null ||
                        pair.Value.Attacker.data == null || pair.Value.Victim.data == null ||
                        pair.Value.Attacker.data.Dead || pair.Value.Victim.data.Dead)
                    {
                        dead.Add(pair.Key);
                    }
                }
                for (int i = 0; i < dead.Count; i++)
                {
                    ShotCountRolls160.Remove(dead[i]);
                    // The Panther and KV-2 progress uses the same keys, so it is dropped together
                    // with the roll.
                    PantherKv2HitProgress160.Remove(dead[i]);
                }
            }
            V160ShotCountRoll roll;
            // A stored count outside the current [required, required2] range is rolled again.
            if (!ShotCountRolls160.TryGetValue(key, out roll) || roll.Attacker != attacker ||
                roll.Victim != victim || roll.RequiredHits < required || roll.RequiredHits > required2)
            {
                roll = new V160ShotCountRoll
                {
                    Attacker = attacker,
                    Victim = victim,
                    RequiredHits = required == required2 ? required : UnityEngine.Random.Range(required, required2 + 1)
                };
                ShotCountRolls160[key] = roll;
                if (MelsavelDiagnostics.Verbose)
                {
                    Debug.Log("[MelsavelBalance-v160] " + attackerId + (charB1Hull75 ? " 75mm" : "") + " -> " +
                        victimId + " target=" + roll.RequiredHits + " clean hits");
                }
            }

            // Panther against KV-2 ignores the rolled count: the first hit deals 82% of the
            // reference HP and every later hit 105%, so the second hit kills at the reference.
            if (attackerId == "Panther" && victimId == "KV2")
            {
                int hit;
                PantherKv2HitProgress160.TryGetValue(key, out hit);
                PantherKv2HitProgress160[key] = hit + 1;
                damage = hit == 0 ? enemyHP * 0.82f : enemyHP * 1.05f;
                return true;
            }
            // Dividing by RequiredHits minus 0.35 makes exactly RequiredHits hits kill at the
            // reference HP, and one fewer fall short. Example: reference 2200 and 3 hits give
            // 830.2 per hit: 1660.4 after two, 2490.6 after three.
            damage = enemyHP / (roll.RequiredHits - 0.35f);
            return true;
        }

        /// <summary>
        /// Damage of a BT-7 shell by victim catalogue label; three victims draw from an inclusive
        /// float range, and unlisted victims take 440, the BT-7 base shell.
        /// </summary>
        private static float BT7TankShellMatchup145(string victimName)
        {
            victimName = MelsavelTestTankCatalog382.OriginalLabel(victimName);
            switch (victimName)
            {
                case "Panzer II Ausf. F (v93.12.42)": return 1200f;
                case "Panzer 38(t) Ausf. E (v93.12.46)": return 700f;
                case "Panzer III Ausf. L (v93.12.42)": return UnityEngine.Random.Range(435f, 585f);
                case "Panzer IV (v0.3.9)": return UnityEngine.Random.Range(330f, 405f);
                case "Panther Ausf. G (v0.5.6)": return 220f;
                case "Tiger I (v0.6.1)": return 250f;
                case "Tiger II (v93.12.40)": return UnityEngine.Random.Range(325f, 365f);
                default: return 440f;
            }
        }

        // True for a small-arms hit on the Melsavel halftrack that is not near a recent blast.
        private static bool IsHalftrackBulletHit09312112(Unit victim, Unit source, float amount, DamageType damageType)
        {
            if (victim == null || victim.unitBlueprint == null || victim.unitBlueprint.Entity == null ||
                victim.unitBlueprint.Entity.Name != "Melsavel Sd.Kfz. 251/1 Ausf. D (v93.12.99)")
            {
                return false;
            }
            // Only hits between 0 and 240 are treated as small arms.
            if (amount <= 0f || amount >= HalftrackSmallArmsCeiling09312112)
            {
                return false;
            }

            // Damage that another managed path is applying right now is never reduced here.
            if (MelsavelDiveBomb.ApplyingDamage || applyingAmmoRackBonus0931240 ||
                MelsavelCharB1HullShell0931250.ApplyingDamage)
            {
                return false;
            }
            // The damage type is matched by substring of its lower-case enum name, so any name
            // containing these words counts.
            string type = damageType.ToString().ToLowerInvariant();
            if (type.Contains("explos") || type.Contains("blast") || type.Contains("fire") ||
                type.Contains("melee") || type.Contains("fall") || type.Contains("blunt") ||
                type.Contains("collision"))
            {
                return false;
            }

            // Bullet-type damage counts as is; other types need an enemy source.
            if (!(type.Contains("bullet") || type.Contains("projectile") || type.Contains("pierc")) &&
                (source == null || source == victim || source.Team == victim.Team))
            {
                return false;
            }

            float now = Time.time;
            PruneOldBlasts(now);
            Vector3 victimPoint = victim.transform.position;
            // Any recorded blast from the last 0.45 s covering the halftrack within radius plus
            // 3.5 m makes the hit count as blast damage, so it is not reduced.
            for (int i = RecentBlasts.Count - 1; i >= 0; i--)
            {
                var recentBlast = RecentBlasts[i];
                float age = now - recentBlast.Timestamp;
                if (age < 0f || age > BlastLifetimeSeconds) continue;
                float safeZone = recentBlast.Radius + HullClearance;
                if ((victimPoint - recentBlast.Position).sqrMagnitude <= safeZone * safeZone)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when a blast from the last 0.28 s covers the victim's transform position with only
        /// 1 m added to its radius, tighter than HullClearance. It does not prune RecentBlasts.
        /// </summary>
        private static bool IsRecentCrewBlast115(Unit victim)
        {
            if (victim == null)
            {
                return false;
            }
            float now = Time.time;
            Vector3 victimPoint = victim.transform.position;
            for (int i = RecentBlasts.Count - 1; i >= 0; i--)
            {
                var blast = RecentBlasts[i];
                float age = now - blast.Timestamp;
                if (age < 0f || age > 0.28f)
                {
                    continue;
                }
                float zone = blast.Radius + 1f;
                if ((victimPoint - blast.Position).sqrMagnitude <= zone * zone)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Harmony __state carried from DamagePrefix to DamagePostfix169; a default value holds
        /// nulls and 0, so the postfix does nothing with it.
        /// </summary>
        private struct DamageState431
        {
            /// <summary>
            /// Set only when the prefix set a wreck effect, so the postfix knows which visual to
            /// clear.
            /// </summary>
            internal WW2TankVisual Visual;
            /// <summary>
            /// Set only when the tank's commander was exposed at the time of the hit.
            /// </summary>
            internal MelsavelCommander428 Commander;
            internal Unit Tank;
            /// <summary>
            /// Tank health before the original TakeDamage ran; the postfix compares against it.
            /// </summary>
            internal float HealthBefore;
        }

        /// <summary>
        /// Runs after TakeDamage. An exposed commander is hurt by a fixed 123.75 when the tank lost
        /// health during the call. A Melsavel tank found dead is recorded as a wreck. The wreck
        /// effect set by the prefix is cleared in every case.
        /// </summary>
        private static void DamagePostfix169(object __instance, DamageState431 __state)
        {
            try
            {
                // Unity's implicit bool conversion is false for destroyed objects, so a commander
                // or tank destroyed during the hit is skipped.
                if (__state.Commander && __state.Commander.Exposed && __state.Tank && __state.Tank.data != null &&
                    __state.Tank.data.health < __state.HealthBefore)
                {
                    __state.Commander.Hurt(123.75f);
                }
                UnityEngine.Component component = __instance as UnityEngine.Component;
                Unit damaged = component == null ? null : component.GetComponentInParent<Unit>();
                // Every damage event on an already dead Melsavel tank lands here, so the wreck is
                // recorded again on each later hit. The 24-entry cap in NoteDestroyedTank168
                // bounds the list.
                if (IsDestroyedMelsavelTank168(damaged))
                {
                    NoteDestroyedTank168(damaged);
                    var crashedVisual = damaged.GetComponent<WW2TankVisual>();
                    if (crashedVisual != null)
                    {
                        crashedVisual.ConfirmedDeathWreck393();
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Placed in finally, so the flag set in DamagePrefix is cleared even when the body
                // above throws.
                if (__state.Visual != null)
                {
                    __state.Visual.ClearWreckEffect398();
                }
            }
        }

        /// <summary>
        /// The prefix Harmony installs on TakeDamage: __0 binds to the damage amount, __2 to the
        /// third parameter and __3 to the fourth. Game rules run first, and a false return skips
        /// the original. For a hit that goes ahead with positive damage on a living Melsavel tank,
        /// it records commander state and sets the wreck effect flag that the postfix reads and
        /// clears.
        /// </summary>
        private static bool DamagePrefix(object __instance, ref float __0, Unit __2, DamageType __3,
            out DamageState431 __state)
        {
            __state = new DamageState431();
            Unit cosmeticSource;
            bool ok = DamagePrefixGameRules398(__instance, ref __0, __2, __3, out cosmeticSource);
            // A cancelled or zero hit leaves __state at its default, so the postfix neither hurts
            // a commander nor clears an effect.
            if (!ok || __0 <= 0f)
            {
                return ok;
            }
            try
            {
                UnityEngine.Component component = __instance as UnityEngine.Component;
                Unit damaged = component == null ? null : component.GetComponentInParent<Unit>();
                if (IsMelsavelTank(damaged) && damaged.data != null && !damaged.data.Dead)
                {
                    var commander = damaged.GetComponent<MelsavelCommander428>();
                    if (commander && commander.Exposed)
                    {
                        __state.Commander = commander;
                        __state.Tank = damaged;
                        __state.HealthBefore = damaged.data.health;
                    }
                    WW2TankVisual visual = damaged.GetComponent<WW2TankVisual>();
                    if (visual == null)
                    {
                        // Without a visual there is no wreck effect to set, and __state.Visual
                        // stays null.
                        return ok;
                    }
                    string ignoredSide;
                    // Self-hits, teammates and unmanaged sources never produce a side wreck
                    // effect.
                    bool managedSource = cosmeticSource != null && cosmeticSource != damaged &&
                        cosmeticSource.Team != damaged.Team && (IsMelsavelTank(cosmeticSource) ||
                        IsMelsavelATGun0931271(cosmeticSource) || applyingInfantryAT204);
                    // An ammo-rack bonus hit always counts as a side hit. Otherwise the side test
                    // needs an enemy source the mod manages: a Melsavel tank, a Melsavel AT gun, or
                    // any enemy while an infantry AT hit is being applied.
                    bool outSide = applyingAmmoRackBonus0931240 ||
                        (managedSource && TryGameSide397(cosmeticSource, damaged, out ignoredSide));
                    // Set before the original runs, so effects triggered by this hit can see the
                    // side flag until the postfix clears it.
                    visual.SetWreckEffect398(outSide);
                    __state.Visual = visual;
                }
            }
            catch (Exception) { }
            return ok;
        }

        /// <summary>
        /// Core rule set for one TakeDamage call. The checks run in a fixed order and the first one
        /// that decides wins: death-blast protection, infantry AT pass-through, lethal-hit note, AT
        /// crew operator bullets, halftrack bullet armour, the newer AT gun targets, other managed
        /// damage, and finally Melsavel tank victims. Returning false cancels the hit.
        /// cosmeticSource tells the caller which unit to treat as the shooter for wreck effects.
        /// </summary>
        private static bool DamagePrefixGameRules398(object __instance, ref float __0, Unit __2,
            DamageType __3, out Unit cosmeticSource)
        {
            // Defaults to the unit passed to TakeDamage; the Melsavel tank branches below replace
            // it with the unit they treat as the shooter.
            cosmeticSource = __2;
            // Zero or negative amounts pass untouched and skip every rule.
            if (__0 <= 0f)
            {
                return true;
            }

            UnityEngine.Component component = __instance as UnityEngine.Component;
            if (component == null)
            {
                return true;
            }
            Unit damagedDeath = component.GetComponentInParent<Unit>();
            // Checked first, so a blocked death blast cancels the call before any lethal note or
            // cooldown is recorded.
            if (IsProtectedFromDeathBlast168(damagedDeath, __2))
            {
                return false;
            }

            // Infantry AT damage is already resolved by its own path.
            if (applyingInfantryAT204)
            {
                return true;
            }

            // Damage from anything other than a Melsavel tank or AT gun is noted as possibly lethal
            // before the original runs. A death blast fired during this same call can then already
            // be tied to the tank. Melsavel sources are noted later, once their damage has been
            // replaced.
            if (damagedDeath != null && !IsMelsavelTank(__2) && !IsMelsavelATGun0931271(__2))
            {
                NoteLethalHit169(damagedDeath, __0);
            }

            // AT gun crews resolve operator bullets themselves, except right after a blast.
            if (damagedDeath != null && !IsRecentCrewBlast115(damagedDeath))
            {
                // While the emplacement reports ApplyingCrewFatal115, its operator handling is
                // skipped and the hit goes on down the rules.
                MelsavelATGunEmplacement0931271 emplacementCrew = damagedDeath.GetComponent<MelsavelATGunEmplacement0931271>();
                if (emplacementCrew != null && !emplacementCrew.ApplyingCrewFatal115 &&
                    emplacementCrew.ApplyOperatorBullet115(__2, __0, __3))
                {
                    // True means the emplacement has dealt with the bullet, so the native hit is
                    // cancelled.
                    return false;
                }
            }

            // Copy of the incoming amount, kept only for the log line.
            float halftrackKillCarePre = __0;
            if (IsHalftrackBulletHit09312112(damagedDeath, __2, __0, __3))
            {
                // * Melsavel251BulletArmor112: small-arms damage on the halftrack is cut by 90%.
                __0 = __0 * HalftrackBulletMultiplier09312112;
                // The armor notice prints at most every 2 s.
                if (Time.time >= nextHalftrackArmorNotice09312112)
                {
                    nextHalftrackArmorNotice09312112 = Time.time + 2f;
                    Debug.Log("[Melsavel251-112] Bullet armor: " + halftrackKillCarePre.ToString("F1") +
                        " incoming -> " + __0.ToString("F1") + " HP (90% reduced).");
                }
                // Returns at once, so a reduced halftrack bullet skips all later rules. Example:
                // 100 incoming becomes 10.
                return true;
            }

            // The two newer AT guns take native damage from everything except enemy Melsavel tank
            // hits of at least 240. Those hits are replaced by a fixed per-tank value. Damage from
            // the other managed paths passes first.
            if (IsNewATGunTarget0931290(damagedDeath))
            {
                if (MelsavelDiveBomb.ApplyingDamage || applyingAmmoRackBonus0931240 ||
                    MelsavelPanzerII20mmBullet.ApplyingDamage || MelsavelCharB1HullShell0931250.ApplyingDamage)
                {
                    return true;
                }
                // Shells under 240 from an enemy tank, and all damage from other units, keep their
                // native amount.
                if (IsMelsavelTank(__2) && __2 != damagedDeath && __2.Team != damagedDeath.Team &&
                    __0 >= 240f)
                {
                    float at290Now = Time.time;
                    // The per-pair cache is emptied every 15 s, or when the clock has moved back.
                    if (at290Now < lastATGunCacheReset0931290 ||
                        at290Now - lastATGunCacheReset0931290 > 15f)
                    {
                        LastATGunShell0931290.Clear();
                        lastATGunCacheReset0931290 = at290Now;
                    }
                    // Gun id fills the high 32 bits, tank id the low 32.
                    long at290Key = ((long)damagedDeath.GetInstanceID() << 32) ^
                        (uint)__2.GetInstanceID();
                    float at290Last;
                    // A second shell from the same tank on the same gun within 0.65 s is
                    // cancelled.
                    if (LastATGunShell0931290.TryGetValue(at290Key, out at290Last) &&
                        at290Now >= at290Last && at290Now - at290Last < ShellHitCooldown)
                    {
                        return false;
                    }
                    float at290Damage = ATGunTankHitDamage0931290(__2, damagedDeath);
                    // With a table value of 0 the native amount is kept and no cooldown starts.
                    if (at290Damage > 0f)
                    {
                        __0 = at290Damage;
                        LastATGunShell0931290[at290Key] = at290Now;
                    }
                }
                return true;
            }

            // Damage already computed by another managed path passes unchanged.
            if (MelsavelDiveBomb.ApplyingDamage || applyingAmmoRackBonus0931240 ||
                MelsavelPanzerII20mmBullet.ApplyingDamage || MelsavelCharB1HullShell0931250.ApplyingDamage)
            {
                return true;
            }
            // Only Melsavel tanks go through the remaining rules; any other victim takes native
            // damage.
            if (!IsMelsavelTank(damagedDeath))
            {
                return true;
            }
            float now = Time.time;
            // Pruning first means only blasts from the last 0.45 s are used for attribution below.
            PruneOldBlasts(now);

            // Same choice of point as TankLocation168: main rig first, then the transform.
            Vector3 victimPoint = damagedDeath.transform.position;
            try
            {
                if (damagedDeath.data != null && damagedDeath.data.mainRig != null)
                    victimPoint = damagedDeath.data.mainRig.position;
            }
            catch (Exception) { }

            Unit source = __2;
            // A hit with no source is credited to the owner of the newest blast covering the
            // victim, and that owner may itself be null.
            if (source == null)
            {
                for (int b = RecentBlasts.Count - 1; b >= 0; b--)
                {
                    BlastRecord recentBlast = RecentBlasts[b];
                    float radius = recentBlast.Radius + HullClearance;
                    if ((victimPoint - recentBlast.Position).sqrMagnitude > radius * radius) continue;
                    source = recentBlast.Owner;
                    break;
                }
            }

            // Stock tank sources keep their native damage.
            string exactType = __3.ToString().ToLowerInvariant();
            // Stock tanks keep their native damage on Melsavel tanks. Melee, fall, collision and
            // blunt damage from them falls through to the rules below instead. The type is matched
            // by substring of its lower-case enum name.
            if (source != null && source != damagedDeath && source.Team != damagedDeath.Team &&
                IsStockTankSource022(source) &&
                !exactType.Contains("melee") && !exactType.Contains("fall") &&
                !exactType.Contains("collision") && !exactType.Contains("blunt"))
            {
                // The stock tank becomes the cosmetic shooter and its native amount is noted as
                // possibly lethal.
                cosmeticSource = source;
                NoteLethalHit169(damagedDeath, __0);
                // damageDebugCount is never reset, so all three verbose damage messages together
                // print at most 45 lines per session.
                if (MelsavelDiagnostics.Verbose && damageDebugCount < 45)
                {
                    damageDebugCount++;
                    Debug.Log("[MelsavelNativeTank022] stock damage -> " + damagedDeath.unitBlueprint.Entity.Name +
                        ": " + __0.ToString("F1") + " HP");
                }
                return true;
            }

            // True when any recent blast covers the victim, whoever owns it.
            bool blastHit = false;
            Unit recentShellSource = null;
            // Any covering blast sets blastHit. The newest covering blast owned by a Melsavel tank
            // becomes the shell source; blasts owned by other units are passed over rather than
            // used.
            for (int b = RecentBlasts.Count - 1; b >= 0; b--)
            {
                BlastRecord recentBlast = RecentBlasts[b];
                float radius = recentBlast.Radius + HullClearance;
                if ((victimPoint - recentBlast.Position).sqrMagnitude <= radius * radius)
                {
                    blastHit = true;
                    if (recentBlast.Owner != null && IsMelsavelTank(recentBlast.Owner))
                    {
                        recentShellSource = recentBlast.Owner;
                        break;
                    }
                }
            }

            // Melsavel tank and AT gun shots into a Melsavel tank are always controlled here.
            Unit cosmicOwner = IsMelsavelTank(__2) || IsMelsavelATGun0931271(__2) ? __2 : (blastHit ? recentShellSource : null);
            // The shooter reported back for wreck effects; null when the hit cannot be tied to a
            // Melsavel tank or AT gun.
            cosmeticSource = cosmicOwner;
            int victimId = damagedDeath.GetInstanceID();

            // Self-damage from the tank's own shell skips this branch and can only reach the blast
            // rules below.
            if (cosmicOwner != null && cosmicOwner != damagedDeath)
            {
                // Victim id fills the high 32 bits and shooter id the low 32.
                long key = ((long)victimId << 32) ^ (uint)cosmicOwner.GetInstanceID();
                float last;
                // A shooter cannot deal replaced damage to the same victim twice within 0.65 s;
                // the later hit is cancelled.
                if (LastShellBoost.TryGetValue(key, out last) && now >= last && now - last < ShellHitCooldown)
                {
                    return false;
                }

                // Starts from the shooter's base shell value; the requested table or one matchup
                // branch below may replace it.
                float directShellPower = ShellDirectDamage(cosmicOwner);
                string victimBase = MelsavelTestTankCatalog382.OriginalLabel(damagedDeath.unitBlueprint.Entity.Name);
                // A Firefly victim uses the M4 Sherman matchups in the branches below; the
                // requested table reads real names and is not affected.
                if (victimBase == "Sherman Firefly (v93.12.165)") { victimBase = "M4 Sherman (v0.3.9)"; }
                string shooterBase = MelsavelTestTankCatalog382.OriginalLabel(cosmicOwner.unitBlueprint.Entity.Name);
                // SU-85 is treated as the T-34 on both sides of the matchup branches.
                if (shooterBase == "SU-85 (v333)") { shooterBase = "T-34 (v0.3.9)"; }
                if (victimBase == "SU-85 (v333)") { victimBase = "T-34 (v0.3.9)"; }
                bool pakIS2 = shooterBase == "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)" && victimBase == "IS-2 (v0.3.9)";
                float requested;
                // The requested table wins over all matchup branches, and among the branches the
                // first match wins. Example: a Tiger II shell on a KV-1 takes the KV-1 victim row
                // (5200), not the later Tiger II row (6000).
                if (TryGetRequestedTankDamage160(cosmicOwner, damagedDeath, false, out requested))
                {
                    directShellPower = requested;
                }
                else if (victimBase == "KV-1 (ZiS-5) Heavy Tank (v93.12.142)" && IsMelsavelTank(cosmicOwner))
                {
                    // KV-1 victim: Panzer II 14, Panzer IV and StuG 2050, Tiger I, Panther and
                    // Tiger II 5200, any other Melsavel tank 715.
                    directShellPower = shooterBase == "Panzer II Ausf. F (v93.12.42)" ? 14f :
                        shooterBase == "Panzer IV (v0.3.9)" ? 2050f :
                        shooterBase == "StuG III Ausf. G (v0.6.7)" ? 2050f :
                        (shooterBase == "Tiger I (v0.6.1)" || shooterBase == "Panther Ausf. G (v0.5.6)" ||
                         shooterBase == "Tiger II (v93.12.40)") ? 5200f :
                        715f;
                }
                else if (shooterBase == "KV-1 (ZiS-5) Heavy Tank (v93.12.142)" && IsMelsavelTank(damagedDeath))
                {
                    // KV-1 shooter: the three light German tanks take 1900 and the BT-7 1100;
                    // unlisted Melsavel victims take 865, the KV-1 base shell.
                    directShellPower = victimBase == "Panzer II Ausf. F (v93.12.42)" ||
                        victimBase == "Panzer 38(t) Ausf. E (v93.12.46)" ||
                        victimBase == "Panzer III Ausf. L (v93.12.42)" ? 1900f :
                        victimBase == "Panzer IV (v0.3.9)" ? 820f :
                        victimBase == "StuG III Ausf. G (v0.6.7)" ? 650f :
                        victimBase == "Panther Ausf. G (v0.5.6)" ? 315f :
                        victimBase == "Tiger I (v0.6.1)" ? 350f :
                        victimBase == "Tiger II (v93.12.40)" ? 445f :
                        victimBase == "BT-7 Light Tank (v93.12.140)" ? 1100f : 865f;
                }
                else if (shooterBase == "T-34 (1940) L-11 (v93.12.153)" &&
                    victimBase == "Panther Ausf. G (v0.5.6)")
                {
                    directShellPower = UnityEngine.Random.Range(350f, 420f);
                }
                else if (shooterBase == "T-34 (1940) L-11 (v93.12.153)" &&
                    victimBase == "Tiger I (v0.6.1)")
                {
                    directShellPower = UnityEngine.Random.Range(320f, 400f);
                }
                else if (shooterBase == "T-34 (1940) L-11 (v93.12.153)" &&
                    victimBase == "Tiger II (v93.12.40)")
                {
                    directShellPower = UnityEngine.Random.Range(390f, 450f);
                }
                else if (victimBase == "BT-7 Light Tank (v93.12.140)" &&
                    (IsMelsavelTank(cosmicOwner) || IsMelsavelATGun0931271(cosmicOwner)))
                {
                    // BT-7 victim: the AT gun test comes before the Panzer II test, and every
                    // other Melsavel shooter deals 1100.
                    directShellPower = shooterBase == "Panzer 38(t) Ausf. E (v93.12.46)" ? 500f :
                        IsMelsavelATGun0931271(cosmicOwner) ? 1100f :
                        shooterBase == "Panzer II Ausf. F (v93.12.42)" ? 240f :
                        1100f;
                }
                else if (shooterBase == "BT-7 Light Tank (v93.12.140)" && IsMelsavelTank(damagedDeath))
                {
                    // Used only when neither the requested table nor an earlier branch matched
                    // this pair.
                    directShellPower = BT7TankShellMatchup145(victimBase);
                }
                else if (shooterBase == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" &&
                    victimBase == "Tiger II (v93.12.40)")
                {
                    directShellPower = 1070f;
                }
                else if (shooterBase == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" &&
                    victimBase == "Tiger I (v0.6.1)")
                {
                    directShellPower = 1125f;
                }
                else if (shooterBase == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" &&
                    victimBase == "Panther Ausf. G (v0.5.6)")
                {
                    directShellPower = 1000f;
                }
                else if (shooterBase == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" && (
                    victimBase == "Panzer II Ausf. F (v93.12.42)" || victimBase == "Panzer III Ausf. L (v93.12.42)" ||
                    victimBase == "Panzer 38(t) Ausf. E (v93.12.46)" || victimBase == "Panzer IV (v0.3.9)" ||
                    victimBase == "StuG III Ausf. G (v0.6.7)"))
                {
                    // The 17-pounder kills any of the listed lighter German victims outright with
                    // 5500.
                    directShellPower = 5500f;
                }
                else if (shooterBase == "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)" && (
                    victimBase == "T-34 (v0.3.9)" || victimBase == "M4 Sherman (v0.3.9)" ||
                    victimBase == "Char B1 bis (v93.12.46)" || victimBase == "Matilda II A12 (v93.12.46)"))
                {
                    directShellPower = 3100f;
                }
                else if (pakIS2)
                {
                    // pakIS2 was computed before the chain, but it is only reached when no earlier
                    // branch matched.
                    directShellPower = 1050f;
                }
                else if (shooterBase == "Tiger II (v93.12.40)")
                {
                    // Tiger II shells deal 6000 to anything but an IS-2, which takes 2050.
                    directShellPower = victimBase == "IS-2 (v0.3.9)" ? 2050f : 6000f;
                }
                else if (victimBase == "Tiger II (v93.12.40)" &&
                    (shooterBase == "T-34 (v0.3.9)" || shooterBase == "M4 Sherman (v0.3.9)"))
                {
                    directShellPower = UnityEngine.Random.Range(650f, 720f);
                }
                else if (shooterBase == "IS-2 (v0.3.9)")
                {
                    directShellPower = 6000f;
                }
                else if ((shooterBase == "T-34 (v0.3.9)" || shooterBase == "M4 Sherman (v0.3.9)") &&
                    victimBase == "Panzer II Ausf. F (v93.12.42)")
                {
                    directShellPower = 1250f;
                }
                else if ((shooterBase == "T-34 (v0.3.9)" || shooterBase == "M4 Sherman (v0.3.9)") &&
                    victimBase == "Panzer III Ausf. L (v93.12.42)")
                {
                    directShellPower = UnityEngine.Random.Range(1525f, 1825f);
                }
                else if ((shooterBase == "T-34 (v0.3.9)" || shooterBase == "M4 Sherman (v0.3.9)") &&
                    victimBase == "Panzer 38(t) Ausf. E (v93.12.46)")
                {
                    directShellPower = 1520f;
                }
                else if ((shooterBase == "Tiger I (v0.6.1)" || shooterBase == "Panther Ausf. G (v0.5.6)") &&
                    (victimBase == "M4 Sherman (v0.3.9)" || victimBase == "T-34 (v0.3.9)" ||
                     victimBase == "T-34 (1940) L-11 (v93.12.153)"))
                {
                    directShellPower = 3000f;
                }
                else if (shooterBase == "Panzer IV (v0.3.9)" &&
                    (victimBase == "Char B1 bis (v93.12.46)" || victimBase == "Matilda II A12 (v93.12.46)"))
                {
                    directShellPower = 1375f;
                }
                else if ((shooterBase == "Tiger I (v0.6.1)" || shooterBase == "Panther Ausf. G (v0.5.6)") &&
                    (victimBase == "Char B1 bis (v93.12.46)" || victimBase == "Matilda II A12 (v93.12.46)"))
                {
                    directShellPower = 3000f;
                }
                else if (shooterBase == "T-34 (v0.3.9)" && victimBase == "Panther Ausf. G (v0.5.6)")
                {
                    directShellPower = UnityEngine.Random.Range(900f, 1050f);
                }
                else if ((shooterBase == "Panzer IV (v0.3.9)" || shooterBase == "M4 Sherman (v0.3.9)" ||
                    shooterBase == "T-34 (v0.3.9)") && (victimBase == "Panzer IV (v0.3.9)" ||
                    victimBase == "M4 Sherman (v0.3.9)" || victimBase == "T-34 (v0.3.9)"))
                {
                    directShellPower = 1250f;
                }

                // A shooter with no base shell value and no matching branch leaves 0, and the hit
                // is cancelled.
                if (directShellPower <= 0f)
                {
                    return false;
                }

                float nativePower = __0;
                string ignoredSide;
                // Side shots without a roster side override may trigger the 4x ammo rack.
                bool hasV2UsineSpeed = nativePower >= 200f &&
                    !HasSideDamageOverride421(cosmicOwner, damagedDeath) &&
                    CountAmmoRackSideShot146(cosmicOwner, damagedDeath, out ignoredSide);
                __0 = directShellPower * (hasV2UsineSpeed ? AmmoRackMultiplier0931240 : 1f);
                // Noted with the replaced amount, because that is what TakeDamage will now apply.
                NoteLethalHit169(damagedDeath, __0);
                LastShellBoost[key] = now;
                // Starts the window in which splash on this victim is cancelled.
                LastRecognizedHitByVictim[victimId] = now;

                if (MelsavelDiagnostics.Verbose && damageDebugCount < 45)
                {
                    damageDebugCount++;
                    Debug.Log("[MelsavelArmor] SHELL " + cosmicOwner.unitBlueprint.Entity.Name + " -> " +
                        damagedDeath.unitBlueprint.Entity.Name + ": native=" + nativePower.ToString("F0") +
                        " applied=" + __0.ToString("F0") + " HP");
                }
                return true;
            }

            // A covering blast with no Melsavel owner, and a source that is not a Melsavel tank or
            // AT gun.
            if (blastHit)
            {
                float last;
                // Splash arriving within 0.65 s of a recognised shell on this victim is cancelled,
                // so the shell is not counted twice.
                if (LastRecognizedHitByVictim.TryGetValue(victimId, out last) &&
                    now >= last && now - last < ShellHitCooldown)
                {
                    return false;
                }
                // A victim takes at most one unattributed blast hit every 0.35 s.
                if (LastUnknownBlastByVictim.TryGetValue(victimId, out last) &&
                    now >= last && now - last < UnattributedBlastCooldown)
                {
                    return false;
                }

                float nativePower = __0;
                // Example: native 650 is capped to 400; native 120 stays 120.
                __0 = Mathf.Min(nativePower, UnattributedBlastMaxDamage);
                NoteLethalHit169(damagedDeath, __0);
                LastUnknownBlastByVictim[victimId] = now;
                if (MelsavelDiagnostics.Verbose && damageDebugCount < 45)
                {
                    damageDebugCount++;
                    Debug.Log("[MelsavelArmor] UNATTRIBUTED BLAST -> " + damagedDeath.unitBlueprint.Entity.Name +
                        ": native=" + nativePower.ToString("F0") + " applied=" +
                        __0.ToString("F0") + " HP");
                }
                return __0 > 0f;
            }

            // Anything else that reaches a Melsavel tank is cancelled. A null or non-stock,
            // non-Melsavel source with no covering blast deals nothing.
            return false;
        }
        /// <summary>
        /// One damaging explosion as recorded by ExplosionPrefix; Owner may be null when no owner
        /// could be read.
        /// </summary>
        private sealed class BlastRecord
        {
            public Vector3 Position;
            public float Radius;
            public float Timestamp;
            public Unit Owner;
        }
        // A classified direct shell impact, kept briefly for ammo-rack resolution.
        private sealed class ExplicitShellImpact0931240
        {
            public Unit Shooter;
            public Unit Victim;
            public Vector3 Point;
            public float Time;
        }
        /// <summary>
        /// Pruned to 0.22 s and capped at 24 entries by NoteDirectShellImpact0931240.
        /// </summary>
        private static readonly List<ExplicitShellImpact0931240> DirectImpacts0931240 =
            new List<ExplicitShellImpact0931240>(16);

        // An ammo-rack hit awaiting a matching blast before its bonus damage is applied.
        private sealed class PendingAmmoRack0931240
        {
            public Unit Shooter;
            public Unit Victim;
            /// <summary>
            /// The bonus applies three times this on top of the original hit, four times in total.
            /// </summary>
            public float BaseDamage;
            public float Time;
        }
        private static readonly List<PendingAmmoRack0931240> PendingAmmoRacks0931240 =
            new List<PendingAmmoRack0931240>(16);
        /// <summary>
        /// Shared counter for the verbose damage logs, which stop after 45 lines.
        /// </summary>
        private static int damageDebugCount;

        /// <summary>
        /// Records a direct shell hit from a Melsavel tank or AT gun on a Melsavel tank, first
        /// dropping records older than 0.22 s; TryGetConfirmedImpact0931240 consumes matching
        /// records.
        /// </summary>
        internal static void NoteDirectShellImpact0931240(Unit shooter, Unit victim, Vector3 point)
        {
            if ((!IsMelsavelTank(shooter) && !IsMelsavelATGun0931271(shooter)) || !IsMelsavelTank(victim) || shooter == victim)
            {
                return;
            }
            float now = Time.time;
            for (int i = DirectImpacts0931240.Count - 1; i >= 0; i--)
            {
                if (now - DirectImpacts0931240[i].Time > AmmoRackEventWindow0931240)
                {
                    DirectImpacts0931240.RemoveAt(i);
                }
            }
            DirectImpacts0931240.Add(new ExplicitShellImpact0931240
            {
                Shooter = shooter,
                Victim = victim,
                Point = point,
                Time = now
            });
            // Capped at 24 records, dropping the oldest.
            if (DirectImpacts0931240.Count > 24)
            {
                DirectImpacts0931240.RemoveAt(0);
            }
        }

        // A point counts as the ammo rack when it lies in a side band of the hull frame
        // around the belt line.
        private static bool IsAmmoRackPoint0931240(Unit victim, Vector3 worldPoint, out string side)
        {
            side = "none";
            if (victim == null)
            {
                return false;
            }
            WW2TankVisual visual = victim.GetComponent<WW2TankVisual>();
            if (visual == null)
            {
                return false;
            }
            Transform hull;
            float length;
            float width;
            if (!visual.TryGetAmmoRackFrame0931240(out hull, out length, out width))
            {
                return false;
            }
            // Hull-local axes: x across the hull, y up, z along its length.
            Vector3 local = hull.InverseTransformPoint(worldPoint);
            float lateralHalf = width * 0.5f;
            // Lateral band from 0.4 m inside to 1 m outside the side wall. Example: width 3
            // accepts |x| from 1.1 to 2.5.
            if (Mathf.Abs(local.x) < lateralHalf - 0.4f || Mathf.Abs(local.x) > lateralHalf + 1f)
            {
                return false;
            }
            // Height band of 0.62 m to 1.50 m above the hull origin.
            if (local.y < 0.62f || local.y > 1.50f)
            {
                return false;
            }

            // The band is centred 12% of the length behind the hull origin and reaches 7.5% either
            // way. Example: length 6 accepts z from -1.17 to -0.27.
            float belt = -0.12f * length;
            if (Mathf.Abs(local.z - belt) > length * 0.075f)
            {
                return false;
            }
            side = local.x < 0f ? "left" : "right";
            return true;
        }
        /// <summary>
        /// Moves a confirmed impact back along the shell's path to where it crossed the side wall,
        /// and returns that contact only when it falls inside the ammo-rack band. Every failed
        /// check returns the confirmed point unchanged, and a point already in the band is returned
        /// as it is.
        /// </summary>
        internal static Vector3 ResolveSideHullContact0931262(Unit victim, Vector3 confirmedImpact, Vector3 shotDirection)
        {
            if (!IsMelsavelTank(victim) || shotDirection.sqrMagnitude < 0.0001f)
            {
                return confirmedImpact;
            }
            WW2TankVisual visual = victim.GetComponent<WW2TankVisual>();
            if (visual == null)
            {
                return confirmedImpact;
            }
            Transform hull;
            float length;
            float width;
            if (!visual.TryGetAmmoRackFrame0931240(out hull, out length, out width))
            {
                return confirmedImpact;
            }
            string side;
            if (IsAmmoRackPoint0931240(victim, confirmedImpact, out side))
            {
                return confirmedImpact;
            }

            // * Trace the shell line back to the side wall it entered through; if it crossed a
            // * hull end first, keep the confirmed point.
            Vector3 source = hull.InverseTransformPoint(confirmedImpact);
            // Only the direction is normalised before transforming; the test below looks at the
            // normalised local x part.
            Vector3 travel = hull.InverseTransformVector(shotDirection.normalized);
            // Shells travelling nearly along the hull, with less than 0.28 of their direction
            // across it, do not cross a side wall in a useful way.
            if (Mathf.Abs(travel.normalized.x) < 0.28f)
            {
                return confirmedImpact;
            }
            // A shell moving toward +x entered through the wall at -x, and the reverse.
            float wallX = (travel.x > 0f ? -width * 0.5f : width * 0.5f);
            // Line parameter from the impact back to that wall. Example: width 3, impact x 0.5 and
            // travel x 1 give t = -2, which is accepted; travel x 0.5 gives -4, which is rejected.
            float t = (wallX - source.x) / travel.x;
            if (Mathf.Abs(t) > 3.25f)
            {
                return confirmedImpact;
            }
            if (Mathf.Abs(travel.z) > 0.00001f)
            {
                float endZ = travel.z > 0f ? -length * 0.5f : length * 0.5f;
                float tAtEnd = (endZ - source.z) / travel.z;
                // The larger parameter is the wall nearer the impact on the traced line, so a hull
                // end met before the side wall keeps the confirmed point.
                if (tAtEnd > t + 0.001f)
                {
                    return confirmedImpact;
                }
            }
            Vector3 local = source + travel * t;
            // The contact must lie within 98% of the hull length and inside the same height band
            // as the rack test.
            if (Mathf.Abs(local.z) >= length * 0.49f || local.y < 0.62f || local.y > 1.50f)
            {
                return confirmedImpact;
            }
            Vector3 contact = hull.TransformPoint(local);
            // The traced contact must itself pass the rack-band test, or the confirmed point is
            // kept.
            if (!IsAmmoRackPoint0931240(victim, contact, out side))
            {
                return confirmedImpact;
            }
            return contact;
        }

        /// <summary>
        /// True when the confirmed impact, or its traced side-wall contact, lies in the victim's
        /// ammo-rack band; side names the hull side.
        /// </summary>
        internal static bool ConfirmedSideRackHit0931262(Unit victim, Vector3 confirmedImpact,
            Vector3 shellDirection, out string side)
        {
            Vector3 contact = ResolveSideHullContact0931262(victim, confirmedImpact, shellDirection);
            return IsAmmoRackPoint0931240(victim, contact, out side);
        }

        /// <summary>
        /// Finds where a shooter's shell hit a victim. A matching direct-impact record from the
        /// last 0.22 s is used and removed. Failing that, the newest blast that shooter owned
        /// within 0.22 s is used; it is not removed and is not checked against the victim. Expired
        /// direct records are dropped during the scan.
        /// </summary>
        private static bool TryGetConfirmedImpact0931240(Unit shooter, Unit victim, float now, out Vector3 point)
        {
            point = Vector3.zero;
            for (int i = DirectImpacts0931240.Count - 1; i >= 0; i--)
            {
                ExplicitShellImpact0931240 impact = DirectImpacts0931240[i];
                if (now < impact.Time || now - impact.Time > AmmoRackEventWindow0931240)
                {
                    DirectImpacts0931240.RemoveAt(i);
                    continue;
                }
                if (impact.Shooter != shooter || impact.Victim != victim)
                {
                    continue;
                }
                point = impact.Point;
                DirectImpacts0931240.RemoveAt(i);
                return true;
            }
            for (int i = RecentBlasts.Count - 1; i >= 0; i--)
            {
                BlastRecord blast = RecentBlasts[i];
                if (blast.Owner != shooter || now < blast.Timestamp ||
                    now - blast.Timestamp > AmmoRackEventWindow0931240)
                {
                    continue;
                }
                point = blast.Position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ties a blast to one pending ammo-rack hit and applies the bonus. With a known owner, the
        /// newest pending rack from that shooter whose victim's rack band contains the point is
        /// taken. An ownerless blast is used only when exactly one pending rack matches by point,
        /// so an ambiguous blast applies nothing.
        /// </summary>
        private static void ResolvePendingAmmoRackFromBlast0931240(Unit owner, Vector3 point, float now)
        {
            int index = -1;
            int strictVictims = 0;
            for (int i = PendingAmmoRacks0931240.Count - 1; i >= 0; i--)
            {
                PendingAmmoRack0931240 pending = PendingAmmoRacks0931240[i];
                // Stale or broken entries are removed during the same scan.
                if (now < pending.Time || now - pending.Time > AmmoRackEventWindow0931240 ||
                    pending.Victim == null || pending.Shooter == null)
                {
                    PendingAmmoRacks0931240.RemoveAt(i);
                    continue;
                }
                // With a known owner, only that shooter's pending racks are considered.
                if (owner != null && owner != pending.Shooter)
                {
                    continue;
                }
                string side;
                if (!IsAmmoRackPoint0931240(pending.Victim, point, out side))
                {
                    continue;
                }
                if (owner != null)
                {
                    index = i;
                    break;
                }
                // Without an owner the scan goes on counting matches; when exactly one matches,
                // index points to it.
                index = i;
                ++strictVictims;
            }
            if (index < 0 || (owner == null && strictVictims != 1))
            {
                return;
            }

            PendingAmmoRack0931240 found = PendingAmmoRacks0931240[index];
            // Removed before damage is applied, so a later blast cannot apply the same rack again.
            PendingAmmoRacks0931240.RemoveAt(index);
            if (found.Victim.data == null || found.Victim.data.Dead)
            {
                return;
            }
            Damagable handler = found.Victim.data.healthHandler;
            if (handler == null)
            {
                return;
            }
            string validatedSide;
            // Checked again against the victim's hull frame before any damage is dealt.
            if (!IsAmmoRackPoint0931240(found.Victim, point, out validatedSide))
            {
                return;
            }
            try
            {
                // Makes DamagePrefixGameRules398 let this amount through unchanged and makes
                // DamagePrefix mark it as a side hit; finally clears the flag even if TakeDamage
                // throws.
                applyingAmmoRackBonus0931240 = true;
                // Three times the base damage on top of the original hit gives four times in
                // total.
                handler.TakeDamage(found.BaseDamage * 3f, Vector3.zero, found.Shooter, default(DamageType));
                Debug.Log("[MelsavelArmor] AMMO RACK " + validatedSide + " side: " +
                    found.Shooter.unitBlueprint.Entity.Name + " -> " + found.Victim.unitBlueprint.Entity.Name +
                    " (4x total cannon damage)");
            }
            finally
            {
                applyingAmmoRackBonus0931240 = false;
            }
        }

        /// <summary>
        /// Membership by catalogue label from MelsavelTestTankCatalog382.OriginalLabel against
        /// twenty listed labels; the three names that IsMelsavelATGun0931271 tests are not in the
        /// list.
        /// </summary>
        internal static bool IsMelsavelTank(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null || unit.unitBlueprint.Entity == null)
            {
                return false;
            }
            string name = MelsavelTestTankCatalog382.OriginalLabel(unit.unitBlueprint.Entity.Name);
            return name == "Tiger II (v93.12.40)" || name == "Panzer II Ausf. F (v93.12.42)" ||
                name == "BT-7 Light Tank (v93.12.140)" ||
                name == "KV-1 (ZiS-5) Heavy Tank (v93.12.142)" || name == "KV-2 Heavy Tank (v93.12.187)" ||
                name == "Panzer III Ausf. L (v93.12.42)" ||
                name == "Panzer 38(t) Ausf. E (v93.12.46)" || name == "Char B1 bis (v93.12.46)" ||
                name == "Matilda II A12 (v93.12.46)" || name == "Panzer IV (v0.3.9)" ||
                name == "M4 Sherman (v0.3.9)" || name == "M4 Sherman 76mm (v93.12.163)" ||
                name == "Sherman Firefly (v93.12.165)" || name == "T-34 (v0.3.9)" ||
                name == "T-34 (1940) L-11 (v93.12.153)" || name == "IS-2 (v0.3.9)" ||
                name == "Panther Ausf. G (v0.5.6)" || name == "Tiger I (v0.6.1)" ||
                name == "StuG III Ausf. G (v0.6.7)" || name == "SU-85 (v333)";
        }

        // Recognise the original "Tank Barrel" weapon by its entity name.
        private static bool IsStockTankBarrel022(UnityEngine.GameObject weapon)
        {
            if (weapon == null)
            {
                return false;
            }
            // The true argument searches inactive children as well.
            WeaponItem item = weapon.GetComponentInChildren<WeaponItem>(true);
            return item != null && item.Entity != null &&
                string.Equals(item.Entity.Name, "Tank Barrel", StringComparison.Ordinal);
        }

        private static bool IsStockTankSource022(Unit source)
        {
            // Melsavel tanks and AT guns are never stock sources, even when they carry a barrel.
            if (source == null || source.unitBlueprint == null || source.unitBlueprint.Entity == null ||
                IsMelsavelTank(source) || IsMelsavelATGun0931271(source))
            {
                return false;
            }
            UnitBlueprint blueprint = source.unitBlueprint;
            // The core Tank unit, or a unit whose every weapon is a tank barrel.
            if (string.Equals(blueprint.Entity.Name, "Tank", StringComparison.Ordinal))
            {
                return true;
            }
            bool rightTankBarrel = IsStockTankBarrel022(blueprint.RightWeapon);
            bool leftTankBarrel = IsStockTankBarrel022(blueprint.LeftWeapon);
            // Example: a tank barrel on the right with no left weapon gives true; a barrel plus
            // any other weapon gives false; no weapons at all gives false.
            return (rightTankBarrel || leftTankBarrel) &&
                (rightTankBarrel || blueprint.RightWeapon == null) &&
                (leftTankBarrel || blueprint.LeftWeapon == null);
        }

        /// <summary>
        /// Compares the raw entity name, not the catalogue label that IsMelsavelTank uses.
        /// </summary>
        private static bool IsMelsavelATGun0931271(Unit unit)
        {
            return unit != null && unit.unitBlueprint != null && unit.unitBlueprint.Entity != null &&
                (unit.unitBlueprint.Entity.Name == "Melsavel WWII Anti-Tank Gun (v93.12.71)" ||
                 unit.unitBlueprint.Entity.Name == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" ||
                 unit.unitBlueprint.Entity.Name == "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)");
        }

        /// <summary>
        /// True only for the 17-pounder and the PaK 40, by raw entity name.
        /// </summary>
        internal static bool IsNewATGunTarget0931290(Unit victim)
        {
            if (victim == null || victim.unitBlueprint == null || victim.unitBlueprint.Entity == null)
            {
                return false;
            }
            string name = victim.unitBlueprint.Entity.Name;
            return name == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" ||
                name == "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)";
        }

        // Damage a Melsavel tank shell deals to one of the two newer AT guns.
        internal static float ATGunTankHitDamage0931290(Unit tank, Unit victim)
        {
            if (!IsNewATGunTarget0931290(victim) || !IsMelsavelTank(tank) ||
                tank.unitBlueprint == null || tank.unitBlueprint.Entity == null)
            {
                return 0f;
            }
            bool seventeenPounder = victim.unitBlueprint.Entity.Name == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)";
            // Example against the 17-pounder (1250): Panzer II 325, Panzer 38(t) 650, every other
            // Melsavel tank 1312.5. Against the PaK 40 (1050): 273, 546 and 1102.5.
            float max = seventeenPounder ? 1250f : 1050f;
            switch (MelsavelTestTankCatalog382.OriginalLabel(tank.unitBlueprint.Entity.Name))
            {
                case "Panzer II Ausf. F (v93.12.42)": return max * 0.26f;
                case "Panzer 38(t) Ausf. E (v93.12.46)": return max * 0.52f;
                default: return max * 1.05f;
            }
        }

        /// <summary>
        /// Returns exactly the same base value as ShellDirectDamage.
        /// </summary>
        internal static float VisualCannonBaseline0931253(Unit attacker)
        {
            return ShellDirectDamage(attacker);
        }

        /// <summary>
        /// Base per-shot damage by catalogue label. Any unlisted unit gives 0, which makes
        /// DamagePrefixGameRules398 cancel the hit unless the requested table or a matchup branch
        /// supplies a value.
        /// </summary>
        private static float ShellDirectDamage(Unit attacker)
        {
            if (attacker == null || attacker.unitBlueprint == null || attacker.unitBlueprint.Entity == null)
            {
                return 0f;
            }
            switch (MelsavelTestTankCatalog382.OriginalLabel(attacker.unitBlueprint.Entity.Name))
            {
                case "Panzer II Ausf. F (v93.12.42)": return 260f;
                case "BT-7 Light Tank (v93.12.140)": return 440f;
                case "KV-1 (ZiS-5) Heavy Tank (v93.12.142)": return 865f;
                case "KV-2 Heavy Tank (v93.12.187)": return 6000f;
                case "Panzer III Ausf. L (v93.12.42)": return 630f;
                case "Panzer 38(t) Ausf. E (v93.12.46)": return 480f;
                case "Char B1 bis (v93.12.46)": return 620f;
                case "Matilda II A12 (v93.12.46)": return 520f;
                case "Panzer IV (v0.3.9)": return 700f;
                case "M4 Sherman (v0.3.9)": return 760f;
                case "Sherman Firefly (v93.12.165)": return 1750f;
                case "M4 Sherman 76mm (v93.12.163)": return 6000f;
                case "T-34 (v0.3.9)": return 820f;
                case "T-34 (1940) L-11 (v93.12.153)": return 690f;
                case "IS-2 (v0.3.9)": return 6000f;
                case "Panther Ausf. G (v0.5.6)": return 900f;
                case "Tiger II (v93.12.40)": return 6000f;
                case "Tiger I (v0.6.1)": return 980f;
                case "SU-85 (v333)": return 900f;
                case "StuG III Ausf. G (v0.6.7)": return 1150f;
                case "Melsavel WWII Anti-Tank Gun (v93.12.71)": return 850f;
                case "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)": return 1750f;
                case "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)": return 1250f;
                default: return 0f;
            }
        }

        // Ordinary infantry AT hits needed per victim tank; KV and Tiger II vary per unit.
        private static int InfantryATOrdinaryHits204(string tankId, Unit victim)
        {
            switch (tankId)
            {
                case "BT7":
                case "P38":
                case "P2":
                case "P3":
                    return 1;
                case "P4":
                case "StuG":
                case "Char":
                case "Sherman":
                case "Firefly":
                case "Matilda":
                case "Sherman76":
                case "T34_40":
                case "T34_85":
                    return 2;
                case "Panther":
                    return 3;
                case "Tiger1":
                    return 4;
                case "IS2":
                    return 6;
                case "KV1":
                case "KV2":
                    // The low bit of the instance id splits KV units between 3 and 4 hits, so one
                    // unit keeps the same count for its whole life. Example: an odd id needs 4.
                    return (victim.GetInstanceID() & 1) != 0 ? 4 : 3;
                case "Tiger2":
                    return (victim.GetInstanceID() & 1) != 0 ? 7 : 6;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Applies one infantry AT hit to an enemy Melsavel tank by calling TakeDamage itself.
        /// Damage is reference HP divided by ordinary hits minus 0.5, scaled by the hit angle, and
        /// multiplied by 4 when a hull side shot triggers the ammo rack. Example: reference 1950
        /// and 2 ordinary hits give 1300 per side hit, so one hit falls short and two kill.
        /// </summary>
        internal static bool ApplyInfantryATImpact204(Unit shooter, Unit victim, Vector3 impact, Vector3 travel,
            string hitPart)
        {
            if (!MelsavelInfantryATWeapon204.CarriedBy(shooter) || !IsMelsavelTank(victim) || shooter == victim ||
                shooter.Team == victim.Team || victim.data == null || victim.data.Dead ||
                victim.unitBlueprint == null || victim.unitBlueprint.Entity == null)
            {
                return false;
            }
            WW2TankVisual visual = victim.GetComponent<WW2TankVisual>();
            if (visual == null)
            {
                return false;
            }
            Transform hull;
            float length;
            float width;
            if (!visual.TryGetAmmoRackFrame0931240(out hull, out length, out width) || hull == null)
            {
                return false;
            }

            // The direction back toward the shooter is the reverse of the projectile's travel.
            Vector3 toShooter = -travel.normalized;
            toShooter.y = 0f;
            // Shots whose horizontal part is tiny, fired almost straight down or up, are not
            // counted.
            if (toShooter.sqrMagnitude < 0.05f)
            {
                return false;
            }
            Vector3 local = hull.InverseTransformDirection(toShooter.normalized);
            // The same sector test as TryGameSide397, applied to the shot direction instead of the
            // shooter's position.
            bool sideHit = Mathf.Abs(local.x) >= Mathf.Abs(local.z) * Mathf.Tan(0.82030475f);
            string victimId = TankBalanceId160(victim.unitBlueprint.Entity.Name);
            float hp = PublicHPReference062(victim, TankFullHP160(victimId));
            if (hp <= 0f)
            {
                return false;
            }
            int ordinaryHits = InfantryATOrdinaryHits204(victimId, victim);
            // Side hits use 1; hits from the front (local z >= 0) take 0.94 and hits from the rear
            // 1.05.
            float angleFactor = sideHit ? 1f : (local.z >= 0f ? 0.94f : 1.05f);
            float baseDamage = hp / (ordinaryHits - 0.5f) * angleFactor;
            string rackSide;
            // Only hull side hits can count toward the ammo rack; the true argument tells
            // CountAmmoRackSideShot146 that the infantry carrier has been confirmed.
            bool ammoRack = sideHit && hitPart == "hull" && CountAmmoRackSideShot146(shooter, victim, out rackSide, true);
            float applied = baseDamage * (ammoRack ? AmmoRackMultiplier0931240 : 1f);
            Damagable handler = victim.data.healthHandler;
            if (handler == null)
            {
                return false;
            }
            try
            {
                applyingInfantryAT204 = true;
                // Noted as possibly lethal before TakeDamage, so a death blast fired during that
                // call can be tied to the tank.
                NoteLethalHit169(victim, applied);
                handler.TakeDamage(applied, Vector3.zero, shooter, default(DamageType));
            }
            finally
            {
                applyingInfantryAT204 = false;
            }
            // Ammo-rack triggers are logged even when verbose mode is off.
            if (MelsavelDiagnostics.Verbose || ammoRack)
            {
                Debug.Log("[MelsavelUCAT204] " + shooter.name + " -> " + victim.unitBlueprint.Entity.Name +
                    " part=" + hitPart + " side=" + sideHit + " normalHits=" + ordinaryHits +
                    " base=" + baseDamage.ToString("F1") + " applied=" + applied.ToString("F1") +
                    (ammoRack ? " AMMO RACK 4x" : ""));
            }
            return true;
        }

        /// <summary>
        /// Short balance ids by catalogue label; unknown names give an empty string. SU-85 and T-34
        /// share "T34_85".
        /// </summary>
        private static string TankBalanceId160(string name)
        {
            name = MelsavelTestTankCatalog382.OriginalLabel(name);
            switch (name)
            {
                case "Panzer II Ausf. F (v93.12.42)": return "P2";
                case "Panzer 38(t) Ausf. E (v93.12.46)": return "P38";
                case "Panzer III Ausf. L (v93.12.42)": return "P3";
                case "Panzer IV (v0.3.9)": return "P4";
                case "SU-85 (v333)": return "T34_85";
                case "StuG III Ausf. G (v0.6.7)": return "StuG";
                case "Panther Ausf. G (v0.5.6)": return "Panther";
                case "Tiger I (v0.6.1)": return "Tiger1";
                case "Tiger II (v93.12.40)": return "Tiger2";
                case "BT-7 Light Tank (v93.12.140)": return "BT7";
                case "KV-1 (ZiS-5) Heavy Tank (v93.12.142)": return "KV1";
                case "KV-2 Heavy Tank (v93.12.187)": return "KV2";
                case "T-34 (1940) L-11 (v93.12.153)": return "T34_40";
                case "T-34 (v0.3.9)": return "T34_85";
                case "M4 Sherman (v0.3.9)": return "Sherman";
                case "M4 Sherman 76mm (v93.12.163)": return "Sherman76";
                case "Sherman Firefly (v93.12.165)": return "Firefly";
                case "Char B1 bis (v93.12.46)": return "Char";
                case "Matilda II A12 (v93.12.46)": return "Matilda";
                case "IS-2 (v0.3.9)": return "IS2";
                default: return "";
            }
        }

        /// <summary>
        /// Rolls whether a Melsavel-on-Melsavel shell deflects for no damage and plays a cosmetic
        /// effect when it does; true means the shell should be ignored. The base chance comes from
        /// the victim's class and is then adjusted for the shooter's class and for front hits on
        /// heavy tanks.
        /// </summary>
        internal static bool TryArcadeDeflection253(Unit shooter, Unit victim, Vector3 at)
        {
            if (!IsMelsavelTank(shooter) || !IsMelsavelTank(victim) || shooter == victim || shooter.Team == victim.Team ||
                victim.data == null || victim.data.Dead)
            {
                return false;
            }
            if (MelsavelTestTankCatalog382.IsJagdtiger060(shooter))
            {
                return false;
            }
            string ignoredSide;
            if (FireflyTigerGamePair397(shooter, victim) && TryGameSide397(shooter, victim, out ignoredSide))
            {
                return false;
            }

            string victimId = TankBalanceId160(victim.unitBlueprint.Entity.Name);
            float chance;
            switch (victimId)
            {
                case "P2": case "P3": case "P38": case "BT7":
                    chance = 0.04f;
                    break;
                case "P4": case "StuG": case "T34_40": case "T34_85": case "Sherman": case "Firefly": case "Sherman76":
                    chance = 0.08f;
                    break;
                case "KV1": case "KV2": case "IS2": case "Char": case "Tiger1": case "Tiger2": case "Matilda": case "Panther":
                    chance = 0.12f;
                    break;
                default:
                    return false;
            }

            string shooterId = TankBalanceId160(shooter.unitBlueprint.Entity.Name);
            // Exact float comparisons are reliable here because chance only ever holds the
            // literals assigned above.
            if (chance == 0.12f)
            {
                switch (shooterId)
                {
                    case "P2": case "P3": case "P38": case "BT7":
                        chance = 0.2f;
                        break;
                    case "P4": case "StuG": case "T34_40": case "T34_85": case "Sherman": case "Firefly": case "Sherman76":
                        chance = 0.16f;
                        break;
                }
            }
            else if (shooterId == "Panther" || shooterId == "Tiger1" || shooterId == "Tiger2" || shooterId == "IS2")
            {
                chance *= 0.5f;
            }

            bool frontBonus = false;
            if (victimId == "Panther" || victimId == "Tiger2" || victimId == "IS2" || victimId == "Tiger1")
            {
                WW2TankVisual visual = victim.GetComponent<WW2TankVisual>();
                // Front bonus only when the hit point lies in the visual's arcade front zone.
                frontBonus = visual != null && visual.IsArcadeFrontZone257(at);
                if (frontBonus)
                {
                    if (MelsavelTestTankCatalog382.IsJagdtiger060(victim))
                    {
                        if (chance == 0.2f) chance = 0.4f;
                        else if (chance == 0.16f) chance = 0.33f;
                        else chance += 0.04f;
                    }
                    else if (victimId == "Tiger1")
                    {
                        if (chance == 0.2f) chance = 0.26f;
                        else if (chance == 0.16f) chance = 0.22f;
                        else frontBonus = false;
                    }
                    else if (chance == 0.2f) chance = 0.28f;
                    else if (chance == 0.16f) chance = 0.24f;
                    else chance += 0.04f;
                }
            }

            // Random.value is uniform over 0 to 1, so a chance of 0.28 deflects about 28% of
            // shells.
            if (UnityEngine.Random.value >= chance)
            {
                return false;
            }
            Debug.Log("[MelsavelDeflect253] " + victim.unitBlueprint.Entity.Name + " arcade deflection: 0 HP; chance=" +
                (chance * 100f).ToString("F1") + "% (v259); frontBonus=" + frontBonus);
            // A failing effect is only logged; the deflection still returns true.
            try
            {
                MelsavelTankShellImpactFX0931254.ArcadeDeflection253(at,
                    MelsavelTestAudio399.IsTest(shooter) || MelsavelTestAudio399.IsTest(victim));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MelsavelDeflect255] Cosmetic effect unavailable: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Scales a reference HP by raw entity name, not catalogue label, and returns it unchanged
        /// for unlisted names. Example: Tiger I 2200 becomes 3000, Panzer II 1120 becomes 1000, and
        /// KV-1 4900 becomes 3000.
        /// </summary>
        private static float PublicHPReference062(Unit victim, float reference)
        {
            if (victim == null || victim.unitBlueprint == null || victim.unitBlueprint.Entity == null)
            {
                return reference;
            }
            switch (victim.unitBlueprint.Entity.Name)
            {
                case "Panzer II Ausf. F": return reference * 0.89285713f;
                case "Panzer 38(t) Ausf. E": return reference * 0.9057971f;
                case "Panzer III Ausf. L": return reference * 0.9411765f;
                case "Panzer IV Ausf. F2": return reference * 0.9230769f;
                case "Panther Ausf. D": return reference * 1.1282052f;
                case "Tiger I": return reference * 1.3636364f;
                case "Tiger II": return reference * 1.0582011f;
                case "Jagdtiger": return reference * 1.1695906f;
                case "M4A2 Sherman": return reference * 0.90909094f;
                case "M4 Sherman 76mm": return reference * 0.95454544f;
                case "Sherman Firefly": return reference * 0.90909094f;
                case "BT-7 Light Tank": return reference * 0.9375f;
                case "T-34-76": return reference * 0.85714287f;
                case "T-34-85": return reference * 0.875f;
                case "SU-85": return reference * 0.8333333f;
                case "KV-1 (ZiS-5) Heavy Tank": return reference * 0.6122449f;
                default: return reference;
            }
        }

        /// <summary>
        /// Full reference HP per balance id; unknown ids give 0, which makes the callers return
        /// false.
        /// </summary>
        private static float TankFullHP160(string slug)
        {
            switch (slug)
            {
                case "P2": return 1120f;
                case "P38": return 1380f;
                case "P3": return 1700f;
                case "P4": return 1950f;
                case "StuG": return 1800f;
                case "Panther": return 1950f;
                case "Tiger1": return 2200f;
                case "Tiger2": return 4200f;
                case "BT7": return 960f;
                case "KV1": return 4900f;
                case "KV2": return 3600f;
                case "T34_40": return 2100f;
                case "T34_85": return 2400f;
                case "Sherman": return 2200f;
                case "Sherman76": return 2200f;
                case "Firefly": return 2200f;
                case "Char": return 2850f;
                case "Matilda": return 2680f;
                case "IS2": return 4100f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Older-table rolls, keyed as in TryGetRequestedTankDamage160 with the sign bit marking
        /// hull-gun rolls.
        /// </summary>
        private static readonly Dictionary<long, V160ShotCountRoll> ShotCountRolls160 =
            new Dictionary<long, V160ShotCountRoll>();
        /// <summary>
        /// Counts Panther shells on a KV-2 per pair, so the first hit can deal less than the later
        /// ones.
        /// </summary>
        private static readonly Dictionary<long, int> PantherKv2HitProgress160 = new Dictionary<long, int>();

        /// <summary>
        /// Older matchup table: hit-count range per attacker and victim id. A pair with no row
        /// leaves both counts at 0 and returns false; a KV2 attacker has a row for every victim.
        /// </summary>
        private static bool RequestedHitRange160(string attackerId, string victimId, out int minHits, out int maxHits)
        {
            minHits = 0;
            maxHits = 0;
            switch (attackerId)
            {
                case "Firefly":
                    if (victimId == "P2" || victimId == "P38" || victimId == "P3" || victimId == "P4" ||
                        victimId == "StuG") { minHits = 1; maxHits = 1; }
                    else if (victimId == "Panther") { minHits = 1; maxHits = 2; }
                    else if (victimId == "Tiger1") { minHits = 2; maxHits = 2; }
                    else if (victimId == "Tiger2") { minHits = 6; maxHits = 8; }
                    break;
                case "KV2":
                    if (victimId == "Panther") { minHits = 2; maxHits = 3; }
                    else if (victimId == "Tiger1") { minHits = 2; maxHits = 2; }
                    else if (victimId == "Tiger2") { minHits = 7; maxHits = 8; }
                    else { minHits = 1; maxHits = 1; }
                    break;
                case "Sherman76":
                    if (victimId == "P4") { minHits = 2; maxHits = 2; }
                    else if (victimId == "Panther") { minHits = 3; maxHits = 4; }
                    else if (victimId == "Tiger1") { minHits = 4; maxHits = 4; }
                    else if (victimId == "Tiger2") { minHits = 12; maxHits = 12; }
                    else { minHits = 1; maxHits = 1; }
                    break;
                case "Tiger1":
                    if (victimId == "Sherman76") { minHits = 1; maxHits = 1; }
                    else if (victimId == "KV2") { minHits = 1; maxHits = 1; }
                    break;
                case "Tiger2":
                    if (victimId == "Sherman76") { minHits = 1; maxHits = 1; }
                    else if (victimId == "KV2") { minHits = 1; maxHits = 1; }
                    break;
                case "T34_40":
                    if (victimId == "P2" || victimId == "P38") { minHits = 1; maxHits = 1; }
                    else if (victimId == "P3") { minHits = 2; maxHits = 2; }
                    else if (victimId == "Panther") { minHits = 9; maxHits = 9; }
                    else if (victimId == "Tiger1") { minHits = 10; maxHits = 10; }
                    else if (victimId == "Tiger2") { minHits = 18; maxHits = 18; }
                    break;
                case "P3":
                    if (victimId == "Sherman76") { minHits = 4; maxHits = 5; }
                    else if (victimId == "KV1") { minHits = 8; maxHits = 9; }
                    else if (victimId == "IS2") { minHits = 12; maxHits = 12; }
                    else if (victimId == "Matilda") { minHits = 6; maxHits = 6; }
                    else if (victimId == "KV2") { minHits = 10; maxHits = 10; }
                    break;
                case "P38":
                    if (victimId == "Sherman76") { minHits = 8; maxHits = 9; }
                    else if (victimId == "KV1") { minHits = 10; maxHits = 11; }
                    else if (victimId == "IS2") { minHits = 12; maxHits = 12; }
                    else if (victimId == "Matilda") { minHits = 8; maxHits = 8; }
                    else if (victimId == "KV2") { minHits = 12; maxHits = 12; }
                    break;
                case "P4":
                    if (victimId == "Sherman76") { minHits = 2; maxHits = 3; }
                    else if (victimId == "T34_40") { minHits = 2; maxHits = 2; }
                    else if (victimId == "Char") { minHits = 1; maxHits = 1; }
                    else if (victimId == "KV1") { minHits = 2; maxHits = 4; }
                    else if (victimId == "KV2") { minHits = 3; maxHits = 4; }
                    break;
                case "StuG":
                    if (victimId == "Sherman76") { minHits = 2; maxHits = 3; }
                    else if (victimId == "T34_85") { minHits = 2; maxHits = 2; }
                    else if (victimId == "Char") { minHits = 1; maxHits = 1; }
                    else if (victimId == "IS2") { minHits = 5; maxHits = 5; }
                    else if (victimId == "KV2") { minHits = 3; maxHits = 4; }
                    break;
                case "Panther":
                    if (victimId == "Sherman76") { minHits = 1; maxHits = 1; }
                    else if (victimId == "IS2") { minHits = 3; maxHits = 5; }
                    else if (victimId == "KV2") { minHits = 2; maxHits = 2; }
                    break;
                case "P2":
                    if (victimId == "Sherman76") { minHits = 385; maxHits = 385; }
                    else if (victimId == "BT7") { minHits = 25; maxHits = 30; }
                    else if (victimId == "KV2") { minHits = 400; maxHits = 400; }
                    break;
                case "BT7":
                    if (victimId == "StuG") { minHits = 6; maxHits = 6; }
                    else if (victimId == "Panther") { minHits = 12; maxHits = 13; }
                    else if (victimId == "Tiger1") { minHits = 14; maxHits = 14; }
                    else if (victimId == "Tiger2") { minHits = 18; maxHits = 18; }
                    break;
                case "KV1":
                    if (victimId == "P3") { minHits = 1; maxHits = 2; }
                    else if (victimId == "Panther") { minHits = 9; maxHits = 9; }
                    else if (victimId == "Tiger1") { minHits = 10; maxHits = 10; }
                    else if (victimId == "Tiger2") { minHits = 14; maxHits = 14; }
                    break;
                case "Char":
                    if (victimId == "P2") { minHits = 1; maxHits = 1; }
                    else if (victimId == "P38") { minHits = 2; maxHits = 2; }
                    else if (victimId == "P3") { minHits = 3; maxHits = 3; }
                    else if (victimId == "P4") { minHits = 4; maxHits = 5; }
                    else if (victimId == "StuG") { minHits = 5; maxHits = 5; }
                    else if (victimId == "Panther") { minHits = 9; maxHits = 10; }
                    else if (victimId == "Tiger1") { minHits = 11; maxHits = 11; }
                    else if (victimId == "Tiger2") { minHits = 18; maxHits = 18; }
                    break;
                case "Char75":
                    if (victimId == "P2") { minHits = 1; maxHits = 1; }
                    else if (victimId == "P38") { minHits = 1; maxHits = 1; }
                    else if (victimId == "P4") { minHits = 3; maxHits = 4; }
                    else if (victimId == "StuG") { minHits = 4; maxHits = 4; }
                    else if (victimId == "Panther") { minHits = 9; maxHits = 9; }
                    else if (victimId == "Tiger1") { minHits = 10; maxHits = 10; }
                    else if (victimId == "Tiger2") { minHits = 17; maxHits = 17; }
                    break;
                case "IS2":
                    if (victimId == "Tiger2") { minHits = 1; maxHits = 3; }
                    break;
                case "Sherman":
                    if (victimId == "Panther") { minHits = 6; maxHits = 7; }
                    else if (victimId == "Tiger1") { minHits = 7; maxHits = 8; }
                    else if (victimId == "Tiger2") { minHits = 13; maxHits = 13; }
                    break;
                case "T34_85":
                    if (victimId == "Panther") { minHits = 2; maxHits = 4; }
                    else if (victimId == "Tiger1") { minHits = 6; maxHits = 7; }
                    else if (victimId == "Tiger2") { minHits = 12; maxHits = 12; }
                    break;
                case "Matilda":
                    if (victimId == "P2") { minHits = 1; maxHits = 1; }
                    else if (victimId == "P38") { minHits = 1; maxHits = 2; }
                    else if (victimId == "P3") { minHits = 3; maxHits = 4; }
                    else if (victimId == "P4") { minHits = 5; maxHits = 5; }
                    else if (victimId == "StuG") { minHits = 6; maxHits = 6; }
                    else if (victimId == "Panther") { minHits = 10; maxHits = 10; }
                    else if (victimId == "Tiger1") { minHits = 11; maxHits = 11; }
                    else if (victimId == "Tiger2") { minHits = 18; maxHits = 18; }
                    break;
            }
            // True only when a row set a positive range.
            return minHits > 0 && maxHits >= minHits;
        }

        // * F2StandardRoster403: incoming hit counts for a Panzer IV Ausf. F2 victim.
        private static bool F2IncomingHitRange403(string attackerId, out int minHits, out int maxHits)
        {
            minHits = maxHits = 0;
            switch (attackerId)
            {
                case "T34_40": minHits = 2; maxHits = 3; return true;
                case "T34_85": case "Char75": case "Tiger1": case "Tiger2":
                case "Sherman": case "Firefly": case "Matilda":
                case "Panther": case "Sherman76": case "KV1": case "KV2": case "IS2":
                    minHits = maxHits = 1; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Roster ids: raw names pick out the Panzer IV F2 and the Easy Eight first, SU-85 gets its
        /// own id, and the plain Panzer IV becomes "P4H"; everything else uses TankBalanceId160.
        /// </summary>
        private static string TankBalanceId421(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null || unit.unitBlueprint.Entity == null)
            {
                return "";
            }
            string name = unit.unitBlueprint.Entity.Name;
            if (name == "Panzer IV Ausf. F2")
            {
                return "P4F2";
            }
            if (name == "M4A3E8 Easy Eight")
            {
                return "EasyEight";
            }
            if (MelsavelTestTankCatalog382.OriginalLabel(name) == "SU-85 (v333)")
            {
                return "SU85";
            }
            string id = TankBalanceId160(name);
            return id == "P4" ? "P4H" : id;
        }

        // * StandardRoster421: Melsavel-vs-Melsavel normal hit counts per attacker/victim id.
        private static bool NormalHitRange421(string attacker, string victim, out int minHits, out int maxHits,
            out bool weightedOne)
        {
            minHits = maxHits = 0; weightedOne = false;
            // The only row that uses "Jagdtiger", an id that TryRequestedDamage421 sets only for a
            // BT7 attacker.
            if (attacker == "BT7" && victim == "Jagdtiger") { minHits = maxHits = 25; return true; }
            switch (attacker)
            {
                // --- T-34/85 ---
                case "T34_85":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 1; return true;
                        case "StuG": case "Char": case "T34_40": case "Matilda": minHits = 2; maxHits = 2; return true;
                        case "Panther": minHits = 3; maxHits = 4; return true;
                        case "Tiger1": case "KV1": minHits = 5; maxHits = 6; return true;
                        case "KV2": minHits = 6; maxHits = 6; return true;
                        case "IS2": minHits = 8; maxHits = 8; return true;
                    }
                    break;
                // --- SU-85 ---
                case "SU85":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 1; return true;
                        case "StuG": case "Char": case "T34_40": case "Matilda": minHits = 2; maxHits = 2; return true;
                        case "Panther": minHits = 3; maxHits = 4; return true;
                        case "Tiger1": case "KV1": minHits = 5; maxHits = 6; return true;
                        case "KV2": minHits = 6; maxHits = 6; return true;
                        case "IS2": minHits = 8; maxHits = 8; return true;
                    }
                    break;
                // --- Sherman 76 ---
                case "Sherman76":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 1; return true;
                        case "StuG": case "SU85": case "P4H": case "T34_85": case "Sherman":
                        case "Firefly": case "Sherman76": case "EasyEight":
                            // weightedOne makes TryRequestedDamage421 pick 1 hit three times in
                            // four and 2 hits otherwise, instead of an even draw.
                            minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "Tiger2": minHits = 8; maxHits = 9; return true;
                        case "Tiger1": minHits = 4; maxHits = 5; return true;
                        case "KV1": minHits = 2; maxHits = 3; return true;
                        case "KV2": minHits = 3; maxHits = 3; return true;
                        case "IS2": minHits = 6; maxHits = 7; return true;
                    }
                    break;
                // --- Firefly ---
                case "Firefly":
                    switch (victim)
                    {
                        case "P3": case "T34_40": case "T34_85": case "SU85": case "Char": case "Matilda":
                        case "Sherman": case "Firefly": case "Sherman76": case "EasyEight":
                            minHits = 1; maxHits = 1; return true;
                        case "KV2": minHits = 1; maxHits = 2; return true;
                        case "IS2": minHits = 4; maxHits = 5; return true;
                    }
                    break;
                // --- Easy Eight ---
                case "EasyEight":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 1; return true;
                        case "StuG": case "SU85": case "P4H": case "T34_85": case "Sherman":
                        case "Firefly": case "Sherman76": case "EasyEight":
                            minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "Tiger2": minHits = 8; maxHits = 9; return true;
                        case "Tiger1": minHits = 4; maxHits = 5; return true;
                        case "KV1": minHits = 2; maxHits = 3; return true;
                        case "KV2": minHits = 3; maxHits = 3; return true;
                        case "IS2": minHits = 6; maxHits = 7; return true;
                    }
                    break;
                // --- Char 75 ---
                case "Char75":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 1; return true;
                        case "StuG": case "SU85": case "T34_40": case "T34_85": minHits = 3; maxHits = 4; return true;
                        case "KV2": minHits = 4; maxHits = 6; return true;
                        case "KV1": case "Sherman": case "Firefly": case "Sherman76": case "EasyEight":
                            minHits = 4; maxHits = 5; return true;
                        case "IS2": minHits = 11; maxHits = 11; return true;
                    }
                    break;
                // --- Panther ---
                case "Panther":
                    switch (victim)
                    {
                        case "P3": case "P2": case "P38": case "P4F2":
                            minHits = 1; maxHits = 1; return true;
                        case "StuG": case "P4H":
                            minHits = 1; maxHits = 2; weightedOne = true; return true;
                    }
                    break;
                // --- Tiger I ---
                case "Tiger1":
                    switch (victim)
                    {
                        case "P3": case "P2": case "StuG": case "P4F2": case "P38": case "P4H":
                            minHits = 1; maxHits = 1; return true;
                        case "IS2": minHits = 3; maxHits = 3; return true;
                    }
                    break;
                // --- T-34 (1940) ---
                case "T34_40":
                    switch (victim)
                    {
                        case "P3": minHits = 2; maxHits = 2; return true;
                        case "IS2": minHits = 9; maxHits = 10; return true;
                        case "KV2": minHits = 7; maxHits = 7; return true;
                        case "KV1": minHits = 6; maxHits = 7; return true;
                        case "Char": minHits = 3; maxHits = 3; return true;
                    }
                    break;
                // --- M4 Sherman ---
                case "Sherman":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "StuG": case "T34_40": minHits = 2; maxHits = 2; return true;
                        case "KV1": minHits = 4; maxHits = 6; return true;
                        case "KV2": minHits = 5; maxHits = 6; return true;
                        case "IS2": minHits = 8; maxHits = 9; return true;
                        case "Char": minHits = 2; maxHits = 3; return true;
                        case "Matilda": minHits = 3; maxHits = 4; return true;
                    }
                    break;
                // --- KV-1 ---
                case "KV1":
                    switch (victim)
                    {
                        case "P3": minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "StuG": case "P4F2": case "Char": case "P4H": minHits = 2; maxHits = 3; return true;
                        case "KV2": minHits = 7; maxHits = 8; return true;
                        case "IS2": minHits = 8; maxHits = 9; return true;
                        case "Matilda": minHits = 3; maxHits = 4; return true;
                    }
                    break;
                // --- Panzer IV H ---
                case "P4H":
                    switch (victim)
                    {
                        case "P3": case "P4F2": minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "P2": case "P38": minHits = 1; maxHits = 1; return true;
                        case "StuG": minHits = 2; maxHits = 3; return true;
                        case "Panther": minHits = 6; maxHits = 7; return true;
                        case "Tiger1": minHits = 7; maxHits = 7; return true;
                        case "Tiger2": minHits = 11; maxHits = 13; return true;
                        case "Char": minHits = 1; maxHits = 2; return true;
                    }
                    break;
                // --- Panzer IV F2 ---
                case "P4F2":
                    switch (victim)
                    {
                        case "P3": case "P4F2": minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "P2": case "P38": minHits = 1; maxHits = 1; return true;
                        case "StuG": minHits = 2; maxHits = 3; return true;
                        case "Panther": minHits = 6; maxHits = 7; return true;
                        case "Tiger1": minHits = 7; maxHits = 7; return true;
                        case "Tiger2": minHits = 11; maxHits = 13; return true;
                        case "Char": minHits = 1; maxHits = 2; return true;
                    }
                    break;
                // --- StuG ---
                case "StuG":
                    switch (victim)
                    {
                        case "P3": case "P4F2": minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "P2": case "P38": minHits = 1; maxHits = 1; return true;
                        case "StuG": minHits = 2; maxHits = 3; return true;
                        case "Panther": minHits = 6; maxHits = 7; return true;
                        case "Tiger1": minHits = 7; maxHits = 7; return true;
                        case "Tiger2": minHits = 11; maxHits = 13; return true;
                        case "Char": minHits = 1; maxHits = 2; return true;
                    }
                    break;
                // --- Char B1 bis ---
                case "Char":
                    switch (victim)
                    {
                        case "P3": minHits = 2; maxHits = 3; return true;
                        case "StuG": case "SU85": case "Char": case "T34_85": case "Sherman":
                        case "Firefly": case "Matilda": case "Sherman76": case "EasyEight":
                            minHits = 4; maxHits = 5; return true;
                        case "Tiger1": minHits = 10; maxHits = 10; return true;
                        case "KV1": minHits = 7; maxHits = 7; return true;
                        case "KV2": minHits = 7; maxHits = 8; return true;
                        case "IS2": minHits = 11; maxHits = 11; return true;
                    }
                    break;
                // --- Matilda II A12 ---
                case "Matilda":
                    switch (victim)
                    {
                        case "P3": case "P4F2": minHits = 3; maxHits = 3; return true;
                        case "StuG": case "SU85": case "P4H": case "T34_85": case "Sherman":
                        case "Firefly": case "Sherman76": case "EasyEight":
                            minHits = 4; maxHits = 5; return true;
                        case "P38": minHits = 1; maxHits = 2; weightedOne = true; return true;
                        case "Char": case "T34_40": minHits = 3; maxHits = 4; return true;
                        case "KV2": minHits = 7; maxHits = 8; return true;
                        case "IS2": minHits = 12; maxHits = 12; return true;
                        case "Matilda": minHits = 4; maxHits = 4; return true;
                    }
                    break;
                // --- Panzer III L ---
                case "P3":
                    switch (victim)
                    {
                        case "P2": minHits = 1; maxHits = 1; return true;
                        case "P38": minHits = 2; maxHits = 3; return true;
                        case "StuG": minHits = 4; maxHits = 4; return true;
                        case "Panther": minHits = 10; maxHits = 11; return true;
                        case "Tiger1": minHits = 11; maxHits = 11; return true;
                        case "SU85": case "Sherman": case "Firefly": case "T34_85":
                        case "Sherman76": case "EasyEight": minHits = 5; maxHits = 6; return true;
                        case "T34_40": minHits = 5; maxHits = 5; return true;
                    }
                    break;
                // --- Panzer 38(t) ---
                case "P38":
                    switch (victim)
                    {
                        case "P2": minHits = 1; maxHits = 1; return true;
                        case "StuG": minHits = 5; maxHits = 5; return true;
                        case "Panther": minHits = 13; maxHits = 14; return true;
                        case "Tiger1": minHits = 14; maxHits = 14; return true;
                        case "Tiger2": minHits = 18; maxHits = 19; return true;
                        case "IS2": minHits = 14; maxHits = 15; return true;
                    }
                    break;
                // --- IS-2 ---
                case "IS2":
                    if (victim == "Tiger2") { minHits = 2; maxHits = 3; return true; }
                    break;
            }
            return false;
        }

        // Maps roster-only ids back to the ids of the older v160 table.
        private static string LegacyBalanceId422(string id)
        {
            if (id == "P4H" || id == "P4F2") { return "P4"; }
            if (id == "SU85") { return "T34_85"; }
            if (id == "EasyEight") { return "Sherman76"; }
            return id;
        }

        // Easy Eight uses the Sherman 76 rows: lowest count when attacking, highest when hit.
        private static bool NormalHitRange422(string attacker, string victim, out int minHits,
            out int maxHits, out bool weightedOne)
        {
            bool att = attacker == "EasyEight";
            bool vic = victim == "EasyEight";
            if (!att && !vic)
            {
                return NormalHitRange421(attacker, victim, out minHits, out maxHits, out weightedOne);
            }
            string a = att ? "Sherman76" : attacker;
            string v = vic ? "Sherman76" : victim;
            // When the roster has no row, the older tables are tried with legacy ids; the F2 table
            // is consulted only for a P4F2 victim.
            if (!NormalHitRange421(a, v, out minHits, out maxHits, out weightedOne))
            {
                string atk = LegacyBalanceId422(a);
                string vct = LegacyBalanceId422(v);
                weightedOne = false;
                if (!(v == "P4F2" && F2IncomingHitRange403(atk, out minHits, out maxHits))
                    && !RequestedHitRange160(atk, vct, out minHits, out maxHits))
                {
                    return false;
                }
            }
            // Example: Easy Eight attacking a Tiger2 uses the Sherman76 row 8 to 9 and takes 8;
            // Easy Eight against Easy Eight uses 1 to 2 and takes 2, because the incoming side
            // wins.
            int fixedHit = (vic ? maxHits : minHits);
            minHits = maxHits = fixedHit;
            weightedOne = false;
            return true;
        }

        /// <summary>
        /// Wraps SideHitRange421 and fixes an Easy Eight victim at the top of its range.
        /// </summary>
        private static bool SideHitRange422(string attacker, string victim, out int minHits,
            out int maxHits, out bool weightedOne)
        {
            if (!SideHitRange421(attacker, victim, out minHits, out maxHits, out weightedOne))
            {
                return false;
            }
            if (victim == "EasyEight")
            {
                minHits = maxHits;
                weightedOne = false;
            }
            return true;
        }

        /// <summary>
        /// Side rows exist only for a Matilda attacker; every other pair returns false.
        /// </summary>
        private static bool SideHitRange421(string attacker, string victim, out int minHits,
            out int maxHits, out bool weightedOne)
        {
            minHits = maxHits = 0; weightedOne = false;
            if (attacker == "Matilda")
            {
                switch (victim)
                {
                    case "Panther": case "Sherman": case "Firefly": case "P4H": case "P4F2": case "StuG":
                    case "SU85": case "Char": case "T34_40": case "T34_85":
                    case "Sherman76": case "EasyEight":
                        minHits = 1; maxHits = 2; return true;
                    case "Matilda": case "KV2": minHits = 2; maxHits = 3; return true;
                    case "KV1": minHits = 2; maxHits = 2; return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when a side row exists for the pair and the shooter stands in the victim's
        /// side sector.
        /// </summary>
        private static bool HasSideDamageOverride421(Unit attacker, Unit victim)
        {
            int ignored, ignoredMax;
            bool weighted;
            string ignoredSide;
            return SideHitRange421(TankBalanceId421(attacker), TankBalanceId421(victim), out ignored,
                out ignoredMax, out weighted) && TryGameSide397(attacker, victim, out ignoredSide);
        }

        /// <summary>
        /// Pairs whose first side shot triggers the ammo rack: a Firefly against any known id, a
        /// KV2 against either Tiger, an IS2 against a Tiger2, and any attacker against a KV2.
        /// </summary>
        private static bool FirstSideCritical421(Unit shooter, Unit victim)
        {
            string outgoing = TankBalanceId421(shooter);
            string incoming = TankBalanceId421(victim);
            return (outgoing == "Firefly" && incoming.Length > 0) ||
                (outgoing == "KV2" && (incoming == "Tiger1" || incoming == "Tiger2")) ||
                (outgoing == "IS2" && incoming == "Tiger2") ||
                incoming == "KV2";
        }

        /// <summary>
        /// Drops pairs where either unit is gone or dead; keys are collected first because the
        /// dictionary cannot change while it is enumerated.
        /// </summary>
        private static void CleanupRolls421(Dictionary<long, ShotRoll421> rolls)
        {
            var stale = new List<long>();
            foreach (var pair in rolls)
            {
                if (pair.Value.Attacker == null || pair.Value.Victim == null ||
                    pair.Value.Attacker.data == null || pair.Value.Victim.data == null ||
                    pair.Value.Attacker.data.Dead || pair.Value.Victim.data.Dead)
                {
                    stale.Add(pair.Key);
                }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                rolls.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Roster damage: the victim's HP at the pair's first shot divided by the rolled hits minus
        /// 0.25. Example: StartHP 2000 and 3 hits give 727.3 per hit, which is 1454.5 after two and
        /// 2181.8 after three. The side table is used only when a side row exists and
        /// TryGameSide397 confirms the side.
        /// </summary>
        private static bool TryRequestedDamage421(Unit attacker, Unit victim, bool charHull, out float damage)
        {
            damage = 0f;
            string attackerId = TankBalanceId421(attacker);
            string victimId = TankBalanceId421(victim);
            // Only the Char may use the hull gun rows.
            if (attackerId.Length == 0 || victimId.Length == 0 || (charHull && attackerId != "Char"))
            {
                return false;
            }
            // The Jagdtiger id is used only against a BT7 attacker's main gun.
            if (!charHull && attackerId == "BT7" && MelsavelTestTankCatalog382.IsJagdtiger060(victim))
            {
                victimId = "Jagdtiger";
            }
            if (charHull)
            {
                attackerId = "Char75";
            }

            int min, max;
            bool weightedOne;
            string incomingSide;
            bool sideCell = !charHull && SideHitRange422(attackerId, victimId, out min, out max,
                out weightedOne) && TryGameSide397(attacker, victim, out incomingSide);
            // A proven side shot uses the side table; otherwise the normal table.
            if (sideCell)
            {
                SideHitRange422(attackerId, victimId, out min, out max, out weightedOne);
            }
            else if (!NormalHitRange422(attackerId, victimId, out min, out max, out weightedOne))
            {
                return false;
            }

            float now = Time.time;
            // Sweeps every 15 s, or at once when the clock has moved back by more than 15 s.
            if (now >= nextRollCleanup421 || now < nextRollCleanup421 - 15f)
            {
                nextRollCleanup421 = now + 15f;
                CleanupRolls421(NormalRolls421);
                CleanupRolls421(HullRolls421);
                CleanupRolls421(SideRolls421);
            }
            // Three tables, so side, hull and normal rolls of the same pair never replace each
            // other.
            Dictionary<long, ShotRoll421> table = sideCell ? SideRolls421 :
                (charHull ? HullRolls421 : NormalRolls421);
            // Attacker id fills the high 32 bits and victim id the low 32, as in the older table.
            long key = ((long)attacker.GetInstanceID() << 32) ^ (uint)victim.GetInstanceID();
            ShotRoll421 roll;
            if (!table.TryGetValue(key, out roll) || roll.Attacker != attacker || roll.Victim != victim)
            {
                // Snapshot the victim's current health once; later shots divide the same value.
                float before = victim.data.health;
                // A victim with no usable health is not rolled, and the method returns false.
                if (before <= 0f || float.IsNaN(before) || float.IsInfinity(before))
                {
                    return false;
                }
                // A fixed row takes its single value; a weighted row gives 1 with probability
                // 0.75; any other row draws evenly from min to max, with + 1 because the integer
                // upper bound is excluded.
                int hits = min == max ? min : (weightedOne ?
                    (UnityEngine.Random.value < 0.75f ? 1 : 2) : UnityEngine.Random.Range(min, max + 1));
                roll = new ShotRoll421 { Attacker = attacker, Victim = victim, Hits = hits, StartHP = before };
                table[key] = roll;
                if (MelsavelDiagnostics.Verbose)
                {
                    Debug.Log("[MelsavelBalance421] " + attackerId + " -> " + victimId + (sideCell ? " side" : " normal") +
                        " HP=" + before.ToString("F1") + " hits=" + hits);
                }
            }

            // Subtracting 0.25 makes exactly Hits shots pass StartHP while one fewer falls short.
            // Example: 1 hit on 2000 deals 2666.7. The value does not follow later healing or
            // damage from others.
            damage = roll.StartHP / (roll.Hits - 0.25f);
            return true;
        }
    }
}
