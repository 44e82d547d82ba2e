/*
 * Keeps a static registry of enabled tank wrecks so they can be counted or cleared together, and
 * destroys the materials a wreck owns when it goes. EnableTankChar393 forces a dark armour colour
 * onto each material slot of the renderers found under the wreck, using property blocks so shared
 * materials stay unchanged. That tint is reapplied every 0.85 seconds to the same renderers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaTec
{
    public class WW2TankWreckCleanup : MonoBehaviour
    {
        /// <summary>
        /// Static, so it holds every enabled wreck across scenes until removed.
        /// </summary>
        static readonly HashSet<WW2TankWreckCleanup> Active =
            new HashSet<WW2TankWreckCleanup>();

        /// <summary>
        /// Destroyed together with the wreck in OnDestroy.
        /// </summary>
        public readonly List<Material> Materials = new List<Material>();
        bool enforceTankChar393;
        float nextChar393;
        Renderer[] charRenderers393;
        MaterialPropertyBlock charBlock393;

        internal void EnableTankChar393()
        {
            enforceTankChar393 = true;
            // Renderers are captured once, inactive ones included; renderers added later are not
            // tinted.
            charRenderers393 = GetComponentsInChildren<Renderer>(true);
            charBlock393 = new MaterialPropertyBlock();
            ApplyTankChar393();
        }

        void ApplyTankChar393()
        {
            if (!enforceTankChar393 || charRenderers393 == null) return;
            foreach (var renderer in charRenderers393)
            {
                // Particle renderers keep their own colours.
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var tankMaterial = materials[i];
                    if (tankMaterial == null) continue;
                    // Reads the slot's existing overrides first so the colours set below are added
                    // to them rather than replacing them.
                    renderer.GetPropertyBlock(charBlock393, i);
                    // Keeps the material's own _Color alpha so transparent parts stay transparent;
                    // without _Color alpha is 1.
                    float alpha = tankMaterial.HasProperty("_Color")
                        ? tankMaterial.GetColor("_Color").a : 1f;
                    Color armour = new Color(0.068f, 0.068f, 0.063f, alpha);
                    if (tankMaterial.HasProperty("_Color")) charBlock393.SetColor("_Color", armour);
                    if (tankMaterial.HasProperty("_BaseColor")) charBlock393.SetColor("_BaseColor", armour);
                    if (tankMaterial.HasProperty("_EmissionColor")) charBlock393.SetColor("_EmissionColor", Color.black);
                    renderer.SetPropertyBlock(charBlock393, i);
                    // The same block is reused for the next slot, so it is emptied here.
                    charBlock393.Clear();
                }
            }
        }

        void LateUpdate()
        {
            if (!enforceTankChar393 || Time.time < nextChar393) return;
            nextChar393 = Time.time + .85f;
            ApplyTankChar393();
        }

        public static int ActiveCount
        {
            get
            {
                // Destroyed wrecks compare equal to null under Unity's rules and are purged before
                // counting.
                Active.RemoveWhere((WW2TankWreckCleanup item) => item == null);
                return Active.Count;
            }
        }

        void OnEnable()
        {
            Active.Add(this);
        }

        void OnDisable()
        {
            Active.Remove(this);
        }

        public static void RemoveAllWrecks(string reason)
        {
            // Reading ActiveCount also purges destroyed entries, so the logged count covers live
            // wrecks only.
            if (ActiveCount == 0) return;

            // The set is copied and cleared before any Destroy, so later Remove calls from
            // OnDisable or OnDestroy find nothing left to remove.
            var snapshot = new List<WW2TankWreckCleanup>(Active);
            Active.Clear();
            foreach (var item in snapshot)
                if (item != null) Destroy(item.gameObject);
            Debug.Log("[MelsavelTanksV036] Cleared " + snapshot.Count +
                " dead tank wreck(s): " + reason);
        }

        void OnDestroy()
        {
            Active.Remove(this);
            foreach (var material in Materials) if (material != null) Destroy(material);
        }
    }
}
