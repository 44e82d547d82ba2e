using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using VallaTec.TABSSimp;
using UnityEngine;

namespace VallaTec
{
    public class Main : Mod
    {
        private const string Prefix = "[MelsavelTanksV039] ";

        public Main()
        {
            Mod.DEV_MODE = false;

            try
            {
                ModFaction wow = CreateFaction("Ww2 Tanks");
                if (wow == null)
                {
                    Debug.LogError("[MelsavelPublicRoster060] Faction unavailable.");
                    return;
                }

                wow.Color("#64705A");

                try
                {
                    Sprite tankFactionIcon = LoadPublicIcon029("FactionTanks");
                    if (tankFactionIcon != null) wow.Icon = tankFactionIcon;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[MelsavelIcons029] Tank faction: " + ex.Message);
                }

                int publicTanks = 0;
                if (RegisterPublicTank010(wow, "Panzer II Ausf. F", 1000f, 1750, "PanzerII")) publicTanks++;
                if (RegisterPublicTank010(wow, "Panzer 38(t) Ausf. E", 1250f, 2300, "Panzer38t")) publicTanks++;
                if (RegisterPublicTank010(wow, "Panzer III Ausf. L", 1600f, 2800, "PanzerIII")) publicTanks++;
                if (RegisterPublicTank010(wow, "Panzer IV Ausf. F2", 1800f, 3100, "PanzerIVF2")) publicTanks++;
                if (RegisterPublicTank010(wow, "Panzer IV Ausf. H", 1950f, 3100, "PanzerIVH")) publicTanks++;
                if (RegisterPublicTank010(wow, "StuG III Ausf. G", 1800f, 3200, "StuGIII")) publicTanks++;
                if (RegisterPublicTank010(wow, "Panther Ausf. D", 2200f, 4400, "PantherD")) publicTanks++;
                if (RegisterPublicTank010(wow, "Tiger I", 3000f, 4850, "TigerI")) publicTanks++;
                if (RegisterPublicTank010(wow, "Tiger II", 3800f, 6800, "TigerII")) publicTanks++;
                if (RegisterPublicTank010(wow, "Jagdtiger", 4200f, 8000, "Jagdtiger")) publicTanks++;
                if (RegisterPublicTank010(wow, "M4A2 Sherman", 2000f, 3300, "ShermanM4A2")) publicTanks++;
                if (RegisterPublicTank010(wow, "M4 Sherman 76mm", 2100f, 3900, "Sherman76")) publicTanks++;
                if (RegisterPublicTank010(wow, "M4A3E8 Easy Eight", 2200f, 3900, "EasyEight")) publicTanks++;
                if (RegisterPublicTank010(wow, "Sherman Firefly", 2000f, 3900, "Firefly")) publicTanks++;
                if (RegisterPublicTank010(wow, "BT-7 Light Tank", 900f, 2150, "BT7")) publicTanks++;
                if (RegisterPublicTank010(wow, "T-34-76", 1800f, 3025, "T3476")) publicTanks++;
                if (RegisterPublicTank010(wow, "T-34-85", 2100f, 3500, "T3485")) publicTanks++;
                if (RegisterPublicTank010(wow, "SU-85", 2000f, 3500, "SU85")) publicTanks++;
                if (RegisterPublicTank010(wow, "KV-1 (ZiS-5) Heavy Tank", 3000f, 5350, "KV1")) publicTanks++;
                if (RegisterPublicTank010(wow, "KV-2 Heavy Tank", 3600f, 5600, "KV2")) publicTanks++;
                if (RegisterPublicTank010(wow, "IS-2", 4100f, 5100, "IS2")) publicTanks++;

                ModFaction emplacements = CreateFaction("Ww2 Emplacements");
                if (emplacements == null)
                {
                    Debug.LogError("[MelsavelPublicRoster060] Emplacement faction unavailable.");
                    return;
                }

                emplacements.Color("#6D6657");
                try
                {
                    Sprite empIcon = LoadPublicIcon029("FactionEmplacements");
                    if (empIcon != null) emplacements.Icon = empIcon;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[MelsavelIcons029] Emplacement faction: " + ex.Message);
                }

                bool qf17 = RegisterATGunVariant0931289(
                    emplacements,
                    "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)",
                    3350,
                    1250f);
                bool pak40 = RegisterATGunVariant0931289(
                    emplacements,
                    "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)",
                    2550,
                    1050f);

                wow.internalObject.Units = wow.Blueprints;
                wow.Visible = true;

                try
                {
                    MelsavelPublicFactionOrder028.Install(wow.internalObject, wow.Blueprints);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[MelsavelFactionOrder028] Optional menu hook unavailable: " + ex.Message);
                }

                emplacements.internalObject.Units = emplacements.Blueprints;
                emplacements.Visible = true;

                MelsavelPublicSpawn030.Install(wow.Blueprints, emplacements.Blueprints);

                Debug.Log(
                    "[MelsavelPublicRoster060] tanks=" + publicTanks + "/21; emplacements=" +
                    ((qf17 ? 1 : 0) + (pak40 ? 1 : 0)) + "/2; tank faction units=" +
                    wow.Blueprints.Length + "; emplacement faction units=" +
                    emplacements.Blueprints.Length);
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelPublicRoster060] Registration failed: " + ex);
            }
        }


        private static Sprite LoadPublicIcon029(string key)
        {
            Texture2D tex = null;
            try
            {
                string modDir = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
                string path = Path.Combine(Path.Combine(modDir, "Icons"), key + ".png");
                if (!File.Exists(path))
                {
                    Debug.LogWarning("[MelsavelIcons029] Missing " + path);
                    return null;
                }

                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                    throw new InvalidOperationException("Invalid PNG: " + key);
                tex.name = "MelsavelIcon029_" + key;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    Vector2.one * 0.5f);
                if (sprite == null)
                    throw new InvalidOperationException("Sprite creation failed: " + key);
                sprite.name = tex.name;
                Debug.Log("[MelsavelIcons029] Loaded " + key);
                return sprite;
            }
            catch (Exception ex)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Debug.LogWarning("[MelsavelIcons029] " + key + ": " + ex.Message);
                return null;
            }
        }

        private bool RegisterPublicTank010(
            ModFaction faction,
            string label,
            float hp,
            int cost,
            string iconKey)
        {
            try
            {
                // Every new-AI registration must come from the existing catalog.
                if (MelsavelTestTankCatalog382.Find(label) == null)
                    throw new InvalidOperationException("Missing new-AI catalog entry: " + label);

                ModUnit rider = faction.NewUnit(label, "Peasant");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = hp;
                rider.Cost = cost;
                rider.Size = 1f;
                rider.SizeRange = Vector2.one;
                rider.Mass = 8.5f;
                rider.Speed = 0f;
                rider.RightWeapon = null;
                rider.LeftWeapon = null;
                rider.internalObject.RightWeapon = null;
                rider.internalObject.LeftWeapon = null;

                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }

                try
                {
                    Sprite icon = LoadPublicIcon029(iconKey);
                    if (icon != null) rider.Icon = icon;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[MelsavelIcons029] " + label + ": " + ex.Message);
                }

                Debug.Log("[MelsavelPublicRoster060] New-AI tank registered: " + label);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelPublicRoster060] " + label + ": " + ex);
                return false;
            }
        }

        private int RegisterTankSpawnerFaction172(ModFaction tankFaction)
        {
            try
            {
                ModFaction spawner = CreateFaction("Melsavel Tank Spawners");
                if (spawner == null)
                {
                    Debug.LogError("[MelsavelSpawner-v172] Could not create faction.");
                    return 0;
                }
                spawner.Color("#50657B");
                try { Sprite icon = Mod.GetIcon("Peasant"); if (icon != null) spawner.Icon = icon; } catch (Exception) { }

                var specs = new[]
                {
                    new { Name = "Panzer II Ausf. F (v93.12.42)", Tier = TankSpawnerTier.Light },
                    new { Name = "BT-7 Light Tank (v93.12.140)", Tier = TankSpawnerTier.Light },
                    new { Name = "KV-1 (ZiS-5) Heavy Tank (v93.12.142)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "KV-2 Heavy Tank (v93.12.187)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "Panzer III Ausf. L (v93.12.42)", Tier = TankSpawnerTier.Medium },
                    new { Name = "Panzer 38(t) Ausf. E (v93.12.46)", Tier = TankSpawnerTier.Light },
                    new { Name = "Char B1 bis (v93.12.46)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "Matilda II A12 (v93.12.46)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "Panzer IV (v0.3.9)", Tier = TankSpawnerTier.Medium },
                    new { Name = "M4 Sherman (v0.3.9)", Tier = TankSpawnerTier.Medium },
                    new { Name = "M4 Sherman 76mm (v93.12.163)", Tier = TankSpawnerTier.Medium },
                    new { Name = "Sherman Firefly (v93.12.165)", Tier = TankSpawnerTier.Medium },
                    new { Name = "T-34 (v0.3.9)", Tier = TankSpawnerTier.Medium },
                    new { Name = "T-34 (1940) L-11 (v93.12.153)", Tier = TankSpawnerTier.Medium },
                    new { Name = "IS-2 (v0.3.9)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "Panther Ausf. G (v0.5.6)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "Tiger II (v93.12.40)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "Tiger I (v0.6.1)", Tier = TankSpawnerTier.Heavy },
                    new { Name = "StuG III Ausf. G (v0.6.7)", Tier = TankSpawnerTier.Medium },
                    new { Name = "SU-85 (v333)", Tier = TankSpawnerTier.Medium }
                };

                int ready = 0;
                foreach (var spec in specs)
                {
                    UnitBlueprint rider = null;
                    foreach (UnitBlueprint blueprint in tankFaction.Blueprints)
                    {
                        if (blueprint != null && blueprint.Entity != null && blueprint.Entity.Name == spec.Name)
                        {
                            rider = blueprint;
                            break;
                        }
                    }
                    if (rider == null)
                    {
                        Debug.LogError("[MelsavelSpawner-v172] Original tank blueprint not registered: " + spec.Name);
                        continue;
                    }

                    int marker = spec.Name.LastIndexOf(" (v", StringComparison.Ordinal);
                    string reference = marker > 0 ? spec.Name.Substring(0, marker) : spec.Name;
                    string label = "Tank Spawner - " + reference;
                    ModUnit vehicle = spawner.NewUnit(label, "Peasant");
                    if (vehicle == null || vehicle.internalObject == null)
                    {
                        Debug.LogError("[MelsavelSpawner-v172] Could not create " + label);
                        continue;
                    }

                    vehicle.Health = 600f;
                    vehicle.Speed = 0f;
                    vehicle.Mass = 10f;
                    vehicle.Cost = 1000;
                    vehicle.RightWeapon = null;
                    vehicle.LeftWeapon = null;
                    vehicle.internalObject.RightWeapon = null;
                    vehicle.internalObject.LeftWeapon = null;
                    try { Sprite icon = Mod.GetIcon("Peasant"); if (icon != null) vehicle.Icon = icon; } catch (Exception) { }

                    MelsavelTankSpawner172.Register(label, rider, spec.Tier);
                    ready++;
                }

                spawner.internalObject.Units = spawner.Blueprints;
                spawner.Visible = true;
                Debug.Log("[MelsavelSpawner-v172] Created " + ready + "/" + specs.Length + " stationary spawners in separate faction.");
                return ready;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelSpawner-v172] Faction creation error: " + ex);
                return 0;
            }
        }

        private int RegisterTestTankFaction382(ModFaction sourceFaction)
        {
            int ready = 0;
            ModFaction tests = CreateFaction("test tanks");
            if (tests == null) return 0;
            tests.Color("#64705A");
            try { tests.Icon = Mod.GetIcon("Cavalry"); } catch (Exception) { }

            foreach (MelsavelTestTankCatalog382.Entry entry in MelsavelTestTankCatalog382.Entries)
            {
                try
                {
                    UnitBlueprint source = System.Linq.Enumerable.FirstOrDefault(
                        sourceFaction.Blueprints,
                        b => b != null && b.Entity != null && b.Entity.Name == entry.Original);
                    if (source == null)
                    {
                        Debug.LogWarning("[MelsavelTestTanks382] Missing " + entry.Original);
                        continue;
                    }

                    ModUnit rider = tests.NewUnit(entry.Label, "Peasant");
                    if (rider == null || rider.internalObject == null) continue;

                    // Clone native metadata: HP and upgrade cost belong to the
                    // real game blueprint, not to an imported model prefab.
                    rider.Health = source.health;
                    rider.Cost = (int)source.GetUnitCost(true);
                    rider.Size = 1f;
                    rider.SizeRange = Vector2.one;
                    rider.Mass = 8.5f;
                    rider.Speed = 0f;
                    rider.RightWeapon = null;
                    rider.LeftWeapon = null;
                    if (rider.internalObject.MovementComponents != null)
                    {
                        rider.internalObject.MovementComponents =
                            rider.internalObject.MovementComponents.Take(0).ToList();
                    }
                    try { rider.Icon = source.Entity.SpriteIcon; } catch (Exception) { }
                    ready++;
                    Debug.Log("[MelsavelTestTanks382] " + entry.Label + " cloned game HP/cost from " + entry.Original);
                }
                catch (Exception ex)
                {
                    Debug.LogError("[MelsavelTestTanks382] " + entry.Label + ": " + ex);
                }
            }

            tests.internalObject.Units = tests.Blueprints;
            tests.Visible = true;
            return ready;
        }

        private bool RegisterTestTank378(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("test tank", "Peasant");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = 1700f;
                rider.Size = 1f;
                rider.SizeRange = Vector2.one;
                rider.Mass = 8.5f;
                rider.Speed = 0f;
                rider.Cost = 2800;
                rider.RightWeapon = null;
                rider.LeftWeapon = null;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }

                try { rider.Icon = Mod.GetIcon("Cavalry"); } catch (Exception) { }
                Debug.Log("[MelsavelTestTank378] Registered separate Panzer III visual / 251 locomotion test.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelTestTank378] Registration failed: " + ex);
                return false;
            }
        }

        private bool Register251Transport0931298(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Sd.Kfz. 251/1 Ausf. D (v93.12.99)", "Peasant");
                if (rider == null || rider.internalObject == null) return false;
                rider.Health = 1000f;
                rider.Mass = 8.5f;
                rider.Speed = 0f;
                rider.Cost = 2850;
                rider.RightWeapon = null;
                rider.LeftWeapon = null;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }
                try { rider.Icon = Mod.GetIcon("Cavalry"); } catch (Exception) { }
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[Melsavel251-98] Registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterFighter(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Bf 109 Fighter (v0.5.0)", "Peasant");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = MelsavelAircraftBalance201.ScaleHealth(SharedFighterProfile.Bf109.Health);
                rider.Mass = 4f;
                rider.Speed = 0.001f;
                rider.Cost = 3600;
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }
                Debug.Log("[MelsavelFighter] Registered Bf 109 prototype: flight and fire controlled by MelsavelFighterAI.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelFighter] Unit registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterFw190(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Fw 190 A Fighter (v0.7.22.36)", "Peasant");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = MelsavelAircraftBalance201.ScaleHealth(620f);
                rider.Mass = 4.6f;
                rider.Speed = 0.001f;
                rider.Cost = 4050;
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }

                Debug.Log("[MelsavelFw190] Registered Fw 190 A with stable climb/setup, gun-aligned attack pass, exit and evasion AI.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelFw190] Registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterYak3V183(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Yak-3 Soviet Fighter (v183)", "Peasant");
                if (rider == null || rider.internalObject == null) return false;
                rider.Health = MelsavelAircraftBalance201.ScaleHealth(SharedFighterProfile.Yak3.Health);
                rider.Mass = 3.8f;
                rider.Speed = 0.001f;
                rider.Cost = 3800;
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }
                Debug.Log("[MelsavelFighter] Registered Yak-3 for the shared fighter test.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelYak3-v183] Registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterMe262(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Me 262 Jet Fighter (v93.12.61)", "Peasant");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = MelsavelAircraftBalance201.ScaleHealth(720f);
                rider.Mass = 4.8f;
                rider.Speed = 0.001f;
                rider.Cost = 5200;
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }
                Debug.Log("[MelsavelMe262] Registered jet: 30mm 45 damage + MG 25 damage; independent 20-round magazines.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelMe262] Fighter registration failed: " + ex);
                return false;
            }
        }

        private void RegisterDiveBomber(ModFaction faction)
        {
            ModUnit rider = faction.NewUnit("Melsavel Dive Bomber (v0.6.5)", "Peasant");
            rider.Health = MelsavelAircraftBalance201.ScaleHealth(850f);
            rider.Mass = 5f;
            rider.Speed = 0.001f;
            rider.Cost = 4200;
            try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }
        }

        private bool RegisterMGEmplacement(ModFaction faction)
        {
            try
            {
                ModWeapon weapon = Mod.CreateWeapon("Melsavel Emplacement Safe Fallback", "Musket");
                string payloadName = "Musket";
                // Try automatic native weapons first and keep the first one
                // with Type=Ranged and non-null Ranged; Musket is the fallback.
                string[] automaticCandidates = new[]
                {
                    "MG-42", "MG42", "M2 Browning",
                    "M16 - AUTOMATIC", "Minigun"
                };
                for (int candidate = 0; candidate < automaticCandidates.Length; candidate++)
                {
                    try
                    {
                        ModWeapon probe = Mod.CreateWeapon(
                            "Melsavel Emplacement Automatic Candidate " + candidate,
                            automaticCandidates[candidate]);
                        if (probe != null &&
                            probe.Type == WeaponType.Ranged &&
                            probe.Ranged != null)
                        {
                            weapon = probe;
                            payloadName = automaticCandidates[candidate];
                            break;
                        }
                    }
                    catch (Exception inner)
                    {
                        Debug.LogWarning("[MelsavelMG] Asset probe " + automaticCandidates[candidate] + ": " + inner.Message);
                    }
                }
                if (weapon == null ||
                    weapon.Type != WeaponType.Ranged ||
                    weapon.Ranged == null)
                {
                    Debug.LogWarning("[MelsavelMG] No ranged weapon asset found; not adding emplacement.");
                    return false;
                }
                weapon.Cooldown = 3600f;
                weapon.AttackRange = 45f;
                weapon.StartCooldown = true;
                weapon.Ranged.ProjectileAmount = 1;
                weapon.Ranged.Spread = 1.5f;
                weapon.Ranged.Recoil = 0f;

                ModUnit rider = faction.NewUnit("Melsavel MG Emplacement (v0.4.7)", "Musketeer");
                if (rider == null || rider.internalObject == null) return false;
                rider.Health = 320f;
                rider.Mass = 6f;
                rider.Speed = 0f;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }
                rider.Cost = 1350;
                rider.TwoHanded = true;
                rider.RightWeapon = weapon;
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }

                Debug.Log("[MelsavelMG] Registered stationary gun with native weapon asset: " + payloadName);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelMG] Registration failed: " + ex);
                return false;
            }
        }

        private void RegisterWW1GatlingPrototype346(ModFaction faction)
        {
            try
            {
                UnitBlueprint stock = Utilities.GetUnit("Gatling Gun");
                if (stock == null) stock = Utilities.GetUnit("Gatling gun");
                if (stock == null || stock.Entity == null || stock.UnitBase == null)
                {
                    Debug.LogWarning("[MelsavelWW1-346] Stock Gatling Gun not found; skipping prototype.");
                    return;
                }

                ModUnit unit = faction.NewUnit("Melsavel WW1 Machine Gun", "Peasant");
                if (unit == null || unit.internalObject == null) return;

                CopyGameBlueprintFields(stock, unit.internalObject);
                unit.Name = "Melsavel WW1 Machine Gun";
                unit.Health = 950f;
                ConfigureWW1RiderHealth367(unit.internalObject);
                unit.Icon = stock.Entity.SpriteIcon;
                // The prefab's own MG turret already shoots. Running both it
                // and a second attached weapon was our visible double-fire path.
                unit.RightWeapon = null;
                unit.internalObject.RightWeapon = null;
                unit.internalObject.LeftWeapon = null;
                Debug.Log("[MelsavelWW1-367] Custom cart: 950 unit HP; private rider blueprint minimum 250 HP; reduced long-range arcade spread; other game stats unchanged.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MelsavelWW1-346] Registration failed: " + ex.Message);
            }
        }

        private bool RegisterATGun0931271(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel WWII Anti-Tank Gun (v93.12.71)", "Peasant");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = 1050f;
                rider.Mass = 12f;
                rider.Speed = 0f;
                rider.Cost = 2700;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }
                Debug.Log("[MelsavelAT85] Registered fixed anti-tank gun with visible native TABS gunner and optional friendly loader.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelAT71] Registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterATGunVariant0931289(
            ModFaction faction,
            string name,
            int cost,
            float hp)
        {
            try
            {
                ModUnit rider = faction.NewUnit(name, "Musketeer");
                if (rider == null || rider.internalObject == null) return false;
                rider.Health = hp;
                rider.Mass = 12f;
                rider.Speed = 0f;
                rider.Cost = cost;
                rider.RightWeapon = null;
                rider.LeftWeapon = null;
                rider.internalObject.RightWeapon = null;
                rider.internalObject.LeftWeapon = null;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }
                try
                {
                    Sprite iconForGun = LoadPublicIcon029(name.IndexOf("QF 17-pounder", StringComparison.OrdinalIgnoreCase) >= 0 ? "QF17" : "PaK40");
                    if (iconForGun != null) rider.Icon = iconForGun;
                }
                catch (Exception ex) { Debug.LogWarning("[MelsavelIcons029] " + name + ": " + ex.Message); }
                Debug.Log("[MelsavelAT89] Registered native crew anti-tank unit: " + name);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelAT89] Registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterCrewMortar0931260(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Crew Mortar (50 Range v93.12.60)", "Musketeer");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = 155f;
                rider.Mass = 1.8f;
                rider.Speed = 0f;
                rider.Cost = 1650;
                rider.TwoHanded = true;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }
                try { rider.Icon = Mod.GetIcon("Peasant"); } catch (Exception) { }
                Debug.Log("[MelsavelMortar60] Registered crew-operated indirect-fire mortar; max range=70.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelMortar60] Registration failed: " + ex);
                return false;
            }
        }

        private bool RegisterLightAACrew0931257(ModFaction faction)
        {
            try
            {
                ModUnit rider = faction.NewUnit("Melsavel Light AA Crew MG (v93.12.57)", "Musketeer");
                if (rider == null || rider.internalObject == null) return false;

                rider.Health = 175f;
                rider.Mass = 1.6f;
                rider.Speed = 0f;
                rider.Cost = 1100;
                rider.TwoHanded = true;
                if (rider.internalObject.MovementComponents != null)
                {
                    rider.internalObject.MovementComponents =
                        rider.internalObject.MovementComponents.Take(0).ToList();
                }
                try { rider.Icon = Mod.GetIcon("Musketeer"); } catch (Exception) { }
                Debug.Log("[MelsavelLightAA] Registered single-barrel crew-operated AA machine gun.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelLightAA] Registration failed: " + ex);
                return false;
            }
        }

        private static string ReadUnlockKey(object entity)
        {
            if (entity == null) return "(null Entity)";
            try
            {
                Type type = entity.GetType();
                var property = type.GetProperty("UnlockKey",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                if (property != null) return Convert.ToString(property.GetValue(entity, null)) ?? "(null)";

                var field = type.GetField("UnlockKey",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                if (field != null) return Convert.ToString(field.GetValue(entity)) ?? "(null)";
            }
            catch (Exception ex)
            {
                return "(read error: " + ex.Message + ")";
            }
            return "(not exposed)";
        }

        private bool RegisterTransfer(
            ModFaction faction,
            UnitBlueprint original,
            UnitBlueprint rangedBlueprint,
            string label,
            float hp,
            int cost)
        {
            try
            {
                ModUnit visible = faction.NewUnit(label, "Peasant");
                if (visible == null || visible.internalObject == null)
                {
                    Debug.LogError(Prefix + "NewUnit returned null for " + label);
                    return false;
                }

                UnitBlueprint dest = visible.internalObject;
                DatabaseEntity originalEntity = dest.Entity;

                // Copy as much as possible. Preserve identity fields: the
                // clone already has a valid Entity/GUID created by NewUnit.
                // Reassigning Entity would desynchronise the database ID.
                int copiedFields = CopyGameBlueprintFields(original, dest);
                if (!ReferenceEquals(dest.Entity, originalEntity))
                {
                    Debug.LogWarning(Prefix + "Entity unexpectedly changed for " + label +
                                     "; registration may be affected.");
                }
                dest.Entity.Name = label;

                bool movementCopied = ApplyRangedMovement(rangedBlueprint, dest, label);
                Debug.Log("[MelsavelTanksV039] Ranged movement components for " + label +
                          ": " + (movementCopied ? "COPIED" : "NOT FOUND - native Tank may keep charging"));

                visible.Health = hp;
                visible.Cost = cost;
                // Per-model cross-country pace.
                float pace = 0.43f;
                if (label.StartsWith("Panzer II Ausf.")) pace = 0.65f;
                else if (label.StartsWith("BT-7 Light Tank")) pace = 0.74f;
                else if (label.StartsWith("KV-1 (ZiS-5)")) pace = 0.34f;
                else if (label.StartsWith("KV-2 Heavy Tank")) pace = 0.28f;
                else if (label.StartsWith("Panzer 38(t)")) pace = 0.57f;
                else if (label.StartsWith("Char B1 bis")) pace = 0.31f;
                else if (label.StartsWith("Matilda II")) pace = 0.32f;
                else if (label.StartsWith("Panzer III")) pace = 0.53f;
                else if (label.StartsWith("M4 Sherman")) pace = 0.49f;
                else if (label.StartsWith("T-34") || label.StartsWith("SU-85")) pace = 0.52f;
                else if (label.StartsWith("IS-2")) pace = 0.3f;
                else if (label.StartsWith("Panther")) pace = 0.44f;
                else if (label.StartsWith("Tiger II")) pace = 0.32f;
                else if (label.StartsWith("Tiger I")) pace = 0.38f;
                visible.Speed = pace;
                float turn = dest.turnSpeed;
                if (turn > 0.01f)
                    dest.turnSpeed = turn * (label.StartsWith("KV-1 (ZiS-5)") ? 0.62f : label.StartsWith("KV-2 Heavy Tank") ? 0.56f : label.StartsWith("BT-7 Light Tank") ? 0.98f : label.StartsWith("Panzer II Ausf.") ? 0.93f : label.StartsWith("Panzer III") ? 0.82f : label.StartsWith("Panzer 38(t)") ? 0.91f : label.StartsWith("Char B1 bis") ? 0.55f : label.StartsWith("Matilda II") ? 0.62f : 0.72f);
                Debug.Log("[MelsavelTanksV039] Pacing " + label + ": movement multiplier=" +
                          visible.Speed.ToString("F2") + ", turnSpeed " +
                          turn.ToString("F2") + " -> " + dest.turnSpeed.ToString("F2"));

                // Required for tank occupancy: native Tank uses 0 riders.
                visible.Rider = null;
                int ridersAfter = CountRiders(dest);
                Debug.Log("[MelsavelTanksV039] Riders on " + label + " after removal: " +
                          ridersAfter.ToString());

                // Only outer gameplay range and cooldown are set here.
                try
                {
                    float maxRange = MelsavelTankRanges.ForLabel(label);
                    ModWeapon weapon = Mod.CreateWeapon(
                        "Melsavel " + label + " " + maxRange.ToString("F0") + "-Range Barrel",
                        "Tank Barrel");
                    if (weapon != null && weapon.Type == WeaponType.Ranged)
                    {
                        float reload = 5.5f;
                        if (label.StartsWith("SU-85")) reload = 6.0f;
                        if (label.StartsWith("KV-1 (ZiS-5)")) reload = 6.5f;
                        else if (label.StartsWith("KV-2 Heavy Tank")) reload = 20f;
                        else if (label.StartsWith("BT-7 Light Tank")) reload = 4.5f;
                        else if (label.StartsWith("Panzer II Ausf.")) reload = 1.35f;
                        else if (label.StartsWith("Panzer III")) reload = 4.9f;
                        else if (label.StartsWith("Panzer 38(t)")) reload = 4.6f;
                        else if (label.StartsWith("Char B1 bis")) reload = 5.8f;
                        else if (label.StartsWith("Matilda II")) reload = 5f;
                        else if (label.StartsWith("T-34 (1940) L-11")) reload = 5.5f;
                        else if (label.StartsWith("T-34")) reload = 6.0f;
                        else if (label.StartsWith("IS-2")) reload = 14.5f;
                        else if (label.StartsWith("Panther")) reload = 6.8f;
                        else if (label.StartsWith("Tiger II")) reload = 9.0f;
                        else if (label.StartsWith("Tiger I")) reload = 8.0f;
                        weapon.AttackRange = maxRange;
                        weapon.Cooldown = reload;
                        if (!label.StartsWith("Panzer II Ausf."))
                            visible.RightWeapon = weapon;

                        // StuG III and SU-85 clones ship without the authored barrel.
                        if (label.StartsWith("StuG III") || label.StartsWith("SU-85"))
                        {
                            dest.RightWeapon = null;
                            dest.LeftWeapon = null;
                        }
                        Debug.Log("[MelsavelTanksV039] v0.5.5 weapon for " + label +
                                  ": maxRange=" + weapon.AttackRange.ToString("F0") +
                                  ", reload=" + weapon.Cooldown.ToString("F1") + "s");
                    }
                    else
                    {
                        Debug.LogWarning("[MelsavelTanksV039] Tank Barrel not found or not ranged for " +
                                         label + "; original Tank weapon kept (reload may be vanilla).");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[MelsavelTanksV039] Range setup failed for " +
                                     label + "; original Tank weapon kept: " + ex);
                }

                if (label.StartsWith("Panzer II Ausf."))
                {
                    dest.RightWeapon = null;
                    dest.LeftWeapon = null;
                    Debug.Log("[MelsavelPzII20] Native cannon removed; visual autocannon enabled.");
                }
                // Other tanks drop the authored Tank barrel; their visual
                // turret fires its own rounds.
                else if (!label.StartsWith("StuG III") && !label.StartsWith("SU-85"))
                {
                    dest.RightWeapon = null;
                    dest.LeftWeapon = null;
                    Debug.Log("[MelsavelVisualCannon53] Hidden Tank Barrel removed for " +
                              label + "; visual turret will fire its own rounds.");
                }

                try
                {
                    Sprite icon = Mod.GetIcon("Peasant");
                    if (icon != null) visible.Icon = icon;
                }
                catch (Exception) { }

                bool inheritedBase = dest.UnitBase == original.UnitBase;
                Debug.Log("[MelsavelTanksV039] TRANSFER " + label +
                          ": fields copied=" + copiedFields +
                          ", Tank base inherited=" + inheritedBase +
                          ", source base=" + (original.UnitBase != null ? original.UnitBase.name : "NULL") +
                          ", resulting base=" + (dest.UnitBase != null ? dest.UnitBase.name : "NULL") +
                          ", UnlockKey=" + ReadUnlockKey(dest.Entity) +
                          ", faction entries=" + faction.Blueprints.Length);
                return inheritedBase;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelTanksV039] TRANSFER FAILED " + label + ": " + ex);
                return false;
            }
        }

        private static bool ApplyRangedMovement(
            UnitBlueprint archer,
            UnitBlueprint tankClone,
            string label)
        {
            if (archer == null || tankClone == null)
            {
                Debug.LogWarning("[MelsavelTanksV039] No Archer or tank blueprint for " + label);
                return false;
            }

            // Do not edit Archer. Work on a private shallow copy of its
            // movement list; the base soldier is untouched.
            try
            {
                if (archer.MovementComponents == null)
                {
                    Debug.LogWarning("[MelsavelTanksV039] Archer has no MovementComponents list.");
                    return false;
                }

                var copies = archer.MovementComponents.ToList();

                // Authored stopping-distance target.
                float waitingDistance = Mathf.Max(10f,
                    MelsavelTankRanges.ForLabel(label) - 6f);

                bool changed = false;
                for (int i = 0; i < copies.Count; i++)
                {
                    if (copies[i] is KeepRangedDistance kd)
                    {
                        // KeepRangedDistance is a value type, so changing this
                        // copy leaves Archer untouched.
                        kd.WaitingDistance = waitingDistance;
                        copies[i] = kd;
                        changed = true;
                    }
                }

                if (!changed)
                {
                    // Add one private ready-distance component if absent.
                    copies.Add(new KeepRangedDistance { WaitingDistance = waitingDistance });
                }

                // Drop NeverStopRunning so native pursuit cannot keep running.
                copies.RemoveAll(c => c != null &&
                                      c.GetType().Name == "NeverStopRunning");

                // Remove KeepRangedDistance from the private Tank clone too.
                int removedRanged = copies.RemoveAll(c => c is KeepRangedDistance);

                tankClone.MovementComponents = copies;
                Debug.Log("[MelsavelNav79] " + label + ": removed " +
                          removedRanged + " native KeepRangedDistance component(s); Melsavel motor and weapons retained. Remaining: " +
                          (copies.Count == 0 ? "none" : string.Join(", ", copies.Select(c => c == null ? "null" : c.GetType().Name).ToArray())));
                Debug.Log("[MelsavelTanksV039] MovementComponents for " + label +
                          " = " + string.Join(", ", copies.Select(c => c == null ? "null" : c.GetType().Name).ToArray()) +
                          " | native KeepRangedDistance removed, NeverStopRunning removed");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelTanksV039] Could not assign ranged MovementComponents on " +
                               label + ": " + ex);
                return false;
            }
        }

        private static void ConfigureWW1RiderHealth367(UnitBlueprint cart)
        {
            try
            {
                var field = HarmonyLib.AccessTools.Field(cart.GetType(), "Riders");
                if (field == null)
                {
                    Debug.LogWarning("[MelsavelWW1-367] Could not find Riders field; original rider retained.");
                    return;
                }
                var riders = field.GetValue(cart) as UnitBlueprint[];
                if (riders == null || riders.Length == 0)
                {
                    Debug.LogWarning("[MelsavelWW1-367] No inherited rider blueprints found.");
                    return;
                }

                // Clone the array and every blueprint inside it. This sets the
                // actual private soldier template rather than editing the base.
                var privateRiders = (UnitBlueprint[])riders.Clone();
                int changed = 0;
                for (int i = 0; i < privateRiders.Length; i++)
                {
                    var original = riders[i];
                    if (original == null) continue;
                    var copy = UnityEngine.Object.Instantiate(original);
                    copy.health = Mathf.Max(original.health, 250f);
                    privateRiders[i] = copy;
                    changed++;
                    Debug.Log("[MelsavelWW1-367] Private rider blueprint slot=" + i +
                              " HP " + original.health.ToString("F0") + " -> " +
                              copy.health.ToString("F0"));
                }
                if (changed > 0) field.SetValue(cart, privateRiders);
                Debug.Log("[MelsavelWW1-367] Custom rider slots configured=" + changed);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MelsavelWW1-367] Rider configuration failed; check runtime rider health: " + ex.Message);
            }
        }

        private static int CountRiders(UnitBlueprint blueprint)
        {
            if (blueprint == null) return -1;
            try
            {
                for (Type type = blueprint.GetType();
                     type != null;
                     type = type.BaseType)
                {
                    var field = type.GetField("Riders",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.DeclaredOnly);
                    if (field != null)
                    {
                        Array value = field.GetValue(blueprint) as Array;
                        return value != null ? value.Length : 0;
                    }

                    var property = type.GetProperty("Riders",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.DeclaredOnly);
                    if (property != null)
                    {
                        Array value = property.GetValue(blueprint, null) as Array;
                        return value != null ? value.Length : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MelsavelTanksV039] Couldn't verify rider count: " + ex.Message);
            }
            return -1;
        }

        private static bool KeepIdentityField(string name)
        {
            string lower = name.ToLowerInvariant();
            return lower.Contains("entity") ||
                   lower.Contains("guid") ||
                   lower == "id" ||
                   lower == "m_id" ||
                   lower.Contains("databaseid");
        }

        private static int CopyGameBlueprintFields(
            UnitBlueprint source,
            UnitBlueprint dest)
        {
            int copied = 0;
            for (Type type = source.GetType();
                 type != null && type != typeof(ScriptableObject) && type != typeof(UnityEngine.Object);
                 type = type.BaseType)
            {
                foreach (var field in type.GetFields(
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Copying persistent IDs/entity links can corrupt or hide
                    // a unit.
                    if (field.IsStatic || field.IsInitOnly || field.IsLiteral || KeepIdentityField(field.Name))
                        continue;
                    try
                    {
                        field.SetValue(dest, field.GetValue(source));
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[MelsavelTanksV039] Skipped blueprint field '" +
                                         field.Name + "': " + ex.Message);
                    }
                }
            }
            return copied;
        }
    }
}
