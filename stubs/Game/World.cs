// Stand-in for a running game world: one call makes what the plug-in expects once a world has
// loaded. Prefabs are held inactive under one object, as assets are, so their Awake does not run.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the world that the example and the Jotunn replacement look things up in. The helpers
/// Prefab, Item and Craft collect prefabs, items and recipes into static lists, and Create hands
/// those lists to ZNetScene and ObjectDB at its end. Create must run before
/// PieceManager.GetPieceTable or any ObjectDB or ZNetScene lookup can find anything. Calling it
/// again empties the lists and the engine first.
/// </summary>
public static class World
{
    private static GameObject s_assets;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    // Starts from an empty engine and brings up ZNetScene and ObjectDB with the game's items,
    // recipes, smelter, Hammer and pieces.
    public static void Create()
    {
        Engine.Clear();
        s_prefabs.Clear();
        s_items.Clear();
        s_recipes.Clear();
        s_assets = new GameObject("_Assets");
        s_assets.SetActive(false);
        Material lit = new Material(new Shader("Custom/Piece", "_MainTex", "_Color", "_Metallic", "_Glossiness", "_Cull"));
        new Shader("Custom/StaticObject", "_MainTex", "_Color", "_Metallic", "_Glossiness");
        Material puff = new Material(new Shader("Particles/Standard Unlit", "_MainTex", "_Color"));

        ItemDrop wood = Item("Wood", 50);
        ItemDrop stone = Item("Stone", 50);
        ItemDrop resin = Item("Resin", 50);
        ItemDrop feathers = Item("Feathers", 50);
        ItemDrop leather = Item("LeatherScraps", 50);
        ItemDrop bronze = Item("Bronze", 50);
        ItemDrop copperOre = Item("CopperOre", 50);
        ItemDrop copper = Item("Copper", 50);
        Item("TrophyBoar", 20);
        Craft(Item("ArrowWood", 100), 20, false, Req(wood, 8, 0), Req(feathers, 2, 0));
        Craft(Item("SwordBronze", 1), 1, false, Req(bronze, 8, 4), Req(wood, 2, 0), Req(leather, 2, 1));
        Craft(Item("ShieldWood", 1), 1, false, Req(wood, 10, 5), new Piece.Requirement { m_resItem = resin, m_amount = 0, m_amountPerLevel = 4, m_upgraderResource = true });
        Craft(Item("Kindling", 50), 1, true, Req(resin, 3, 0), Req(wood, 5, 0));
        ItemDrop hammer = Item("Hammer", 1);
        Craft(hammer, 1, false, Req(wood, 3, 1), Req(stone, 2, 1));

        GameObject smelter = Prefab("smelter");
        smelter.AddComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = copperOre, m_to = copper });

        GameObject workbench = Prefab("piece_workbench");
        Build(workbench, "Workbench", lit);
        workbench.AddComponent<CraftingStation>();

        GameObject incinerator = Prefab("piece_incinerator");
        incinerator.layer = 10;
        Piece piece = Build(incinerator, "Incinerator", lit);
        piece.m_icon = new Sprite { name = "incinerator_icon" };
        piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
        piece.m_resources = new[] { Req(stone, 20, 0), Req(copper, 4, 0), new Piece.Requirement { m_amount = 1 } };
        incinerator.AddComponent<ZNetView>();
        Container container = incinerator.AddComponent<Container>();
        container.m_name = "Incinerator";
        GameObject lever = new GameObject("Switch");
        lever.transform.SetParent(incinerator.transform, false);
        lever.transform.localPosition = new Vector3(0.9f, 1f, 0.6f);
        lever.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.6f, 0.2f);
        Incinerator burner = incinerator.AddComponent<Incinerator>();
        burner.m_container = container;
        burner.m_incinerateSwitch = lever.AddComponent<Switch>();

        GameObject wheel = Prefab("piece_spinningwheel");
        Build(wheel, "Spinning wheel", lit);
        GameObject smoke = new GameObject("smoke_inuse");
        smoke.transform.SetParent(wheel.transform, false);
        smoke.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        smoke.AddComponent<ParticleSystem>();
        smoke.AddComponent<ParticleSystemRenderer>().sharedMaterial = puff;
        wheel.AddComponent<CraftingStation>().m_inUseObject = smoke;

        GameObject table = Prefab("_HammerPieceTable");
        table.AddComponent<PieceTable>().m_pieces.AddRange(new[] { workbench, incinerator, wheel });
        hammer.m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();

        GameObject scene = new GameObject("_NetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(s_prefabs);
        ObjectDB db = scene.AddComponent<ObjectDB>();
        db.m_items.AddRange(s_items);
        db.m_recipes.AddRange(s_recipes);
        scene.SetActive(true);
    }

    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(s_assets.transform, false);
        s_prefabs.Add(prefab);
        return prefab;
    }

    private static ItemDrop Item(string name, int maxStack)
    {
        GameObject prefab = Prefab(name);
        s_items.Add(prefab);
        prefab.AddComponent<ZNetView>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        return drop;
    }

    private static Piece.Requirement Req(ItemDrop item, int amount, int perLevel)
    {
        return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };
    }

    private static void Craft(ItemDrop item, int amount, bool onlyOne, params Piece.Requirement[] resources)
    {
        s_recipes.Add(new Recipe { m_item = item, m_amount = amount, m_requireOnlyOneIngredient = onlyOne, m_resources = resources });
    }

    // A piece whose building is a 2 m box drawn with the given material.
    private static Piece Build(GameObject prefab, string name, Material material)
    {
        Mesh box = new Mesh { name = name };
        box.vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 2f, 1f) };
        prefab.AddComponent<MeshFilter>().sharedMesh = box;
        prefab.AddComponent<MeshRenderer>().sharedMaterial = material;
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_description = "The game's " + name.ToLowerInvariant() + ".";
        return piece;
    }
}
