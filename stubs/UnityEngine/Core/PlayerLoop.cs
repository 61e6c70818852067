// Stand-in for UnityEngine.LowLevel.PlayerLoop and the UnityEngine.PlayerLoop system types (Unity engine): the frame's ordered update systems, which a frame walks.
using System;

namespace UnityEngine.LowLevel
{
    /// <summary>
    /// Only type, subSystemList and updateDelegate exist here. Unity's struct also carries the
    /// native updateFunction and loopConditionFunction pointers.
    /// </summary>
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_Current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = loop;

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            static PlayerLoopSystem S(Type t, PlayerLoopSystem.UpdateFunction f = null) => new PlayerLoopSystem { type = t, updateDelegate = f };
            static PlayerLoopSystem Phase(Type t, params PlayerLoopSystem[] subs) => new PlayerLoopSystem { type = t, subSystemList = subs };
            // Most of the listed systems have no updateDelegate, so walking them does nothing. 3D
            // physics (PhysicsFixedUpdate) is never stepped, unlike in Unity. Only script updates,
            // 2D physics, coroutines, delayed tasks, scene preloading and the end-of-frame work
            // run. Frame.Run finds the FixedUpdate phase by its type field, so that phase must
            // keep that type to be stepped by the fixed clock.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(global::UnityEngine.PlayerLoop.Initialization), S(typeof(global::UnityEngine.PlayerLoop.Initialization.XREarlyUpdate))),
                    Phase(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate),
                        S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager)), S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.AnalyticsCoreStatsUpdate)),
                        S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.UnityWebRequestUpdate)), S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.XRUpdate)),
                        S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.UpdateKinect)), S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.ARCoreUpdate)),
                        S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.TilemapRendererEarlyUpdate)),
                        S(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate.UpdatePreloading), Frame.UpdatePreloading)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.FixedUpdate),
                        S(typeof(global::UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), Frame.FixedUpdateBehaviours),
                        S(typeof(global::UnityEngine.PlayerLoop.FixedUpdate.XRFixedUpdate)), S(typeof(global::UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate)),
                        S(typeof(global::UnityEngine.PlayerLoop.FixedUpdate.Physics2DFixedUpdate), Frame.Physics2DStep),
                        S(typeof(global::UnityEngine.PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate), () => Coroutines.Run(Coroutines.Phase.FixedUpdate))),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PreUpdate),
                        S(typeof(global::UnityEngine.PlayerLoop.PreUpdate.PhysicsUpdate)), S(typeof(global::UnityEngine.PlayerLoop.PreUpdate.WindUpdate)), S(typeof(global::UnityEngine.PlayerLoop.PreUpdate.SendMouseEvents))),
                    Phase(typeof(global::UnityEngine.PlayerLoop.Update),
                        S(typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), Frame.UpdateBehaviours),
                        S(typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), Frame.DelayedDynamicFrameRate),
                        S(typeof(global::UnityEngine.PlayerLoop.Update.ScriptRunDelayedTasks), Frame.DelayedTasks)),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate),
                        S(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), Frame.LateUpdateBehaviours),
                        S(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.PhysicsLateUpdate)), S(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate.UpdateNetworkManager))),
                    Phase(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate),
                        S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.XRPostLateUpdate)), S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.ProcessWebSendMessages)),
                        S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.PhysicsSkinnedClothBeginUpdate)), S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.PhysicsSkinnedClothFinishUpdate)),
                        S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.XRPostPresent)), S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.XRPreEndFrame)),
                        S(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Frame.EndOfFrame)),
                }
            };
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { public struct XREarlyUpdate { } }
    public struct EarlyUpdate
    {
        public struct UpdateInputManager { } public struct AnalyticsCoreStatsUpdate { } public struct UnityWebRequestUpdate { } public struct XRUpdate { }
        public struct UpdateKinect { } public struct ARCoreUpdate { } public struct TilemapRendererEarlyUpdate { } public struct UpdatePreloading { }
    }
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { } public struct XRFixedUpdate { } public struct PhysicsFixedUpdate { }
        public struct Physics2DFixedUpdate { } public struct ScriptRunDelayedFixedFrameRate { }
    }
    public struct PreUpdate { public struct PhysicsUpdate { } public struct WindUpdate { } public struct SendMouseEvents { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } public struct ScriptRunDelayedTasks { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } public struct PhysicsLateUpdate { } public struct UpdateNetworkManager { } }
    public struct PostLateUpdate
    {
        public struct XRPostLateUpdate { } public struct ProcessWebSendMessages { } public struct PhysicsSkinnedClothBeginUpdate { }
        public struct PhysicsSkinnedClothFinishUpdate { } public struct XRPostPresent { } public struct XRPreEndFrame { } public struct FinishFrameRendering { }
    }
}
