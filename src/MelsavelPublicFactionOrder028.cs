/*
 * Forces a fixed order of unit blueprints in game menus by patching methods at runtime with
 * Harmony. Install gives each blueprint a rank from its position in the given array and sets that
 * array as the faction's units. It then scans the game assembly for types whose names look
 * menu-related. Methods returning UnitBlueprint arrays or lists get a postfix that returns a
 * rank-sorted copy. Methods whose IL calls a recognized sort get a transpiler that redirects those
 * calls to replacement methods here. Every path reorders only collections made entirely of ranked
 * blueprints and otherwise behaves as the original code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    internal static class MelsavelPublicFactionOrder028
    {
        /// <summary>
        /// Rank of each blueprint, taken from its first index in the array passed to Install. It is
        /// static state shared by the postfixes, the sort replacements and AllOurs.
        /// </summary>
        private static readonly Dictionary<UnitBlueprint, int> ranks = new Dictionary<UnitBlueprint, int>();
        private static bool installed;
        private static bool logged;
        private const string Tag = "[MelsavelFactionOrder028] ";
        /// <summary>
        /// DeclaredOnly means a method is picked up only on the type that declares it, so an
        /// inherited method is not patched again through each subclass.
        /// </summary>
        private const BindingFlags Methods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        internal static void Install(Faction faction, UnitBlueprint[] ordered)
        {
            if (faction == null || ordered == null || installed) return;
            // Nulls and repeated entries get no rank of their own, so {A, null, B, A} gives A=0
            // and B=2. Gaps are harmless because only relative order is compared.
            for (int i = 0; i < ordered.Length; i++)
                if (ordered[i] != null && !ranks.ContainsKey(ordered[i])) ranks.Add(ordered[i], i);
            // With fewer than two ranked units there is nothing to order. installed stays false,
            // so a later call can add more ranks and try again.
            if (ranks.Count < 2) return;
            installed = true;
            // The faction receives the array exactly as given, including any nulls or duplicates.
            faction.Units = ordered;

            Harmony h = new Harmony("melsavel.tabs.public.factionorder028");
            int resultPatches = 0, sortPatches = 0;
            Type[] allTypes;
            // GetTypes throws if some types fail to load, but the exception still carries the
            // loadable ones, with null for the rest; hence the null check below.
            try { allTypes = typeof(Faction).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { allTypes = ex.Types; }
            foreach (Type t in allTypes)
            {
                if (t == null || t.ContainsGenericParameters || !MenuType(t)) continue;
                MethodInfo[] methods;
                try { methods = t.GetMethods(Methods); } catch { continue; }
                foreach (MethodInfo m in methods)
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    try
                    {
                        // A method without an IL body can be neither scanned for sort calls nor
                        // transpiled.
                        if (m.GetMethodBody() == null) continue;
                        // The return type alone picks the postfix, by method name. Other return
                        // types get no postfix and are patched only if they contain a supported
                        // sort call.
                        string place = m.ReturnType == typeof(UnitBlueprint[]) ? "ArrayResult" : m.ReturnType == typeof(List<UnitBlueprint>) ? "ListResult" : null;
                        bool sorts = HasSupportedSort(m);
                        if (place == null && !sorts) continue;
                        // One Patch call attaches the postfix, the transpiler or both.
                        // Priority.Last makes each run after other patches of the same kind, so it
                        // acts on their final result or IL.
                        h.Patch(m, postfix: place == null ? null : new HarmonyMethod(typeof(MelsavelPublicFactionOrder028), place) { priority = Priority.Last },
                            transpiler: sorts ? new HarmonyMethod(typeof(MelsavelPublicFactionOrder028), "MenuSortCalls") { priority = Priority.Last } : null);
                        if (place != null) resultPatches++;
                        if (sorts) sortPatches++;
                        Debug.Log("[MelsavelFactionOrder028] Hooked " + t.FullName + "." + m.Name);
                    }
                    catch (Exception ex) { Debug.LogWarning("[MelsavelFactionOrder028] Skipped " + t.Name + "." + m.Name + ": " + ex.Message); }
                }
            }
            Debug.Log("[MelsavelFactionOrder028] Registered " + ranks.Count + " ordered tank entries; menu result hooks=" + resultPatches + "; menu sort hooks=" + sortPatches + ".");
            if (resultPatches + sortPatches == 0) Debug.LogWarning("[MelsavelFactionOrder028] No supported menu sorting methods found; registration order only.");
        }

        private static bool MenuType(Type type)
        {
            // Matching is by lower-case substring of the full name, so a type named
            // ...UnitSelectionPanel matches both "unitselection" and "unitselect".
            string name = (type.FullName ?? type.Name).ToLowerInvariant();
            return type == typeof(Faction) || name.Contains("faction") || name.Contains("unitselection") || name.Contains("unitselector") ||
                name.Contains("unitbutton") || name.Contains("unitlist") || name.Contains("unitbar") || name.Contains("unitmenu") || name.Contains("unitgrid") ||
                name.Contains("unitpanel") || name.Contains("placementui") || name.Contains("battleui") || name.Contains("customcontent") ||
                name.Contains("unitplacement") || name.Contains("unitbrowser") || name.Contains("unitpicker") || name.Contains("unitselect") ||
                name.Contains("unitcost") || name.Contains("unitlayout") || name.Contains("unitcategory");
        }

        private static bool AllOurs(IList<UnitBlueprint> units)
        {
            // Gatekeeper for every reordering path. It is true only for two or more elements that
            // are all non-null and ranked, and no more than the number of ranks. A single foreign
            // or null entry leaves the collection to the game's own order.
            if (units == null || units.Count < 2 || units.Count > ranks.Count) return false;
            for (int i = 0; i < units.Count; i++)
                if (units[i] == null || !ranks.ContainsKey(units[i])) return false;
            return true;
        }

        private static void Report()
        {
            // Logs only the first time any collection is reordered.
            if (logged) return;
            logged = true;
            Debug.Log("[MelsavelFactionOrder028] Applied requested tank order to a game menu list.");
        }

        private static void Reorder(IList<UnitBlueprint> units)
        {
            if (!AllOurs(units)) return;
            // Stable in-place insertion sort by rank. For example, with A=0, B=1, C=2 and input
            // [C,A,B]: at i=1, C shifts right and A lands at 0, giving [A,C,B]. At i=2, C shifts
            // and B lands at 1, giving [A,B,C].
            for (int i = 1; i < units.Count; i++)
            {
                UnitBlueprint item = units[i];
                int position = i - 1;
                while (position >= 0 && ranks[units[position]] > ranks[item]) { units[position + 1] = units[position]; position--; }
                units[position + 1] = item;
            }
            Report();
        }

        private static void ArrayResult(ref UnitBlueprint[] __result)
        {
            if (!AllOurs(__result)) return;
            // Sorts a shallow copy instead of the returned array, so any array the patched method
            // handed out keeps its own order; callers see the sorted copy.
            __result = (UnitBlueprint[])__result.Clone();
            Reorder(__result);
        }

        private static void ListResult(ref List<UnitBlueprint> __result)
        {
            if (!AllOurs(__result)) return;
            // Same idea for lists: the new list is reordered and returned, and the original list
            // is left untouched.
            __result = new List<UnitBlueprint>(__result);
            Reorder(__result);
        }

        /// <summary>
        /// Maps a called method to its replacement in this class, or returns null. It covers
        /// Enumerable.OrderBy and OrderByDescending over UnitBlueprint with or without a comparer,
        /// and List&lt;UnitBlueprint&gt;.Sort with no argument, a Comparison or an IComparer. It
        /// also covers Array.Sort&lt;UnitBlueprint&gt; in the same three shapes.
        /// </summary>
        private static MethodInfo Replacement(MethodInfo called)
        {
            if (called == null) return null;
            Type type = called.DeclaringType;
            if (type == null) return null;
            string method = null;
            Type[] arguments = called.IsGenericMethod ? called.GetGenericArguments() : Type.EmptyTypes;
            ParameterInfo[] parameters = called.GetParameters();
            if (type == typeof(Enumerable) && arguments.Length == 2 && arguments[0] == typeof(UnitBlueprint) && (called.Name == "OrderBy" || called.Name == "OrderByDescending") && (parameters.Length == 2 || parameters.Length == 3))
            {
                method = called.Name == "OrderBy" ? (parameters.Length == 2 ? "Order" : "OrderComparer") : (parameters.Length == 2 ? "OrderDesc" : "OrderDescComparer");
                // OrderBy's generic arguments are source and key types. The key type closes the
                // generic replacement, so its signature matches the call it replaces.
                return typeof(MelsavelPublicFactionOrder028).GetMethod(method, Methods).MakeGenericMethod(arguments[1]);
            }
            if (type == typeof(List<UnitBlueprint>) && called.Name == "Sort")
            {
                if (parameters.Length == 0) method = "ListSort";
                else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Comparison<UnitBlueprint>)) method = "ListSortComparison";
                else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(IComparer<UnitBlueprint>)) method = "ListSortComparer";
            }
            // Array.Sort is generic, so the element type comes from its type argument. List.Sort
            // is recognized through its declaring type instead.
            if (type == typeof(Array) && called.Name == "Sort" && arguments.Length == 1 && arguments[0] == typeof(UnitBlueprint))
            {
                if (parameters.Length == 1) method = "ArraySort";
                else if (parameters.Length == 2 && parameters[1].ParameterType == typeof(Comparison<UnitBlueprint>)) method = "ArraySortComparison";
                else if (parameters.Length == 2 && parameters[1].ParameterType == typeof(IComparer<UnitBlueprint>)) method = "ArraySortComparer";
            }
            return method == null ? null : typeof(MelsavelPublicFactionOrder028).GetMethod(method, Methods);
        }

        private static bool HasSupportedSort(MethodInfo method)
        {
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            if (il == null) return false;
            // Treats every byte equal to the call or callvirt opcode as a call and reads the next
            // four bytes as a metadata token. i + 4 < Length keeps those four bytes in range, and
            // tokens that fail to resolve throw and are ignored.
            for (int i = 0; i + 4 < il.Length; i++)
            {
                if (il[i] != OpCodes.Call.Value && il[i] != OpCodes.Callvirt.Value) continue;
                try { if (Replacement(method.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)) as MethodInfo) != null) return true; }
                catch { }
            }
            return false;
        }

        private static IEnumerable<CodeInstruction> MenuSortCalls(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction item in instructions)
            {
                if (item.opcode == OpCodes.Call || item.opcode == OpCodes.Callvirt)
                {
                    MethodInfo replacement = Replacement(item.operand as MethodInfo);
                    // Replacements are static, so the opcode becomes Call. For List.Sort, the list
                    // receiver already on the stack becomes the replacement's first argument.
                    if (replacement != null) { item.opcode = OpCodes.Call; item.operand = replacement; }
                }
                yield return item;
            }
        }

        /// <summary>
        /// Rank order applies only when the source is itself an IList of ranked units. A lazy query
        /// or other non-list sequence casts to null and always takes the original ordering.
        /// </summary>
        private static IOrderedEnumerable<UnitBlueprint> RankOrder<TKey>(IEnumerable<UnitBlueprint> source, Func<UnitBlueprint, TKey> selector, IComparer<TKey> comparer, bool descending)
        {
            if (AllOurs(source as IList<UnitBlueprint>))
            {
                Report();
                // Selector, comparer and direction are ignored here; ranked lists always come out
                // ascending by rank.
                return source.OrderBy(b => ranks[b]);
            }
            return descending ? source.OrderByDescending(selector, comparer) : source.OrderBy(selector, comparer);
        }
        private static IOrderedEnumerable<UnitBlueprint> Order<TKey>(IEnumerable<UnitBlueprint> s, Func<UnitBlueprint, TKey> k) { return RankOrder(s, k, null, false); }
        private static IOrderedEnumerable<UnitBlueprint> OrderComparer<TKey>(IEnumerable<UnitBlueprint> s, Func<UnitBlueprint, TKey> k, IComparer<TKey> c) { return RankOrder(s, k, c, false); }
        private static IOrderedEnumerable<UnitBlueprint> OrderDesc<TKey>(IEnumerable<UnitBlueprint> s, Func<UnitBlueprint, TKey> k) { return RankOrder(s, k, null, true); }
        private static IOrderedEnumerable<UnitBlueprint> OrderDescComparer<TKey>(IEnumerable<UnitBlueprint> s, Func<UnitBlueprint, TKey> k, IComparer<TKey> c) { return RankOrder(s, k, c, true); }
        /// <summary>
        /// Each sort replacement takes its arguments in the order of the call it replaced. It
        /// rank-sorts fully ranked collections and otherwise forwards to the same sort overload.
        /// </summary>
        private static void ListSort(List<UnitBlueprint> a) { if (AllOurs(a)) Reorder(a); else a.Sort(); }
        private static void ListSortComparison(List<UnitBlueprint> a, Comparison<UnitBlueprint> c) { if (AllOurs(a)) Reorder(a); else a.Sort(c); }
        private static void ListSortComparer(List<UnitBlueprint> a, IComparer<UnitBlueprint> c) { if (AllOurs(a)) Reorder(a); else a.Sort(c); }
        private static void ArraySort(UnitBlueprint[] a) { if (AllOurs(a)) Reorder(a); else Array.Sort(a); }
        private static void ArraySortComparison(UnitBlueprint[] a, Comparison<UnitBlueprint> c) { if (AllOurs(a)) Reorder(a); else Array.Sort(a, c); }
        private static void ArraySortComparer(UnitBlueprint[] a, IComparer<UnitBlueprint> c) { if (AllOurs(a)) Reorder(a); else Array.Sort(a, c); }
    }
}
