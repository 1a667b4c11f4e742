/*
 * Rescales the damage of magic weapons, and through per-item overrides the damage and armour of
 * any item, from two synced config entries. Bind registers the entries and, only once, hooks
 * setting changes and config reloads to Reapply. The ObjectDB and ZNetScene Awake and CopyOtherDB
 * postfixes run the same pass at the last priority. Each pass reparses the overrides and scales
 * every matching item from the base values recorded on its first pass. It then restores the
 * recorded base on items that were scaled earlier but now match nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // Post-load pass over the ObjectDB items: Elemental Magic and Blood Magic weapons (the two
    // skill levelling ladders, told by m_skillType) get their damage multiplied, and individual
    // items can be overridden by exact name or wildcard pattern. Multipliers apply to the scaled
    // portion of an item's damage as well (m_damagesPerLevel), so levelled weapons stay scaled at
    // their own levels.
    internal static class Magic
    {
        private static ConfigEntry<float> s_mult;
        private static ConfigEntry<string> s_overrides;

        internal static void Bind(ConfigFile cfg)
        {
            s_mult = cfg.Bind("Magic", "DamageMultiplier", 0.8f, new ConfigDescription(
                "Multiplier on the damage of every magic weapon (Elemental and Blood magic skill). 1 = unchanged. Synced to players by the config lock.",
                new AcceptableValueRange<float>(0.1f, 3f)));
            s_overrides = cfg.Bind("Magic", "Overrides", "",
                "Per-item multipliers: 'Prefab:multiplier, Prefab:multiplier'. Weapons get damage scaled, armor gets its armor value scaled. A name may use * as a wildcard (e.g. Blighted*_Blight:0.75); exact names win over patterns. A weapon listed here uses this instead of DamageMultiplier. Example: CrossbowCrude_TW:0.75, StaffEvergrowth_TW:0.6. Synced to players by the config lock.");
            // s_hooked keeps repeated Bind calls from adding the handlers twice.
            if (!s_hooked)
            {
                s_hooked = true;
                // Only changes to the two Magic entries trigger a reapply; other settings in the
                // same file are ignored.
                cfg.SettingChanged += (s, e) => { if (e != null && e.ChangedSetting != null && (e.ChangedSetting == s_mult || e.ChangedSetting == s_overrides)) Reapply("setting changed"); };
                cfg.ConfigReloaded += (s, e) => Reapply("config reloaded");
            }
        }

        private static void ParseOverrides()
        {
            s_over.Clear();
            s_globs.Clear();
            // Entries are split on commas or semicolons, then on a colon. An entry is skipped
            // without notice if its name is empty, its number does not parse or is not positive,
            // or it has extra colons. Parsing uses the invariant culture, so the decimal separator
            // is a dot.
            foreach (var part in (s_overrides.Value ?? string.Empty).Split(new[] { ',', ';' }))
            {
                var kv = part.Split(':');
                float f;
                if (kv.Length != 2 || !float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) || f <= 0f || kv[0].Trim().Length == 0) continue;
                var name = kv[0].Trim();
                if (name.IndexOf('*') >= 0)
                {
                    // Only * acts as a wildcard because the rest is escaped, so Blighted*_Blight
                    // becomes ^Blighted.*_Blight$ and must match the whole prefab name.
                    var rx = "^" + Regex.Escape(name).Replace("\\*", ".*") + "$";
                    s_globs.Add(new KeyValuePair<Regex, float>(new Regex(rx), f));
                }
                else
                {
                    // A repeated exact name keeps its last value.
                    s_over[name] = f;
                }
            }
        }

        private static readonly Dictionary<string, float> s_over = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly List<KeyValuePair<Regex, float>> s_globs = new List<KeyValuePair<Regex, float>>();

        private static bool TryOverride(string name, out float f)
        {
            // Exact names are checked first; among the patterns, the first one listed that matches
            // wins.
            if (s_over.TryGetValue(name, out f)) return true;
            foreach (var g in s_globs) if (g.Key.IsMatch(name)) { f = g.Value; return true; }
            f = 1f;
            return false;
        }

        private static bool IsArmor(ItemDrop.ItemData.SharedData s)
        {
            var t = s.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        private sealed class Base
        {
            public HitData.DamageTypes Damages;
            public HitData.DamageTypes PerLevel;
            public float Armor;
            public float ArmorPerLevel;
            /// <summary>
            /// The multiplier currently in effect; 1 means the item shows its base values.
            /// </summary>
            public float Applied = 1f;
        }

        // What each item was when the game built it, captured on its first pass and applied
        // as-is on every later one, so "turn it off" and "change a number" both restore the
        // base exactly rather than compounding.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Base> s_base =
            new Dictionary<ItemDrop.ItemData.SharedData, Base>();

        private static readonly HashSet<ItemDrop.ItemData.SharedData> s_listedNow = new HashSet<ItemDrop.ItemData.SharedData>();

        internal static void Reapply(string why) { try { if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance, why); } catch (Exception e) { Plugin.Warn("magic: " + e.Message); } }

        internal static void OnObjectDB(ObjectDB db)
        {
            OnObjectDB(db, null);
        }

        private static void OnObjectDB(ObjectDB db, string why)
        {
            if (db == null || db.m_items == null || s_mult == null) return;
            ParseOverrides();
            float baseM = s_mult.Value;
            int tuned = 0;
            int changed = 0;
            s_listedNow.Clear();
            foreach (var go in db.m_items)
            {
                if (go == null) continue;
                var id = go.GetComponent<ItemDrop>();
                var s = id != null && id.m_itemData != null ? id.m_itemData.m_shared : null;
                if (s == null) continue;
                float f;
                // An override applies to any item, magic or not. Items without one are tuned only
                // when their skill is Elemental or Blood magic.
                if (TryOverride(go.name, out f)) s_listedNow.Add(s);
                else if (s.m_skillType != Skills.SkillType.ElementalMagic && s.m_skillType != Skills.SkillType.BloodMagic) continue;
                else f = baseM;
                Base b;
                if (!s_base.TryGetValue(s, out b))
                {
                    // Recorded once, from the values the item had on its first pass, so every
                    // later pass scales from the base.
                    b = new Base { Damages = s.m_damages, PerLevel = s.m_damagesPerLevel, Armor = s.m_armor, ArmorPerLevel = s.m_armorPerLevel };
                    s_base[s] = b;
                }
                // Example: base fire 100 at the default 0.8 gives 80; a new setting of 1.0 gives
                // 100, from the base again rather than from 80.
                if (!Mathf.Approximately(b.Applied, f)) changed++;
                s.m_damages = Scale(b.Damages, f);
                s.m_damagesPerLevel = Scale(b.PerLevel, f);
                // Armour is scaled only on helmet, chest, legs and shoulder items, while damage is
                // scaled on every tuned item.
                if (IsArmor(s))
                {
                    s.m_armor = b.Armor * f;
                    s.m_armorPerLevel = b.ArmorPerLevel * f;
                }
                b.Applied = f;
                tuned++;
            }
            // Defaults must actually be restored: an item that is no longer listed would
            // otherwise keep the old multiplier.
            foreach (var kv in s_base)
            {
                var s = kv.Key;
                // The first loop rescales non-armour magic items on every pass, so they never need
                // restoring here.
                if ((s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic) && !IsArmor(s)) continue;
                // Restores items scaled on an earlier pass that no override lists now, for example
                // a non-magic weapon removed from Overrides.
                if (!Mathf.Approximately(kv.Value.Applied, 1f) && !Listed(s))
                {
                    s.m_damages = kv.Value.Damages;
                    s.m_damagesPerLevel = kv.Value.PerLevel;
                    if (IsArmor(s))
                    {
                        s.m_armor = kv.Value.Armor;
                        s.m_armorPerLevel = kv.Value.ArmorPerLevel;
                    }
                    kv.Value.Applied = 1f;
                    changed++;
                }
            }
            // The note is written on every Reapply, and otherwise only when some multiplier
            // actually changed.
            if (why != null || changed > 0)
                Plugin.Note("magic: damage x" + baseM.ToString("0.##") + " on magic weapons, " + s_over.Count + " overrides, " + tuned + " weapons tuned" + (why != null ? " (" + why + ")" : "") + ".");
        }

        private static bool Listed(ItemDrop.ItemData.SharedData s) { return s_listedNow != null && s_listedNow.Contains(s); }

        private static bool s_hooked;

        /// <summary>
        /// Every damage field, chop and pickaxe included, is multiplied by the same factor, so the
        /// damage mix keeps its proportions.
        /// </summary>
        internal static HitData.DamageTypes Scale(HitData.DamageTypes d, float f)
        {
            d.m_damage *= f;
            d.m_blunt *= f;
            d.m_slash *= f;
            d.m_pierce *= f;
            d.m_chop *= f;
            d.m_pickaxe *= f;
            d.m_fire *= f;
            d.m_frost *= f;
            d.m_lightning *= f;
            d.m_poison *= f;
            d.m_spirit *= f;
            return d;
        }

        [HarmonyPatch]
        internal static class MagicPatches
        {
            /// <summary>
            /// The last priority puts this after other postfixes. Running again changes nothing,
            /// because scaling always starts from the recorded base.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void ObjectDB_Awake(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Plugin.Warn("magic: " + e.Message); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void ZNetScene_Awake()
            {
                // Runs another pass over the current ObjectDB.instance; OnObjectDB returns at once
                // while that is null.
                try { OnObjectDB(ObjectDB.instance); }
                catch (Exception e) { Plugin.Warn("magic: " + e.Message); }
            }

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void ObjectDB_Copy(ObjectDB __instance)
            {
                // Runs the pass again on this ObjectDB after CopyOtherDB.
                try { OnObjectDB(__instance); }
                catch (Exception e) { Plugin.Warn("magic: " + e.Message); }
            }
        }
    }
}
