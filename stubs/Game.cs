// Stand-in for the game's classes: the members the mod calls or patches, with the game's names
// and signatures, doing the game's plain part. No inventory; the network is a loopback.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { return gameObject.name.Replace("(Clone)", ""); }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType { None, Helmet, Chest, Legs, Shoulder }

        public class SharedData
        {
            public string m_name = "", m_dlc = "";
            public int m_maxQuality = 1;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_armor, m_armorPerLevel;
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
}

public class Piece : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Axes, Bows, WoodCutting, Pickaxes, Crafting, Cooking, Farming, Fishing, ElementalMagic, BloodMagic }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) { return m_levels.TryGetValue(skillType, out var level) ? level : 0f; }

    /// <summary>
    /// The factor is added straight to the level here; in the game it feeds an accumulator that
    /// raises the level in steps.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f) { m_levels[skillType] = GetSkillLevel(skillType) + factor; }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public enum RequirementMode { CanBuild }

    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private Skills m_skills;

    private void Awake() { m_skills = gameObject.AddComponent<Skills>(); }

    public Skills GetSkills() { return m_skills; }

    /// <summary>
    /// Does nothing here, whereas the game's OnSpawned does the player's spawn setup.
    /// </summary>
    public void OnSpawned() { }

    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine("[" + type + "] " + msg); }

    private bool KnowStationLevel(string name, int level) { return m_knownStations.TryGetValue(name, out var known) && known >= level; }

    // With discover, whether its station (at the level) and every material are known.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // Without discover this always passes, since there is no inventory here; the game then
        // checks the player's items.
        if (!discover) return true;
        if (recipe.m_craftingStation != null && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel)) return false;
        foreach (var r in recipe.m_resources)
            if (r.m_resItem != null && !m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)) return false;
        return true;
    }

    /// <summary>
    /// Always true here for every piece, whereas the game checks the piece's materials and station
    /// in this mode.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) { return true; }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (HaveRequirements(recipe, true, 1)) available.Add(recipe);
    }

    private bool Interact(GameObject go, bool hold, bool alt) { return go.GetComponentInParent<CraftingStation>() != null; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }
}

public class ZoneSystem : MonoBehaviour
{
    private void Start() { }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_recipeDecription = new TMP_Text();
    private RecipeDataPair m_selectedRecipe;
    private bool m_upgradeTab;

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe) { Recipe = recipe; }
        public Recipe Recipe { get; }
    }

    private void Awake() { instance = this; }

    public bool InCraftTab() { return !m_upgradeTab; }

    public void OnTabUpgradePressed() { m_upgradeTab = true; }

    public void SetRecipe(Recipe recipe) { m_selectedRecipe = new RecipeDataPair(recipe); }

    private void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe.Recipe;
        if (recipe != null) m_recipeDecription.text = recipe.m_item.m_itemData.m_shared.m_name;
    }
}

public class Hud : MonoBehaviour
{
    public TMP_Text m_pieceDescription = new TMP_Text();

    private void SetupPieceInfo(Piece piece) { if (piece != null) m_pieceDescription.text = piece.name; }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public TMP_Text m_connectionFailedError = new TMP_Text();

    private void Awake() { instance = this; }

    internal void ShowConnectError() { m_connectionFailedError.text = ZNet.GetConnectionStatus().ToString(); }
}

// The console: InitTerminal adds the game's own commands (none here).
public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleEvent> commands = new Dictionary<string, ConsoleEvent>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action) { commands[command] = action; }
    }

    private void Awake() { InitTerminal(); }

    private static void InitTerminal() { }

    // A line typed in chat starts with '/'.
    public void TryRunCommand(string text)
    {
        var name = text.Trim().TrimStart('/').Split(' ')[0];
        if (commands.TryGetValue(name, out var command)) command(new ConsoleEventArgs { Context = this });
        else AddString("Unknown command: " + name);
    }

    public void AddString(string text) { Console.WriteLine(text); }
}

public class ZPackage
{
    private readonly List<object> m_data = new List<object>();
    private int m_read;

    public void Write(string data) { m_data.Add(data); }
    public void Write(int data) { m_data.Add(data); }
    public string ReadString() { return (string)m_data[m_read++]; }
    public int ReadInt() { return (int)m_data[m_read++]; }
}

// One end of a loopback connection: Invoke runs the other end's handler of that name, if any.
public class ZRpc
{
    private ZRpc m_other;
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new Dictionary<string, Action<ZRpc, object>>();

    public static ZRpc[] Pair()
    {
        var a = new ZRpc();
        var b = new ZRpc { m_other = a };
        a.m_other = b;
        return new[] { a, b };
    }

    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = (rpc, arg) => f(rpc, (T)arg); }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_other.m_functions.TryGetValue(method, out var f)) f(m_other, parameters[0]);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, ErrorVersion }

    private static ConnectionStatus m_connectionStatus;
    public bool m_isServer;

    private void OnDestroy() { }

    public bool IsServer() { return m_isServer; }

    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    private void OnNewConnection(ZNetPeer peer)
    {
        if (m_isServer) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        else peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    // The server's answer lets the player in.
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) { rpc.Invoke("PeerInfo", new ZPackage()); }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        if (FejdStartup.instance != null) FejdStartup.instance.ShowConnectError();
    }
}
