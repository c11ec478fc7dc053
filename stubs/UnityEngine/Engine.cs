// Stand-in for the Unity engine's frame loop, which Unity does not expose: Engine.Step runs one frame.
// Start once for each new active behaviour, Update for each active one, then the coroutines that are due,
// on the engine's own clock (the sum of the steps). Exceptions are logged and the frame goes on, as in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Behaviours.RemoveAll(behaviour => behaviour.destroyed);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeSelf) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.wakeTime <= Time.time) coroutine.Resume();
            }
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }
}
