/*
 * Checks a configured keyboard shortcut once per frame; a shortcut with no main key never fires.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

// A shortcut counts as pressed when its main key goes down while all its modifiers are held.
public static class Keys
{
    public static bool Down(KeyboardShortcut k) =>
        k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
}
