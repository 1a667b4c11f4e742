/*
 * Tests drive the plug-in through the example host, which loads it once in the static constructor.
 * Each instance constructor then puts back the default config file and gives the test a fresh
 * local player. Helpers reach private fields and methods through Harmony's Traverse. Console
 * output is captured, because player messages appear there as "[Center] …" lines. Most tests
 * change settings through Set and then check item data, requirement checks, GUI text or RPC
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Skills;

// The example's host loads the plug-in once and builds its world; the tests run one at a time.
public class PluginTests
{
    /// <summary>
    /// The static constructor deletes this file before Program.Start, so the plug-in writes a fresh
    /// one holding only defaults. Defaults is read after Start, so it captures that freshly written
    /// text.
    /// </summary>
    private const string CfgPath = "BepInEx/config/CyveNix.cfg";
    private static readonly ConfigFile Cfg;
    private static readonly string Defaults;

    static PluginTests()
    {
        if (File.Exists(CfgPath)) File.Delete(CfgPath);
        Program.Start();
        Cfg = Chainloader.ManagerObject.GetComponent<BaseUnityPlugin>().Config;
        Defaults = File.ReadAllText(CfgPath);
    }

    // Each test starts from the default settings and a new local player.
    public PluginTests()
    {
        // Reload reads the values from the file, so writing Defaults back first undoes any setting
        // an earlier test changed through Set.
        File.WriteAllText(CfgPath, Defaults);
        Cfg.Reload();
        // A new Player per test means skill levels, taken professions and known materials never
        // carry over between tests.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    private static Player Me => Player.m_localPlayer;
    private static Skills Skills => Me.GetSkills();
    /// <summary>
    /// Index 1 is taken to be the wall piece. Index 0 serves as the forge in the station test.
    /// </summary>
    private static Piece Wall => ZNetScene.instance.m_prefabs[1].GetComponent<Piece>();
    /// <summary>
    /// BoxedValue casts to the entry's own type, so the value must match it exactly, e.g. 1.5f
    /// rather than 1.5 for DamageMultiplier.
    /// </summary>
    private static void Set(string section, string key, object value) { Cfg[new ConfigDefinition(section, key)].BoxedValue = value; }
    private static T Call<T>(object on, string method, params object[] args) { return Traverse.Create(on).Method(method, args).GetValue<T>(); }
    private static ItemDrop.ItemData.SharedData Item(string name) { return ObjectDB.instance.m_items.Find(go => go.name == name).GetComponent<ItemDrop>().m_itemData.m_shared; }
    private static float Fire(string item) { return Item(item).m_damages.m_fire; }
    private static Recipe RecipeOf(string item) { return ObjectDB.instance.m_recipes.Find(r => r.m_item.name == item); }
    private static bool Has(string item, bool discover = false) { return Me.HaveRequirements(RecipeOf(item), discover, 1); }

    private static void Know(int forgeLevel, params string[] materials)
    {
        // Materials are added and never cleared, while the forge level is overwritten. After
        // Know(1, "$item_Wood") and then Know(0), Wood stays known and only the forge drops to 0.
        Traverse.Create(Me).Field<HashSet<string>>("m_knownMaterial").Value.UnionWith(materials);
        Traverse.Create(Me).Field<Dictionary<string, int>>("m_knownStations").Value["$piece_forge"] = forgeLevel;
    }

    private static string Output(Action action)
    {
        var was = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        action();
        Console.SetOut(was);
        return w.ToString();
    }

    [Fact]
    public void Start_LoadsThePluginWithItsConfigAndRunsCommands()
    {
        Assert.Contains("DamageMultiplier = 0.8", Defaults);
        Assert.Contains("professions taken", Output(() => Program.Console_.TryRunCommand("professions")));
    }

    [Fact]
    public void Magic_MultiplierAndOverridesScaleFromTheBaseValues()
    {
        Assert.Equal(new[] { 32f, 4f, 8f }, new[] { Fire("StaffEmber"), Item("StaffEmber").m_damagesPerLevel.m_fire, Fire("AxeIron") });
        Set("Magic", "Overrides", "Staff*:3, StaffEmber:0.5; HelmetIron:1.5, Bad:x");
        // The exact name wins over the wildcard and replaces the multiplier rather than stacking
        // with it: 40 × 0.5 = 20, not 16. HelmetIron's armor goes from 10 to 15 (× 1.5), and
        // "Bad:x" is ignored. Commas and semicolons both separate entries.
        Assert.Equal(new[] { 20f, 72f, 15f }, new[] { Fire("StaffEmber"), Fire("StaffBlight"), Item("HelmetIron").m_armor });
        Set("Magic", "Overrides", "");
        // Clearing the overrides gives 10 again, so values are rebuilt from the base data rather
        // than from the last scaled values.
        Assert.Equal(10f, Item("HelmetIron").m_armor);
    }

    [Fact]
    public void Gates_RecipeNeedsTheLevelOfTheLocalPlayerOnlyAndBadEntriesAreSkipped()
    {
        // An entry whose level is not a number is reported and skipped, while the valid entries
        // around it still apply.
        Assert.Contains("Gates/Items: skipped 'StaffBlight:Cook:x'", Output(() => Set("Gates", "Items", "StaffBlight:Wizard:5, StaffBlight:Cook:x, AxeIron:Blacksmith:20")));
        Assert.True(Has("StaffBlight"));
        Assert.False(Has("AxeIron"));
        // A second player passes the AxeIron gate at level 0, because only the local player's
        // levels are checked.
        Assert.True(new GameObject("Other").AddComponent<Player>().HaveRequirements(RecipeOf("AxeIron"), false, 1));
        // Blacksmith is met through the Crafting skill: 20 reaches the level of 20.
        Skills.RaiseSkill(SkillType.Crafting, 20f);
        Assert.True(Has("AxeIron"));
    }

    [Fact]
    public void Gates_PieceNeedsTheLevelToBuild()
    {
        Set("Gates", "Items", "wood_wall:Woodcutter:5");
        Assert.False(Me.HaveRequirements(Wall, Player.RequirementMode.CanBuild));
        // Woodcutter is met through the WoodCutting skill.
        Skills.RaiseSkill(SkillType.WoodCutting, 5f);
        Assert.True(Me.HaveRequirements(Wall, Player.RequirementMode.CanBuild));
    }

    [Fact]
    public void Gates_StationRefusesItsUseBelowTheLevel()
    {
        Set("Gates", "Stations", "forge:Blacksmith:20");
        var part = new GameObject("forge_fire");
        // The part is a child of prefab 0, so the station and its gate must be found through the
        // parent chain.
        part.transform.parent = ZNetScene.instance.m_prefabs[0].transform;
        // The refusal message is printed first, then the False that Interact returned.
        Assert.Equal("[Center] Only a Blacksmith of level 20 can use this.\nFalse\n", Output(() => Console.WriteLine(Call<bool>(Me, "Interact", part, false, false))));
        Skills.RaiseSkill(SkillType.Crafting, 20f);
        Assert.True(Call<bool>(Me, "Interact", part, false, false));
    }

    [Fact]
    public void Gates_TextIsShownOnceInTheRecipePanelAndBuildTooltip()
    {
        Set("Gates", "Items", "AxeIron:Blacksmith:20, wood_wall:Woodcutter:5");
        var gui = InventoryGui.instance;
        var hud = new GameObject("Hud").AddComponent<Hud>();
        gui.SetRecipe(RecipeOf("AxeIron"));
        // Running UpdateRecipe twice checks that the gate line is not appended a second time.
        for (int i = 0; i < 2; i++) Call<object>(gui, "UpdateRecipe", Me, 0f);
        Call<object>(hud, "SetupPieceInfo", Wall);
        Assert.Equal("$item_AxeIron\n\n<color=#ffb347>Needs the Blacksmith profession at level 20.</color>", gui.m_recipeDecription.text);
        Assert.Equal("wood_wall\n<color=#ffb347>Needs the Woodcutter profession at level 5.</color>", hud.m_pieceDescription.text);
        Skills.RaiseSkill(SkillType.Crafting, 20f);
        Call<object>(gui, "UpdateRecipe", Me, 0f);
        // Once the level is reached, the gate line is removed and only the item's own description
        // is left.
        Assert.Equal("$item_AxeIron", gui.m_recipeDecription.text);
    }

    [Fact]
    public void Professions_ARaiseBeyondTheLimitIsRefused()
    {
        // Without an amount, RaiseSkill adds 1. Crafting and Cooking take both profession slots,
        // so Farming is refused and stays at 0.
        Skills.RaiseSkill(SkillType.Crafting);
        Skills.RaiseSkill(SkillType.Cooking);
        Assert.Contains("[Center] You already have 2 professions", Output(() => Skills.RaiseSkill(SkillType.Farming)));
        // Raising a profession already taken is allowed (Crafting reaches 2). Swords is not a
        // profession, so the limit does not apply and it reaches 1.
        Skills.RaiseSkill(SkillType.Crafting);
        Skills.RaiseSkill(SkillType.Swords);
        Assert.Equal(new[] { 0f, 2f, 1f }, new[] { Skills.GetSkillLevel(SkillType.Farming), Skills.GetSkillLevel(SkillType.Crafting), Skills.GetSkillLevel(SkillType.Swords) });
    }

    [Fact]
    public void Professions_CommandShowsTheLevels()
    {
        Skills.RaiseSkill(SkillType.Fishing, 3f);
        var shown = Output(() => Program.Console_.TryRunCommand("/professions"));
        Assert.Contains("Farmer (Farming): 0\nFisher (Fishing): 3, taken\n", shown);
        Assert.Contains("1 of 2 professions taken.", shown);
    }

    [Fact]
    public void Discovery_OurRecipeIsKnownByItsOtherMaterials()
    {
        // With Essence listed, StaffBlight counts as discovered only when its other material,
        // Wood, is known and the forge is at level 1 or more. AxeIron stays undiscovered.
        Set("Synergy", "Materials", "Essence");
        Know(1);
        Assert.False(Has("StaffBlight", true));
        Know(1, "$item_Wood");
        Assert.True(Has("StaffBlight", true));
        Assert.False(Has("AxeIron", true));
        Know(0);
        Assert.False(Has("StaffBlight", true));
        Know(1);
        // A non-empty DLC string hides the recipe. The item data is shared by every test, so it is
        // reset to empty at the end.
        Item("StaffBlight").m_dlc = "DLC";
        Assert.False(Has("StaffBlight", true));
        Item("StaffBlight").m_dlc = "";
    }

    [Fact]
    public void Discovery_LootOnlyRecipesAreLeftOutOfTheCraftTab()
    {
        Set("Synergy", "Materials", "Essence");
        Know(1, "$item_Wood");
        var available = new List<Recipe>();
        Me.GetAvailableRecipes(ref available);
        Assert.Equal(new[] { RecipeOf("StaffBlight") }, available);
        // The loot-only BowLoot recipe is absent from the craft tab but listed once the upgrade
        // tab is selected.
        InventoryGui.instance.OnTabUpgradePressed();
        Me.GetAvailableRecipes(ref available);
        Assert.Contains(RecipeOf("BowLoot"), available);
    }

    // A network on the first end of a loopback connection, the test on the other.
    private static ZNet Connect(bool server, ZRpc[] ends)
    {
        // The peer sits on ends[0]. The test plays the remote side by invoking and registering on
        // ends[1].
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_isServer = server;
        Call<object>(net, "OnNewConnection", new ZNetPeer(ends[0]));
        return net;
    }

    private static ZPackage Sync(string version)
    {
        var pkg = new ZPackage();
        pkg.Write(version);
        return pkg;
    }

    [Fact]
    public void Multiplayer_ServerLetsInOnlyPlayersOfItsVersion()
    {
        var ends = ZRpc.Pair();
        var answers = new List<string>();
        ends[1].Register<int>("Error", (rpc, e) => answers.Add(((ZNet.ConnectionStatus)e).ToString()));
        ends[1].Register<ZPackage>("PeerInfo", (rpc, pkg) => answers.Add("welcome"));
        Connect(true, ends);
        foreach (var version in new[] { "0.6.0", "0.7.0" })
        {
            ends[1].Invoke("CyveNix_Sync", Sync(version));
            ends[1].Invoke("PeerInfo", new ZPackage());
        }
        Assert.Equal(new[] { "ErrorVersion", "welcome" }, answers);
    }

    [Fact]
    public void Multiplayer_ConnectErrorNamesTheServersVersion()
    {
        var menu = new GameObject("Menu").AddComponent<FejdStartup>();
        var ends = ZRpc.Pair();
        Connect(false, ends);
        // The server's version has to arrive before the Error status for the menu text to name
        // 0.8.0.
        ends[1].Invoke("CyveNix_Sync", Sync("0.8.0"));
        ends[1].Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        Assert.StartsWith("ErrorVersion\n\n<color=orange>CyveNix: the server runs 0.8.0, you have 0.7.0.", menu.m_connectionFailedError.text);
    }

    [Fact]
    public void Multiplayer_ClientTakesTheServersSettingsUntilTheNetworkGoes()
    {
        Set("Magic", "DamageMultiplier", 1.5f);
        ZPackage sent = null;
        var toServer = ZRpc.Pair();
        toServer[1].Register<ZPackage>("CyveNix_Sync", (rpc, pkg) => sent = pkg);
        // The server sends its sync package when the connection opens, so sent carries the
        // multiplier of 1.5 that was set at that moment.
        Connect(true, toServer);
        Set("Magic", "DamageMultiplier", 0.8f);
        var ends = ZRpc.Pair();
        var client = Connect(false, ends);
        ends[1].Invoke("CyveNix_Sync", sent);
        // The client applies the server's 1.5 to the base 40, giving 60. The file still says 0.8,
        // so the server's settings are never saved locally.
        Assert.Equal(60f, Fire("StaffEmber"));
        Assert.Contains("DamageMultiplier = 0.8", File.ReadAllText(CfgPath));
        Call<object>(client, "OnDestroy");
        // Destroying the network restores the local 0.8, giving 32 again.
        Assert.Equal(32f, Fire("StaffEmber"));
    }

    private static void HeadlessExample()
    {
        // A separate headless process runs the example, because the catalog is written only when
        // -nographics is on the command line.
        var p = Process.Start(new ProcessStartInfo("dotnet", "example.dll -nographics") { RedirectStandardInput = true });
        p.StandardInput.Close();
        p.WaitForExit();
    }

    [Fact]
    public void Catalog_IsWrittenAtStartOnlyHeadlessAndWhenSet()
    {
        const string catalog = "BepInEx/config/CyveNix.catalog.txt";
        File.Delete(catalog);
        // This first headless run sees CatalogOnBoot off, so it must leave no file behind.
        HeadlessExample();
        Set("General", "CatalogOnBoot", true);
        // A ZoneSystem started in this process, which has graphics, must not write the catalog
        // even with the setting on.
        new GameObject("Zone").AddComponent<ZoneSystem>();
        Assert.False(File.Exists(catalog));
        HeadlessExample();
        var lines = File.ReadAllLines(catalog);
        // Each line is tab-separated; the piece line has one field fewer than the item line.
        Assert.Contains("AxeIron\tforge\t2\tWood 4 +1, Iron 20 +1", lines);
        Assert.Contains("wood_wall\t-\tWood 2, Iron 0", lines);
    }
}
