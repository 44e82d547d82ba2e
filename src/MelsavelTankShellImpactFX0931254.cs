using System;
using UnityEngine;

namespace VallaTec
{
    /// <summary>
    /// Cosmetic shell effects: muzzle flash, impact blast, soft flash, deflection notice, hull
    /// vents and the wreck burst. Each effect is a short-lived object that destroys itself.
    /// </summary>
    internal static class MelsavelTankShellImpactFX0931254
    {
        private static Material smokeMaterial;

        private static Material Smoke()
        {
            if (smokeMaterial == null) smokeMaterial = new Material(Shader.Find("Sprites/Default")) { name = "MelsavelShellFX254" };
            return smokeMaterial;
        }

        /// <summary>
        /// A one-shot particle burst with a point light, gone after its lifetime.
        /// </summary>
        private static GameObject Burst(string name, Vector3 at, Vector3 axis, float size, float life, int count, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(axis.sqrMagnitude > 0.0001f ? axis : Vector3.up);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false; main.loop = false; main.startLifetime = life; main.startSpeed = 2.4f * size;
            main.startSize = size; main.startColor = color; main.maxParticles = count;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 35f; shape.radius = 0.2f * size;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) renderer.sharedMaterial = Smoke();
            ps.Emit(count);
            UnityEngine.Object.Destroy(go, life + 0.2f);
            return go;
        }

        private static void Light(GameObject go, Color color, float range, float intensity)
        {
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point; light.color = color; light.range = range; light.intensity = intensity;
        }

        internal static void Explode(Vector3 at, Vector3 normal) => Explode(at, normal, 1f);

        /// <summary>
        /// A shell or mortar blast; scale 1 is a tank shell.
        /// </summary>
        internal static void Explode(Vector3 at, Vector3 normal, float scale)
        {
            GameObject fire = Burst("Melsavel_ShellImpact254", at, normal, 1.1f * scale, 0.45f, 18, new Color(1f, 0.62f, 0.22f, 0.9f));
            Light(fire, new Color(1f, 0.6f, 0.25f), 7f * scale, 2.2f);
            Burst("Melsavel_ShellSmoke254", at, normal, 1.8f * scale, 1.6f, 12, new Color(0.32f, 0.30f, 0.28f, 0.6f));
        }

        /// <summary>
        /// The flash at the muzzle. Catalog tanks play their own shot sound; every other gun gets
        /// the arcade cannon report.
        /// </summary>
        internal static void MuzzleFlash(Vector3 origin, Vector3 dir, bool test)
        {
            GameObject flash = Burst("Melsavel_MuzzleFlash254", origin, dir, 0.7f, 0.16f, 8, new Color(1f, 0.85f, 0.45f, 0.95f));
            Light(flash, new Color(1f, 0.8f, 0.4f), 5f, 2.5f);
            if (!test) MelsavelArcadeMuzzleAudio268.Play(origin);
        }

        /// <summary>
        /// A light-only flash that fades out over the given seconds.
        /// </summary>
        internal static void SoftFlash025(Vector3 center, float radius, float seconds, Color color)
        {
            GameObject go = new GameObject("Melsavel_SoftFlash025");
            go.transform.position = center;
            Light(go, color, Mathf.Max(0.5f, radius), 1.4f * color.a);
            go.AddComponent<Fade>().Begin(seconds);
            UnityEngine.Object.Destroy(go, seconds);
        }

        /// <summary>
        /// The floating "DEFLECTED" notice. Catalog tanks have already played their contact sound,
        /// so their notice is named to skip the ping.
        /// </summary>
        internal static void ArcadeDeflection253(Vector3 at, bool test)
        {
            GameObject go = new GameObject(test ? "Melsavel_ArcadeDeflection399" : "Melsavel_ArcadeDeflection255");
            go.transform.position = at;
            go.AddComponent<MelsavelArcadeDeflectionNotice255>();
            Burst("Melsavel_DeflectionSparks253", at, Vector3.up, 0.35f, 0.25f, 10, new Color(1f, 0.9f, 0.5f, 1f));
            UnityEngine.Object.Destroy(go, 1.6f);
        }

        /// <summary>
        /// Flames venting from a hull point along the axis, carried by the anchor. An ammo-rack
        /// vent burns hotter, a barrel vent is narrow.
        /// </summary>
        internal static void CreateVent396(Transform anchor, Vector3 point, Vector3 axis, float seconds, bool rack, bool barrel)
        {
            GameObject go = new GameObject(rack ? "Melsavel_RackVent396" : barrel ? "Melsavel_BarrelVent396" : "Melsavel_Vent396");
            go.transform.SetParent(anchor, false);
            go.transform.position = point;
            go.transform.rotation = Quaternion.LookRotation(axis.sqrMagnitude > 0.0001f ? axis : Vector3.up);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false; main.loop = true; main.startLifetime = rack ? 0.7f : 0.5f; main.startSpeed = rack ? 6f : 4f;
            main.startSize = barrel ? 0.35f : rack ? 1.1f : 0.7f; main.startColor = new Color(1f, 0.5f, 0.15f, 0.85f);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true; emission.rateOverTime = rack ? 60f : 30f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = barrel ? 4f : 14f; shape.radius = 0.1f;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) renderer.sharedMaterial = Smoke();
            Light(go, new Color(1f, 0.55f, 0.2f), rack ? 9f : 5f, rack ? 2.6f : 1.6f);
            ps.Play();
            UnityEngine.Object.Destroy(go, Mathf.Max(0.1f, seconds));
        }

        /// <summary>
        /// The burst of fire and smoke when a tank becomes a wreck.
        /// </summary>
        internal static void WreckBurst398(Transform model)
        {
            if (model == null) return;
            Vector3 at = model.position + Vector3.up * 1.4f;
            GameObject fire = Burst("Melsavel_WreckBurst398", at, Vector3.up, 2.2f, 0.9f, 30, new Color(1f, 0.55f, 0.18f, 0.95f));
            Light(fire, new Color(1f, 0.5f, 0.2f), 14f, 3f);
            Burst("Melsavel_WreckSmoke398", at, Vector3.up, 3f, 3.5f, 20, new Color(0.15f, 0.14f, 0.13f, 0.7f));
        }

        /// <summary>
        /// Lowers a flash light's intensity to zero over its life.
        /// </summary>
        private sealed class Fade : MonoBehaviour
        {
            private float start, seconds, intensity;
            private Light light;
            internal void Begin(float life) { seconds = Mathf.Max(0.01f, life); start = Time.time; light = GetComponent<Light>(); intensity = light != null ? light.intensity : 0f; }
            private void Update() { if (light != null) light.intensity = intensity * (1f - Mathf.Clamp01((Time.time - start) / seconds)); }
        }
    }
}
