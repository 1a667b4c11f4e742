/*
 * Applies profession tier gates to the local player: it blocks use of gated stations, makes gated
 * recipes and build pieces unavailable, and appends the gate text to the recipe panel and the
 * build tooltip. Prefixes on ObjectDB and ZNetScene Awake take the definition snapshot. Every
 * later check asks Plugin.GateOf or StationRule for a gate and Plugin.Allowed whether the player
 * passes it. If a hook throws, the game's own behaviour goes on: InteractStation returns true and
 * requirement results keep their value.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    [HarmonyPatch]
    internal static class GatePatches
    {
        // ----------------------------------------------------------------- the catalogues

        // On a headless instance (no graphics device) the catalogue is written at startup when
        // CatalogOnBoot is set.
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        [HarmonyPostfix]
        private static void Zone_Start()
        {
            try
            {
                // A Null graphics device type is the test for running without rendering; the text
                // WriteCatalog returns is passed to Note.
                if (Plugin.CatalogOnBoot && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                    Plugin.Note(Plugin.WriteCatalog());
            }
            catch (Exception e) { Plugin.Warn("catalog: " + e.Message); }
        }

        // ------------------------------------------------ tier gates: definition snapshot
        // Recipes and pieces are captured before ObjectDB and ZNetScene finish waking up, with
        // priority 900 so the snapshot runs ahead of other prefixes.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(900)]
        private static void ObjectDB_Awake(ObjectDB __instance)
        {
            try { Plugin.SnapshotObjectDB(__instance); }
            catch (Exception e) { Plugin.Warn("tier gates snapshot: " + e.Message); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(900)]
        private static void ZNetScene_Awake(ZNetScene __instance)
        {
            // Failures here are swallowed without a warning, unlike the ObjectDB snapshot.
            try { Plugin.SnapshotZNetScene(__instance); }
            catch { }
        }

        // ------------------------------------------------------------------ station use
        // Using a gated crafting station needs the required profession level.

        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        private static bool InteractStation(Player __instance, GameObject __0)
        {
            try
            {
                // Returning true lets the game's Interact run; only the local player is ever
                // blocked.
                if (__0 == null || __instance != Player.m_localPlayer) return true;
                // GetComponentInParent also finds the Piece when the object interacted with is a
                // child of the station.
                var piece = __0.GetComponentInParent<Piece>();
                if (piece == null) return true;
                var g = Plugin.StationRule(Utils.GetPrefabName(piece.gameObject));
                if (g == null || Plugin.Allowed(g)) return true;
                __instance.Message(MessageHud.MessageType.Center,
                    "Only a " + g.Who + " of level " + g.Level + " can use this.");
                // False skips the game's Interact, so the station does not open; the centre
                // message names the required profession and level.
                return false;
            }
            catch { return true; }
        }

        // ------------------------------------------------------ recipe availability

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
                      new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        [HarmonyPostfix]
        private static void HaveRecipe(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Only a passing, non-discovery check on the local player is narrowed. The discovery
            // pass is left to Discovery, so a gated recipe can still be discovered while it stays
            // unavailable.
            if (!__result || discover || __instance != Player.m_localPlayer) return;
            var t = Timing.Start();
            try
            {
                if (!Plugin.Allowed(Plugin.GateOf(recipe))) __result = false;
            }
            catch { }
            // Timing.Add sits outside the try, so the time is recorded even when the gate check
            // throws.
            Timing.Add("vp gate", t);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
                      new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        private static void HavePiece(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only CanBuild mode is gated; other requirement modes keep the game's answer.
            if (!__result || mode != Player.RequirementMode.CanBuild || __instance != Player.m_localPlayer) return;
            try
            {
                if (!Plugin.Allowed(Plugin.GateOf(piece))) __result = false;
            }
            catch { }
        }

        // -------------------------------------------- recipe panel and build tooltip text
        // A gated recipe or piece gets the gate's text appended to its description.

        private static Func<InventoryGui, Recipe> s_selectedRecipe;
        private static Recipe s_descRecipe;
        private static string s_descBase;
        private static string s_descOut;
        private static float s_descAt;

        /// <summary>
        /// Returns the recipe selected in the crafting panel, building an accessor delegate on the
        /// first call and reusing it afterwards.
        /// </summary>
        private static Recipe SelectedRecipe(InventoryGui gui)
        {
            if (s_selectedRecipe == null)
            {
                // The selection field's type exposes the recipe through its "Recipe" getter. A
                // compiled accessor is tried first; if that fails, plain reflection is used.
                var f = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                var get = f != null ? AccessTools.PropertyGetter(f.FieldType, "Recipe") : null;
                if (f == null || get == null)
                {
                    // With the field or the getter absent, the cached delegate always returns
                    // null. The lookup is then not repeated, and UpdateRecipe does nothing.
                    s_selectedRecipe = _ => null;
                    return null;
                }
                try
                {
                    var dm = new DynamicMethod("VP_SelectedRecipe", typeof(Recipe), new[] { typeof(InventoryGui) }, typeof(GatePatches), true);
                    var il = dm.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    // Ldflda pushes the field's address rather than a copy, so the getter runs on
                    // the value stored inside the InventoryGui.
                    il.Emit(OpCodes.Ldflda, f);
                    il.Emit(OpCodes.Call, get);
                    il.Emit(OpCodes.Ret);
                    var fn = (Func<InventoryGui, Recipe>)dm.CreateDelegate(typeof(Func<InventoryGui, Recipe>));
                    // A trial call makes any failure of the emitted method surface inside this
                    // try, before the delegate is cached.
                    fn(gui);
                    s_selectedRecipe = fn;
                }
                catch
                {
                    // Reflection fallback: it reads the field's value and invokes the getter on
                    // it; a null value yields null.
                    s_selectedRecipe = g =>
                    {
                        var sel = f.GetValue(g);
                        return sel == null ? null : (Recipe)get.Invoke(sel, null);
                    };
                }
            }
            return s_selectedRecipe(gui);
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPostfix]
        private static void UpdateRecipe(InventoryGui __instance)
        {
            try
            {
                var recipe = SelectedRecipe(__instance);
                if (recipe == null || __instance.m_recipeDecription == null) return;
                var g = Plugin.GateOf(recipe);
                if (g == null || Plugin.Allowed(g)) return;
                // The description only depends on the recipe and on the gate state, so the
                // result is kept for a short while and handed back while both stay the same.
                var current = __instance.m_recipeDecription.text;
                // Example: with the same recipe and the same GateGeneration, 1.5 seconds after the
                // last build, the cached strings are reused. At 2 seconds, or after the generation
                // changes, the text is rebuilt.
                if (recipe == s_descRecipe && s_descGen == Plugin.GateGeneration &&
                    Time.realtimeSinceStartup - s_descAt < 2f && s_descOut != null)
                {
                    // The panel already shows the gated text, so there is nothing to do.
                    if (string.Equals(current, s_descOut, StringComparison.Ordinal)) return;
                    // The game rewrote the plain description, so the cached gated version is put
                    // back without a rebuild.
                    if (string.Equals(current, s_descBase, StringComparison.Ordinal))
                    { __instance.m_recipeDecription.text = s_descOut; return; }
                }
                // Gate text appended earlier is cut off at this marker so it is not appended a
                // second time.
                var idx = current.IndexOf("\n\n<color=#ffb347>Needs the ", StringComparison.Ordinal);
                var basev = idx >= 0 ? current.Substring(0, idx) : current;
                s_descRecipe = recipe;
                s_descGen = Plugin.GateGeneration;
                s_descAt = Time.realtimeSinceStartup;
                s_descBase = basev;
                s_descOut = basev + "\n\n" + Plugin.GateText(g);
                __instance.m_recipeDecription.text = s_descOut;
            }
            catch { }
        }

        // Build tooltip: SetupPieceInfo is where the game writes the selected piece's
        // description into m_pieceDescription.
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        [HarmonyPostfix]
        private static void SetupPieceInfo(Hud __instance, Piece piece)
        {
            try
            {
                if (piece == null || __instance.m_pieceDescription == null) return;
                var g = Plugin.GateOf(piece);
                if (g == null || Plugin.Allowed(g)) return;
                // Appended after a single newline, while the recipe panel uses a blank line.
                __instance.m_pieceDescription.text += "\n" + Plugin.GateText(g);
            }
            catch { }
        }

        /// <summary>
        /// Part of the description cache key. Because s_descOut starts as null, the first
        /// UpdateRecipe call always builds the text.
        /// </summary>
        private static int s_descGen = -1;
    }
}
