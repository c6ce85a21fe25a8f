// Stand-in for the Unity engine (not the real engine): StandIn, the stand-in-only frame driver for tests.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Drives frames by hand: there is no player loop in the stand-in.</summary>
    public static class StandIn
    {
        /// <summary>
        /// One frame: advances Time, calls Start (once, first time only), Update and LateUpdate on
        /// every live, active-in-hierarchy, enabled MonoBehaviour, advances coroutines, runs due
        /// delayed Destroy calls, then the WaitForEndOfFrame coroutines, and clears the input edges.
        /// </summary>
        public static void Step(float unscaledDeltaTime = 1f / 60f)
        {
            Time.Advance(unscaledDeltaTime);
            List<MonoBehaviour> behaviours = Snapshot();
            foreach (MonoBehaviour mb in behaviours)
                if (!mb.m_started && mb.isActiveAndEnabled && !mb.m_destroyed) { mb.m_started = true; Messages.Send(mb, "Start"); }
            Send(behaviours, "Update");
            Send(Snapshot(), "LateUpdate");
            Coroutine.Tick(false);
            Object.RunDelayedDestroys();
            Coroutine.Tick(true);
            Input.EndFrame();
            InControl.PlayerAction.EndFrame(false);
        }

        public static void Run(int frames, float dt = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        /// <summary>Destroys every live object, then clears time, input, PlayerPrefs and Addressables registrations.</summary>
        public static void Reset()
        {
            for (int pass = 0; pass < 10 && Object.s_live.Count > 0; pass++)
            {
                foreach (Object o in Object.s_live.ToArray())
                {
                    GameObject go = o as GameObject;
                    if (go != null && (object)go.m_transform.m_parent == null) Object.DestroyImmediate(go);
                }
                foreach (Object o in Object.s_live.ToArray()) Object.DestroyImmediate(o);
                foreach (Object o in Object.s_live.ToArray()) o.MarkDestroyed(); // what Destroy refuses (e.g. a detached Transform)
            }
            Object.ClearDelayed();
            Coroutine.StopAll();
            EventSystems.EventSystem.current = null;
            Time.ResetAll();
            Input.ResetAll();
            InControl.PlayerAction.EndFrame(true);
            PlayerPrefs.DeleteAll();
            AddressableAssets.Addressables.ResetAll();
        }

        static List<MonoBehaviour> Snapshot()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.s_live)
            {
                MonoBehaviour mb = o as MonoBehaviour;
                if (mb != null && mb.isActiveAndEnabled) list.Add(mb);
            }
            return list;
        }

        static void Send(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour mb in behaviours)
                if (!mb.m_destroyed && mb.isActiveAndEnabled) Messages.Send(mb, message);
        }
    }
}
