// Stand-in for the Unity engine: coroutines and the yield instructions the project uses.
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
        internal enum Wait { Frame, Time, EndOfFrame, Other }

        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int frame;
        internal float until;
        Coroutine _other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        // every wait but the end of frame lasts at least until the next frame
        internal bool Ready(bool endOfFrame) => !done && (endOfFrame ? wait == Wait.EndOfFrame : frame < Time.frameCount && wait switch
        {
            Wait.Frame => true,
            Wait.Time => Time.time >= until,
            Wait.Other => _other.done,
            _ => false,
        });

        // runs until the next yield that waits
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Stop();
                    continue;
                }
                frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case Coroutine c when c.done: continue;
                    case Coroutine c: wait = Wait.Other; _other = c; return;
                    case WaitForSeconds w: wait = Wait.Time; until = Time.time + w.seconds; return;
                    case WaitForEndOfFrame: wait = Wait.EndOfFrame; return;
                    default: wait = Wait.Frame; return;
                }
            }
        }

        internal void Stop()
        {
            done = true;
            _owner.routines.Remove(this);
        }
    }
}
