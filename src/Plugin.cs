/*
 * Holds the rules and state behind the mod's Harmony patches. Awake binds the settings and parses
 * the gate and material strings into per-prefab tier gates and a set of own materials, then
 * reparses them whenever one of those settings changes or the file reloads, bumping GateGeneration
 * each time. Gates are checked against the local player's skill levels, and a new profession is
 * refused once MaxProfessions are taken. On each connection both ends send the mod's version, the
 * server adding every setting, which a client applies unsaved until the network goes. Recipes and
 * pieces can be snapshot into a tab-separated catalogue, and Timing sums elapsed ticks per label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // The plug-in BepInEx creates: binds the settings, applies the patches, holds their rules.
    [BepInPlugin(GUID, "CyveNix", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "CyveNix";
        public const string Version = "0.7.0";
        /// <summary>
        /// Each peer registers a handler under this name and invokes it on the other end, so both
        /// sides must use the same string.
        /// </summary>
        private const string SyncRpc = "CyveNix_Sync";
        private const string Synced = " Synced to players by the config lock.";

        private static ManualLogSource s_log;
        private static ConfigFile s_config;
        private static ConfigEntry<string> s_itemGates;
        private static ConfigEntry<string> s_stationGates;
        private static ConfigEntry<string> s_materials;
        private static ConfigEntry<int> s_maxProfessions;
        private static ConfigEntry<bool> s_catalogOnBoot;

        private void Awake()
        {
            s_log = Logger;
            s_config = Config;
            Magic.Bind(Config);
            s_itemGates = Config.Bind("Gates", "Items", "",
                "Gated recipes (by item) and pieces: 'Prefab:Profession:Level, ...'." + Synced);
            s_stationGates = Config.Bind("Gates", "Stations", "",
                "Gated crafting stations: 'Prefab:Profession:Level, ...'." + Synced);
            s_maxProfessions = Config.Bind("Professions", "MaxProfessions", 2, new ConfigDescription(
                "How many professions a character may take." + Synced,
                new AcceptableValueRange<int>(1, 6)));
            s_materials = Config.Bind("Synergy", "Materials", "",
                "This mod's own materials: 'Prefab, ...'." + Synced);
            s_catalogOnBoot = Config.Bind("General", "CatalogOnBoot", false,
                "A headless server writes its recipes and pieces beside this file at start.");
            // Parsed once before the change handlers are hooked and before the patches are
            // applied, so the rule tables are filled before any patch can read them.
            ParseRules();
            // Only the three string settings need a reparse; MaxProfessions and CatalogOnBoot are
            // read live at each use.
            Config.SettingChanged += (s, e) => { if (e.ChangedSetting == s_itemGates || e.ChangedSetting == s_stationGates || e.ChangedSetting == s_materials) ParseRules(); };
            // Any reload, including the one that ends a server's config lock, rebuilds all rules
            // from the values now in force.
            Config.ConfigReloaded += (s, e) => ParseRules();
            // Applied last, after the rules exist.
            new Harmony(GUID).PatchAll();
        }

        internal static void Warn(string msg) { s_log.LogWarning(msg); }

        internal static void Note(string msg) { s_log.LogInfo(msg); }

        // ------------------------------------------------------------------ professions
        // Each profession is a game skill, whose level is the profession's.
        private static readonly Dictionary<string, Skills.SkillType> s_professions = new Dictionary<string, Skills.SkillType>
        {
            { "Blacksmith", Skills.SkillType.Crafting }, { "Cook", Skills.SkillType.Cooking }, { "Farmer", Skills.SkillType.Farming },
            { "Fisher", Skills.SkillType.Fishing }, { "Miner", Skills.SkillType.Pickaxes }, { "Woodcutter", Skills.SkillType.WoodCutting },
        };

        // ------------------------------------------------------------------- tier gates

        private static readonly Dictionary<string, Gate> s_itemRules = new Dictionary<string, Gate>();
        private static readonly Dictionary<string, Gate> s_stationRules = new Dictionary<string, Gate>();

        // Changes whenever the rules, the levels or the character may have changed.
        internal static int GateGeneration;

        private static void ParseRules()
        {
            ParseGates(s_itemGates, s_itemRules);
            ParseGates(s_stationGates, s_stationRules);
            // Material names are split on commas or semicolons and trimmed; the set is replaced
            // whole rather than edited in place.
            Synergy.s_materials = new HashSet<string>(s_materials.Value.Split(',', ';').Select(m => m.Trim()));
            // Bumped only after both rule tables and the material set are rebuilt, so a reader
            // comparing generations sees the new rules together.
            GateGeneration++;
        }

        // 'Prefab:Profession:Level' entries; one with an unknown profession or no whole level is skipped.
        private static void ParseGates(ConfigEntry<string> setting, Dictionary<string, Gate> rules)
        {
            // Rebuilt from scratch, so an entry removed from the setting no longer gates anything.
            rules.Clear();
            foreach (var part in setting.Value.Split(',', ';'))
            {
                if (part.Trim().Length == 0) continue;
                // For example 'AxeIron:Blacksmith:20' gates AxeIron behind the Crafting skill at
                // 20, while 'AxeIron:Smith:20' (unknown profession, and names are case-sensitive)
                // or 'AxeIron:Blacksmith' (two parts) is skipped with a warning.
                var kv = part.Split(':');
                Skills.SkillType skill;
                int level;
                if (kv.Length != 3 || !s_professions.TryGetValue(kv[1].Trim(), out skill) ||
                    !int.TryParse(kv[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
                {
                    Warn(setting.Definition.Section + "/" + setting.Definition.Key + ": skipped '" + part.Trim() + "'.");
                    continue;
                }
                // A later entry for the same prefab overwrites an earlier one. Who is stored
                // trimmed, so Allowed can index s_professions with it.
                rules[kv[0].Trim()] = new Gate { Who = kv[1].Trim(), Level = level };
            }
        }

        /// <summary>
        /// A null recipe has no gate; a recipe without an item is looked up under '-', the name
        /// Name gives to null.
        /// </summary>
        internal static Gate GateOf(Recipe recipe) { return recipe == null ? null : Rule(s_itemRules, Name(recipe.m_item)); }

        /// <summary>
        /// A null piece is not refused here; Name turns it into '-', which is looked up like any
        /// prefab.
        /// </summary>
        internal static Gate GateOf(Piece piece) { return Rule(s_itemRules, Name(piece)); }

        internal static Gate StationRule(string prefab) { return Rule(s_stationRules, prefab); }

        private static Gate Rule(Dictionary<string, Gate> rules, string prefab)
        {
            Gate g;
            return rules.TryGetValue(prefab, out g) ? g : null;
        }

        internal static bool Allowed(Gate g)
        {
            var p = Player.m_localPlayer;
            // Passes when there is no gate or no local player, such as before a spawn. The float
            // skill level is compared with the whole level, so Crafting 19.5 against a gate of 20
            // fails.
            return g == null || p == null || p.GetSkills().GetSkillLevel(s_professions[g.Who]) >= g.Level;
        }

        internal static string GateText(Gate g)
        {
            return "<color=#ffb347>Needs the " + g.Who + " profession at level " + g.Level + ".</color>";
        }

        // ------------------------------------------------------------- profession limit
        // A profession is taken once its skill is above 0.
        internal static bool AllowRaise(Skills skills, Skills.SkillType skill)
        {
            var p = Player.m_localPlayer;
            if (p == null || skills != p.GetSkills() || !s_professions.ContainsValue(skill) || skills.GetSkillLevel(skill) > 0f) return true;
            if (Taken(skills) < s_maxProfessions.Value) return true;
            p.Message(MessageHud.MessageType.Center, "You already have " + s_maxProfessions.Value + " professions, the most you may take.");
            return false;
        }

        /// <summary>
        /// Counts the profession skills above 0; an untouched skill reads 0 and does not count.
        /// </summary>
        private static int Taken(Skills skills) { return s_professions.Values.Count(s => skills.GetSkillLevel(s) > 0f); }

        /// <summary>
        /// A raise may change a level that gates compare against, so cached gate results are made
        /// stale.
        /// </summary>
        internal static void AfterRaise(Skills skills, Skills.SkillType skill) { GateGeneration++; }

        internal static void OnLocalSpawned(Player player) { GateGeneration++; }

        internal static void RegisterCommand()
        {
            // Constructing the command is what registers it; the object itself is kept nowhere.
            new Terminal.ConsoleCommand("professions", "lists your professions", args =>
            {
                var p = Player.m_localPlayer;
                if (p == null) { args.Context.AddString("No local player."); return; }
                var skills = p.GetSkills();
                foreach (var kv in s_professions)
                {
                    var level = skills.GetSkillLevel(kv.Value);
                    // Each profession prints as, for example, 'Cook (Cooking): 5, taken', or with
                    // no suffix at level 0.
                    args.Context.AddString(kv.Key + " (" + kv.Value + "): " + level + (level > 0f ? ", taken" : ""));
                }
                args.Context.AddString(Taken(skills) + " of " + s_maxProfessions.Value + " professions taken.");
            });
        }

        // ------------------------------------------------------------------ multiplayer
        // Both sides send the mod's version; the server adds its settings (the config lock).

        internal static string s_serverVersion;
        /// <summary>
        /// Filled on the server by OnSync, read when the peer's info arrives, and cleared when the
        /// network goes.
        /// </summary>
        private static readonly Dictionary<ZRpc, string> s_peerVersions = new Dictionary<ZRpc, string>();
        /// <summary>
        /// True only while a client holds the server's values, so OnZNetGone knows to restore the
        /// player's own.
        /// </summary>
        private static bool s_locked;

        internal static void OnNewConnection(ZNet net, ZNetPeer peer)
        {
            // The handler is registered before this side sends, so the other end's message can be
            // received.
            peer.m_rpc.Register<ZPackage>(SyncRpc, (rpc, pkg) => OnSync(net, rpc, pkg));
            var p = new ZPackage();
            p.Write(Version);
            if (net.IsServer())
            {
                // The count comes first, then section, key and value for each setting, which is
                // the order OnSync reads them back in.
                p.Write(s_config.Keys.Count);
                foreach (var d in s_config.Keys)
                {
                    p.Write(d.Section);
                    p.Write(d.Key);
                    p.Write(s_config[d].GetSerializedValue());
                }
            }
            peer.m_rpc.Invoke(SyncRpc, p);
        }

        private static void OnSync(ZNet net, ZRpc rpc, ZPackage pkg)
        {
            var version = pkg.ReadString();
            // The server only records the client's version and ignores anything else in the
            // package.
            if (net.IsServer()) { s_peerVersions[rpc] = version; return; }
            // A client whose version differs keeps the server's version and applies none of its
            // settings; a match clears it to null.
            s_serverVersion = version == Version ? null : version;
            if (s_serverVersion != null) return;
            // The server's values are set but not saved: the player's own file stays as it is.
            s_config.SaveOnConfigSet = false;
            s_locked = true;
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                // C# evaluates arguments left to right, so the section is read before the key.
                var d = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                s_config[d].SetSerializedValue(pkg.ReadString());
            }
        }

        internal static bool Server_AllowPeerInfo(ZNet net, ZRpc rpc)
        {
            // Only the server refuses; on a client this always lets the info through.
            if (!net.IsServer()) return true;
            string version;
            // A peer that never sent a sync leaves version null, so it is refused and logged as
            // 'missing'.
            s_peerVersions.TryGetValue(rpc, out version);
            if (version == Version) return true;
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            Warn("refused a player with CyveNix " + (version ?? "missing") + "; the server runs " + Version + ".");
            return false;
        }

        internal static void OnZNetGone()
        {
            s_peerVersions.Clear();
            if (s_locked)
            {
                s_locked = false;
                // Saving is still off while the file is reread, so restoring each value writes
                // nothing; the file already holds the player's own values.
                s_config.Reload();
                s_config.SaveOnConfigSet = true;
            }
            // Timing totals cover one network session and are logged when it ends.
            Timing.Flush();
        }

        // -------------------------------------------------------------------- catalogue
        // Recipes and pieces as they were defined, captured before anything changed them.

        private static List<string> s_recipeLines = new List<string>();
        private static List<string> s_pieceLines = new List<string>();

        internal static bool CatalogOnBoot { get { return s_catalogOnBoot.Value; } }

        internal static void SnapshotObjectDB(ObjectDB db)
        {
            // Recipes that are null or have no item are left out. A line reads item, station,
            // minimum station level and materials, separated by tabs, for example AxeIron, forge,
            // 2, 'Wood 4 +1, Iron 20 +1'.
            s_recipeLines = db.m_recipes.Where(r => r != null && r.m_item != null).Select(r =>
                Name(r.m_item) + "\t" + Name(r.m_craftingStation) + "\t" + r.m_minStationLevel + "\t" + Materials(r.m_resources, true)).ToList();
        }

        internal static void SnapshotZNetScene(ZNetScene scene)
        {
            // Only prefabs with a Piece are kept. A piece line has no level column and no
            // per-level amounts, and a piece with no station shows '-', for example wood_wall, -,
            // 'Wood 2, Iron 0'.
            s_pieceLines = scene.m_prefabs.Select(go => go.GetComponent<Piece>()).Where(p => p != null).Select(p =>
                Name(p) + "\t" + Name(p.m_craftingStation) + "\t" + Materials(p.m_resources, false)).ToList();
        }

        private static string Name(Component c) { return c == null ? "-" : Utils.GetPrefabName(c.gameObject); }

        private static string Materials(Piece.Requirement[] resources, bool perLevel)
        {
            // Requirements that are null or have no item are skipped; the rest are joined with ',
            // '.
            return string.Join(", ", resources.Where(q => q != null && q.m_resItem != null)
                .Select(q => Name(q.m_resItem) + " " + q.m_amount + (perLevel ? " +" + q.m_amountPerLevel : "")));
        }

        internal static string WriteCatalog()
        {
            // With nothing captured, no file is written and an existing catalogue stays as it was.
            if (s_recipeLines.Count == 0 && s_pieceLines.Count == 0) return "catalog: nothing captured, nothing written.";
            // Written beside the settings file as CyveNix.catalog.txt, replacing any earlier one.
            var path = Path.Combine(Path.GetDirectoryName(s_config.ConfigFilePath), GUID + ".catalog.txt");
            // Recipes come first, then pieces, with no header; recipe lines have four
            // tab-separated fields and piece lines three.
            File.WriteAllLines(path, s_recipeLines.Concat(s_pieceLines).ToArray());
            return "catalog: " + s_recipeLines.Count + " recipes, " + s_pieceLines.Count + " pieces written to " + path + ".";
        }
    }

    // A tier gate: a player passes at Level in the profession Who.
    internal sealed class Gate
    {
        /// <summary>
        /// Always a key of the profession table, since ParseGates stores only known profession
        /// names.
        /// </summary>
        public string Who;
        public int Level;
    }

    // The mod's own materials, by item prefab (Synergy/Materials).
    internal static class Synergy
    {
        /// <summary>
        /// Replaced whole by ParseRules each time the rules are parsed.
        /// </summary>
        internal static HashSet<string> s_materials = new HashSet<string>();

        internal static bool IsOurs(Piece.Requirement req)
        {
            // Matches on the prefab name of the required item, such as 'Essence', not on its
            // display name.
            return req != null && req.m_resItem != null && s_materials.Contains(Utils.GetPrefabName(req.m_resItem.gameObject));
        }
    }

    internal static class Api
    {
        /// <summary>
        /// Logs only the exception's message, with no stack trace.
        /// </summary>
        internal static void Oops(string where, Exception e) { Plugin.Warn(where + ": " + e.Message); }
    }

    // Time spent per label, logged and cleared when the network goes.
    internal static class Timing
    {
        /// <summary>
        /// Index 0 holds the total elapsed timestamp ticks and index 1 the number of calls.
        /// </summary>
        private static readonly Dictionary<string, long[]> s_totals = new Dictionary<string, long[]>();

        /// <summary>
        /// The returned timestamp is meant to be passed back to Add with a label.
        /// </summary>
        internal static long Start() { return Stopwatch.GetTimestamp(); }

        internal static void Add(string label, long start)
        {
            long[] t;
            if (!s_totals.TryGetValue(label, out t)) s_totals[label] = t = new long[2];
            t[0] += Stopwatch.GetTimestamp() - start;
            t[1]++;
        }

        internal static void Flush()
        {
            foreach (var kv in s_totals)
                Plugin.Note("timing: " + kv.Key + " " + kv.Value[0] * 1000 / Stopwatch.Frequency + " ms over " + kv.Value[1] + " calls.");
            // Cleared after logging, so the next session starts from zero.
            s_totals.Clear();
        }
    }
}
