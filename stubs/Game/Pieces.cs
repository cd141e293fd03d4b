// Stand-in for the game's building pieces: Piece and its requirements, PieceTable,
// CraftingStation, Switch, and the Incinerator, which burns what its container holds.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture,
        Max,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Level one costs m_amount; each later level costs m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public GameObject m_inUseObject;
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return m_onUse != null && m_onUse(this, user, null);
    }
}

public class Incinerator : MonoBehaviour
{
    public Switch m_incinerateSwitch;
    public Container m_container;
    public float m_effectDelayMin = 1f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<long>("RPC_RequestIncinerate", RPC_RequestIncinerate);
        m_nview.Register("RPC_AnimateLever", RPC_AnimateLever);
        m_nview.Register("RPC_AnimateLeverReturn", RPC_AnimateLeverReturn);
        m_incinerateSwitch.m_onUse = OnIncinerate;
    }

    // Asks the owner to burn the contents.
    private bool OnIncinerate(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        m_nview.InvokeRPC("RPC_RequestIncinerate", player != null ? player.GetPlayerID() : 0L);
        return true;
    }

    private void RPC_RequestIncinerate(long uid, long playerID)
    {
        if (m_nview.IsOwner())
        {
            m_container.GetInventory().RemoveAll();
        }
    }

    // The game swings its own lever model here; this stand-in has none to move.
    private void RPC_AnimateLever(long uid)
    {
    }

    private void RPC_AnimateLeverReturn(long uid)
    {
    }

    // The game ends the burning area effect here; this stand-in makes none.
    private void StopAOE()
    {
    }
}
