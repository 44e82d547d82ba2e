/*
 * Builds the visual model for one tank, first by asking MelsavelShermanObj for an imported model
 * that matches Kind or publicLabel011, then, if none is usable, by building a procedural one on a
 * fresh empty GameObject. Each imported model is kept only if it has a child named "TurretPivot".
 * In that case the method stores that child in turret, sets hullLength, hullWidth and trackBottom,
 * calls PrepareIndependentMaterials and returns. Otherwise the model is destroyed and the later
 * checks go on. The two StuG-family helpers at the end run only inside the procedural path, after
 * model already exists, and parent their imported mesh under it.
 */
using System;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        /// <summary>
        /// The branches are separate if blocks, not else-if. An import that fails falls through to
        /// later checks. Most of those later checks test other Kind values, so a failed import
        /// usually ends in the procedural fallback at the bottom.
        /// </summary>
        void CreateModel()
        {
            // Once a visual exists, later calls do nothing and the current model, turret and hull
            // dimensions stay as they are.
            if (model != null) return;
            if (Kind == WW2TankKind.PanzerII || Kind == WW2TankKind.PanzerIII)
            {
                GameObject imported = Kind == WW2TankKind.PanzerII ? MelsavelShermanObj.CreatePanzerIIInstance() : MelsavelShermanObj.CreatePanzerIIIInstance();
                if (imported != null)
                {
                    // Renaming right after import overwrites the loader's own object name. So any
                    // check on that name has to run first, as the TigerII and PanzerIV branches
                    // do.
                    model = imported; model.name = "Melsavel_" + Kind + "_OriginalImportedVisual";
                    // The visual is placed at sourceRoot when one is set, otherwise at this
                    // component's own transform. The same rule is used for rotation on the next
                    // line.
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    // Only yaw is copied, so the visual always starts upright. For example, a
                    // source at euler (10, 90, 5) gives a model rotation of (0, 90, 0).
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    // Transform.Find with a bare name searches only direct children. A pivot
                    // nested deeper counts as missing and causes the import to be thrown away.
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // These dimensions apply to the imported mesh only. The procedural path at
                        // the bottom sets its own values for the same kinds, for example PanzerII
                        // gets a width of 1.899 here but 1.95 there.
                        hullLength = Kind == WW2TankKind.PanzerII ? 3.82f : 4.86f;
                        hullWidth = Kind == WW2TankKind.PanzerII ? 1.899f : 3.08f;
                        trackBottom = Kind == WW2TankKind.PanzerII ? 0f : 0.075f;
                        // Materials are prepared only after the pivot check passes, so a rejected
                        // import never gets its materials prepared.
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelPanzers] " + (Kind == WW2TankKind.PanzerIII ? "v157 RESTORED DETAILED PANZER III VISUAL (v150 art + original turret pivot)" : "Original " + Kind + " visual") + " hull and independent rotating turret attached; AI and weapon unchanged.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelPanzers] No turret pivot; using procedural backup.");
                    // Setting model to null is required. Otherwise the early return at the top, or
                    // a later branch, would treat the destroyed object as a valid visual. Unity
                    // performs the actual destruction later in the frame.
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // These three kinds share one block. The loader and the dimension values are chosen by
            // nested conditionals on Kind.
            if (Kind == WW2TankKind.Panzer38t || Kind == WW2TankKind.CharB1Bis || Kind == WW2TankKind.MatildaII)
            {
                // Panzer38t and CharB1Bis each have their own loader, and any other kind reaching
                // this line gets the MatildaII loader.
                GameObject imported = Kind == WW2TankKind.Panzer38t ? MelsavelShermanObj.CreatePanzer38tInstance()
                    : Kind == WW2TankKind.CharB1Bis ? MelsavelShermanObj.CreateCharB1BisInstance() : MelsavelShermanObj.CreateMatildaIIInstance();
                if (imported != null)
                {
                    model = imported; model.name = "Melsavel_" + Kind + "_WW2CosmeticVisual";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // Inside this block the conditional chain resolves to 4.61 for Panzer38t,
                        // 6.37 for CharB1Bis and 5.61 for MatildaII. Widths on the next line
                        // follow the same order.
                        hullLength = Kind == WW2TankKind.TigerII ? 6.56f : Kind == WW2TankKind.Panzer38t ? 4.61f : Kind == WW2TankKind.CharB1Bis ? 6.37f : 5.61f;
                        hullWidth = Kind == WW2TankKind.TigerII ? 3.24f : Kind == WW2TankKind.Panzer38t ? 2.071f : Kind == WW2TankKind.CharB1Bis ? 2.58f : 2.51f;
                        trackBottom = Kind == WW2TankKind.Panzer38t ? 0f : 0.075f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelEarlyWW2] Imported original " + Kind + " mesh with independent turret.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelEarlyWW2] Missing turret pivot on " + Kind);
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // The TigerII loader may return either of two meshes. The branch tells them apart by
            // the object name the loader assigned.
            if (Kind == WW2TankKind.TigerII)
            {
                GameObject imported = MelsavelShermanObj.CreateTigerIIInstance();
                if (imported != null)
                {
                    // This flag has to be read before the next line renames the object, because
                    // the rename removes the marker text.
                    bool henschel = imported.name.Contains("TigerIIHenschelUserFBX_v191");
                    model = imported; model.name = "MelsavelTigerIIImportedVisual";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // The Henschel mesh sits 0.12 below the ground reference, while the other
                        // TigerII mesh sits 0.02 above it. Both share the same hull footprint.
                        hullLength = 6.56f; hullWidth = 3.24f; trackBottom = henschel ? -0.12f : 0.02f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelTigerII-v191] Rotating turret visual attached (uploaded Henschel FBX preferred). AI, weapon, physics and v190 navigation unchanged.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelTigerII] Imported model missing TurretPivot; using procedural fallback.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // TigerI uses a single loader with fixed dimensions. The structure is otherwise
            // identical to the other single-loader branches.
            if (Kind == WW2TankKind.TigerI)
            {
                GameObject imported = MelsavelShermanObj.CreateTigerIInstance();
                if (imported != null)
                {
                    model = imported; model.name = "MelsavelTigerIImportedVisual";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 5.67f; hullWidth = 3.25f; trackBottom = 0.02f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelTiger] Imported Tiger I hull and rotating turret visual attached.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelTiger] Imported model missing TurretPivot; using procedural fallback.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // Panther uses the Ausf. G loader and fixed dimensions, with the same pivot check and
            // teardown.
            if (Kind == WW2TankKind.Panther)
            {
                GameObject imported = MelsavelShermanObj.CreatePantherGInstance();
                if (imported != null)
                {
                    model = imported; model.name = "MelsavelPantherAusfGImportedVisual";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 5.65f; hullWidth = 3.05f; trackBottom = 0.015f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelPanther] Imported Ausf. G hull + rotating turret attached.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelPanther] No turret pivot; using procedural backup.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // PanzerIV has two possible sources, chosen by the testF2Model403 flag, and it retries
            // with the standard loader if the F2 loader gives nothing.
            if (Kind == WW2TankKind.PanzerIV)
            {
                GameObject imported = testF2Model403 ? MelsavelShermanObj.CreatePanzerIVF2Instance403() : MelsavelShermanObj.CreatePanzerIVInstance();
                // The retry happens only when the F2 loader was tried and returned null. If the
                // flag is off, a null from the standard loader is not retried.
                if (imported == null && testF2Model403)
                {
                    UnityEngine.Debug.LogError("[MelsavelF2Model403] Uploaded cosmetic model failed; using existing Panzer IV visual fallback.");
                    imported = MelsavelShermanObj.CreatePanzerIVInstance();
                }
                // isF2 is true only when the flag is set, an object came back, and its
                // loader-assigned name starts with the F2 prefix. An Ausf. H instance loaded as a
                // fallback therefore gets the Ausf. H name and width, even with the flag on.
                bool isF2 = testF2Model403 && imported != null && imported.name.StartsWith("PanzerIVF2_403", StringComparison.Ordinal);
                if (imported != null)
                {
                    model = imported; model.name = isF2 ? "MelsavelPanzerIVF2ImportedVisual" : "MelsavelPanzerIVAusfHImportedVisual";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // Both variants share length and track height. Only the width differs:
                        // 2.4180937 for F2 and 2.641 for Ausf. H.
                        hullLength = 4.885f; hullWidth = isF2 ? 2.4180937f : 2.641f; trackBottom = 0.02f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log(isF2 ? "[MelsavelF2Model403] Uploaded F2 cosmetic model loaded; uniform scale and independent turret." : "[MelsavelTanksV043] Imported Panzer IV Ausf. H visual attached.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelTanksV043] Panzer IV model missing TurretPivot; reverting to procedural model.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // This branch is keyed on the public label, not on Kind, and it sits ahead of the
            // Firefly, Sherman76 and Sherman blocks. A matching label therefore gets the first
            // chance, and if it fails the Kind branch below still runs.
            if (publicLabel011 == "M4A2 Sherman" || publicLabel011 == "M4 Sherman 76mm" || publicLabel011 == "M4A3E8 Easy Eight")
            {
                // The label is passed straight through, so the loader decides which of the three
                // Sherman meshes to build.
                GameObject imported = MelsavelShermanObj.CreatePublicSherman011(publicLabel011);
                if (imported != null)
                {
                    // Unlike most branches, the object keeps the name the loader gave it.
                    model = imported;
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // Exactly one of these three assignments runs, because the enclosing test
                        // has already limited the label to these values. Length is 5.85 for the
                        // M4A2 and 5.95 for the other two.
                        if (publicLabel011 == "M4A2 Sherman") { hullLength = 5.85f; hullWidth = 2.552033f; }
                        if (publicLabel011 == "M4 Sherman 76mm") { hullLength = 5.95f; hullWidth = 2.818179f; }
                        if (publicLabel011 == "M4A3E8 Easy Eight") { hullLength = 5.95f; hullWidth = 3.018197f; }
                        trackBottom = 0f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelPublicRoster011] Imported visual: " + publicLabel011);
                        return;
                    }
                    UnityEngine.Object.Destroy(model); model = null;
                }
                // This warning sits outside the null check, so it is logged both when the loader
                // returns nothing and when the pivot is missing.
                UnityEngine.Debug.LogWarning("[MelsavelPublicRoster011] Imported visual failed; using existing cosmetic fallback: " + publicLabel011);
            }
            // Firefly has a single loader and fixed dimensions. Its failure message, like the
            // Sherman76 and T34L11 messages, is logged for either kind of failure.
            if (Kind == WW2TankKind.Firefly)
            {
                GameObject imported = MelsavelShermanObj.CreateShermanFireflyInstance165();
                if (imported != null)
                {
                    model = imported; model.name = "Melsavel_Sherman_Firefly_WoTBlitz_v165";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 5.85f; hullWidth = 2.65f; trackBottom = 0f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelFirefly-v165] Original Firefly OBJ visual active, independently rotating turret, gun and visible muzzle.");
                        return;
                    }
                    UnityEngine.Object.Destroy(model); model = null;
                }
                // This line is reached after a null import or after the model was destroyed for
                // lacking a pivot. The procedural path then runs.
                UnityEngine.Debug.LogError("[MelsavelFirefly-v165] Firefly OBJ assets missing or invalid! Check FireflyHull/Turret OBJ/MTL under BepInEx/plugins/Models.");
            }
            // The testEasyEight417 flag switches the loader, the object name, the width, the track
            // height and the log text together. Unlike PanzerIV, there is no retry with the other
            // loader.
            if (Kind == WW2TankKind.Sherman76)
            {
                GameObject imported = testEasyEight417 ? MelsavelShermanObj.CreateEasyEightInstance417() : MelsavelShermanObj.CreateSherman76Instance163();
                if (imported != null)
                {
                    model = imported; model.name = testEasyEight417 ? "Melsavel_M4A3E8_EasyEight_v417" : "Melsavel_M4A1_Sherman76_Renwick_v163";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // Worked values: with the flag on, width is 3.018197 and trackBottom is 0.
                        // With it off, width is 2.85 and trackBottom is 0.018. Length is 5.95 in
                        // both cases.
                        hullLength = 5.95f; hullWidth = testEasyEight417 ? 3.018197f : 2.85f; trackBottom = testEasyEight417 ? 0f : 0.018f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log(testEasyEight417 ? "[MelsavelVisual420] Green Easy Eight model loaded" : "[MelsavelSherman76-v163] Uploaded M4A1 CC-BY glTF converted to separate hull/turret and visible 76mm gun.");
                        return;
                    }
                    UnityEngine.Object.Destroy(model); model = null;
                }
                UnityEngine.Debug.LogError("[MelsavelSherman76-v163] Missing Sherman76 OBJ model or turret pivot; using procedural backup.");
            }
            // This is the plain Sherman visual, using the default loader and fixed dimensions of
            // 4.5 by 2.6.
            if (Kind == WW2TankKind.Sherman)
            {
                GameObject imported = MelsavelShermanObj.CreateInstance();
                if (imported != null)
                {
                    model = imported; model.name = "MelsavelShermanImportedVisual";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 4.5f; hullWidth = 2.6f; trackBottom = 0.04f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelTanksV040] Imported 3D Sherman prefab attached successfully.");
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelTanksV040] ShermanPrefab missing TurretPivot; reverting to procedural model.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // Within the T34L11 kind, the public label "T-34-76" selects a different loader and
            // different dimensions. Any other label uses the 1940 L-11 model.
            if (Kind == WW2TankKind.T34L11)
            {
                bool isT3476 = publicLabel011 == "T-34-76";
                GameObject imported = isT3476 ? MelsavelShermanObj.CreateT3476Instance076() : MelsavelShermanObj.CreateT34L11Original1940Instance153();
                if (imported != null)
                {
                    model = imported; model.name = isT3476 ? "Pub076_T34_ImportedCosmeticVisual" : "Melsavel_T34_1940_L11_CalloweGltf_v156";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        // For "T-34-76" this gives 5.5 by 2.78 with trackBottom 0. Any other label
                        // gives 5.45 by 2.95 with 0.015.
                        hullLength = isT3476 ? 5.5f : 5.45f; hullWidth = isT3476 ? 2.78f : 2.95f; trackBottom = isT3476 ? 0f : 0.015f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log(isT3476 ? "[MelsavelT3476-v062] User 1942 F-34 hull/turret loaded; green hull, black tracks, visual+working hull MG; 1940 T-34 balance retained." : "[MelsavelT34L11-v156] 1940 T-34 L-11 visual loaded with independent turret.");
                        return;
                    }
                    UnityEngine.Object.Destroy(model); model = null;
                }
                UnityEngine.Debug.LogError("[MelsavelT34L11-v156] NEW glTF T-34 1940 model missing or invalid! Check T34L11Hull.obj and T34L11Turret.obj in BepInEx/plugins/Models; using procedural T-34 fallback.");
            }
            // T34 and IS2 share a block. Dimensions are set by Kind first and then may be replaced
            // by values keyed to the public label.
            if (Kind == WW2TankKind.T34 || Kind == WW2TankKind.IS2)
            {
                GameObject imported = Kind == WW2TankKind.T34 ? MelsavelShermanObj.CreateT3485Instance() : MelsavelShermanObj.CreateIS2Instance();
                if (imported != null)
                {
                    // The model is not renamed here, so the name from the loader stays.
                    model = imported;
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = Kind == WW2TankKind.T34 ? 4.58f : 5.08f;
                        hullWidth = Kind == WW2TankKind.T34 ? 2.78f : 3f;
                        trackBottom = Kind == WW2TankKind.T34 ? 0.025f : 0.035f;
                        // The label overrides take precedence over the Kind defaults. For example,
                        // Kind T34 with label "T-34-85" ends at 4.835 by 2.522209 with trackBottom
                        // 0.0130704, instead of 4.58 by 2.78 with 0.025.
                        if (publicLabel011 == "T-34-85") { hullLength = 4.835f; hullWidth = 2.522209f; trackBottom = 0.0130704f; }
                        if (publicLabel011 == "IS-2") { hullLength = 6.17f; hullWidth = 2.6849f; trackBottom = 0.02f; }
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelTanksV046] Imported visual loaded for " + Kind);
                        return;
                    }
                    UnityEngine.Debug.LogWarning("[MelsavelTanksV046] Imported visual missing turret pivot; reverting to original model.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
            }
            // BT7, KV1 and KV2 separate the two failures. A missing pivot is logged inside the
            // block, and a null import is logged by the else branch.
            if (Kind == WW2TankKind.BT7)
            {
                GameObject imported = MelsavelShermanObj.CreateBT7ReferenceInstance144();
                if (imported != null)
                {
                    model = imported; model.name = "Melsavel_BT7_ReferenceClose_Visual_v144";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 5.34f; hullWidth = 2.32f; trackBottom = 0f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelBT7-v144] EXACT USER FBX-CONVERTED MODEL ACTIVE, rotating turret and visual muzzle preserved; v140 BT-7 combat stats unchanged.");
                        return;
                    }
                    // After this error the kind reaches the BT7 procedural builder further down.
                    UnityEngine.Debug.LogError("[MelsavelBT7-v144] Imported visual missing TurretPivot; v141 model fallback.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
                else UnityEngine.Debug.LogError("[MelsavelBT7-v144] Missing BT7ReferenceHull/Turret OBJ files; falling back to v141 geometry. Check installed Models directory.");
            }
            // KV1 uses a single loader. On failure it falls back to the procedural KV1 path, which
            // has its own smaller dimensions.
            if (Kind == WW2TankKind.KV1)
            {
                GameObject imported = MelsavelShermanObj.CreateKV1ReferenceInstance143();
                if (imported != null)
                {
                    model = imported; model.name = "Melsavel_KV1_ReferenceClose_Visual_v143";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 6.74f; hullWidth = 3.25f; trackBottom = 0f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelKV1-v143] CLOSE FBX-CONVERTED MODEL ACTIVE, original turret rotation preserved; v142 KV-1 combat balance unchanged.");
                        return;
                    }
                    UnityEngine.Debug.LogError("[MelsavelKV1-v143] Converted model has no TurretPivot; v142 fallback used.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
                else UnityEngine.Debug.LogError("[MelsavelKV1-v143] KV1ReferenceHull/Turret OBJ missing or unreadable; v142 cosmetic fallback used. Inspect installed Models folder.");
            }
            // KV2 uses a single loader. There is no KV2-specific procedural branch below, so on
            // failure it takes the generic builder.
            if (Kind == WW2TankKind.KV2)
            {
                GameObject imported = MelsavelShermanObj.CreateKV2OriginalInstance188();
                if (imported != null)
                {
                    model = imported; model.name = "Melsavel_KV2_OriginalUploadedModel_v188";
                    model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
                    model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
                    turret = model.transform.Find("TurretPivot");
                    if (turret != null)
                    {
                        hullLength = 6.8f; hullWidth = 3.3f; trackBottom = 0f;
                        PrepareIndependentMaterials(model);
                        UnityEngine.Debug.Log("[MelsavelKV2-v188] UNMODIFIED SOURCE OBJ visual active, green/black recolor. Existing reload and matchup balance retained.");
                        return;
                    }
                    UnityEngine.Debug.LogError("[MelsavelKV2-v188] Original model has no TurretPivot; fallback used.");
                    UnityEngine.Object.Destroy(model); model = null;
                }
                else UnityEngine.Debug.LogError("[MelsavelKV2-v188] KV-2.obj/mtl missing or unreadable; fallback used. Check install script copied original model.");
            }

            // Procedural fallback when no imported visual is available.
            SetupPalette();
            // This empty root replaces any destroyed import. The builders and helpers below attach
            // their geometry to it.
            model = new GameObject("Melsavel_" + Kind + "_BetterTankVisual");
            model.transform.position = sourceRoot != null ? sourceRoot.position : transform.position;
            // Placement matches the import branches: position from sourceRoot or self, and yaw
            // only.
            model.transform.rotation = Quaternion.Euler(0f, sourceRoot != null ? sourceRoot.eulerAngles.y : transform.eulerAngles.y, 0f);
            // StuGIII picks a visual by label first and then by IsSU85Visual333(). The first match
            // returns, and CreateStuG is the final fallback.
            if (Kind == WW2TankKind.StuGIII)
            {
                // The Jagdtiger label is checked before the SU-85 test. A Jagdtiger label
                // therefore wins even if IsSU85Visual333() would also be true.
                if (publicLabel011 == "Jagdtiger") { CreateJagdtigerVisual060(); return; }
                if (IsSU85Visual333()) { CreateSU85Visual333(); return; }
                if (publicLabel011 == "StuG III Ausf. G") { CreatePublicStuGVisual060(); return; }
                CreateStuG();
                return;
            }
            // The KV1 procedural path calls the same builders in the same order as the generic
            // path, but with a fixed turret height of 1.64 and a KV1-specific detail step.
            if (Kind == WW2TankKind.KV1)
            {
                hullLength = 5.68f; hullWidth = 2.88f; trackBottom = 0.045f;
                // Tracks, hull, details and turret are built in this order, each given the same
                // turret height.
                CreateTracks(); CreateHull(1.64f); CreateKV1HullDetails(1.64f); CreateTurret(1.64f);
                return;
            }
            // BT7 follows the KV1 pattern with a turret height of 1.32 and a BT7-specific detail
            // step.
            if (Kind == WW2TankKind.BT7)
            {
                hullLength = 4.65f; hullWidth = 2.25f; trackBottom = 0.035f;
                CreateTracks(); CreateHull(1.32f); CreateBT7HullDetails(1.32f); CreateTurret(1.32f);
                return;
            }
            // isHeavy groups four kinds to share a fallback size. Kinds tested earlier in the
            // chains below still get their own values.
            bool isHeavy = Kind == WW2TankKind.IS2 || Kind == WW2TankKind.Panther || Kind == WW2TankKind.TigerII || Kind == WW2TankKind.TigerI;
            // The conditionals are checked in order. TigerII matches first and gets 6.56, even
            // though it also counts as heavy. Panther reaches isHeavy and gets 5.12. Sherman
            // matches none of the tests and gets 4.16.
            hullLength = Kind == WW2TankKind.TigerII ? 6.56f : Kind == WW2TankKind.Panzer38t ? 4.61f : Kind == WW2TankKind.CharB1Bis ? 6.37f
                : Kind == WW2TankKind.MatildaII ? 5.61f : Kind == WW2TankKind.PanzerII ? 3.82f : Kind == WW2TankKind.PanzerIII ? 4.86f
                : isHeavy ? 5.12f : Kind == WW2TankKind.PanzerIV ? 4.36f : Kind == WW2TankKind.T34 ? 4.58f : 4.16f;
            // The order differs slightly from the length chain, with T34 tested before PanzerIV.
            // The two tests exclude each other, so this changes nothing: T34 gets 2.54, PanzerIV
            // 2.42, any unlisted kind 2.4.
            hullWidth = Kind == WW2TankKind.TigerII ? 3.24f : Kind == WW2TankKind.Panzer38t ? 2.14f : Kind == WW2TankKind.CharB1Bis ? 2.58f
                : Kind == WW2TankKind.MatildaII ? 2.51f : Kind == WW2TankKind.PanzerII ? 1.95f : Kind == WW2TankKind.PanzerIII ? 2.38f
                : isHeavy ? 2.72f : Kind == WW2TankKind.T34 ? 2.54f : Kind == WW2TankKind.PanzerIV ? 2.42f : 2.4f;
            // This value goes to every builder below as the turret height. The three Sherman kinds
            // share 1.8, heavy kinds get 1.47, PanzerIV gets 1.46 and any unlisted kind gets 1.32.
            float turretY = Kind == WW2TankKind.TigerII ? 1.65f : Kind == WW2TankKind.Panzer38t ? 1.51f : Kind == WW2TankKind.CharB1Bis ? 1.99f
                : Kind == WW2TankKind.MatildaII ? 1.62f : Kind == WW2TankKind.PanzerII ? 1.3f : Kind == WW2TankKind.PanzerIII ? 1.51f
                : Kind == WW2TankKind.Sherman || Kind == WW2TankKind.Sherman76 || Kind == WW2TankKind.Firefly ? 1.8f
                : isHeavy ? 1.47f : Kind == WW2TankKind.PanzerIV ? 1.46f : 1.32f;
            // hullLength and hullWidth are assigned before these builders run, so any builder that
            // reads them sees this kind's values.
            CreateTracks();
            CreateHull(turretY);
            CreateDetails(turretY);
            CreateTurret(turretY);
        }

        /// <summary>
        /// Called only from the StuGIII branch, after model has been created as an empty root.
        /// </summary>
        void CreateJagdtigerVisual060()
        {
            GameObject imported = MelsavelShermanObj.CreateJagdtiger060();
            // If the Jagdtiger mesh cannot be produced, the plain procedural StuG is built on the
            // same root instead.
            if (imported == null) { CreateStuG(); return; }
            // Passing false keeps the imported object's local position and rotation, so it lines
            // up relative to the root rather than keeping its world pose.
            imported.transform.SetParent(model.transform, false);
            // The gun mount takes the turret role, and the muzzle is looked up beneath it on the
            // next line.
            turret = imported.transform.Find("Jagdtiger_LimitedGunMount");
            stugMuzzle = turret.Find("StuG_Muzzle");
            hullLength = 6.56f; hullWidth = 3.045634f; trackBottom = 0f;
            PrepareIndependentMaterials(imported);
            // The first StuG shot is held back until two seconds after the visual is built.
            nextStugShot = Time.time + 2f;
        }

        /// <summary>
        /// Same flow as the Jagdtiger helper, with a different loader, mount name and dimensions.
        /// </summary>
        void CreatePublicStuGVisual060()
        {
            GameObject imported = MelsavelShermanObj.CreatePublicStuG060();
            // If the import is null, it falls back to the procedural StuG, just like the Jagdtiger
            // helper.
            if (imported == null) { CreateStuG(); return; }
            imported.transform.SetParent(model.transform, false);
            // The mount found here serves as turret, and stugMuzzle is looked up under it by the
            // same child name as in the Jagdtiger helper.
            turret = imported.transform.Find("StuGVisualMount");
            stugMuzzle = turret.Find("StuG_Muzzle");
            // Materials are prepared on the imported child, not on the root model. Only meshes
            // under the imported object are covered.
            hullLength = 5.83f; hullWidth = 3.202834f; trackBottom = 0f;
            PrepareIndependentMaterials(imported);
            nextStugShot = Time.time + 2f;
        }
    }
}
