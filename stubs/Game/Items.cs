// Stand-in for the game's items: ItemDrop with its item data, ObjectDB with the item prefabs and
// recipes, Container and Inventory, and the Smelter's conversions.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Writes the item's stack and quality to its object's network record.
    public void Save()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsOwner())
        {
            nview.GetZDO().Set("stack", m_itemData.m_stack);
            nview.GetZDO().Set("quality", m_itemData.m_quality);
        }
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;

        // A copy that shares the item's shared data.
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public static ObjectDB instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    // The recipe that makes an item of the same name.
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }

    public GameObject GetItemPrefab(ItemDrop.SharedData shared)
    {
        return m_items.Find(p => p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == shared.m_name);
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    // Made on first use with the container's size.
    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(m_width, m_height);
        }
        return m_inventory;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height)
    {
        m_slots = width * height;
    }

    public int NrOfItems() => m_inventory.Count;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void RemoveAll()
    {
        m_inventory.Clear();
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return AddItem(item);
    }

    // Fills stacks of the same item up to their maximum, then free slots; adds nothing and
    // answers false when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> same = m_inventory.FindAll(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality);
        int room = (m_slots - m_inventory.Count) * max;
        same.ForEach(i => room += Math.Max(0, max - i.m_stack));
        if (room < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in same)
        {
            int add = Math.Max(0, Math.Min(left, max - stack.m_stack));
            stack.m_stack += add;
            left -= add;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, max);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }
}
