/*
 * Merges nearby item drops of the same kind into one drop while the merge setting is on. A Harmony
 * postfix on ItemDrop.SlowUpdate hands each drop to Run. Run searches the item layer within the
 * configured radius for other drops that this client owns and that have the same item name and
 * quality. It adds each whole stack that fits into this drop, destroys the absorbed drop's network
 * object, and saves the new count once at the end. NView and Save reach ItemDrop's private m_nview
 * and Save, and the item layer mask is looked up once and then reused.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Stacks of the same item lying near each other merge into one physics object,
// so fewer loose drops are left lying around after farming, mining or a fight.
public static class DropMerge
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Radius;	// vanilla: 4

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Item drops", "Merge nearby drops", false,
            "Stacks of the same item lying near each other merge into one drop (fewer objects after farming, mining or a big fight).");
        Radius = c.Bind("Item drops", "Merge radius", 4f,
            new ConfigDescription("Metres within which the same items merge (vanilla: 4).", new AcceptableValueRange<float>(1f, 10f)));
    }

    private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> NView = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
    private static readonly System.Action<ItemDrop> Save = AccessTools.MethodDelegate<System.Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), "Save"));

    [HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
    private static class Merge
    {
        /// <summary>
        /// Runs after each drop's SlowUpdate, so every drop periodically acts as the one that
        /// absorbs its neighbours.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            if (!On.Value)
            {
                return;
            }
            try
            {
                Run(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Zero means the "item" layer has not been looked up yet; Run fills it on its first pass.
    /// </summary>
    private static int itemMask;

    private static void Run(ItemDrop me)
    {
        var nview = NView(me);
        // Both the growing drop and any drop it absorbs must be owned here, so the stack change
        // and the Destroy happen on the owning client.
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
            return;
        }
        if (me.IsPiece())
        {
            return;
        }
        var mine = me.m_itemData;
        int max = mine.m_shared.m_maxStackSize;
        // Stops early for items that cannot stack (max 1), are already full (stack 50 of max 50),
        // or have auto-stacking turned off.
        if (max <= 1 || mine.m_stack >= max || !mine.m_shared.m_autoStack)
        {
            return;	// a full stack has nowhere to grow
        }
        if (itemMask == 0)
        {
            itemMask = LayerMask.GetMask("item");
        }
        bool grew = false;
        foreach (var col in Physics.OverlapSphere(me.transform.position, Radius.Value, itemMask))
        {
            var rb = col.attachedRigidbody;
            if (rb == null)
            {
                continue;
            }
            var other = rb.GetComponent<ItemDrop>();
            // The sphere always contains this drop's own collider, so other == me has to be
            // skipped.
            if (other == null || other == me || other.IsPiece())
            {
                continue;
            }
            var otherView = NView(other);
            if (otherView == null || !otherView.IsValid() || !otherView.IsOwner())
            {
                continue;	// only drops this client owns
            }
            var theirs = other.m_itemData;
            if (!theirs.m_shared.m_autoStack || theirs.m_shared.m_name != mine.m_shared.m_name || theirs.m_quality != mine.m_quality)
            {
                continue;
            }
            // Room is recomputed on every pass because mine.m_stack grows. With max 50 and mine at
            // 30, a stack of 15 fits (room 20) and gives 45; a following stack of 10 then meets
            // room 5 and is skipped.
            int fit = max - mine.m_stack;
            if (fit <= 0)
            {
                break;
            }
            if (theirs.m_stack > fit)
            {
                continue;	// a whole stack or none of it
            }
            mine.m_stack += theirs.m_stack;
            grew = true;
            otherView.Destroy();
        }
        if (grew)
        {
            // Called once after the loop, however many stacks were absorbed.
            Save(me);	// persists the new stack count
        }
    }

}
