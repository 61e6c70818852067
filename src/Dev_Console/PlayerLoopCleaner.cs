/*
 * Strips a fixed set of engine systems from Unity's player loop once, after assemblies load and
 * before the first scene loads, so they no longer run each frame. CleanPlayerLoop takes the
 * current loop, walks its tree removing every node whose type is in the set, then installs the
 * edited tree.
 */
using RuntimeInitializeLoadType = UnityEngine.RuntimeInitializeLoadType;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

internal static class PlayerLoopCleaner
{
    /// <summary>
    /// Nodes are matched by exact Type, so only these are removed. The set covers XR, physics,
    /// analytics, web request, input manager, Kinect, ARCore, tilemap, wind, mouse event and
    /// network manager updates.
    /// </summary>
    static HashSet<Type> SystemsToRemove()
    {
        HashSet<Type> toRemove = new();

        toRemove.Add(typeof(Initialization.XREarlyUpdate));
        toRemove.Add(typeof(EarlyUpdate.AnalyticsCoreStatsUpdate));
        toRemove.Add(typeof(EarlyUpdate.UnityWebRequestUpdate));
        toRemove.Add(typeof(EarlyUpdate.XRUpdate));
        toRemove.Add(typeof(EarlyUpdate.UpdateInputManager));
        toRemove.Add(typeof(EarlyUpdate.UpdateKinect));
        toRemove.Add(typeof(EarlyUpdate.ARCoreUpdate));
        toRemove.Add(typeof(EarlyUpdate.TilemapRendererEarlyUpdate));
        toRemove.Add(typeof(PreUpdate.PhysicsUpdate));
        toRemove.Add(typeof(PreUpdate.WindUpdate));
        toRemove.Add(typeof(PreUpdate.SendMouseEvents));
        toRemove.Add(typeof(FixedUpdate.XRFixedUpdate));
        toRemove.Add(typeof(FixedUpdate.PhysicsFixedUpdate));
        toRemove.Add(typeof(PreLateUpdate.PhysicsLateUpdate));
        toRemove.Add(typeof(PreLateUpdate.UpdateNetworkManager));
        toRemove.Add(typeof(PostLateUpdate.XRPostLateUpdate));
        toRemove.Add(typeof(PostLateUpdate.ProcessWebSendMessages));
        toRemove.Add(typeof(PostLateUpdate.XRPostPresent));
        toRemove.Add(typeof(PostLateUpdate.XRPreEndFrame));
        toRemove.Add(typeof(PostLateUpdate.PhysicsSkinnedClothBeginUpdate));
        toRemove.Add(typeof(PostLateUpdate.PhysicsSkinnedClothFinishUpdate));

        return toRemove;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    static void CleanPlayerLoop()
    {
        PlayerLoopSystem GetLoop() => PlayerLoop.GetCurrentPlayerLoop();

        // PlayerLoopSystem is a struct, so edits go into this local copy and take effect only when
        // SetPlayerLoop hands it back.
        var loop = GetLoop();
        RemoveSubsystemsRecursive(ref loop, SystemsToRemove());
        PlayerLoop.SetPlayerLoop(loop);
        
    }

    static void RemoveSubsystemsRecursive(ref PlayerLoopSystem loop, HashSet<Type> toRemove)
    {
        if (loop.subSystemList == null)
            return;

        // Filtering happens before recursing, so the children of a removed node are dropped with
        // it rather than visited.
        RemoveSubsystems(ref loop.subSystemList, toRemove);

        for (int i = 0; i < loop.subSystemList.Length; i++)
            RemoveSubsystemsRecursive(ref loop.subSystemList[i], toRemove);
    }

    static PlayerLoopSystem[] RemoveSubsystems(
        ref PlayerLoopSystem[] subsystems,
        HashSet<Type> toRemove)
    {
        // Writes the filtered array back through the ref, replacing the parent's list in place.
        return subsystems = subsystems.Where(s => !toRemove.Contains(s.type)).ToArray();
    }
}
