/*
 * Runs in flight and once a second searches the loaded scene for Light, LensFlare and Renderer
 * objects and switches off their flare effects. Objects under a transform named corona and
 * anything on a part are left alone. Lights lose their flare asset, LensFlare components are
 * zeroed and disabled, and renderers whose GameObject names suggest flares are disabled. A
 * constant flag gates a one-time diagnostic log of candidates with both skip tests.
 */
using UnityEngine;

namespace NovaHazmatSuits
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SunFlareDisabler : MonoBehaviour
    {
        private const string Tag = "[HazmatSuits] ";
        private const float ScanInterval = 1f;
        private const bool LogDiagnosticsOnce = false;

        /// <summary>
        /// Static, so the diagnostic log can run at most once per process, even across flight
        /// scenes.
        /// </summary>
        private static bool loggedOnce;
        private float nextScan;

        private void Update()
        {
            // Unscaled time keeps the once-a-second cadence regardless of the game's time scale.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + ScanInterval;
            try { DisableFlares(); }
            catch (System.Exception e)
            {
                Debug.LogError(Tag + "Sun flare cleanup failed: " + e);
                // After a failure the next attempt waits 5 seconds.
                nextScan = Time.unscaledTime + 5f;
            }
        }

        private static void DisableFlares()
        {
            if (LogDiagnosticsOnce && !loggedOnce)
            {
                loggedOnce = true;
                LogDiagnostics(FindObjectsOfType<Light>(), FindObjectsOfType<LensFlare>(), FindObjectsOfType<Renderer>());
            }

            // FindObjectsOfType returns only active objects, so a flare that becomes active later
            // is caught on a later scan.
            Light[] lights = FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null) continue;
                // Only lights that actually carry a flare asset are touched.
                if (light.flare == null) continue;
                if (IsCoronaObject(light.transform)) continue;
                if (IsPartAttached(light.transform)) continue;
                light.flare = null;
            }

            LensFlare[] lensFlares = FindObjectsOfType<LensFlare>();
            for (int i = 0; i < lensFlares.Length; i++)
            {
                LensFlare lf = lensFlares[i];
                if (lf == null) continue;
                if (IsCoronaObject(lf.transform)) continue;
                if (IsPartAttached(lf.transform)) continue;
                // Zeroing the brightness and also disabling the component each stop the flare from
                // drawing.
                lf.brightness = 0f;
                lf.enabled = false;
            }

            Renderer[] renderers = FindObjectsOfType<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                // The cheap name test runs before the hierarchy walks.
                if (!IsFlareRenderer(renderer)) continue;
                if (IsCoronaObject(renderer.transform)) continue;
                if (IsPartAttached(renderer.transform)) continue;
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// GetComponentInParent also checks the transform's own GameObject, so a Part on the object
        /// itself or on any ancestor counts. This keeps vessel lights and their flares intact.
        /// </summary>
        private static bool IsPartAttached(Transform transform)
        {
            if (transform == null) return false;
            return transform.GetComponentInParent<Part>() != null;
        }

        /// <summary>
        /// Walks all the way to the scene root, checking every ancestor's name for corona.
        /// </summary>
        private static bool IsCoronaObject(Transform transform)
        {
            while (transform != null)
            {
                if (transform.name.ToLowerInvariant().Contains("corona")) return true;
                transform = transform.parent;
            }
            return false;
        }

        /// <summary>
        /// Only the renderer's own GameObject name is tested, not its ancestors' names.
        /// </summary>
        private static bool IsFlareRenderer(Renderer renderer)
        {
            string name = renderer.gameObject.name.ToLowerInvariant();
            return name.Contains("flare") || name.Contains("sunspike")
                   || name.Contains("godray") || name.Contains("lensflare");
        }

        /// <summary>
        /// Lists every flared light and every LensFlare, plus renderers whose names contain flare,
        /// corona or sun. That renderer filter is wider than IsFlareRenderer, showing the near
        /// misses too.
        /// </summary>
        private static void LogDiagnostics(Light[] lights, LensFlare[] lensFlares, Renderer[] renderers)
        {
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null && lights[i].flare != null)
                    Debug.Log(Tag + "Light with flare: " + lights[i].gameObject.name
                              + "  corona=" + IsCoronaObject(lights[i].transform)
                              + "  partAttached=" + IsPartAttached(lights[i].transform));

            for (int i = 0; i < lensFlares.Length; i++)
                if (lensFlares[i] != null)
                    Debug.Log(Tag + "LensFlare: " + lensFlares[i].gameObject.name
                              + "  corona=" + IsCoronaObject(lensFlares[i].transform)
                              + "  partAttached=" + IsPartAttached(lensFlares[i].transform));

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                string name = r.gameObject.name.ToLowerInvariant();
                if (name.Contains("flare") || name.Contains("corona") || name.Contains("sun"))
                    Debug.Log(Tag + "Renderer: " + r.gameObject.name
                              + "  corona=" + IsCoronaObject(r.transform)
                              + "  partAttached=" + IsPartAttached(r.transform));
            }
        }
    }
}
