// The host's part: BepInEx loads the mod, the game builds and wakes its items, recipes and
// pieces, a local player spawns, and each line of standard input runs as a console command.
using System;
using BepInEx.Bootstrap;
using UnityEngine;
using static Skills;

public static class Program
{
    public static Terminal Console_;

    /// <summary>
    /// Creates an item prefab and adds it to the database under the display name '$item_' plus its
    /// object name. Per-level fire is an eighth of the base, so fire 40 gives 5 per level and 24
    /// gives 3.
    /// </summary>
    private static ItemDrop Item(ObjectDB db, string name, SkillType skill = SkillType.None, float fire = 0f, int maxQuality = 1)
    {
        var item = new GameObject(name).AddComponent<ItemDrop>();
        db.m_items.Add(item.gameObject);
        var shared = item.m_itemData.m_shared;
        shared.m_name = "$item_" + name;
        shared.m_skillType = skill;
        shared.m_damages.m_fire = fire;
        shared.m_damagesPerLevel.m_fire = fire / 8f;
        shared.m_maxQuality = maxQuality;
        return item;
    }

    private static Piece.Requirement[] Needs(ItemDrop a, int amountA, ItemDrop b, int amountB)
    {
        return new[] { new Piece.Requirement { m_resItem = a, m_amount = amountA }, new Piece.Requirement { m_resItem = b, m_amount = amountB } };
    }

    public static void Start()
    {
        // Runs first, so every plug-in's Awake has bound its settings and applied its patches
        // before any game component below wakes.
        Chainloader.Start();
        var main = new GameObject("_GameMain");
        // Kept inactive so the ObjectDB and ZNetScene added to it do not run Awake until it is
        // activated below, after their items, recipes and prefabs are filled in.
        main.SetActive(false);
        var db = main.AddComponent<ObjectDB>();
        var scene = main.AddComponent<ZNetScene>();
        ItemDrop wood = Item(db, "Wood"), iron = Item(db, "Iron"), essence = Item(db, "Essence");
        var staff = Item(db, "StaffEmber", SkillType.ElementalMagic, 40f).m_itemData.m_shared;
        var helmet = Item(db, "HelmetIron").m_itemData.m_shared;
        helmet.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
        helmet.m_armor = 10f;
        var forge = new GameObject("forge").AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        scene.m_prefabs.Add(forge.gameObject);
        scene.m_prefabs.Add(new GameObject("wood_wall"));
        forge.gameObject.AddComponent<Piece>().m_resources = Needs(wood, 10, iron, 4);
        // Index 1 is the wood_wall added just above; its Iron requirement is 0.
        scene.m_prefabs[1].AddComponent<Piece>().m_resources = Needs(wood, 2, iron, 0);
        // Only AxeIron sets a minimum station level, 2; the other recipes keep Recipe's default.
        db.m_recipes.Add(new Recipe { m_item = Item(db, "AxeIron", SkillType.Axes, 8f), m_craftingStation = forge, m_minStationLevel = 2, m_resources = Needs(wood, 4, iron, 20) });
        db.m_recipes.Add(new Recipe { m_item = Item(db, "StaffBlight", SkillType.BloodMagic, 24f, 4), m_craftingStation = forge, m_resources = Needs(essence, 5, wood, 2) });
        db.m_recipes.Add(new Recipe { m_item = Item(db, "BowLoot", SkillType.Bows, 0f, 4), m_craftingStation = forge, m_resources = Needs(essence, 3, wood, 0) });
        // Activation wakes the database and the scene, with the full data already in place.
        main.SetActive(true);
        new GameObject("_Zone").AddComponent<ZoneSystem>();
        // Read after the activation above, so it prints the fire value as it stands after
        // everything that ran on waking.
        Console.WriteLine("StaffEmber fire damage: " + staff.m_damages.m_fire);
        new GameObject("_GUI").AddComponent<InventoryGui>();
        // Set before OnSpawned, so code that reads Player.m_localPlayer during the spawn finds
        // this player.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.OnSpawned();
        Console_ = new GameObject("Console").AddComponent<Terminal>();
    }

    private static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null) Console_.TryRunCommand(line);
    }
}
