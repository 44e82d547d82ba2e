/*
 * Adds World War II weapons to the game's weapon database at runtime, but only for catalog entries
 * whose names or aliases are not already present. Start waits two frames and runs once per session
 * through a static flag. RegisterMissingOnly then reads the database's private dictionaries by
 * reflection and clones a ranged donor weapon and its projectile for each new entry. It applies
 * the catalog stats and inserts the clones into the weapon, projectile and asset dictionaries. The
 * clones live under one inactive storage object that persists across scene loads. The anti-tank
 * entry also gets its hold pose capped, marker components attached and a replacement model.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using UnityEngine;
using Landfall.TABS;
using DM;

namespace VallaTec
{
    internal sealed class MelsavelWW2UCWeapons114 : MonoBehaviour
    {
        const string Tag = "[MelsavelUC114] ";
        /// <summary>
        /// Static, so only the first instance in a session registers; any later instance exits
        /// after its two-frame wait.
        /// </summary>
        static bool registered;
        /// <summary>
        /// Inactive parent for every clone; children of an inactive object are inactive too, so the
        /// clones act only as prefabs.
        /// </summary>
        GameObject storage;
        sealed class Spec
        {
            /// <summary>
            /// Kind selects the donor, the model shape and the extra anti-tank setup: "rifle",
            /// "smg", "lmg" or "at". Aliases are compared after Key normalization.
            /// </summary>
            public string Name, Kind; public string[] Aliases;
            public float Cooldown, Damage, Range, Spread; public int Magazine;
            public Spec(string n,string k,float cd,float d,float r,float s,int m,params string[] a){Name=n;Kind=k;Cooldown=cd;Damage=d;Range=r;Spread=s;Magazine=m;Aliases=a;}
        }
        /// <summary>
        /// The array index feeds the database IDs, so reordering the entries changes the IDs each
        /// weapon receives.
        /// </summary>
        static readonly Spec[] Catalog = {
            new Spec("M1 Garand","rifle",0.46f,23f,55f,1.6f,8,"m1garand","garand"),
            new Spec("Kar98k","rifle",1.06f,36f,67f,1.1f,5,"kar98","karabiner98"),
            new Spec("MP 40","smg",0.17f,9f,38f,4.1f,30,"mp40","maschinenpistole40"),
            new Spec("Thompson M1928","smg",0.14f,10f,38f,4.7f,30,"thompson","m1928"),
            new Spec("Mosin-Nagant","rifle",1.08f,35f,66f,1.2f,5,"mosinnagant","mosin"),
            new Spec("PPSh-41","smg",0.13f,8f,36f,5.0f,50,"ppsh41","ppsh"),
            new Spec("STEN Mk II","smg",0.18f,9f,37f,4.6f,28,"stenmk2","stenmkii","sten"),
            new Spec("Bren","lmg",0.19f,13f,53f,2.9f,30,"bren","brenmk"),
            new Spec("BAR M1918","lmg",0.21f,17f,57f,2.5f,20,"barm1918","barmk","browningautomaticrifle"),
            new Spec("SVT-40","rifle",0.52f,22f,55f,2.1f,10,"svt40","tokarevsvt"),
            new Spec("FG 42","lmg",0.23f,16f,56f,2.4f,20,"fg42","fallschirmjagergewehr42"),
            new Spec("M3 Grease Gun","smg",0.22f,11f,39f,3.8f,25,"m3greasegun","greasegun"),
            new Spec("Type 100","smg",0.19f,9f,37f,4.0f,28,"type100smg","type100"),
            new Spec("Beretta M38","smg",0.17f,10f,40f,3.7f,30,"berettam38","mab38","m38beretta"),
            new Spec("MAS-36","rifle",1.01f,30f,60f,1.4f,5,"mas36","mas1936"),
            new Spec("Melsavel Anti-Tank Weapon","at",3.8f,100f,45f,1.1f,1)
        };

        IEnumerator Start()
        {
            // Registration starts two frames after Start begins; the flag is set before any work,
            // so a run that logs failures is not repeated by another instance.
            yield return null; yield return null;
            if (registered) yield break;
            registered = true;
            RegisterMissingOnly();
        }

        /// <summary>
        /// Lowercases the name and keeps only letters and digits, so "MP 40" becomes "mp40" and
        /// "PPSh-41" becomes "ppsh41"; null or empty input gives an empty string.
        /// </summary>
        static string Key(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            string lower = name.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++) { char c = lower[i]; if (char.IsLetterOrDigit(c)) sb.Append(c); }
            return sb.ToString();
        }

        /// <summary>
        /// A spec matches when any existing key equals or ends with its normalized name, or equals,
        /// ends with or contains one of its alias keys. Alias keys shorter than four characters are
        /// ignored. For example, the alias "sten" would match an existing "stengun".
        /// </summary>
        static bool AlreadyExists(Spec spec, System.Collections.Generic.HashSet<string> names)
        {
            foreach (string candidate in names)
            {
                if (candidate == Key(spec.Name) || candidate.EndsWith(Key(spec.Name))) return true;
                foreach (string alias in spec.Aliases) { string k = Key(alias); if (k.Length >= 4) { if (candidate == k || candidate.EndsWith(k) || candidate.Contains(k)) return true; } }
            }
            return false;
        }

        /// <summary>
        /// Collects both the prefab name and the entity name of each weapon in normalized form, so
        /// either spelling can block a duplicate.
        /// </summary>
        static System.Collections.Generic.HashSet<string> ExistingNames(LandfallContentDatabase db)
        {
            System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>();
            foreach (GameObject g in db.GetWeapons())
            {
                if (g == null) continue;
                names.Add(Key(g.name));
                WeaponItem item = g.GetComponentInChildren<WeaponItem>(true);
                if (item != null && item.Entity != null) names.Add(Key(item.Entity.Name));
            }
            return names;
        }

        /// <summary>
        /// Tries each token in priority order across all weapons, so an earlier token wins over
        /// database order; for "rifle", a weapon containing "rifle" beats one containing "musket".
        /// Only weapons with a WeaponItem, a RangeWeapon and a projectile qualify, and any kind
        /// other than rifle or lmg uses the smg list.
        /// </summary>
        static GameObject FindRangedSource(LandfallContentDatabase db, string kind)
        {
            string[] preferred = kind == "rifle" ? new string[]{"rifle","musket","carbine","sniper"} : kind == "lmg" ? new string[]{"machinegun","assault","browning","musket"} : new string[]{"submachine","smg","assault","pistol","musket"};
            foreach (string token in preferred)
            {
                foreach (GameObject g in db.GetWeapons())
                {
                    if (g == null) continue;
                    WeaponItem item = g.GetComponentInChildren<WeaponItem>(true);
                    RangeWeapon range = g.GetComponentInChildren<RangeWeapon>(true);
                    if (item == null || range == null || range.ObjectToSpawn == null) continue;
                    if (Key(item.Entity.Name).Contains(token) || Key(g.name).Contains(token)) return g;
                }
            }
            // As a last resort, takes the first weapon that has a WeaponItem and a RangeWeapon,
            // without requiring a projectile.
            foreach (GameObject g in db.GetWeapons()) { if (g != null && g.GetComponentInChildren<WeaponItem>(true) != null && g.GetComponentInChildren<RangeWeapon>(true) != null) return g; }
            return null;
        }

        void RegisterMissingOnly()
        {
            try
            {
                ContentDatabase contentDatabase = ContentDatabase.Instance();
                LandfallContentDatabase db = contentDatabase.LandfallContentDatabase;
                if (db == null) { Debug.LogWarning(Tag + "No weapon database."); return; }
                // Reads the private weapon, projectile and non-streamable asset dictionaries. If
                // any field or dictionary is missing, the method returns before anything is
                // created, so the database is left unchanged.
                FieldInfo weaponsField = typeof(LandfallContentDatabase).GetField("m_weapons", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo projectilesField = typeof(LandfallContentDatabase).GetField("m_projectiles", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo assetsField = typeof(AssetLoader).GetField("m_nonStreamableAssets", BindingFlags.Instance | BindingFlags.NonPublic);
                if (weaponsField == null || projectilesField == null || assetsField == null) { Debug.LogWarning(Tag + "Weapon database layout not recognized; no assets changed."); return; }
                var weapons = weaponsField.GetValue(db) as System.Collections.Generic.Dictionary<DatabaseID, GameObject>;
                var projectiles = projectilesField.GetValue(db) as System.Collections.Generic.Dictionary<DatabaseID, GameObject>;
                var assets = assetsField.GetValue(contentDatabase.AssetLoader) as System.Collections.Generic.Dictionary<DatabaseID, UnityEngine.Object>;
                if (weapons == null || projectiles == null || assets == null) { Debug.LogWarning(Tag + "Asset dictionaries incompatible; no assets changed."); return; }

                System.Collections.Generic.HashSet<string> existing = ExistingNames(db);
                GameObject rifleSource = FindRangedSource(db, "rifle");
                GameObject smgSource = FindRangedSource(db, "smg");
                GameObject lmgSource = FindRangedSource(db, "lmg");
                storage = new GameObject("Melsavel_UC_WWII_WeaponAssets_114");
                storage.SetActive(false);
                // Kept across scene loads because the registered dictionaries keep pointing at
                // these clones.
                DontDestroyOnLoad(storage);
                int added = 0, skippedExisting = 0, failed = 0;
                for (int i = 0; i < Catalog.Length; i++)
                {
                    Spec spec = Catalog[i];
                    // Only rifle and anti-tank entries get past this check; the smg and lmg
                    // entries are skipped.
                    if (spec.Kind != "rifle" && spec.Kind != "at") continue;
                    if (AlreadyExists(spec, existing)) { skippedExisting++; Debug.Log(Tag + "SKIP existing: " + spec.Name); continue; }
                    GameObject source = spec.Kind == "rifle" || spec.Kind == "at" ? rifleSource : (spec.Kind == "lmg" ? lmgSource : smgSource);
                    if (source == null) { failed++; Debug.LogWarning(Tag + "No ranged base for " + spec.Name); continue; }
                    try
                    {
                        // IDs come from the catalog index, so entry 1 (Kar98k) gets weapon 1140001
                        // and projectile 1140101. A weapon ID that is already taken counts as a
                        // failure instead of being overwritten.
                        DatabaseID weaponID = new DatabaseID(1140000 + i, 93114);
                        DatabaseID projectileID = new DatabaseID(1140100 + i, 93114);
                        if (weapons.ContainsKey(weaponID) || assets.ContainsKey(weaponID)) { failed++; Debug.LogWarning(Tag + "ID conflict: " + spec.Name); continue; }
                        GameObject copy = Instantiate(source, storage.transform);
                        copy.name = "Melsavel WWII " + spec.Name + " [UC]";
                        WeaponItem item = copy.GetComponentInChildren<WeaponItem>(true);
                        RangeWeapon range = copy.GetComponentInChildren<RangeWeapon>(true);
                        if (item == null || range == null) { Destroy(copy); failed++; continue; }
                        // A fresh ID is generated and then replaced with the fixed GUID, so the
                        // same catalog entry gets the same ID in every session.
                        item.Entity.GenerateNewID();
                        item.Entity.GUID = weaponID;
                        // The anti-tank weapon keeps its bare name, because
                        // MelsavelInfantryATWeapon204.EquippedForSelection400 matches that exact
                        // string.
                        item.Entity.Name = spec.Kind == "at" ? spec.Name : "WWII " + spec.Name;
                        range.internalCooldown = spec.Cooldown;
                        range.maxRange = spec.Range;
                        range.magSize = spec.Magazine;
                        range.spread = spec.Spread;
                        // The projectile is cloned as well, so the damage change does not alter
                        // the donor's own projectile prefab.
                        if (range.ObjectToSpawn != null)
                        {
                            GameObject projCopy = Instantiate(range.ObjectToSpawn, storage.transform);
                            projCopy.name = "MelsavelUC114_" + Key(spec.Name) + "_projectile";
                            ProjectileHit hit = projCopy.GetComponentInChildren<ProjectileHit>(true);
                            if (hit != null) hit.damage = spec.Damage;
                            // For the anti-tank round, the projectile root gets the projectile
                            // component, and each collider on a child object gets a contact relay;
                            // colliders on the root itself get none.
                            if (spec.Kind == "at")
                            {
                                projCopy.AddComponent<MelsavelInfantryATProjectile204>();
                                foreach (Collider collider in projCopy.GetComponentsInChildren<Collider>(true))
                                {
                                    if (collider != null && collider.gameObject != projCopy)
                                        collider.gameObject.AddComponent<MelsavelInfantryATContactRelay204>();
                                }
                            }
                            ProjectileEntity projectile = projCopy.GetComponentInChildren<ProjectileEntity>(true);
                            // The projectile is registered only when its ID is free; otherwise the
                            // weapon still fires the clone, but the clone is not added to the
                            // database.
                            if (projectile != null && !projectiles.ContainsKey(projectileID) && !assets.ContainsKey(projectileID))
                            {
                                projectile.Entity.GenerateNewID();
                                projectile.Entity.GUID = projectileID;
                                projectile.Entity.Name = projCopy.name;
                                projectiles.Add(projectileID, projCopy);
                                assets.Add(projectileID, projCopy);
                            }
                            range.ObjectToSpawn = projCopy;
                        }
                        BuildLowPolyVisual(copy, spec);
                        // The marker goes on the RangeWeapon's object, where CarriedBy finds it
                        // through GetComponentInChildren on the unit.
                        if (spec.Kind == "at")
                        {
                            ConfigureAntiTankHold(copy, range);
                            range.gameObject.AddComponent<MelsavelInfantryATWeapon204>();
                        }
                        weapons.Add(weaponID, copy);
                        assets.Add(weaponID, copy);
                        // Adding the new name stops a later entry with a matching alias from also
                        // being added in the same run.
                        existing.Add(Key(item.Entity.Name));
                        added++;
                        Debug.Log(Tag + "ADDED new: " + item.Entity.Name);
                    }
                    catch (System.Exception e) { failed++; Debug.LogWarning(Tag + "Could not add " + spec.Name + ": " + e.Message); }
                }
                Debug.Log(Tag + "Finished: added=" + added + ", skipped existing=" + skippedExisting + ", failed=" + failed + ". Check Unit Creator weapons. No old weapons replaced.");
            }
            catch (System.Exception e) { Debug.LogError(Tag + "Registration failed safely: " + e); }
        }

        /// <summary>
        /// Zeroes extraUpPerMeter and caps the donor's hold poses for the anti-tank clone. The bore
        /// is measured from the right hand to the muzzle in the holdable's local space, and falls
        /// back to local forward when either is missing. The base pose is capped at 8 degrees and
        /// each rotating holding animation at 30 degrees. The method returns without changes if no
        /// holdable or pose data is found.
        /// </summary>
        static void ConfigureAntiTankHold(GameObject copy, RangeWeapon range)
        {
            Holdable holdable = range.GetComponentInParent<Holdable>();
            if (holdable == null) holdable = copy.GetComponentInChildren<Holdable>(true);
            if (holdable == null || holdable.pidData == null || holdable.holdableData == null) return;

            float originalDistanceLift = holdable.pidData.extraUpPerMeter;
            holdable.pidData.extraUpPerMeter = 0f;

            HandRight hand = holdable.GetComponentInChildren<HandRight>(true);
            ShootPosition muzzle = range.GetComponentInChildren<ShootPosition>(true);
            Vector3 bore = muzzle != null && hand != null
                ? holdable.transform.InverseTransformDirection(muzzle.transform.position - hand.transform.position)
                : Vector3.forward;
            if (bore.sqrMagnitude < 0.000001f) bore = Vector3.forward;
            bore.Normalize();

            float readyPitch = LimitRaisedPose(holdable.holdableData, bore, 8f);

            // Infantry also raises the barrel while walking/aiming/shooting.
            // Those poses use the same bone space, so capping only the base
            // pose would still fix the weapon at a near-vertical angle.
            int adjustedShotPoses = 0;
            foreach (HoldingAnimation holdAnimation in holdable.GetComponents<HoldingAnimation>())
            {
                if (!holdAnimation.animateRotation || holdAnimation.animationHoldingData == null) continue;
                // Counts only the animation poses whose original pitch exceeded 30 degrees, which
                // are the ones that were actually changed.
                if (LimitRaisedPose(holdAnimation.animationHoldingData, bore, 30f) > 30f)
                    adjustedShotPoses++;
            }
            Debug.Log("[MelsavelATPose053] donor=" + holdable.name +
                " originalDistanceLift=" + originalDistanceLift +
                " readyPitch=" + readyPitch +
                " adjustedShotPoses=" + adjustedShotPoses);
        }

        /// <summary>
        /// Turns the bore into the pose basis and measures its pitch above horizontal. Above the
        /// ceiling, the pose's forward and up vectors are rotated together so the bore sits exactly
        /// at the ceiling with the same heading. For example, a 70 degree bore with a 30 degree
        /// ceiling is tilted down 40 degrees. Returns the pitch before capping, or 0 when the pose
        /// vectors are parallel.
        /// </summary>
        static float LimitRaisedPose(HoldableDataInstance pose, Vector3 bore, float ceiling)
        {
            if (Vector3.Cross(pose.forwardRotation, pose.upRotation).sqrMagnitude < 0.000001f)
                return 0f;
            Quaternion basis = Quaternion.LookRotation(pose.forwardRotation, pose.upRotation);
            Vector3 sourceDirection = basis * bore;
            float sourcePitch = Mathf.Asin(Mathf.Clamp(sourceDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
            if (sourcePitch <= ceiling) return sourcePitch;

            Vector3 horizontal = Vector3.ProjectOnPlane(sourceDirection, Vector3.up);
            // A bore pointing straight up has no heading, so world forward is used.
            if (horizontal.sqrMagnitude < 0.0001f) horizontal = Vector3.forward;
            float radians = ceiling * Mathf.Deg2Rad;
            Vector3 boundedDirection = horizontal.normalized * Mathf.Cos(radians) + Vector3.up * Mathf.Sin(radians);
            Quaternion adjust = Quaternion.FromToRotation(sourceDirection, boundedDirection);
            pose.forwardRotation = adjust * pose.forwardRotation;
            pose.upRotation = adjust * pose.upRotation;
            return sourcePitch;
        }

        static Material MetalMaterial()
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            // Returns null when neither shader is found; Part then leaves the primitive's default
            // material in place.
            if (shader == null) return null;
            return new Material(shader) { name = "MelsavelUC114_Gunmetal", color = new Color(0.18f, 0.20f, 0.20f) };
        }

        static Material StockMaterial()
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader == null) return null;
            return new Material(shader) { name = "MelsavelUC114_Stock", color = new Color(0.36f, 0.26f, 0.16f) };
        }

        /// <summary>
        /// Removes the primitive's collider, so the decorative parts add no physics contacts.
        /// </summary>
        static void Part(Transform parent, string name, PrimitiveType kind, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject part = GameObject.CreatePrimitive(kind);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = pos;
            part.transform.localScale = scale;
            Collider col = part.GetComponent<Collider>();
            if (col != null) Destroy(col);
            Renderer ren = part.GetComponent<Renderer>();
            if (ren != null && mat != null) ren.sharedMaterial = mat;
        }

        /// <summary>
        /// Hides every mesh and skinned mesh renderer on the clone and attaches a new model under
        /// the WeaponItem. For the anti-tank weapon, a true result from TryCrewArtRifle411 ends the
        /// method, and no primitives are built. Otherwise the box-and-cylinder model is sized by
        /// kind: 1.14 for rifle and anti-tank, 1.01 for lmg and 0.75 for the rest.
        /// </summary>
        static void BuildLowPolyVisual(GameObject copy, Spec spec)
        {
            WeaponItem item = copy.GetComponentInChildren<WeaponItem>(true);
            if (item == null) return;
            // The copied meshes may belong to a foreign infantry rifle. Hide
            // them instead of shipping those foreign meshes.
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    renderer.enabled = false;
            }
            GameObject root = new GameObject("MelsavelWWII_Stylized_" + Key(spec.Name));
            root.transform.SetParent(item.transform, false);
            if (spec.Kind == "at" && MelsavelShermanObj.TryCrewArtRifle411(root.transform)) return;
            Material metal = MetalMaterial();
            Material wood = StockMaterial();
            float length = spec.Kind == "rifle" || spec.Kind == "at" ? 1.14f : (spec.Kind == "lmg" ? 1.01f : 0.75f);
            Part(root.transform, "body", PrimitiveType.Cube, new Vector3(0f, 0f, 0f), new Vector3(0.105f, 0.12f, length * 0.48f), metal);
            Part(root.transform, "barrel", PrimitiveType.Cylinder, new Vector3(0f, 0f, length * 0.35f), new Vector3(0.038f, length * 0.4f, 0.038f), metal);
            // Relies on body and barrel being the first two children of root. The cylinder's long
            // axis is Y, so a 90 degree turn around X lays it along the model's forward axis.
            root.transform.GetChild(1).localRotation = Quaternion.Euler(90f, 0f, 0f);
            Part(root.transform, "stock", PrimitiveType.Cube, new Vector3(0f, -0.02f, -length * 0.34f), new Vector3(0.115f, 0.125f, length * 0.30f), wood);
            Part(root.transform, "grip", PrimitiveType.Cube, new Vector3(0f, -0.115f, -0.050f), new Vector3(0.078f, 0.23f, 0.10f), wood);
            Part(root.transform, "magazine", PrimitiveType.Cube, new Vector3(0f, -0.13f, length * 0.06f), new Vector3(0.08f, 0.24f, 0.11f), metal);
            if (spec.Kind == "lmg") Part(root.transform, "support", PrimitiveType.Cube, new Vector3(0f, 0.08f, 0.02f), new Vector3(0.14f, 0.05f, 0.18f), metal);
        }
    }
}
