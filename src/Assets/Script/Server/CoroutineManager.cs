/*
 * Runs an action once after a delay in seconds. It starts a coroutine on Server.Instance that
 * waits with WaitForSeconds and then calls the action.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Room
{
    public static class CoroutineManager
    {
        public static void InvokeMethod(Action method, float seconds)
        {
            Server.Instance.StartCoroutine(Invoke(method, seconds));
        }

        private static IEnumerator Invoke(Action method, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            method();
        }
    }
}
