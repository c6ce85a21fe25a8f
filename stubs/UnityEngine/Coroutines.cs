// Stand-in for the Unity engine (not the real engine): coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>
    /// Derives from YieldInstruction in this stub, unlike Unity, where it is a
    /// CustomYieldInstruction and so also an IEnumerator.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Completes at once in this stand-in.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get { return true; } }
        public float progress { get { return 1f; } }
    }

    /// <summary>
    /// A running coroutine. yield null waits one frame, WaitForSeconds scaled time,
    /// WaitForSecondsRealtime unscaled time, WaitForEndOfFrame the end of the frame's step;
    /// a yielded IEnumerator runs nested at once, a yielded Coroutine or AsyncOperation is waited on.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        enum Wait { Frame, ScaledTime, RealTime, EndOfFrame, Routine, Operation }

        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_finished;
        Wait m_wait;
        int m_waitFrame;
        double m_resumeAt;
        Coroutine m_waitRoutine;
        AsyncOperation m_waitOperation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            if (m_finished) return;
            m_finished = true;
            m_owner.m_coroutines.Remove(this);
            s_running.Remove(this);
        }

        bool Ready()
        {
            switch (m_wait)
            {
                case Wait.Frame: return Time.frameCount > m_waitFrame;
                case Wait.ScaledTime: return Time.s_time >= m_resumeAt;
                case Wait.RealTime: return Time.s_unscaledTime >= m_resumeAt;
                case Wait.Routine: return m_waitRoutine.m_finished;
                case Wait.Operation: return m_waitOperation.isDone;
                default: return true;
            }
        }

        internal void Advance()
        {
            while (!m_finished)
            {
                if (m_stack.Count == 0) { Stop(); return; }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_finished) return;
                if (!moved) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator) { m_stack.Push((IEnumerator)y); continue; }
                m_wait = Wait.Frame;
                m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds) { m_wait = Wait.ScaledTime; m_resumeAt = Time.s_time + ((WaitForSeconds)y).m_Seconds; }
                else if (y is WaitForSecondsRealtime) { m_wait = Wait.RealTime; m_resumeAt = Time.s_unscaledTime + ((WaitForSecondsRealtime)y).m_Seconds; }
                else if (y is WaitForEndOfFrame) m_wait = Wait.EndOfFrame;
                else if (y is Coroutine) { m_wait = Wait.Routine; m_waitRoutine = (Coroutine)y; }
                else if (y is AsyncOperation) { m_wait = Wait.Operation; m_waitOperation = (AsyncOperation)y; }
                return;
            }
        }

        /// <summary>One pass over the running coroutines (the end-of-frame pass takes only WaitForEndOfFrame ones).</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (co.m_finished) continue;
                if (co.m_owner.m_destroyed) { co.Stop(); continue; }
                if ((co.m_wait == Wait.EndOfFrame) != endOfFrame || !co.Ready()) continue;
                co.Advance();
            }
        }

        internal static void StopAll()
        {
            foreach (Coroutine co in s_running.ToArray()) co.Stop();
        }
    }
}
