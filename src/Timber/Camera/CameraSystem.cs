/*
 * Holds three pieces of camera-mode support. MagpiePickup wraps a pickup contract resolved from
 * the Cyribex capability registry. PadToggle detects a gamepad button chord read from a config
 * string, and DemisterAge exposes the unpatched StatusEffect update. A MagpiePickup is only built
 * through Resolve, and each later Wanted or TryTake call re-checks Current against the session,
 * world, network and player captured at construction. PadToggle keeps its parsed chord in static
 * fields and reparses only when the config text changes.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Timber.Camera;

internal sealed class MagpiePickup
{
    private readonly Func<Player, ItemDrop, bool> wanted;
    private readonly Func<Player, ItemDrop, bool> take;
    private readonly Player player;
    private readonly ZNet network;
    /// <summary>
    /// The generation, world id and session id are captured once, so a pickup built in one session
    /// or world stops being Current in the next.
    /// </summary>
    private readonly long generation;
    private readonly long world;
    private readonly string session;

    internal float Radius { get; private set; }

    private MagpiePickup(Player player,
        Tuple<Func<object, float>, Func<object, object, bool>, Func<object, object, bool>> contract)
    {
        this.player = player;
        wanted = contract.Item2;
        take = contract.Item3;
        network = ZNet.instance;
        var snapshot = ZalraRia.Cyribex.Crucible.Plugin.Session;
        generation = snapshot.Generation;
        world = snapshot.WorldId;
        session = snapshot.SessionId;
    }

    /// <summary>
    /// True only while every condition holds together. A world id of zero counts as not current,
    /// and the network and player must be the very instances captured at construction, not merely
    /// equal ones.
    /// </summary>
    internal bool Current =>
        ZalraRia.Cyribex.Crucible.Plugin.IsReady
        && ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
        && world != 0
        && ZalraRia.Cyribex.Crucible.Plugin.Session.Generation == generation
        && ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId == world
        && ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId == session
        && network != null
        && ReferenceEquals(network, ZNet.instance)
        && ZNet.m_world != null
        && network.GetWorldUID() == world
        && player != null
        && ReferenceEquals(player, Player.m_localPlayer)
        && player.m_nview != null
        && player.m_nview.IsValid()
        && player.m_nview.IsOwner()
        && CameraState.IsOut(player)
        && CameraSettings.CameraPickup.Value
        && Player.m_enableAutoPickup
        && !player.IsDead()
        && !player.IsTeleporting();

    /// <summary>
    /// Returns null rather than throwing on every failure path: plugin not ready, contract missing
    /// or holding a null delegate, state not current, a NaN, infinite, zero or negative radius, or
    /// any exception. A radius of 0 gives null, while 2.5 gives a pickup with Radius 2.5.
    /// </summary>
    internal static MagpiePickup Resolve(Player player)
    {
        try
        {
            Tuple<Func<object, float>, Func<object, object, bool>, Func<object, object, bool>> contract;
            if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady ||
                !ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<
                    Tuple<Func<object, float>, Func<object, object, bool>, Func<object, object, bool>>>(
                    "cyribex.pickup", new Version(1, 0), out contract) ||
                contract == null || contract.Item1 == null || contract.Item2 == null || contract.Item3 == null)
                return null;
            var pickup = new MagpiePickup(player, contract);
            if (!pickup.Current) return null;
            var range = contract.Item1.Invoke(player);
            if (float.IsNaN(range) || float.IsInfinity(range) || range <= 0f) return null;
            pickup.Radius = range;
            return pickup;
        }
        catch
        {
            return null;
        }
    }

    internal bool Wanted(ItemDrop item)
    {
        try
        {
            // Current is checked again after the filter runs, so a session or player change made
            // during the callback still yields false.
            return Current && wanted(player, item) && Current;
        }
        catch
        {
            return false;
        }
    }

    internal bool TryTake(ItemDrop item)
    {
        try
        {
            return Current && take(player, item);
        }
        catch
        {
            return false;
        }
    }
}

public static class PadToggle
{
    private static string parsedFrom = null;
    private static string[] buttons = new string[0];

    public static bool Pressed()
    {
        if (!ZalraRia.Cyribex.Crucible.CyribexInput.Allows(ZalraRia.Cyribex.Crucible.InputContext.Gameplay) ||
            !ZalraRia.Cyribex.Crucible.CyribexInput.GamepadActive)
            return false;
        var chord = Buttons();
        // The last name must go down this frame and each earlier one must already be held. For the
        // text "X + Y", Y must be pressed while X is held, and empty text never fires.
        if (chord.Length == 0 || !ZInput.GetButtonDown(chord[chord.Length - 1])) return false;
        for (var index = 0; index < chord.Length - 1; index++)
            if (!ZInput.GetButton(chord[index])) return false;
        return true;
    }

    private static string[] Buttons()
    {
        // The first call always parses, since text is never null here while parsedFrom starts as
        // null.
        var text = CameraPrefs.GamepadToggle.Value ?? "";
        if (text == parsedFrom) return buttons;
        parsedFrom = text;
        buttons = text.Split('+').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
        return buttons;
    }
}

[HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect))]
internal static class DemisterAge
{
    /// <summary>
    /// Calling this runs the base StatusEffect update on the given instance, bypassing any override
    /// or patch on it.
    /// </summary>
    [HarmonyReversePatch]
    internal static void Update(StatusEffect instance, float dt)
    {
        // Body is replaced by Harmony with the original StatusEffect.UpdateStatusEffect.
    }
}
