// Stand-in for UnityEngine's coroutine handle and yield instructions (resumed by EngineLoop).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Coroutine and wait types that only hold data; EngineLoop fills their internal fields and
    /// decides when each wait ends.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Current;
        internal int Frame;
        internal bool Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        internal float Until;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < Until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly System.Func<bool> _predicate;
        public WaitUntil(System.Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        internal void Complete() { isDone = true; }
    }
}
