/*
 * Builds short mono sound clips from seeded pseudo-random noise and sine terms, and caches each
 * clip by its id. Play puts a clip on a temporary object that destroys itself once the sound ends.
 * Contact picks the clang or the thud, but only when a catalog tank is involved.
 * MelsavelTestTankLoops399 attaches looping engine and traverse sources in Bind. Its Update then
 * drives pitch and volume from the hull's movement and the turret's rotation until End or death.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    /// <summary>
    /// Procedural sounds of the catalog tanks: the main-gun report (2), the wreck (5), the
    /// side-vent wreck (6), shell contact on armour or ground, and the engine and turret loops.
    /// Clips are built once and cached.
    /// </summary>
    internal static class MelsavelTestAudio399
    {
        /// <summary>
        /// Clip switches on these ids; any id not matched there, Traverse included, gets the
        /// default 180 Hz tone.
        /// </summary>
        internal const int Shot = 2, ArmourContact = 3, GroundContact = 4, Wreck = 5, VentWreck = 6, Engine = 7, Traverse = 8;
        /// <summary>
        /// Samples per second: a 1.3 s shot is 31200 samples.
        /// </summary>
        private const int Rate = 24000;
        /// <summary>
        /// The null check on a cached entry matters because a destroyed Unity clip compares equal
        /// to null; such a clip is then rebuilt.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> clips = new Dictionary<int, AudioClip>();
        /// <summary>
        /// Limits the failure warning in Play to one per session.
        /// </summary>
        private static bool reportedError;

        /// <summary>
        /// True for a unit of the catalog's tanks, whose sounds come from here.
        /// </summary>
        internal static bool IsTest(Unit unit)
        {
            return unit != null && unit.unitBlueprint != null && unit.unitBlueprint.Entity != null &&
                MelsavelTestTankCatalog382.IsTest(unit.unitBlueprint.Entity.Name);
        }

        internal static AudioClip Clip(int id)
        {
            if (clips.TryGetValue(id, out AudioClip cached) && cached != null) return cached;
            bool loop = id == Engine || id == Traverse;
            // Lengths: shot 1.3 s, both wrecks 2.4 s, loops 1 s, contacts 0.45 s.
            float seconds = id == Shot ? 1.3f : id == Wreck || id == VentWreck ? 2.4f : loop ? 1f : 0.45f;
            int n = (int)(seconds * Rate);
            float[] data = new float[n];
            // A fixed seed per id makes each rebuild produce the same waveform.
            uint seed = (uint)(399 + id);
            float low = 0f, peak = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Linear congruential step; uint arithmetic wraps it modulo 2^32.
                seed = seed * 1664525u + 1013904223u;
                // The top 24 bits divided by 2^24−1 give 0..1, mapped to −1..1.
                float noise = ((seed >> 8) / 16777215f) * 2f - 1f;
                // One-pole low-pass: low moves 6% of the way toward the noise each sample, giving
                // a rumble.
                low += 0.06f * (noise - low);
                float v;
                switch (id)
                {
                    // The phase 70t−10t² gives a frequency of 70−20t Hz, a boom falling from 70 Hz
                    // to 44 Hz at 1.3 s, over a noise crack that dies within tens of milliseconds.
                    case Shot: v = (0.5f * Mathf.Sin(2f * Mathf.PI * (70f * t - 10f * t * t)) + 1.4f * low) * Mathf.Exp(-4f * t) + 0.25f * noise * Mathf.Exp(-30f * t); break;
                    case ArmourContact: v = (0.5f * Mathf.Sin(2f * Mathf.PI * 620f * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * 1430f * t)) * Mathf.Exp(-14f * t) + 0.3f * noise * Mathf.Exp(-40f * t); break;
                    case GroundContact: v = 1.6f * low * Mathf.Exp(-9f * t); break;
                    case Wreck: case VentWreck: v = (1.5f * low + (id == VentWreck ? 0.35f * noise * Mathf.Exp(-1.2f * t) : 0f)) * Mathf.Exp(-1.6f * t); break;
                    // Loops hold whole cycles, so the end meets the start.
                    case Engine: v = 0.4f * Mathf.Sin(2f * Mathf.PI * 36f * t) + 0.2f * Mathf.Sin(2f * Mathf.PI * 72f * t) + 0.5f * low; break;
                    default: v = 0.25f * Mathf.Sin(2f * Mathf.PI * 180f * t) + 0.15f * noise; break;
                }
                // One-shots fade in over about 3 ms (the 300/s exponential) and out over their
                // last 1200 samples (0.05 s), so they start and end near zero.
                if (!loop) v *= Mathf.Clamp01((n - 1 - i) / 1200f) * (1f - Mathf.Exp(-t * 300f));
                data[i] = v;
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            // Normalises the peak to 0.8; the floor avoids division by zero for silent data.
            float gain = 0.8f / Mathf.Max(peak, 0.0001f);
            for (int i = 0; i < n; i++) data[i] *= gain;
            AudioClip clip = AudioClip.Create("Melsavel Test Audio 399 #" + id, n, 1, Rate, false);
            // On failure nothing is cached, so the next call tries again.
            if (!clip.SetData(data, 0)) { UnityEngine.Object.Destroy(clip); return null; }
            clips[id] = clip;
            return clip;
        }

        internal static void Play(int id, Vector3 pos, float volume, float pitch)
        {
            GameObject go = null;
            try
            {
                AudioClip clip = Clip(id);
                if (clip == null) return;
                go = new GameObject("Melsavel_TestAudio399_" + id);
                go.transform.position = pos;
                // A higher pitch plays faster, so the lifetime is the length divided by the pitch
                // (floored at 0.1), plus 0.3 s: a 1.3 s shot at pitch 2 lives 0.95 s.
                UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.3f);
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false; source.loop = false; source.spatialBlend = 0.8f;
                source.minDistance = 10f; source.maxDistance = 140f; source.volume = volume; source.pitch = pitch;
                source.clip = clip; source.Play();
            }
            catch (Exception ex)
            {
                // The half-built object is removed, and only the first failure is logged.
                if (go != null) UnityEngine.Object.Destroy(go);
                if (!reportedError) { reportedError = true; Debug.LogWarning("[MelsavelAudio399] Test audio unavailable: " + ex.Message); }
            }
        }

        /// <summary>
        /// A shell's contact sound, only when a catalog tank fired or was hit: a clang on a tank,
        /// a thud on anything else.
        /// </summary>
        internal static void Contact(Unit shooter, Unit victim, Vector3 at, float volume)
        {
            if (!IsTest(shooter) && !IsTest(victim)) return;
            // A null victim counts as ground.
            Play(victim != null && MelsavelStuGTargeting.IsTank(victim) ? ArmourContact : GroundContact, at, volume, 1f);
        }
    }

    /// <summary>
    /// A catalog tank's engine loop on its model and turret traverse loop on its turret. The
    /// engine pitch follows the hull's speed, the traverse volume the turret's turn rate.
    /// </summary>
    public sealed class MelsavelTestTankLoops399 : MonoBehaviour
    {
        private Unit unit;
        private Transform model, turret;
        private AudioSource engine, traverse;
        /// <summary>
        /// Previous-frame samples; Update turns the difference into speed and turn rate.
        /// </summary>
        private Vector3 lastPosition;
        private Quaternion lastTurret;

        /// <summary>
        /// Must run after AddComponent: until then model is null and Update returns at once. The
        /// engine starts at volume 0.32, the traverse silent.
        /// </summary>
        internal void Bind(Unit owner, Transform hull, Transform turretPivot)
        {
            unit = owner;
            model = hull;
            turret = turretPivot;
            engine = Loop(model, MelsavelTestAudio399.Engine, 0.32f);
            if (turret != null) traverse = Loop(turret, MelsavelTestAudio399.Traverse, 0f);
            lastPosition = model != null ? model.position : Vector3.zero;
            lastTurret = turret != null ? turret.localRotation : Quaternion.identity;
        }

        private static AudioSource Loop(Transform host, int id, float volume)
        {
            // A missing host gives a null source, which Update and End both check.
            if (host == null) return null;
            AudioSource source = host.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = true; source.spatialBlend = 0.85f;
            source.minDistance = 6f; source.maxDistance = 80f; source.volume = volume;
            source.clip = MelsavelTestAudio399.Clip(id);
            source.Play();
            return source;
        }

        private void Update()
        {
            // A zero deltaTime, as when paused, is skipped to avoid dividing by zero.
            if (model == null || Time.deltaTime <= 0f) return;
            if (unit == null || unit.data == null || unit.data.Dead) { End(); return; }
            float speed = (model.position - lastPosition).magnitude / Time.deltaTime;
            lastPosition = model.position;
            // Pitch runs from 0.8 at rest to 1.35 at 9 units/s or more: 4.5 units/s gives 1.075.
            if (engine != null) engine.pitch = Mathf.Lerp(0.8f, 1.35f, Mathf.Clamp01(speed / 9f));
            if (traverse != null && turret != null)
            {
                float rate = Quaternion.Angle(lastTurret, turret.localRotation) / Time.deltaTime;
                lastTurret = turret.localRotation;
                // The target is 0.3 at 40°/s or more; at 2 per second the volume takes 0.15 s to
                // go from 0 to 0.3.
                traverse.volume = Mathf.MoveTowards(traverse.volume, Mathf.Clamp01(rate / 40f) * 0.3f, Time.deltaTime * 2f);
            }
        }

        /// <summary>
        /// Stops both loops for good.
        /// </summary>
        internal void End()
        {
            // Nulling the fields makes a second End do nothing; enabled = false stops Update.
            if (engine != null) { engine.Stop(); Destroy(engine); engine = null; }
            if (traverse != null) { traverse.Stop(); Destroy(traverse); traverse = null; }
            enabled = false;
        }
    }
}
