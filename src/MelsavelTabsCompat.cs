/*
 * Supports a set of vehicle units in a Landfall TABS mod. A catalog maps display labels to
 * original blueprint names, tank kinds and scale factors. Range lookups and vehicle checks turn a
 * blueprint's Entity.Name into an original name through that catalog before matching. A
 * compatibility layer disables components from assemblies named SmarterAI or Tactics on the listed
 * vehicles, with per-unit timing and logging state kept in static collections keyed by instance
 * ID. A ground-targeting helper scans a roster that is refreshed on a timer, picks an enemy, and
 * writes its rig into the owner's data by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    /// <summary>Catalog of tank labels, their original blueprint names and kinds.</summary>
    internal static class MelsavelTestTankCatalog382
    {
        /// <summary>
        /// One of the two labels that PublicScale011 maps to F2Scale410.
        /// </summary>
        internal const string F2Label403 =
            "Panzer IV Ausf. F2";
        internal const string EasyEightLabel417 =
            "M4A3E8 Easy Eight";
        /// <summary>
        /// Shared by both Panzer IV labels, "Panzer IV Ausf. F2" and "Panzer IV Ausf. H".
        /// </summary>
        internal const float F2Scale410 = 1.1935f;

        /// <summary>
        /// One immutable catalog row. Original is the blueprint name, Label is the display name
        /// that Find matches, and Kind selects the range in MelsavelTankRanges.ForKind.
        /// </summary>
        internal sealed class Entry
        {
            internal readonly string Original;
            internal readonly string Label;
            internal readonly WW2TankKind Kind;

            internal Entry(
                string original,
                string label,
                WW2TankKind kind)
            {
                Original = original;
                Label = label;
                Kind = kind;
            }
        }

        /// <summary>
        /// Labels are unique, but several rows share an Original: both Panzer IV labels, both 76mm
        /// Sherman labels, and Tiger II with Jagdtiger. Kind does not always follow the Original.
        /// Jagdtiger and SU-85 are StuGIII, which is why ForVehicle special-cases them.
        /// </summary>
        internal static readonly Entry[] Entries = new Entry[]
        {
            new Entry(
                "Panzer II Ausf. F (v93.12.42)",
                "Panzer II Ausf. F",
                WW2TankKind.PanzerII),
            new Entry(
                "Panzer 38(t) Ausf. E (v93.12.46)",
                "Panzer 38(t) Ausf. E",
                WW2TankKind.Panzer38t),
            new Entry(
                "BT-7 Light Tank (v93.12.140)",
                "BT-7 Light Tank",
                WW2TankKind.BT7),
            new Entry(
                "Panzer III Ausf. L (v93.12.42)",
                "Panzer III Ausf. L",
                WW2TankKind.PanzerIII),
            new Entry(
                "Panzer IV (v0.3.9)",
                "Panzer IV Ausf. F2",
                WW2TankKind.PanzerIV),
            new Entry(
                "Panzer IV (v0.3.9)",
                "Panzer IV Ausf. H",
                WW2TankKind.PanzerIV),
            new Entry(
                "StuG III Ausf. G (v0.6.7)",
                "StuG III Ausf. G",
                WW2TankKind.StuGIII),
            new Entry(
                "SU-85 (v333)",
                "SU-85",
                WW2TankKind.StuGIII),
            new Entry(
                "KV-1 (ZiS-5) Heavy Tank (v93.12.142)",
                "KV-1 (ZiS-5) Heavy Tank",
                WW2TankKind.KV1),
            new Entry(
                "KV-2 Heavy Tank (v93.12.187)",
                "KV-2 Heavy Tank",
                WW2TankKind.KV2),
            new Entry(
                "Sherman Firefly (v93.12.165)",
                "Sherman Firefly",
                WW2TankKind.Firefly),
            new Entry(
                "M4 Sherman (v0.3.9)",
                "M4A2 Sherman",
                WW2TankKind.Sherman),
            new Entry(
                "M4 Sherman 76mm (v93.12.163)",
                "M4 Sherman 76mm",
                WW2TankKind.Sherman76),
            new Entry(
                "M4 Sherman 76mm (v93.12.163)",
                "M4A3E8 Easy Eight",
                WW2TankKind.Sherman76),
            new Entry(
                "T-34 (1940) L-11 (v93.12.153)",
                "T-34-76",
                WW2TankKind.T34L11),
            new Entry(
                "T-34 (v0.3.9)",
                "T-34-85",
                WW2TankKind.T34),
            new Entry(
                "Tiger I (v0.6.1)",
                "Tiger I",
                WW2TankKind.TigerI),
            new Entry(
                "Tiger II (v93.12.40)",
                "Tiger II",
                WW2TankKind.TigerII),
            new Entry(
                "Tiger II (v93.12.40)",
                "Jagdtiger",
                WW2TankKind.StuGIII),
            new Entry(
                "Panther Ausf. G (v0.5.6)",
                "Panther Ausf. D",
                WW2TankKind.Panther),
            new Entry(
                "IS-2 (v0.3.9)",
                "IS-2",
                WW2TankKind.IS2)
        };

        /// <summary>
        /// Matches the exact label and falls through to 1 for anything not listed. For example,
        /// "Panzer IV Ausf. H" gives 1.1935, "SU-85" gives 1.075, and "Panther Ausf. D" gives 1.
        /// </summary>
        internal static float PublicScale011(string label)
        {
            if (label == F2Label403
                || label == "Panzer IV Ausf. H")
                return F2Scale410;
            if (label == "Sherman Firefly")
                return 1.1f;
            if (label == "T-34-85")
                return 1.2f;
            if (label == "SU-85" || label == "Jagdtiger")
                return 1.075f;
            return 1f;
        }

        /// <summary>
        /// Linear scan with exact string equality. A label not in Entries, including null, returns
        /// null.
        /// </summary>
        internal static Entry Find(string label)
        {
            foreach (Entry candidate in Entries)
                if (candidate.Label == label) return candidate;
            return null;
        }

        /// <summary>
        /// True for the literal "test tank" or for any catalog display label. Original blueprint
        /// names are not labels, so they return false here.
        /// </summary>
        internal static bool IsTest(string label)
        {
            return label == "test tank" || Find(label) != null;
        }

        /// <summary>
        /// Compares Entity.Name to the display label "Jagdtiger" itself, not to its original "Tiger
        /// II (v93.12.40)". A unit whose blueprint carries the original name does not match.
        /// </summary>
        internal static bool IsJagdtiger060(Unit unit)
        {
            return unit != null
                && unit.unitBlueprint != null
                && unit.unitBlueprint.Entity != null
                && unit.unitBlueprint.Entity.Name == "Jagdtiger";
        }

        /// <summary>
        /// Passes unknown names through unchanged, so both "Jagdtiger" and "Tiger II (v93.12.40)"
        /// come out as "Tiger II (v93.12.40)". Callers can therefore switch on original names
        /// whichever form the blueprint uses.
        /// </summary>
        internal static string OriginalLabel(string label)
        {
            Entry entry = Find(label);
            return entry != null ? entry.Original : label;
        }
    }

    /// <summary>
    /// Declared per-tank effective weapon ranges.
    /// </summary>
    internal static class MelsavelTankRanges
    {
        /// <summary>
        /// Per-tank range values returned by ForKind, ForLabel and ForVehicle.
        /// </summary>
        internal const float PanzerII = 48f;
        internal const float BT7 = 56f;
        internal const float KV1 = 65f;
        internal const float KV2 = 67f;
        internal const float PanzerIII = 60f;
        internal const float Panzer38t = 56f;
        internal const float CharB1Bis = 52f;
        internal const float MatildaII = 55f;
        internal const float PanzerIV = 65f;
        internal const float T34 = 62f;
        internal const float T34L11 = 56f;
        internal const float Sherman = 65f;
        internal const float Sherman76 = 68f;
        internal const float Firefly = 68f;
        internal const float StuGIII = 67f;
        internal const float IS2 = 68f;
        internal const float TigerII = 78f;
        internal const float TigerI = 70f;
        internal const float Panther = 72f;

        /// <summary>
        /// Most tanks use the range of their kind. The Jagdtiger is a
        /// WW2TankKind.StuGIII owner but receives the Tiger II range here,
        /// and the SU-85 receives the T-34's 62m range.
        /// </summary>
        internal static bool IsSU85(Unit owner)
        {
            // Matches a blueprint named "SU-85" (through the catalog) or one named "SU-85 (v333)"
            // directly, because OriginalLabel returns unknown names as they are.
            return owner != null
                && owner.unitBlueprint != null
                && owner.unitBlueprint.Entity != null
                && MelsavelTestTankCatalog382
                    .OriginalLabel(owner.unitBlueprint.Entity.Name)
                    == "SU-85 (v333)";
        }

        /// <summary>
        /// The order of checks matters. Jagdtiger and SU-85 both carry WW2TankKind.StuGIII, so
        /// ForKind alone would give them 67. With these checks, Jagdtiger gets TigerII (78) and
        /// SU-85 gets T34 (62).
        /// </summary>
        internal static float ForVehicle(
            WW2TankKind kind, Unit owner)
        {
            if (MelsavelTestTankCatalog382.IsJagdtiger060(owner))
                return TigerII;
            if (IsSU85(owner))
                return T34;
            return ForKind(kind);
        }

        /// <summary>
        /// Any kind without a case falls to the default, KV1 (65). That includes PanzerIV, whose
        /// own constant is also 65.
        /// </summary>
        internal static float ForKind(WW2TankKind kind)
        {
            switch (kind)
            {
                case WW2TankKind.PanzerII: return PanzerII;
                case WW2TankKind.BT7: return BT7;
                case WW2TankKind.KV1: return KV1;
                case WW2TankKind.KV2: return KV2;
                case WW2TankKind.PanzerIII: return PanzerIII;
                case WW2TankKind.Panzer38t: return Panzer38t;
                case WW2TankKind.CharB1Bis: return CharB1Bis;
                case WW2TankKind.MatildaII: return MatildaII;
                case WW2TankKind.T34: return T34;
                case WW2TankKind.T34L11: return T34L11;
                case WW2TankKind.Sherman: return Sherman;
                case WW2TankKind.Sherman76: return Sherman76;
                case WW2TankKind.Firefly: return Firefly;
                case WW2TankKind.StuGIII: return StuGIII;
                case WW2TankKind.IS2: return IS2;
                case WW2TankKind.TigerII: return TigerII;
                case WW2TankKind.TigerI: return TigerI;
                case WW2TankKind.Panther: return Panther;
                default: return KV1;
            }
        }

        /// <summary>
        /// Prefix tests run top to bottom and the first hit wins, so longer prefixes must come
        /// before the shorter ones they contain. A null or unmatched label, such as "Jagdtiger" or
        /// "Panzer IV Ausf. H", returns KV1 (65).
        /// </summary>
        internal static float ForLabel(string label)
        {
            if (label == null) return KV1;
            // The " Ausf." suffix keeps this from matching "Panzer III Ausf. L". That name
            // continues with "I" where this prefix has a space, so it reaches the Panzer III test
            // below.
            if (label.StartsWith("Panzer II Ausf.")) return PanzerII;
            if (label.StartsWith("BT-7 Light Tank")) return BT7;
            if (label.StartsWith("KV-1 (ZiS-5)")) return KV1;
            if (label.StartsWith("KV-2 Heavy Tank")) return KV2;
            if (label.StartsWith("Panzer III")) return PanzerIII;
            if (label.StartsWith("Panzer 38(t)")) return Panzer38t;
            if (label.StartsWith("Char B1 bis")) return CharB1Bis;
            if (label.StartsWith("Matilda II")) return MatildaII;
            // Must come before the plain "T-34" test. Otherwise "T-34 (1940) L-11" would get 62
            // instead of 56. "T-34-85" falls through to T34.
            if (label.StartsWith("T-34 (1940) L-11")) return T34L11;
            if (label.StartsWith("T-34")) return T34;
            // Placed before "M4 Sherman", which would also match "M4 Sherman 76mm". Likewise,
            // "Tiger II" is checked before "Tiger I".
            if (label.StartsWith("M4 Sherman 76mm")) return Sherman76;
            if (label.StartsWith("Sherman Firefly")) return Firefly;
            if (label.StartsWith("M4 Sherman")) return Sherman;
            if (label.StartsWith("SU-85")) return T34;
            if (label.StartsWith("StuG III")) return StuGIII;
            if (label.StartsWith("IS-2")) return IS2;
            if (label.StartsWith("Tiger II")) return TigerII;
            if (label.StartsWith("Tiger I")) return TigerI;
            if (label.StartsWith("Panther")) return Panther;
            return KV1;
        }
    }

    /// <summary>Cached Unity roster used by lightweight Melsavel AI queries.</summary>
    internal static class MelsavelUnitRoster
    {
        /// <summary>
        /// Rescans the scene at most once per 0.45 s of game time and hands every caller the same
        /// array in between. Units spawned since the last scan are missing from it, and destroyed
        /// ones compare equal to null, so callers skip null entries. The first call refreshes,
        /// because refreshAfter starts at 0.
        /// </summary>
        internal static Unit[] All()
        {
            if (Time.time >= refreshAfter || cached == null)
            {
                cached = UnityEngine.Object.FindObjectsOfType<Unit>();
                refreshAfter = Time.time + 0.45f;
            }

            return cached;
        }

        /// <summary>
        /// Starts as an empty array so All never returns null.
        /// </summary>
        static Unit[] cached = new Unit[0];
        static float refreshAfter;
    }

    /// <summary>
    /// Keeps Tactics/SmarterAI components off the listed Melsavel vehicles
    /// by disabling them, while infantry is left untouched.
    /// </summary>
    internal static class MelsavelTacticsCompatibility
    {
        /// <summary>
        /// Instance IDs already logged, so each vehicle is reported at most once.
        /// </summary>
        static readonly HashSet<int> LoggedUnits = new HashSet<int>();
        /// <summary>
        /// Per-unit game time before which Enforce skips a unit.
        /// </summary>
        static readonly Dictionary<int, float> NextInspection =
            new Dictionary<int, float>();
        /// <summary>
        /// Set on the first Detect call so its scan and log happen once.
        /// </summary>
        static bool loggedModDetection;

        /// <summary>
        /// Switches on the original name, so display labels from the catalog resolve too. Char B1
        /// bis and Matilda II have no catalog row and match only when the blueprint carries the
        /// exact original name.
        /// </summary>
        internal static bool IsTank(Unit owner)
        {
            if (owner == null || owner.unitBlueprint == null
                || owner.unitBlueprint.Entity == null)
                return false;
            switch (MelsavelTestTankCatalog382.OriginalLabel(
                owner.unitBlueprint.Entity.Name))
            {
                case "Panzer II Ausf. F (v93.12.42)":
                case "T-34 (1940) L-11 (v93.12.153)":
                case "BT-7 Light Tank (v93.12.140)":
                case "KV-2 Heavy Tank (v93.12.187)":
                case "M4 Sherman 76mm (v93.12.163)":
                case "Sherman Firefly (v93.12.165)":
                case "KV-1 (ZiS-5) Heavy Tank (v93.12.142)":
                case "Panzer III Ausf. L (v93.12.42)":
                case "Panzer 38(t) Ausf. E (v93.12.46)":
                case "Char B1 bis (v93.12.46)":
                case "Matilda II A12 (v93.12.46)":
                case "Panzer IV (v0.3.9)":
                case "M4 Sherman (v0.3.9)":
                case "T-34 (v0.3.9)":
                case "IS-2 (v0.3.9)":
                case "Panther Ausf. G (v0.5.6)":
                case "Tiger II (v93.12.40)":
                case "Tiger I (v0.6.1)":
                case "SU-85 (v333)":
                case "StuG III Ausf. G (v0.6.7)":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tanks, plus a fixed set of exact blueprint names for aircraft, guns, emplacements, a
        /// half-track and "test tank". Any other name, including infantry, returns false.
        /// </summary>
        internal static bool IsMelsavelVehicle(Unit owner)
        {
            if (owner == null || owner.unitBlueprint == null
                || owner.unitBlueprint.Entity == null)
                return false;
            if (IsTank(owner)) return true;
            switch (owner.unitBlueprint.Entity.Name)
            {
                case "Melsavel Yak-3 Soviet Fighter (v183)":
                case "Melsavel Twin AA Autocannon (v0.7.2)":
                case "Melsavel Bf 109 Fighter (v0.5.0)":
                case "Melsavel MG Emplacement (v0.4.7)":
                case "Melsavel Fw 190 A Fighter (v0.7.22.36)":
                case "Melsavel Me 262 Jet Fighter (v93.12.61)":
                case "Melsavel WWII Anti-Tank Gun (v93.12.71)":
                case "Melsavel Spitfire Fighter (v0.7.0)":
                case "Melsavel Dive Bomber (v0.6.5)":
                case "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)":
                case "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)":
                case "Melsavel Crew Mortar (50 Range v93.12.60)":
                case "Melsavel Light AA Crew MG (v93.12.57)":
                case "Melsavel Sd.Kfz. 251/1 Ausf. D (v93.12.99)":
                case "test tank":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null when the instance is not a Unity Component. Otherwise it searches the
        /// component's own GameObject and its ancestors for the Unit.
        /// </summary>
        internal static Unit OwnerOfAPI(object instance)
        {
            Component component = instance as Component;
            return component != null
                ? component.GetComponentInParent<Unit>()
                : null;
        }

        /// <summary>
        /// Returns early for units that are not listed vehicles. Per unit, the first call inspects
        /// at once and schedules the next inspection 2.5 s later; later inspections schedule 8 s
        /// ahead. For example, calls at t=10, 11 and 13 inspect at 10 (next at 12.5), skip at 11,
        /// and inspect again at 13 (next at 21).
        /// </summary>
        internal static void Enforce(Unit owner)
        {
            if (!IsMelsavelVehicle(owner)) return;
            int key = owner.GetInstanceID();
            float next;
            if (NextInspection.TryGetValue(key, out next)
                && Time.time < next) return;
            NextInspection[key] = Time.time
                + (NextInspection.ContainsKey(key) ? 8f : 2.5f);

            // Includes components on inactive children. Only components that are currently enabled
            // and come from an assembly whose simple name is SmarterAI or Tactics
            // (case-insensitive) are switched off. Anything re-enabled in between is caught at the
            // next inspection.
            int disabled = 0;
            MonoBehaviour[] all =
                owner.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < all.Length; i++)
            {
                MonoBehaviour component = all[i];
                if (component == null || !component.enabled) continue;
                Type type = component.GetType();
                string assembly = type.Assembly.GetName().Name;
                if (!string.Equals(assembly, "SmarterAI",
                    StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(assembly, "Tactics",
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                component.enabled = false;
                disabled++;
            }

            // Logs only when this pass disabled something and the unit has not been logged before.
            // Set.Add returns false for an ID already present.
            if (disabled > 0
                && LoggedUnits.Add(owner.GetInstanceID()))
                Debug.Log("[MelsavelTacticsCompat] Excluded "
                    + owner.unitBlueprint.Entity.Name
                    + " from " + disabled
                    + " Tactics vehicle-control component(s); infantry unaffected.");
        }

        /// <summary>
        /// The flag is set before scanning, so this runs once. Assemblies loaded after that first
        /// call are not reflected in the log.
        /// </summary>
        internal static void Detect()
        {
            if (loggedModDetection) return;
            loggedModDetection = true;
            bool found = false;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                string assemblyName = assemblies[i].GetName().Name;
                if (string.Equals(assemblyName, "SmarterAI",
                    StringComparison.OrdinalIgnoreCase)
                    || string.Equals(assemblyName, "Tactics",
                    StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            Debug.Log(found
                ? "[MelsavelTacticsCompat] Tactics / SmarterAI detected. Vehicle-only AI isolation active."
                : "[MelsavelTacticsCompat] Tactics not detected; Melsavel operates normally.");
        }
    }

    /// <summary>
    /// Supplementary direct ground-target selection. It picks the nearest
    /// enemy ground unit, preferring tanks, and skips aircraft.
    /// </summary>
    internal static class MelsavelGroundTargeting
    {
        /// <summary>
        /// A MelsavelFighterAI component marks a unit as aircraft whatever its name. Otherwise a
        /// case-insensitive substring test runs on the name, so "Melsavel Dive Bomber (v0.6.5)"
        /// matches "Bomber". Units without a blueprint or name count as ground.
        /// </summary>
        internal static bool IsAircraft(Unit candidate)
        {
            // A null unit counts as ground, not aircraft.
            if (candidate == null) return false;
            if (candidate.GetComponent<MelsavelFighterAI>() != null) return true;
            if (candidate.unitBlueprint == null
                || candidate.unitBlueprint.Entity == null)
                return false;
            string name = candidate.unitBlueprint.Entity.Name;
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("Fighter", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Bomber", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Aircraft", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Plane", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Spitfire", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Bf 109", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers the main rig's transform and falls back to the unit's own transform. Returns
        /// null when the unit or its data is null, so callers must skip those.
        /// </summary>
        internal static Transform AimTransform(Unit target)
        {
            return target == null || target.data == null
                ? null
                : target.data.mainRig != null
                    ? target.data.mainRig.transform
                    : target.transform;
        }

        /// <summary>
        /// Returns null for a missing or dead owner. Otherwise it keeps two separate nearest-so-far
        /// slots, one for tanks and one for everything else, and any tank in range wins over any
        /// non-tank. For example, with searchRange 60 both limits start at 3600, and a tank at 50
        /// (2500) is chosen over infantry at 10.
        /// </summary>
        internal static Unit NearestGroundEnemy(Unit owner,
            Vector3 origin, float searchRange)
        {
            if (owner == null || owner.data == null || owner.data.Dead)
                return null;

            // Squared distances avoid square roots. Because the comparison is strict, a unit
            // exactly at searchRange is never picked, and of two equally distant units the first
            // one scanned is kept.
            float tankSqr = searchRange * searchRange;
            float otherSqr = searchRange * searchRange;
            Unit tank = null, other = null;
            Unit[] units = MelsavelUnitRoster.All();
            for (int i = 0; i < units.Length; i++)
            {
                Unit candidate = units[i];
                if (candidate == null || candidate == owner) continue;
                if (candidate.Team == owner.Team) continue;
                if (candidate.data == null || candidate.data.Dead) continue;
                if (IsAircraft(candidate)) continue;
                Transform aim = AimTransform(candidate);
                if (aim == null) continue;
                // Skips targets more than 17 units above the origin, on top of the name-based
                // aircraft test.
                if (aim.position.y > origin.y + 17f) continue;
                float sqr = (aim.position - origin).sqrMagnitude;
                if (MelsavelStuGTargeting.IsTank(candidate))
                {
                    if (sqr < tankSqr) { tankSqr = sqr; tank = candidate; }
                }
                else if (sqr < otherSqr)
                {
                    otherSqr = sqr; other = candidate;
                }
            }
            return tank != null ? tank : other;
        }

        /// <summary>
        /// Returns without change for a missing or dead owner. Otherwise it walks owner.data's type
        /// and its base types, looking for a member named targetMainRig declared on each level, and
        /// writes the selected rig there. A null selection clears it.
        /// </summary>
        internal static void OverrideNativeTarget(Unit owner,
            Unit selected)
        {
            if (owner == null || owner.data == null || owner.data.Dead)
                return;
            object data = owner.data;
            Rigidbody rig = selected != null && selected.data != null
                ? selected.data.mainRig
                : null;
            Type type = data.GetType();

            try
            {
                while (type != null)
                {
                    FieldInfo field = type.GetField("targetMainRig",
                        BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    if (field != null)
                    {
                        // Writes the Rigidbody or its Transform, whichever the field's type
                        // accepts. If neither fits, it still returns without writing, so base
                        // types are not searched further.
                        if (rig == null)
                            field.SetValue(data, null);
                        else if (field.FieldType.IsInstanceOfType(rig))
                            field.SetValue(data, rig);
                        else if (field.FieldType.IsInstanceOfType(rig.transform))
                            field.SetValue(data, rig.transform);
                        return;
                    }

                    PropertyInfo property = type.GetProperty("targetMainRig",
                        BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    // A property without a setter is passed over, and the search moves on to the
                    // base type.
                    if (property != null && property.CanWrite)
                    {
                        if (rig == null)
                            property.SetValue(data, null, null);
                        else if (property.PropertyType.IsInstanceOfType(rig))
                            property.SetValue(data, rig, null);
                        else if (property.PropertyType.IsInstanceOfType(rig.transform))
                            property.SetValue(data, rig.transform, null);
                        return;
                    }

                    // Reaching the end of the hierarchy without a match leaves the data unchanged.
                    // Any reflection exception is swallowed by the empty catch, and the target
                    // stays as it was.
                    type = type.BaseType;
                }
            }
            catch (Exception) { }
        }
    }
}
