// Stand-in for the game with BepInEx: loads the plug-ins as the chainloader does, builds a battle from the command line and runs the frame loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        const string Usage = @"Host: runs the plug-ins in BepInEx/plugins in a battle that the options describe.
  --seconds S             run S seconds (default 20)
  --fps N                 frames a second (default 50)
  --start T               start the battle at T seconds (default 1)
  --unit NAME@TEAM:X,Z    place a unit of the database by name (TEAM red or blue)
  --custom NEW=STOCK[#HP]@TEAM:X,Z
                          place a custom unit, as the unit creator makes it: a new name, cloned from a stock unit
  --weapon NAME           give the custom unit just before it the database weapon NAME in its right hand, as the unit creator does
  --wall X,Z,W,D[,H[,YAW]]  a static wall box
  --key KEYS@T[+D]        hold keys (comma-separated KeyCode names, Mouse0/Mouse1 for buttons) from T for D seconds (default 0.1)
  --axis AXIS=V@T[+D]     hold an input axis (for example Mouse X) at V
  --possess N@T           possess the N-th placed unit (from 1) through the possess camera at T; --possess 0@T leaves
  --pause T+D             pause the game mode's time service from T for D seconds
  --new-battle T          load a new battle map at T (placed units are gone)
  --reset T               reset the battle at T on the same map, as the game's reset does: the battle's units are removed, the placed army is placed again and the battle starts 1 s later
  --config SECTION/KEY=V  write a value into the plug-in's config file before it loads
  --list                  list each faction with its units (name, health, cost) after start
  --weapons               list the weapon database after start
  --report                list every unit's state at the end
  --root DIR              the game folder holding BepInEx/ (default: the host's folder)";

        public static int Main(string[] args)
        {
            try { return Run(args, Console.Out); }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message); Console.Error.WriteLine(Usage); return 2; }
        }

        sealed class Timed
        {
            public float At;
            public string What;
            public Action Do;
        }

        public static int Run(string[] args, TextWriter output)
        {
            float seconds = 20f, fps = 50f, start = 1f;
            bool list = false, weapons = false, report = false;
            string root = AppContext.BaseDirectory;
            var events = new List<Timed>();
            var placements = new List<Placement>();
            var configs = new List<string>();
            var placed = new List<Unit>();

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Missing value after " + a);
                switch (a)
                {
                    case "--seconds": seconds = Num(Next()); break;
                    case "--fps": fps = Num(Next()); break;
                    case "--start": start = Num(Next()); break;
                    case "--root": root = Path.GetFullPath(Next()); break;
                    case "--list": list = true; break;
                    case "--weapons": weapons = true; break;
                    case "--report": report = true; break;
                    case "--config": configs.Add(Next()); break;
                    case "--unit": placements.Add(Placement.Parse(Next(), null)); break;
                    case "--custom":
                    {
                        string spec = Next();
                        int eq = spec.IndexOf('=');
                        if (eq < 0) throw new ArgumentException("--custom wants NEW=STOCK[#HP]@TEAM:X,Z");
                        placements.Add(Placement.Parse(spec.Substring(eq + 1), spec.Substring(0, eq)));
                        break;
                    }
                    case "--weapon":
                    {
                        Placement last = placements.LastOrDefault();
                        if (last == null || last.NewName == null) throw new ArgumentException("--weapon follows a --custom unit");
                        last.Weapon = Next();
                        break;
                    }
                    case "--wall": placements.Add(new Placement { Wall = Nums(Next()) }); break;
                    case "--key":
                    {
                        (string what, float at, float hold) = Timing(Next(), 0.1f);
                        KeyCode[] keys = what.Split(',').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                        // Unity's Input class has no method that sets a key or an axis, as SetKey
                        // here and SetAxis below do; in this stub, the press event holds the keys
                        // down and the matching event at the end of the hold releases them.
                        events.Add(new Timed { At = at, What = "press " + what, Do = () => { foreach (KeyCode k in keys) UnityEngine.Input.SetKey(k, true); } });
                        events.Add(new Timed { At = at + hold, What = null, Do = () => { foreach (KeyCode k in keys) UnityEngine.Input.SetKey(k, false); } });
                        break;
                    }
                    case "--axis":
                    {
                        (string what, float at, float hold) = Timing(Next(), 0.1f);
                        int eq = what.IndexOf('=');
                        string axis = what.Substring(0, eq);
                        float value = Num(what.Substring(eq + 1));
                        events.Add(new Timed { At = at, What = "axis " + what, Do = () => UnityEngine.Input.SetAxis(axis, value) });
                        events.Add(new Timed { At = at + hold, What = null, Do = () => UnityEngine.Input.SetAxis(axis, 0f) });
                        break;
                    }
                    case "--possess":
                    {
                        (string what, float at, float _) = Timing(Next(), 0f);
                        int index = (int)Num(what);
                        events.Add(new Timed { At = at, What = index == 0 ? "leave possession" : "possess unit " + index, Do = () => Possess(index == 0 ? null : placed[index - 1]) });
                        break;
                    }
                    case "--pause":
                    {
                        (string what, float at, float hold) = Timing("pause@" + Next(), 1f);
                        events.Add(new Timed { At = at, What = "pause", Do = () => Clock()?.SetPaused(true) });
                        events.Add(new Timed { At = at + hold, What = "resume", Do = () => Clock()?.SetPaused(false) });
                        break;
                    }
                    case "--new-battle":
                    {
                        float at = Num(Next());
                        events.Add(new Timed { At = at, What = "new battle", Do = () => { placed.Clear(); NewBattle(); } });
                        break;
                    }
                    case "--reset":
                    {
                        float at = Num(Next());
                        events.Add(new Timed { At = at, What = "battle reset", Do = () => ResetBattle(placed, placements) });
                        events.Add(new Timed { At = at + 1f, What = "battle start", Do = () => ServiceLocator.GetService<GameStateManager>().EnterBattleState() });
                        break;
                    }
                    default: throw new ArgumentException("Unknown option " + a);
                }
            }

            Engine.Log = output;
            // Unity's Application.persistentDataPath is read-only and set by the engine, but this
            // stub lets the host assign it, so saved data goes under the chosen root's
            // PersistentData folder.
            Application.persistentDataPath = Path.Combine(root, "PersistentData");
            Directory.CreateDirectory(Application.persistentDataPath);
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            foreach (string c in configs) WriteConfig(c);

            // The game boots: services and content, then BepInEx loads the plug-ins, then the battle map.
            BattleScene.RegisterServices();
            ContentDatabase.Load();
            Chainloader.Start();
            BattleScene.Build();
            GameEvents.Died += (unit, killer) => CheckDecided();
            Say(output, "placement: " + placements.Count + " orders");
            foreach (Placement p in placements)
                if (p.Wall != null) Wall(p.Wall);
                else if (p.Weapon == null) placed.Add(p.Spawn());
                else
                {
                    // Plug-ins add weapons in their first frames, so a unit made with a weapon is placed once the game runs.
                    int slot = placed.Count;
                    placed.Add(null);
                    events.Add(new Timed { At = 0.1f, What = "unit creator: " + p.NewName + " with " + p.Weapon, Do = () => placed[slot] = p.Spawn() });
                }
            events.Add(new Timed { At = start, What = "battle start", Do = () => ServiceLocator.GetService<GameStateManager>().EnterBattleState() });
            events.Sort((x, y) => x.At.CompareTo(y.At));

            float dt = 1f / fps;
            int frames = (int)Math.Ceiling(seconds * fps);
            int next = 0;
            bool listed = false;
            for (int f = 0; f < frames; f++)
            {
                float now = f * dt;
                while (next < events.Count && events[next].At <= now + 1e-4f)
                {
                    if (events[next].What != null) Say(output, "t=" + now.ToString("F2", CultureInfo.InvariantCulture) + " " + events[next].What);
                    events[next].Do();
                    next++;
                }
                Engine.Frame(dt);
                if (!listed && now >= 0.1f)
                {
                    listed = true;
                    if (list) ListFactions(output);
                    if (weapons) ListWeapons(output);
                }
            }
            if (report) Report(output);
            Say(output, "done after " + seconds.ToString("F1", CultureInfo.InvariantCulture) + " s");
            return 0;
        }

        static void Say(TextWriter output, string text) { lock (output) output.WriteLine("[Host] " + text); }
        static float Num(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);
        static float[] Nums(string s) => s.Split(',').Select(Num).ToArray();

        /// <summary>"WHAT@T+D" gives what, the time and how long.</summary>
        static (string, float, float) Timing(string spec, float defaultHold)
        {
            int at = spec.LastIndexOf('@');
            if (at < 0) throw new ArgumentException("Expected WHAT@T[+D] in " + spec);
            string when = spec.Substring(at + 1);
            int plus = when.IndexOf('+');
            return (spec.Substring(0, at), Num(plus < 0 ? when : when.Substring(0, plus)), plus < 0 ? defaultHold : Num(when.Substring(plus + 1)));
        }

        static LandfallContentDatabase Database => ContentDatabase.Instance().LandfallContentDatabase;

        /// <summary>A unit to place: "NAME[#HP]@TEAM:X,Z"; with a new name it is a clone of NAME, as the unit creator makes one.</summary>
        sealed class Placement
        {
            public string Stock, NewName, Weapon;
            public float? Health;
            public Team Team;
            public float X, Z;
            public float[] Wall;
            public UnitBlueprint Created; // the unit creator's clone, made once and placed again on a reset

            public static Placement Parse(string spec, string newName)
            {
                int at = spec.LastIndexOf('@');
                int colon = spec.LastIndexOf(':');
                if (at < 0 || colon < at) throw new ArgumentException("Expected NAME@TEAM:X,Z in " + spec);
                var p = new Placement { Stock = spec.Substring(0, at), NewName = newName };
                int hash = p.Stock.IndexOf('#');
                if (hash >= 0) { p.Health = Num(p.Stock.Substring(hash + 1)); p.Stock = p.Stock.Substring(0, hash); }
                p.Team = spec.Substring(at + 1, colon - at - 1).Trim().ToLowerInvariant() == "blue" ? Team.Blue : Team.Red;
                float[] xz = Nums(spec.Substring(colon + 1));
                p.X = xz[0];
                p.Z = xz[1];
                return p;
            }

            public Unit Spawn()
            {
                UnitBlueprint blueprint = Database.GetUnitBlueprint(Stock) ?? throw new ArgumentException("No unit named " + Stock + " in the database");
                if (NewName != null)
                {
                    GameObject weapon = Weapon == null ? null : Database.GetWeapon(Weapon) ?? throw new ArgumentException("No weapon named " + Weapon);
                    blueprint = Created ?? (Created = UnitCreator.Create(blueprint, NewName, Health, weapon));
                }
                Quaternion facing = Quaternion.Euler(0f, Team == Team.Red ? 0f : 180f, 0f);
                blueprint.Spawn(new Vector3(X, 0f, Z), facing, Team, out Unit unit);
                Debug.Log("[Host] placed " + unit.name + " (" + Team + ") at " + X + "," + Z + " health " + unit.data.health + (Weapon != null ? " with " + Weapon : ""));
                return unit;
            }
        }

        static void Wall(float[] w)
        {
            var wall = new GameObject("Wall");
            float height = w.Length > 4 ? w[4] : 3f;
            wall.transform.position = new Vector3(w[0], height * 0.5f, w[1]);
            wall.transform.rotation = Quaternion.Euler(0f, w.Length > 5 ? w[5] : 0f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(w[2], height, w[3]);
            Debug.Log("[Host] wall at " + w[0] + "," + w[1] + " size " + w[2] + "x" + w[3]);
        }

        static void Possess(Unit unit)
        {
            CameraAbilityPossess camera = UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();
            if (unit == null) camera.ExitUnit(); else camera.EnterUnit(unit);
        }

        static TimeService Clock() => ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.TimeService as TimeService;

        static void NewBattle()
        {
            SceneManager.LoadScene("Battle");
            BattleScene.Build();
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
            decided = false;
        }

        /// <summary>The game's battle reset: every unit goes, the placement state returns and the placed army is placed again.</summary>
        static void ResetBattle(List<Unit> placed, List<Placement> placements)
        {
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>()) UnityEngine.Object.Destroy(u.gameObject);
            placed.Clear();
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
            foreach (Placement p in placements)
                if (p.Wall == null) placed.Add(p.Spawn());
            decided = false;
        }

        static bool decided;
        static void CheckDecided()
        {
            if (decided) return;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                bool any = UnityEngine.Object.FindObjectsOfType<Unit>().Any(u => u.Team == team && !u.Dead);
                if (any) continue;
                decided = true;
                Debug.Log("[Host] " + team + " has no living units left; " + (team == Team.Red ? Team.Blue : Team.Red) + " wins at t=" + Time.time.ToString("F1", CultureInfo.InvariantCulture));
                return;
            }
        }

        static void WriteConfig(string spec)
        {
            int slash = spec.IndexOf('/'), eq = spec.IndexOf('=');
            if (slash < 0 || eq < slash) throw new ArgumentException("--config wants SECTION/KEY=VALUE");
            string section = spec.Substring(0, slash), key = spec.Substring(slash + 1, eq - slash - 1).Trim(), value = spec.Substring(eq + 1).Trim();
            Directory.CreateDirectory(Paths.ConfigPath);
            foreach (string file in PluginGuids().Select(g => Path.Combine(Paths.ConfigPath, g + ".cfg")))
            {
                var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
                int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
                if (header < 0) { lines.Add("[" + section + "]"); lines.Add(key + " = " + value); }
                else
                {
                    int end = lines.FindIndex(header + 1, l => l.Trim().StartsWith("["));
                    if (end < 0) end = lines.Count;
                    int row = lines.FindIndex(header + 1, end - header - 1, l => l.Split('=')[0].Trim() == key && !l.TrimStart().StartsWith("#"));
                    if (row >= 0) lines[row] = key + " = " + value; else lines.Insert(header + 1, key + " = " + value);
                }
                File.WriteAllLines(file, lines);
            }
        }

        /// <summary>The GUIDs of the plug-ins in the plugins folder, read from their [BepInPlugin] attributes.</summary>
        static IEnumerable<string> PluginGuids()
        {
            if (!Directory.Exists(Paths.PluginPath)) yield break;
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                System.Reflection.Assembly assembly;
                try { assembly = System.Reflection.Assembly.LoadFrom(dll); } catch (Exception) { continue; }
                foreach (Type t in assembly.GetTypes())
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta != null) yield return meta.GUID;
                }
            }
        }

        /// <summary>Each faction with its units in the order the game's unit menu shows them.</summary>
        static void ListFactions(TextWriter output)
        {
            var menu = new UnitSelectionMenu();
            foreach (Faction faction in Database.GetFactions())
            {
                Say(output, "faction " + faction.Entity.Name + (faction.m_displayFaction ? "" : " (hidden)"));
                foreach (UnitBlueprint b in menu.UnitsOf(faction))
                    Say(output, "  " + b.Entity.Name + " | health " + b.health.ToString("F0", CultureInfo.InvariantCulture) + " | cost " + b.GetUnitCost(true));
            }
        }

        static void ListWeapons(TextWriter output)
        {
            foreach (GameObject w in Database.GetWeapons())
                Say(output, "weapon " + w.GetComponent<WeaponItem>().Entity.Name);
        }

        static void Report(TextWriter output)
        {
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
                Say(output, "unit " + u.name + " | " + u.Team + " | " + (u.Dead ? "dead" : "alive") + " | health " +
                    u.data.health.ToString("F0", CultureInfo.InvariantCulture) +
                    (!u.Dead && u.data.targetData != null ? " | target " + u.data.targetData.unit.name + " #" + u.data.targetData.unit.GetInstanceID() : "") +
                    " | at " + u.transform.position.ToString("F1"));
        }
    }
}
