// Stand-in for the game's stock content and its battle scene (Landfall.TABS): stock weapons, projectiles, units and factions; the map, camera and systems.
using System.Collections.Generic;
using DM;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>The stock units and weapons that the mod looks up by name.</summary>
    public static class StockContent
    {
        static GameObject store;
        static bool filled;

        /// <summary>An inactive, kept object that holds the prefabs.</summary>
        static Transform Store()
        {
            if (store == null)
            {
                store = new GameObject("StockContent");
                store.SetActive(false);
                Object.DontDestroyOnLoad(store);
            }
            return store.transform;
        }

        internal static void Fill(ContentDatabase content)
        {
            if (filled) return;
            filled = true;
            LandfallContentDatabase db = content.LandfallContentDatabase;
            void AddWeapon(GameObject w) { db.AddWeapon(w); content.AssetLoader.Add(w.GetComponent<WeaponItem>().Entity.GUID, w); }
            GameObject ball = Projectile("Musket Ball", 75f, db, content);
            GameObject arrow = Projectile("Arrow", 35f, db, content);
            GameObject bullet = Projectile("Rifle Bullet", 40f, db, content);
            GameObject round = Projectile("MG Round", 14f, db, content);
            GameObject pistolRound = Projectile("Pistol Round", 11f, db, content);
            GameObject shell = Projectile("Tank Shell", 300f, db, content);
            shell.AddComponent<ExplodeOnHit>();
            var weapons = new Dictionary<string, GameObject>
            {
                ["Pitchfork"] = Melee("Pitchfork", 25f, 1.6f, 1.1f),
                ["Sword"] = Melee("Sword", 40f, 1.4f, 0.9f),
                ["Bow"] = Ranged("Bow", arrow, 40f, 2.2f, 2f, 1, 60f),
                ["Musket"] = Ranged("Musket", ball, 45f, 5f, 1.5f, 1, 120f),
                ["Sniper Rifle"] = Ranged("Sniper Rifle", bullet, 80f, 3f, 0.3f, 5, 200f),
                ["Submachine Gun"] = Ranged("Submachine Gun", pistolRound, 30f, 0.1f, 4f, 30, 150f),
                ["M16 - AUTOMATIC"] = Ranged("M16 - AUTOMATIC", bullet, 50f, 0.12f, 2.5f, 30, 200f),
                ["MG-42"] = Ranged("MG-42", round, 50f, 0.07f, 3f, 50, 200f),
                ["M2 Browning"] = Ranged("M2 Browning", round, 60f, 0.11f, 2.5f, 100, 200f),
                ["Minigun"] = Ranged("Minigun", round, 45f, 0.04f, 5f, 200, 200f),
                ["Tank Barrel"] = Ranged("Tank Barrel", shell, 60f, 6f, 0.8f, 1, 150f),
                ["Mosin M91"] = Ranged("Mosin M91", bullet, 70f, 1.2f, 0.8f, 5, 200f),
            };
            foreach (GameObject w in weapons.Values) AddWeapon(w);

            UnitBlueprint Unit(string name, float health, int cost, string right, float sizeMultiplier = 1f)
            {
                var b = ScriptableObject.CreateInstance<UnitBlueprint>();
                b.name = name;
                b.Entity.Name = name;
                b.health = health;
                b.cost = cost;
                b.sizeMultiplier = sizeMultiplier;
                b.RightWeapon = right != null ? weapons[right] : null;
                b.UnitBase = Body(name);
                var icon = new Texture2D(8, 8) { name = name + " Icon" };
                b.Entity.SpriteIcon = Sprite.Create(icon, new Rect(0, 0, 8, 8), Vector2.one * 0.5f);
                if (right != null && weapons[right].GetComponent<RangeWeapon>() != null)
                    b.MovementComponents.Add(new KeepRangedDistance { WaitingDistance = weapons[right].GetComponent<Weapon>().maxRange * 0.8f });
                db.AddUnit(b);
                return b;
            }
            var peasant = Unit("Peasant", 100f, 60, "Pitchfork");
            var squire = Unit("Squire", 200f, 120, "Sword");
            var archer = Unit("Archer", 80f, 140, "Bow");
            var musketeer = Unit("Musketeer", 130f, 240, "Musket");
            StockRig.Dress(musketeer);
            var cavalry = Unit("Cavalry", 300f, 400, "Sword", 1.2f);
            var sniper = Unit("Sniper", 100f, 400, "Sniper Rifle");
            var gunner = Unit("Machine Gunner", 150f, 600, "MG-42");
            var gatling = Unit("Gatling Gun", 700f, 1000, "Minigun", 1.3f);
            StockLooks.GatlingCart(gatling.UnitBase);
            var tank = Unit("Tank", 3000f, 6000, "Tank Barrel", 2.2f);
            tank.massMultiplier = 40f;
            tank.wheeled = true;
            // Machine guns make their holder lie down while firing, and the gunner carries the lay-down move.
            weapons["MG-42"].AddComponent<LayDownWhileShooting>();
            weapons["M2 Browning"].AddComponent<LayDownWhileShooting>();
            GameObject layDown = Prefab("Lay Down");
            layDown.AddComponent<Landfall.TABS.UnitEditor.SpecialAbility>().Entity.Name = "Lay Down";
            layDown.AddComponent<LayDownWhileShooting>();
            gunner.objectsToSpawnAsChildren = new[] { layDown };

            Faction Faction(string name, params UnitBlueprint[] units)
            {
                var f = ScriptableObject.CreateInstance<Faction>();
                f.name = name;
                f.Entity.Name = name;
                f.Units = units;
                db.AddFaction(f);
                return f;
            }
            Faction("Farmer", peasant, squire);
            Faction("Medieval", archer, cavalry);
            Faction("Wild West", musketeer, sniper, gatling);
            Faction("Modern", gunner, tank);
        }

        /// <summary>A plain body look: a capsule renderer, as the unit's visual base.</summary>
        static GameObject Body(string name)
        {
            GameObject look = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            look.name = name + " Base";
            Object.DestroyImmediate(look.GetComponent<Collider>());
            look.transform.SetParent(Store(), false);
            return look;
        }

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Store(), false);
            return go;
        }

        static GameObject Projectile(string name, float damage, LandfallContentDatabase db, ContentDatabase content)
        {
            GameObject p = Prefab(name);
            p.AddComponent<ProjectileEntity>().Entity.Name = name;
            p.AddComponent<ProjectileHit>().damage = damage;
            p.AddComponent<MoveTransform>().gravity = 0.1f;
            p.AddComponent<RaycastTrail>();
            SphereCollider body = p.AddComponent<SphereCollider>();
            body.radius = 0.05f;
            body.isTrigger = true;
            StockLooks.Projectile(p);
            db.AddProjectile(p);
            content.AssetLoader.Add(p.GetComponent<ProjectileEntity>().Entity.GUID, p);
            return p;
        }

        static GameObject Weapon(string name)
        {
            GameObject w = Prefab(name);
            w.AddComponent<WeaponItem>().Entity.Name = name;
            Holdable holdable = w.AddComponent<Holdable>();
            holdable.holdableData.forwardRotation = Vector3.forward;
            w.AddComponent<HoldingAnimation>();
            var grip = new GameObject("Grip");
            grip.transform.SetParent(w.transform, false);
            grip.AddComponent<HandRight>();
            return w;
        }

        static GameObject Melee(string name, float damage, float range, float cooldown)
        {
            GameObject w = Weapon(name);
            var m = w.AddComponent<MeleeWeapon>();
            m.damage = damage;
            m.maxRange = range;
            m.internalCooldown = cooldown;
            return w;
        }

        static GameObject Ranged(string name, GameObject projectile, float range, float cooldown, float spread, int magazine, float speed)
        {
            GameObject w = Weapon(name);
            var muzzle = new GameObject("ShootPosition");
            muzzle.transform.SetParent(w.transform, false);
            muzzle.transform.localPosition = new Vector3(0f, 0f, 0.8f);
            muzzle.AddComponent<ShootPosition>();
            var r = w.AddComponent<RangeWeapon>();
            r.ObjectToSpawn = projectile;
            r.maxRange = range;
            r.internalCooldown = cooldown;
            r.spread = spread;
            r.magSize = magazine;
            r.projectileSpeed = speed;
            r.shootPosition = muzzle.transform;
            return w;
        }
    }

    /// <summary>The battle scene: map, camera, placement brush and the AI's systems; the host builds it.</summary>
    public static class BattleScene
    {
        public static void Build()
        {
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 10f, 2000f);
            new GameObject("GameSystems").AddComponent<BattleSystems>();

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 20f, -40f);
            camera.transform.rotation = Quaternion.Euler(20f, 0f, 0f);
            camera.AddComponent<Camera>();
            camera.AddComponent<MouseLook>().enabled = false;
            var ui = new GameObject("PossessUI");
            ui.transform.SetParent(camera.transform, false);
            var possessUI = ui.AddComponent<CameraAbilityPossessUI>();
            possessUI.UI = new GameObject("UI");
            possessUI.UI.transform.SetParent(ui.transform, false);
            possessUI.UI.SetActive(false);
            possessUI.Dot = new GameObject("Dot");
            possessUI.Dot.transform.SetParent(possessUI.UI.transform, false);
            camera.AddComponent<CameraAbilityPossess>();

            new GameObject("PlacementBrush").AddComponent<SingleUnitBrush>().Initialize();
        }

        /// <summary>Registers the services; the game state starts in placement.</summary>
        public static void RegisterServices()
        {
            ServiceLocator.Register(new GameStateManager());
            ServiceLocator.Register(new GameModeService());
        }
    }
}
