/*
 * Builds the cosmetic tank model that rides on a stock unit and wires it to the unit's physics and
 * weapons. Start finds the unit, then either adopts a shared test model or resolves a follow
 * anchor and creates a model, and then attaches cannon slides, track visuals, muzzle markers, the
 * hull machine gun and audio. CaptureFollowAnchor and FollowDrivenTankBody keep the visual's
 * offset and yaw relative to the driven rigidbody, and they re-measure spawner-created tanks
 * during a short grace window. FollowNativeGunYaw copies the stock weapon's yaw onto the visible
 * turret after calibrating once against the turret's starting angle. SetupPalette and MakeMaterial
 * create the shared materials and record each one in madeMaterials.
 */
using System;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        /// <summary>
        /// Places the hull MG pivot and muzzle transforms and adds a visible mesh only in the
        /// procedural fallback. It returns at once if there is no model, if a pivot already exists
        /// (so a second call creates nothing) or if the kind has no hull MG equipped. The cases are
        /// tried in order: the Panzer 38(t) marker, the Panzer IV Ausf. H model, the table of
        /// imported models, a give-up for KV-2 and Sherman 76, and finally a procedural port.
        /// </summary>
        void CreateHullMG072()
        {
            if (model == null || hullMGPivot072 != null || !MelsavelHullMG072.IsEquipped230(Kind)) return;
            if (Kind == WW2TankKind.Panzer38t)
            {
                // Cosmetic mount only: the model already carries its own MG marker.
                Transform builtInMarker = model.transform.Find("P38BuiltInMGMarker419");
                // With no built-in marker, hullMGPivot072 and hullMGMuzzle072 both stay null.
                if (builtInMarker == null) return; // Do not restore the duplicate hull model/collider.
                GameObject p38Pivot = new GameObject("P38MGInvisiblePivot419");
                p38Pivot.transform.SetParent(model.transform, false);
                p38Pivot.transform.localPosition = new Vector3(0.13513286f, 1.203f, 1.463f);
                hullMGPivot072 = p38Pivot.transform;
                // The muzzle is the existing marker and not a child of the new pivot, so it does
                // not move when the pivot moves.
                hullMGMuzzle072 = builtInMarker;
                Debug.Log("[MelsavelVisual420] Panzer38t built-in cosmetic MG marker ready; no additional mesh.");
                return;
            }
            // The check also matches on the model name, so other Panzer IV models fall through to
            // the table or the procedural path.
            if (Kind == WW2TankKind.PanzerIV && model.name == "MelsavelPanzerIVAusfHImportedVisual") {
                // Ausf. H: invisible socket and muzzle on the model's existing MG; no extra mesh.
                GameObject panzerIVHMG = new GameObject("Pub019_P4H_MGSocket");
                panzerIVHMG.transform.SetParent(model.transform, false);
                panzerIVHMG.transform.localPosition = new Vector3(-0.517608f, 1.2079823f, 1.5774947f);
                hullMGPivot072 = panzerIVHMG.transform;

                // The muzzle is a sibling of the socket under the model, not its child.
                GameObject panzerIVHMuzzle = new GameObject("Pub019_P4H_ExistingMGMuzzle");
                panzerIVHMuzzle.transform.SetParent(model.transform, false);
                panzerIVHMuzzle.transform.localPosition = new Vector3(-0.517608f, 1.2955157f, 1.9043471f);
                hullMGMuzzle072 = panzerIVHMuzzle.transform;
                Debug.Log("[MelsavelPublic019] Ausf. H original cosmetic MG; no duplicate mesh.");
                return;
            }
            // Hull machine-gun ports of the imported models, in the imported hulls' own local frames.
            Vector3 importedGlobalMGAnchor;
            // Anchors are keyed by exact model name. Any other name yields Vector3.zero, which the
            // next check treats as meaning no imported anchor.
            switch (model.name) {
                case "MelsavelPanzerIVF2ImportedVisual": importedGlobalMGAnchor = new Vector3(0.496f, 1.246f, 1.610f); break;
                case "MelsavelTigerIImportedVisual": importedGlobalMGAnchor = new Vector3(0.508f, 1.573f, 2.355f); break;
                case "Pub011_M4A2_ImportedCosmeticVisual": importedGlobalMGAnchor = new Vector3(-0.505f, 1.654f, 1.803f); break;
                case "Pub016_T34_ImportedCosmeticVisual": importedGlobalMGAnchor = new Vector3(0.468f, 0.870f, 2.083f); break;
                case "Pub076_T34_ImportedCosmeticVisual": importedGlobalMGAnchor = new Vector3(-0.460f, 1.170f, 2.575f); break;
                case "Pub011_M4A176_ImportedCosmeticVisual": importedGlobalMGAnchor = new Vector3(-0.519f, 1.529f, 2.301f); break;
                case "Pub011_EasyEight_ImportedCosmeticVisual": importedGlobalMGAnchor = new Vector3(-0.471f, 1.457f, 2.209f); break;
                case "Melsavel_KV2_OriginalUploadedModel_v188": importedGlobalMGAnchor = new Vector3(0.519f, 1.303f, 2.836f); break;
                default: importedGlobalMGAnchor = Vector3.zero; break;
            }
            // The anchor is used only when the imported hull is present: a "Hull" child, or for
            // KV-2 the original coordinate-frame child. && binds tighter than ||, so the KV-2
            // clause is a separate alternative.
            if (importedGlobalMGAnchor != Vector3.zero && (model.transform.Find("Hull") != null || Kind == WW2TankKind.KV2 && model.transform.Find("OriginalKV2HullCoordinateFrame") != null))
            {
                // No visible placeholder cylinder/mesh.
                GameObject importedMGPivot = new GameObject("HullMG_Pivot072");
                importedMGPivot.transform.SetParent(model.transform, false);
                importedMGPivot.transform.localPosition = importedGlobalMGAnchor;
                hullMGPivot072 = importedMGPivot.transform;
                GameObject importedMGMuzzle = new GameObject("HullMG_ExistingDetail050");
                importedMGMuzzle.transform.SetParent(model.transform, false);
                // The muzzle is a sibling placed 0.04 units ahead of the pivot along the model's
                // local +Z.
                importedMGMuzzle.transform.localPosition = importedGlobalMGAnchor + Vector3.forward * 0.04f;
                hullMGMuzzle072 = importedMGMuzzle.transform;
                Debug.Log("[MelsavelOriginalDetail050] " + model.name + ": existing hull detail; no extra visible cylinder.");
                return;
            }
            // If KV-2 or Sherman 76 did not match an imported hull, no procedural MG is built and
            // only a warning is logged.
            if (Kind == WW2TankKind.KV2 || Kind == WW2TankKind.Sherman76) { Debug.LogWarning("[MelsavelFinalMG050] Imported cosmetic detail unavailable: " + model.name); return; }
            bool kv1 = Kind == WW2TankKind.KV1;
            bool kv1HasImportedMG = kv1 && model.transform.Find("Hull/kv-1_cursed_gun_part0") != null;
            // The height comes from a chained conditional: Panzer III 1.18, Sherman 1.27, both
            // T-34 kinds 1.12, Panzer IV 1.14, any other kind 1.25.
            float mgHeight = Kind == WW2TankKind.PanzerIII ? 1.18f : Kind == WW2TankKind.Sherman ? 1.27f : Kind == WW2TankKind.T34 || Kind == WW2TankKind.T34L11 ? 1.12f : Kind == WW2TankKind.PanzerIV ? 1.14f : 1.25f;
            GameObject pivot = new GameObject("HullMG_Pivot072");
            pivot.transform.SetParent(model.transform, false);
            // For kinds other than KV-1 the port comes from the hull size, left of the centreline
            // and toward the front. For example, hullWidth 3.08 and hullLength 4.86 give x =
            // -0.7238 and z = 1.9683.
            pivot.transform.localPosition = kv1
                ? (kv1HasImportedMG ? new Vector3(0.519f, 1.446f, 2.330f) : new Vector3(0.62f, 1.37f, 1.99f))
                : new Vector3(-hullWidth * 0.235f, mgHeight, hullLength * 0.405f);
            hullMGPivot072 = pivot.transform;
            // A procedural barrel is built for every kind that reaches this point, except a KV-1
            // whose imported MG mesh was found.
            if (!kv1HasImportedMG)
            {
                GameObject barrel = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                barrel.name = "HullMG_Barrel_NoCollider072";
                barrel.transform.SetParent(hullMGPivot072, false);
                // A Unity cylinder's axis is its local Y, so a 90° turn about X lays it along the
                // pivot's +Z. The 2-unit default height scaled by 0.31 gives 0.62, and centred at
                // 0.24 it spans -0.07 to 0.55, so its tip meets the muzzle below.
                barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                barrel.transform.localPosition = new Vector3(0f, 0f, 0.24f);
                barrel.transform.localScale = new Vector3(0.095f, 0.155f * 2f, 0.095f);
                Collider mgCollider = barrel.GetComponent<Collider>();
                // The collider is disabled first so it stops taking part at once, because Destroy
                // takes effect only at the end of the frame.
                if (mgCollider != null) { mgCollider.enabled = false; UnityEngine.Object.Destroy(mgCollider); }
                MeshRenderer mgRenderer = barrel.GetComponent<MeshRenderer>();
                // Reuses metal if SetupPalette has already set it; otherwise it creates a darker
                // metal on first use.
                if (mgRenderer != null) { if (metal == null) metal = MakeMaterial(new Color(0.24f,0.25f,0.24f),0.35f); mgRenderer.sharedMaterial = metal; }
            }
            // The muzzle is a child of the pivot so it follows any rotation applied to the pivot.
            GameObject muzzle = new GameObject("HullMG_Muzzle072");
            muzzle.transform.SetParent(hullMGPivot072, false);
            muzzle.transform.localPosition = new Vector3(0f, 0f, 0.55f);
            hullMGMuzzle072 = muzzle.transform;
            if (kv1)
            {
                // A KV-1 also gets a rear turret MG in addition to the hull socket.
                CreateKV1RearTurretMG275();
                Debug.Log("[MelsavelKV1MG275] Hull socket ready; " + (kv1HasImportedMG ? "existing imported MG mesh" : "procedural port") + "; independent non-German cadence.");
            }
        }
        /// <summary>
        /// Gives the model root for debug collider visuals, or null before a model exists.
        /// </summary>
        public Transform ColliderDebugVisualRoot069 {
            get { return model != null ? model.transform : null; }
        }
        // Visible-body footprint in the model's own frame. Project-owned pieces
        // (turret pivot, hull MG pivot and SU-85 gun mount) are skipped.
        public bool TryGetHullFootprint069(out Vector3 min, out Vector3 max, out float authoredLength, out float authoredWidth) {
            // The outputs are set before the early return, so a false result still leaves zeroed
            // bounds and the authored hull sizes.
            min = Vector3.zero; max = Vector3.zero;
            authoredLength = hullLength; authoredWidth = hullWidth;
            if (model == null) return false;
            bool any = false;
            // Inactive children are collected too, but the activeInHierarchy test below skips
            // them.
            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
            // Corners are brought into the model's frame with rotation and translation only, so
            // the model's own scale is not undone, unlike InverseTransformPoint.
            Quaternion inv = Quaternion.Inverse(model.transform.rotation);
            for (int i = 0; i < filters.Length; i++) {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null || !filter.gameObject.activeInHierarchy) continue;
                bool projectOwnedDetail = false;
                // Walks from the mesh up to the model root. If the mesh's own transform or any
                // ancestor carries one of the three names, the mesh is excluded.
                for (Transform t = filter.transform; t != null && t != model.transform; t = t.parent)
                    if (t.name == "TurretPivot" || t.name == "HullMG_Pivot072" || t.name == "SU85_LimitedGunMount") { projectOwnedDetail = true; break; }
                if (projectOwnedDetail) continue;
                Bounds b = filter.sharedMesh.bounds;
                // Each of the eight corners of the local mesh bounds is transformed, so rotated
                // parts widen the box correctly. For example, a unit cube child turned 45° about Y
                // adds about ±0.707 in x and z.
                for (int sy = -1; sy <= 1; sy += 2)
                for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2) {
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz));
                    Vector3 world = filter.transform.TransformPoint(p);
                    Vector3 rel = inv * (world - model.transform.position);
                    // The first corner seeds min and max, so the model origin is not forced inside
                    // the box.
                    if (!any) { min = max = rel; any = true; }
                    else { min = Vector3.Min(min, rel); max = Vector3.Max(max, rel); }
                }
            }
            // Returns false when no active, non-excluded mesh was found.
            return any;
        }
        internal string StuGBlockerNote0931211 { get; private set; }
        void Start()
        {
            try
            {
                // Opens a 3-second window in which FollowDrivenTankBody may retry spawner
                // calibration.
                spawnerTagWaitUntil174 = Time.time + 3f;
                // FindUnit searches from sourceRoot, or from this transform when sourceRoot is not
                // yet set.
                FindUnit();
                // On the shared-test-model path the model comes from elsewhere, and a missing
                // model disables this component.
                if (sharedTestModel380)
                {
                    sourceRoot = transform;
                    if (model == null) { enabled = false; return; }
                    // Turret lookup, fixed hull dimensions and material preparation run only when
                    // the shared model is not already prepared.
                    if (!preparedTestModel382)
                    {
                        turret = model.transform.Find("TurretPivot");
                        hullLength = 4.86f;
                        hullWidth = 3.08f;
                        PrepareIndependentMaterials(model);
                    }
                    // Setup cannot continue without a turret, so the component disables itself.
                    if (turret == null) { enabled = false; return; }
                }
                else
                {
                    // The follow anchor is resolved before CreateModel builds the model.
                    ResolveFollowAnchor();
                    CreateModel();
                }
                mainSlide321.Pivot = CreateCannonSlide321(turret, turret);
                if (model != null)
                {
                    // A failure in the track visuals is logged and tolerated; runningGear423 stays
                    // null and the rest of setup goes on.
                    try
                    {
                        runningGear423 = new MelsavelTrackVisual423();
                        runningGear423.Bind(model.transform);
                    }
                    catch (Exception setupError)
                    {
                        runningGear423 = null;
                        Debug.LogWarning("[MelsavelTrackVisual423] Cosmetic setup skipped: " + setupError.Message);
                    }
                }
                // Char B1 bis gets a second cannon slide, mounted on the hull.
                if (Kind == WW2TankKind.CharB1Bis && model != null)
                    hullSlide321.Pivot = CreateCannonSlide321(model.transform, model.transform.Find("Hull"));
                if (Kind == WW2TankKind.CharB1Bis && model != null)
                {
                    charB1Hull75Muzzle0931250 = model.transform.Find("Hull75MuzzlePoint");
                    // The first hull 75 mm shot is scheduled 1.3 seconds after start.
                    charB1NextHull75Shot0931250 = Time.time + 1.3f;
                    Debug.Log("[MelsavelB1_50] Hull 75mm marker " + (charB1Hull75Muzzle0931250 != null ? "ready" : "MISSING"));
                }
                if (Kind == WW2TankKind.PanzerII && turret != null)
                {
                    panzerIIMuzzle0931245 = turret.Find("VisualMuzzlePoint");
                    panzerIICoaxMuzzle0931248 = turret.Find("CoaxMuzzlePoint");
                    // A coax muzzle is created when the turret lacks one, so the coax always has a
                    // firing point.
                    if (panzerIICoaxMuzzle0931248 == null)
                    {
                        GameObject coaxMuzzle = new GameObject("CoaxMuzzlePoint");
                        coaxMuzzle.transform.SetParent(turret, false);
                        coaxMuzzle.transform.localPosition = new Vector3(-0.22f, 0.41f, 1.145f);
                        panzerIICoaxMuzzle0931248 = coaxMuzzle.transform;
                    }
                    // The two Panzer II guns start 0.05 seconds apart.
                    panzerIINextShot0931245 = Time.time + 0.4f;
                    panzerIICoaxNextShot0931248 = Time.time + 0.45f;
                    Debug.Log("[MelsavelPzII48] 20mm " + (panzerIIMuzzle0931245 != null ? "ready" : "MISSING") + "; coax " + (panzerIICoaxMuzzle0931248 != null ? "ready" : "MISSING"));
                }
                // Every kind except Panzer II and StuG III looks for VisualMuzzlePoint on the
                // turret and logs an error if it is missing.
                if (Kind != WW2TankKind.PanzerII && Kind != WW2TankKind.StuGIII && turret != null)
                {
                    visualCannonMuzzle0931253 = turret.Find("VisualMuzzlePoint");
                    visualCannonNextShot0931253 = Time.time + 1f;
                    if (visualCannonMuzzle0931253 == null)
                        Debug.LogError("[MelsavelVisualCannon53] Missing visible muzzle for " + Kind + ". Gun kept disabled to prevent hidden/offset shots.");
                }
                // Runs after the model, hull dimensions and turret are set, because
                // CreateHullMG072 reads them.
                CreateHullMG072();
                if (sharedTestModel380 && model != null)
                {
                    try
                    {
                        // Looping audio is added only for shared test models, and a setup error
                        // there is caught on its own.
                        testAudioLoops399 = gameObject.AddComponent<MelsavelTestTankLoops399>();
                        testAudioLoops399.Bind(sourceUnit as Unit, model.transform, turret);
                    }
                    catch (Exception audioError)
                    {
                        Debug.LogWarning("[MelsavelAudio399] Loop setup unavailable: " + audioError.Message);
                    }
                }
                // Only self-created models hide the stock meshes and then pose the model, with
                // true passed to UpdateModelPose.
                if (!sharedTestModel380)
                {
                    HideStockMeshes();
                    UpdateModelPose(true);
                }
                Debug.Log("[MelsavelTanksV039] " + Kind + " improved visual attached; following '" + (followAnchor != null ? followAnchor.name : "null") + "'.");
            }
            catch (Exception error)
            {
                // Any exception here is logged and the remaining setup steps are skipped; the
                // component stays enabled.
                Debug.LogError("[MelsavelTanksV039] visual failed: " + error);
            }
        }
        /// <summary>
        /// Picks the transform the visual follows: the stand-off AI's driven body, else this
        /// object's Rigidbody, else the heaviest non-kinematic child Rigidbody, else this
        /// transform.
        /// </summary>
        void ResolveFollowAnchor()
        {
            sourceRoot = transform;
            Rigidbody body = transform.GetComponent<Rigidbody>();
            if (body == null)
            {
                // Starting at -1 lets a body of mass 0 still qualify; on equal mass the first body
                // found is kept.
                float heaviest = -1f;
                foreach (Rigidbody candidate in sourceRoot.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (candidate != null && !candidate.isKinematic && candidate.mass > heaviest)
                    {
                        heaviest = candidate.mass;
                        body = candidate;
                    }
                }
            }
            WW2TankStandOffAI standOff = GetComponent<WW2TankStandOffAI>();
            Transform drivenBody = standOff != null ? standOff.DrivenBodyAnchor : null;
            CaptureFollowAnchor(drivenBody != null ? drivenBody : body != null ? body.transform : transform);
        }
        void CaptureFollowAnchor(Transform anchorToFollow)
        {
            // A null anchor leaves the previous anchor and offsets unchanged.
            if (anchorToFollow == null) return;
            followAnchor = anchorToFollow;
            Quaternion anchorYaw = Quaternion.Euler(0f, followAnchor.eulerAngles.y, 0f);
            Quaternion rootYaw = Quaternion.Euler(0f, sourceRoot.eulerAngles.y, 0f);
            // Spawner-tagged tanks use the measured hull offset when one is available, or zero,
            // with no extra rotation. Other tanks derive both from their current poses.
            if (GetComponent<MelsavelSpawnerCreatedTank174>() != null)
            {
                WW2TankStandOffAI standOff = GetComponent<WW2TankStandOffAI>();
                Vector3 measuredOffset = Vector3.zero;
                bool hasMeasuredOffset = standOff != null && standOff.TryGetNativeHullVisualOffset175(out measuredOffset);
                offsetFromAnchor = hasMeasuredOffset ? measuredOffset : Vector3.zero;
                // newlyCalibrated is true only on the first call that gets a measurement, so the
                // alignment log repeats once after calibration.
                bool newlyCalibrated = hasMeasuredOffset && !spawnerPositionCalibrated175;
                spawnerPositionCalibrated175 = hasMeasuredOffset;
                rotationFromAnchor = Quaternion.identity;
                if (!spawnerYawCorrected174 || newlyCalibrated)
                {
                    spawnerYawCorrected174 = true;
                    Debug.Log("[MelsavelSpawner-v175] " + Kind + " model aligned to driven body's heading; center " + (hasMeasuredOffset ? "measured=" : "pending (pivot fallback)=") + offsetFromAnchor.ToString("F2") + "; root/body yaw gap=" + Mathf.DeltaAngle(followAnchor.eulerAngles.y, sourceRoot.eulerAngles.y).ToString("F1") + " deg.");
                }
            }
            else
            {
                // Offset in the anchor's yaw frame. With anchor yaw 90° and the root one unit
                // along world +X from the anchor, the offset is (0, 0, 1), one unit ahead.
                offsetFromAnchor = Quaternion.Inverse(anchorYaw) * (sourceRoot.position - followAnchor.position);
                // Uses yaw only; the anchor's pitch and roll are ignored.
                rotationFromAnchor = Quaternion.Inverse(anchorYaw) * rootYaw;
            }
        }
        void FollowDrivenTankBody()
        {
            // When the AI switches its driven body, the anchor is recaptured and the tilt and
            // height states are reset so they re-initialize.
            WW2TankStandOffAI standOff = GetComponent<WW2TankStandOffAI>();
            Transform drivenBody = standOff != null ? standOff.DrivenBodyAnchor : null;
            if (drivenBody != null && drivenBody != followAnchor)
            {
                CaptureFollowAnchor(drivenBody);
                tiltInitialized = false;
                heightInitialized = false;
            }
            // Within the 3-second window, retries at most every 0.25 seconds while a
            // spawner-tagged tank lacks yaw correction or a position measurement.
            if (Time.time < spawnerTagWaitUntil174 && Time.time >= spawnerPositionRetryAt175 && followAnchor != null && GetComponent<MelsavelSpawnerCreatedTank174>() != null
                && (!spawnerYawCorrected174 || !spawnerPositionCalibrated175))
            {
                spawnerPositionRetryAt175 = Time.time + 0.25f;
                CaptureFollowAnchor(followAnchor);
            }
        }
        /// <summary>
        /// Looks up an instance field and then a property by name, of any visibility. A missing
        /// member or any exception, such as from an indexed property, returns null.
        /// </summary>
        static object ReadMember(object source, string name)
        {
            if (source == null) return null;
            try
            {
                Type type = source.GetType();
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(source);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null) return property.GetValue(source, null);
            }
            catch (Exception)
            {
            }
            return null;
        }
        void FindUnit()
        {
            Transform root = sourceRoot != null ? sourceRoot : transform;
            // Matches the type named exactly "Unit", inactive objects included, and takes the
            // first one found. If none is found, sourceUnit is left as it was.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && behaviour.GetType().Name == "Unit")
                {
                    sourceUnit = behaviour;
                    return;
                }
            }
        }
        void FindNativeGunAim()
        {
            // The scan is throttled to once every 1.5 seconds; the timer advances even when the
            // aim is already known.
            if (sourceRoot == null || Time.time < nextNativeGunScan) return;
            nextNativeGunScan = Time.time + 1.5f;
            if (nativeGunAim != null) return;
            foreach (WeaponHandler handler in sourceRoot.GetComponentsInChildren<WeaponHandler>(true))
            {
                if (handler == null || handler.rightWeapon == null) continue;
                Transform weapon = handler.rightWeapon.transform;
                // Accepts only a weapon that is a proper descendant of sourceRoot, then resets the
                // yaw calibration for it.
                if (weapon == null || weapon == sourceRoot || !weapon.IsChildOf(sourceRoot)) continue;
                nativeGunAim = weapon;
                nativeYawCalibrated = false;
                nativeAimMovingUntil = 0f;
                return;
            }
        }
        /// <summary>
        /// Returns true only on frames where it actually rotated the turret; StuG III never
        /// follows.
        /// </summary>
        bool FollowNativeGunYaw()
        {
            if (Kind == WW2TankKind.StuGIII || model == null || turret == null) return false;
            if (nativeGunAim == null)
            {
                FindNativeGunAim();
                return false;
            }
            Vector3 aim = model.transform.InverseTransformDirection(nativeGunAim.forward);
            aim.y = 0f;
            // Aim that is nearly vertical is ignored: the horizontal length must be above about
            // 0.141.
            if (aim.sqrMagnitude < 0.02f) return false;
            // Yaw is measured from +Z toward +X; an aim of (1, 0, 1) gives 45°.
            float nativeYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            if (!nativeYawCalibrated)
            {
                // The first sample only records the offset, so the turret keeps its angle. If the
                // native yaw is 10° and the turret is at 40°, the offset is 30°, and a later
                // native 20° targets 50°.
                nativeYawOffset = Mathf.DeltaAngle(nativeYaw, turret.localEulerAngles.y);
                lastNativeYaw = nativeYaw;
                nativeYawCalibrated = true;
                return false;
            }
            // A change of more than 0.15° between samples keeps the turret following for 0.75
            // seconds; after the gun stops, the turret holds its angle.
            if (Mathf.Abs(Mathf.DeltaAngle(lastNativeYaw, nativeYaw)) > 0.15f)
                nativeAimMovingUntil = Time.time + 0.75f;
            lastNativeYaw = nativeYaw;
            if (Time.time > nativeAimMovingUntil) return false;
            Quaternion target = Quaternion.Euler(0f, nativeYaw + nativeYawOffset, 0f);
            // Turning is limited to the kind's speed in degrees per second.
            turret.localRotation = Quaternion.RotateTowards(turret.localRotation, target, VisibleTurretYawSpeed194() * Time.deltaTime);
            return true;
        }
        float VisibleTurretYawSpeed194()
        {
            // Kinds not listed turn at 55° per second.
            switch (Kind)
            {
            case WW2TankKind.PanzerII: return 48f;
            case WW2TankKind.Panzer38t: return 30f;
            case WW2TankKind.PanzerIII: return 32f;
            case WW2TankKind.PanzerIV: return 30f;
            case WW2TankKind.Panther: return 28f;
            case WW2TankKind.TigerI: return 20f;
            case WW2TankKind.TigerII: return 19f;
            case WW2TankKind.StuGIII: return 25f;
            case WW2TankKind.Sherman: return 38f;
            case WW2TankKind.Sherman76: return 38f;
            case WW2TankKind.Firefly: return 34f;
            case WW2TankKind.BT7: return 38f;
            case WW2TankKind.T34L11: return 30f;
            case WW2TankKind.T34: return 32f;
            case WW2TankKind.KV1: return 22f;
            case WW2TankKind.KV2: return 12f;
            case WW2TankKind.IS2: return 22f;
            case WW2TankKind.CharB1Bis: return 28f;
            case WW2TankKind.MatildaII: return 24f;
            default: return 55f;
            }
        }
        Material MakeMaterial(Color color, float smoothness)
        {
            // Tries Standard, then Diffuse, then Sprites/Default.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            Material material = new Material(shader);
            material.color = color;
            // Smoothness is set only when the shader has _Glossiness.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            // Every material made here is recorded in madeMaterials.
            madeMaterials.Add(material);
            return material;
        }
        bool IsSU85Visual333()
        {
            Unit unit = sourceUnit as Unit;
            // Falls back to a Unit component on this object when sourceUnit is not a Unit.
            if (unit == null) unit = GetComponent<Unit>();
            return unit != null && unit.unitBlueprint != null && unit.unitBlueprint.Entity != null
                && MelsavelTestTankCatalog382.OriginalLabel(unit.unitBlueprint.Entity.Name) == "SU-85 (v333)";
        }
        void SetupPalette()
        {
            Color paint;
            // The SU-85 label check comes before any kind check, so it overrides the kind's
            // colour.
            if (IsSU85Visual333()) paint = new Color(0.29f, 0.385f, 0.255f);
            else if (Kind == WW2TankKind.PanzerII) paint = new Color(0.47f, 0.45f, 0.34f);
            else if (Kind == WW2TankKind.PanzerIII) paint = new Color(0.53f, 0.48f, 0.35f);
            else if (Kind == WW2TankKind.Panzer38t) paint = new Color(0.255f, 0.282f, 0.295f);
            else if (Kind == WW2TankKind.BT7) paint = new Color(0.29f, 0.385f, 0.258f);
            else if (Kind == WW2TankKind.KV1) paint = new Color(0.29f, 0.345f, 0.239f);
            else if (Kind == WW2TankKind.KV2) paint = new Color(0.31f, 0.39f, 0.25f);
            else if (Kind == WW2TankKind.CharB1Bis) paint = new Color(0.345f, 0.355f, 0.275f);
            else if (Kind == WW2TankKind.MatildaII) paint = new Color(0.298f, 0.34f, 0.249f);
            else if (Kind == WW2TankKind.StuGIII) paint = new Color(0.55f, 0.49f, 0.33f);
            else if (Kind == WW2TankKind.PanzerIV) paint = new Color(0.46f, 0.45f, 0.34f);
            else if (Kind == WW2TankKind.Panther) paint = new Color(0.57f, 0.5f, 0.32f);
            else if (Kind == WW2TankKind.TigerII) paint = new Color(0.56f, 0.49f, 0.33f);
            else if (Kind == WW2TankKind.TigerI) paint = new Color(0.56f, 0.49f, 0.33f);
            else if (Kind == WW2TankKind.Sherman || Kind == WW2TankKind.Sherman76 || Kind == WW2TankKind.Firefly) paint = new Color(0.33f, 0.36f, 0.22f);
            else if (Kind == WW2TankKind.T34 || Kind == WW2TankKind.T34L11) paint = new Color(0.22f, 0.32f, 0.25f);
            else paint = new Color(0.23f, 0.31f, 0.24f);
            basePaint = MakeMaterial(paint, 0.22f);
            // Lightened per channel and capped at 1; T-34 paint (0.22, 0.32, 0.25) becomes
            // (0.2574, 0.3648, 0.28).
            lightPaint = MakeMaterial(new Color(Mathf.Min(1f, paint.r * 1.17f), Mathf.Min(1f, paint.g * 1.14f), Mathf.Min(1f, paint.b * 1.12f)), 0.2f);
            // Darkening by 0.67 cannot exceed 1, so no cap is needed.
            darkPaint = MakeMaterial(new Color(paint.r * 0.67f, paint.g * 0.67f, paint.b * 0.67f), 0.25f);
            trackRubber = MakeMaterial(new Color(0.12f, 0.13f, 0.12f), 0.12f);
            wheelMetal = MakeMaterial(new Color(0.22f, 0.24f, 0.23f), 0.26f);
            // Each call makes new materials and replaces metal, so a hull MG built after this uses
            // this colour.
            metal = MakeMaterial(new Color(0.3f, 0.31f, 0.27f), 0.34f);
            black = MakeMaterial(new Color(0.08f, 0.085f, 0.078f), 0.1f);
            exhaust = MakeMaterial(new Color(0.32f, 0.27f, 0.21f), 0.12f);
        }
    }
}
