using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>Hotkeys that don't mind extra modifier keys being held.</summary>
public static class Keys
{
    public static bool Down(KeyboardShortcut k)
        => k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
}
