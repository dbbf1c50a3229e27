// A stand-in for the Unity engine's API: coroutines and the yield instructions (null, a nested IEnumerator,
// WaitForSeconds on scaled time, WaitForSecondsRealtime, WaitForEndOfFrame, CustomYieldInstruction, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each coroutine runs as a stack of iterators, and the static Resume steps every running one
    /// whose wait is over. Start runs a routine at once up to its first yield, and it is only
    /// listed as running if it has not already finished. A routine is dropped when its owner is
    /// null or inactive, or when it throws; the exception is logged.
    /// </summary>
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < _until;
                if (!wait) _until = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>An operation that finishes later; a coroutine that yields it resumes once isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    /// <summary>A running coroutine: a stack of iterators (a yielded IEnumerator runs to its end before its caller goes on).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> _running = new List<Coroutine>();

        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _wait;
        double _until;
        int _frame;
        bool _yieldedAtEnd;
        internal bool _done;

        Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (routine == null) { co._done = true; return co; }
            co.Advance(false);
            if (!co._done) _running.Add(co);
            return co;
        }

        void Advance(bool atEnd)
        {
            while (true)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogExceptionInternal(e); _done = true; return; }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { _done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is CustomYieldInstruction custom && !custom.keepWaiting) continue;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                _wait = y;
                _frame = Time.frameCount;
                _yieldedAtEnd = atEnd;
                if (y is WaitForSeconds w) _until = Time._time + w._seconds;
                return;
            }
        }

        bool Ready(bool atEnd)
        {
            if (_wait is WaitForEndOfFrame) return atEnd && (!_yieldedAtEnd || Time.frameCount > _frame);
            if (atEnd || Time.frameCount <= _frame) return false;
            if (_wait is WaitForSeconds) return Time._time >= _until;
            if (_wait is CustomYieldInstruction c) return !c.keepWaiting;
            if (_wait is AsyncOperation op) return op.isDone;
            if (_wait is Coroutine co) return co._done;
            return true;
        }

        /// <summary>Resumes the coroutines whose wait is over: after Update (atEnd false) or at the end of the frame.</summary>
        internal static void Resume(bool atEnd)
        {
            foreach (var co in _running.ToArray())
            {
                if (co._done) continue;
                if (co._owner == null || !co._owner.gameObject.activeInHierarchy) { co._done = true; continue; }
                if (co.Ready(atEnd)) co.Advance(atEnd);
            }
            _running.RemoveAll(c => c._done);
        }

        internal static void Reset() { _running.Clear(); }
    }
}
