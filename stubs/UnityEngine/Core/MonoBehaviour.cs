// Stand-in for Unity's MonoBehaviour, coroutines and yield instructions, and Time. The frame loop that runs them
// is UnityEngine.StandIn.Engine.
using System;
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public Coroutine StartCoroutine(string methodName)
        {
            var method = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // A name that matches no method leaves method null and throws NullReferenceException
            // here, whereas Unity logs an error instead.
            return StartCoroutine((IEnumerator)method.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);

        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);

        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));

        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Engine.SendMessage(gameObject, methodName, null, this);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal System.Collections.Generic.Stack<IEnumerator> stack = new();
        internal object waitingOn;
        internal float resumeTime;
        internal bool done;
        internal IEnumerator root;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    /// <summary>An operation that finishes later; the frame loop resumes coroutines waiting on it once isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This base class always reports done, so a coroutine that yields a plain AsyncOperation
        /// resumes at once. In Unity, isDone follows the real operation.
        /// </summary>
        public virtual bool isDone => true;
        public virtual float progress => isDone ? 1f : 0f;
    }

    /// <summary>The simulated clock: each frame advances it by a fixed step (scaled by timeScale for game time).</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }
}
