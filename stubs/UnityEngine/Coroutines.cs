// Stand-in for the Unity engine's coroutines: MonoBehaviour.StartCoroutine and its stops, and the
// yield instructions that wait a frame, scaled seconds, realtime seconds or another coroutine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// Unity's WaitForSecondsRealtime is a CustomYieldInstruction that the engine polls through
    /// keepWaiting. Here it is a plain object that only Coroutine.Step recognises.
    /// </summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    /// <summary>
    /// A routine runs at once up to its first yield, then once per frame whenever what it yielded
    /// is over: anything else waits for the next frame, a nested IEnumerator runs as its own coroutine.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private static int frame;
        private readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private Func<bool> waiting = () => false;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Done { get; private set; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void Stop(Func<Coroutine, bool> match)
        {
            foreach (var coroutine in running.ToArray())
            {
                if (match(coroutine)) coroutine.Finish();
            }
        }

        internal bool OwnedBy(MonoBehaviour behaviour) => ReferenceEquals(owner, behaviour);

        internal static void StepAll()
        {
            foreach (var coroutine in running.ToArray())
            {
                if (coroutine.Done) continue;
                // Unity also stops a behaviour's coroutines when its GameObject is deactivated.
                // This stub ends them only once the owner tests false.
                if (!coroutine.owner) coroutine.Finish();
                else if (!coroutine.waiting()) coroutine.Step();
            }
            frame++;
        }

        private void Step()
        {
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception error)
            {
                Finish();
                Debug.LogException(error);
                return;
            }
            if (!more)
            {
                Finish();
                return;
            }
            var current = routine.Current;
            switch (current)
            {
                case WaitForSeconds wait:
                    double scaledEnd = Time.timeAsDouble + wait.seconds;
                    waiting = () => Time.timeAsDouble < scaledEnd;
                    break;
                case WaitForSecondsRealtime wait:
                    double realEnd = Time.realtimeSinceStartupAsDouble + wait.seconds;
                    waiting = () => Time.realtimeSinceStartupAsDouble < realEnd;
                    break;
                case Coroutine other:
                    waiting = () => !other.Done;
                    break;
                case IEnumerator nested:
                    var child = Start(owner, nested);
                    waiting = () => !child.Done;
                    break;
                default:
                    int yielded = frame;
                    waiting = () => frame == yielded;
                    break;
            }
        }

        private void Finish()
        {
            Done = true;
            running.Remove(this);
        }
    }

    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => Coroutine.Stop(c => c == routine);

        public void StopCoroutine(IEnumerator routine) => Coroutine.Stop(c => c.OwnedBy(this) && c.routine == routine);

        public void StopAllCoroutines() => Coroutine.Stop(c => c.OwnedBy(this));
    }
}
