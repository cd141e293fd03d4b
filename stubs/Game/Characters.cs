// Stand-in for the game's characters: Character, Humanoid and Player, with the player's known
// recipes, and MessageHud, which shows a message as a console line.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine("[MessageHud " + type + "] " + text);
    }
}

public class Character : MonoBehaviour
{
    public virtual void Message(MessageHud.MessageType type, string msg)
    {
        MessageHud.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    private static long s_nextPlayerID = 1L;

    // The player this machine plays, once spawned.
    public static Player m_localPlayer;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private long m_playerID;

    private void Awake()
    {
        m_playerID = s_nextPlayerID++;
    }

    public long GetPlayerID() => m_playerID;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownPiece(Piece piece)
    {
        m_knownRecipes.Add(piece.m_name);
    }

    // The game rebuilds the build menu from the known pieces here; this stand-in has no menu.
    private void UpdateAvailablePiecesList()
    {
    }
}
