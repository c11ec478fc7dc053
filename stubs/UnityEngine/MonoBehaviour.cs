// Stand-in for Unity's MonoBehaviour and its coroutines, which run on the engine's clock (see Engine).
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Engine.Coroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            Engine.Coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal float wakeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Resume()
        {
            bool running = false;
            if (!owner.destroyed && owner.gameObject.activeSelf)
            {
                try
                {
                    running = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            if (!running)
            {
                Engine.Coroutines.Remove(this);
                return;
            }
            // Any yielded value other than WaitForSeconds resumes on the next frame, unlike Unity,
            // where yielding a Coroutine waits for that coroutine to finish.
            wakeTime = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
