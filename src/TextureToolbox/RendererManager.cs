/*
 * A never-ending coroutine that, after one second, repeatedly finds renderers with
 * FindObjectsOfType and processes each, yielding every 50 so a sweep spreads over frames.
 */
using System.Collections;
using UnityEngine;

namespace TextureToolbox
{
    public static class RendererManager
    {
        private static bool _forceSweepNow;

        public static IEnumerator FastSelfHealingSweep()
        {
            yield return new WaitForSeconds(1.0f);

            while (true)
            {
                // A sweep requested during this wait runs only after the wait ends; the interval
                // is floored at one second.
                if (!_forceSweepNow) yield return new WaitForSeconds(Mathf.Max(Plugin.SweepInterval.Value, 1f));
                _forceSweepNow = false;

                Renderer[] allRenderers = Object.FindObjectsOfType<Renderer>();

                int batch = 0;
                for (int i = 0; i < allRenderers.Length; i++)
                {
                    Renderer r = allRenderers[i];
                    if (r) RendererHandler.Process(r);
                    if (++batch >= 50) { batch = 0; yield return null; }
                }
            }
        }
        public static void TriggerImmediateSweep() => _forceSweepNow = true;
    }
}
