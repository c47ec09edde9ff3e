// Stand-in for UnityEngine coroutines and yield instructions: a stack of enumerators stepped by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wake { NextFrame, EndOfFrame, Time, Other }
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal Wake wake = Wake.NextFrame;
        internal float resumeTime;
        internal object waitingOn;
        internal bool Done;
        internal int steppedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            Owner = owner; Root = root; stack.Push(root);
        }

        internal void Stop() { Done = true; Owner.coroutines.Remove(this); }

        // Whether a waiting condition other than the frame phase still holds.
        internal bool Blocked()
        {
            if (waitingOn is Coroutine other) return !other.Done;
            if (waitingOn is AsyncOperation op) return !op.isDone;
            return wake == Wake.Time && Time.time < resumeTime;
        }

        // Advances to the next yield; nested enumerators run inside the same step as in the engine.
        internal void Step()
        {
            waitingOn = null;
            steppedFrame = Time.frameCount;
            while (!Done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (Done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null: wake = Wake.NextFrame; return;
                    case WaitForSeconds w: wake = Wake.Time; resumeTime = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: wake = Wake.EndOfFrame; return;
                    case Coroutine c: wake = Wake.Other; waitingOn = c; return;
                    case AsyncOperation op: wake = Wake.Other; waitingOn = op; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: wake = Wake.NextFrame; return;
                }
            }
        }
    }
}
