/*
 * Lets recipes that contain materials for which Synergy.IsOurs holds be discovered, and hides
 * loot-only recipes from the crafting tab. The HaveRequirements postfix acts only on discovery
 * checks the game has already rejected. It accepts such a recipe when the player knows its station
 * and every paid material that is not ours. It reads the player's private known-material set and
 * station test through reflection handles, which are resolved on first use and kept in static
 * fields. The GetAvailableRecipes postfix filters with LootOnly.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // Recipe discovery for profession recipes: a recipe that uses our own materials becomes
    // known once the character knows its crafting station and every other material it needs.
    // Loot-only recipes are kept out of the crafting list.
    internal static class Discovery
    {
        // ------------------------------------------------------ memory of what is known

        private static AccessTools.FieldRef<Player, HashSet<string>> s_known;
        /// <summary>
        /// Resolved on the first KnowStation call. If the method is not found it stays null, and
        /// every station test then fails.
        /// </summary>
        private static System.Reflection.MethodInfo s_knowStation;

        // A material counts as known only if it is in the game's own known-materials set.
        private static bool Known(Player p, string material)
        {
            if (s_known == null)
            {
                // Field ref into Player's private m_knownMaterial set, built once and reused for
                // every player instance.
                s_known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
            }
            var set = s_known(p);
            return set != null && set.Contains(material);
        }

        // private bool KnowStationLevel(string name, int level): the game's own station test.
        private static bool KnowStation(Player p, string name, int level)
        {
            if (s_knowStation == null)
            {
                s_knowStation = AccessTools.Method(typeof(Player), "KnowStationLevel", new[] { typeof(string), typeof(int) });
            }
            // A missing method yields false, so Discover then never accepts a recipe that names a
            // station.
            return s_knowStation != null && (bool)s_knowStation.Invoke(p, new object[] { name, level });
        }

        // ------------------------------------------------------------ the loot-only line
        // A recipe is loot-only when it makes upgradable gear (m_maxQuality above 1), lists at
        // least one material that is not ours, and every such material has an amount of zero.
        internal static bool LootOnly(Recipe r)
        {
            // Null or empty recipes are never loot-only, so the crafting-tab filter never removes
            // them.
            if (r == null || r.m_item == null || r.m_resources == null || r.m_resources.Length == 0) return false;
            if (r.m_item.m_itemData.m_shared.m_maxQuality <= 1) return false;
            bool saw = false;
            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                if (Synergy.IsOurs(req)) continue;
                saw = true;
                // Example: m_maxQuality 4 with our material x5 and a foreign item x0 gives true.
                // The same recipe with the foreign item at x1 returns false here. A recipe whose
                // materials are all ours ends with saw false and returns false.
                if (req.m_amount > 0) return false;
            }
            return saw;
        }

        // ------------------------------------------------------------------- the hooks

        [HarmonyPatch]
        internal static class DiscoveryPatches
        {
            // Runs after the game's own discovery check. Only recipes that use our materials and
            // were not discovered by the game are considered: no DLC item, a known station at the
            // required level, and every other material with a cost already known.
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
                          new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
            [HarmonyPostfix]
            private static void Discover(Player __instance, Recipe recipe, bool discover, ref bool __result)
            {
                // Only the discovery pass is handled, and only when the game already said no; a
                // recipe the game discovers itself is left untouched.
                if (!discover || __result || __instance == null || recipe == null ||
                    recipe.m_item == null || recipe.m_resources == null) return;
                try
                {
                    bool hasOurs = false;
                    foreach (var r in recipe.m_resources)
                    {
                        if (Synergy.IsOurs(r)) { hasOurs = true; break; }
                    }
                    if (!hasOurs) return;
                    // Items with a non-empty m_dlc are never discovered here.
                    if (recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0) return;
                    if (recipe.m_craftingStation != null &&
                        !KnowStation(__instance, recipe.m_craftingStation.m_name, recipe.m_minStationLevel)) return;
                    foreach (var r in recipe.m_resources)
                    {
                        if (r == null || r.m_resItem == null || Synergy.IsOurs(r)) continue;
                        // Zero-amount materials, as in loot-only recipes, do not need to be known.
                        if (r.m_amount <= 0) continue;
                        if (!Known(__instance, r.m_resItem.m_itemData.m_shared.m_name)) return;
                    }
                    // Reached only when every paid foreign material is known; our own materials
                    // are never checked.
                    __result = true;
                }
                catch (System.Exception e) { Api.Oops("CyveNix/Discovery.cs", e); }
            }

            // Crafting tab only: loot-only recipes are removed from the available list.
            [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
            [HarmonyPostfix]
            private static void Available(ref List<Recipe> available)
            {
                try
                {
                    if (available == null || InventoryGui.instance == null) return;
                    if (!InventoryGui.instance.InCraftTab()) return;
                    // RemoveAll edits the returned list in place, so only the crafting tab loses
                    // entries.
                    available.RemoveAll(r => LootOnly(r));
                }
                catch (System.Exception e) { Api.Oops("CyveNix/Discovery.cs", e); }
            }
        }
    }
}
