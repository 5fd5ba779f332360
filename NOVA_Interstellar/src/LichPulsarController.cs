/*
 * Animates a repeating pulse for the body named by targetBodyName. Each frame it advances a phase,
 * turns it into a sharp pulse strength from 0 to 1 and publishes it statically. It also checks
 * whether the active vessel, or else the main camera, lies in a double cone around the body's
 * scaled-space up axis. The lookup of the body is retried every frame until it succeeds, and any
 * Light found under the scaled body at that moment is cached and driven.
 */
using UnityEngine;


namespace NOVA_Interstellar
{
    [KSPAddon(KSPAddon.Startup.PSystemSpawn, false)]
    public class LichPulsarController : MonoBehaviour
    {
        public string targetBodyName = "Lich";
        public float pulseFrequencyHz = 2.0f;
        public float minBeamIntensity = 0.25f;
        public float maxBeamIntensity = 1.5f;
        public float beamConeHalfAngleDeg = 18.0f;

        /// <summary>
        /// Written every frame after the body is bound, so other code can read it without holding a
        /// reference.
        /// </summary>
        public static float CurrentPulseStrength { get; private set; }
        public static bool IsInPulsarBeam { get; private set; }

        private CelestialBody _lichBody;
        private Light _pulsarLight;
        private float _phase = 0.0f;
        private bool _loggedMissingBody = false;

        private void Start()
        {
            // Kept across scene loads, so the pulse also runs in flight after the system spawns.
            DontDestroyOnLoad(gameObject);
            TryBindLichBody();
        }

        private void Update()
        {
            if (_lichBody == null)
            {
                TryBindLichBody();
                if (_lichBody == null)
                {
                    return;
                }
            }

            float dt = Time.deltaTime;
            if (dt <= 0.0f)
            {
                return;
            }

            // At 2 Hz the phase gains 4π per second. Once past 1000π it is reduced modulo 2π,
            // which shifts phase/2 by a multiple of π and leaves |cos| unchanged.
            _phase += dt * pulseFrequencyHz * Mathf.PI * 2.0f;
            if (_phase > 1000.0f * Mathf.PI)
            {
                _phase %= (Mathf.PI * 2.0f);
            }

            // |cos(phase/2)| peaks once per 1/pulseFrequencyHz seconds. The sixth power narrows
            // each peak, so 0.8 becomes about 0.26.
            float normalized = Mathf.Abs(Mathf.Cos(_phase * 0.5f));
            float pulseStrength = Mathf.Pow(normalized, 6.0f);
            CurrentPulseStrength = pulseStrength;

            // With the defaults, strength 0 gives 0.25, 0.5 gives 0.875 and 1 gives 1.5.
            float beamIntensity = Mathf.Lerp(minBeamIntensity, maxBeamIntensity, pulseStrength);

            UpdateBeamConeCheck(pulseStrength);
            UpdateOptionalLight(beamIntensity);
        }

        private void TryBindLichBody()
        {
            // Leaves _lichBody null and skips the warning while the body list is not ready.
            if (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
            {
                return;
            }

            _lichBody = FlightGlobals.GetBodyByName(targetBodyName);
            if (_lichBody == null)
            {
                // Warns only once per run of failed lookups, because a successful bind clears the
                // flag.
                if (!_loggedMissingBody)
                {
                    Debug.LogWarning("[NOVA_Interstellar] LichPulsarController could not find body '" + targetBodyName + "' yet.");
                    _loggedMissingBody = true;
                }
                return;
            }

            _loggedMissingBody = false;
            if (_lichBody.scaledBody != null)
            {
                _pulsarLight = _lichBody.scaledBody.GetComponentInChildren<Light>();
            }
        }

        private void UpdateBeamConeCheck(float pulseStrength)
        {
            // Cleared first so that any early return below reports false instead of the previous
            // frame's value.
            IsInPulsarBeam = false;

            if (_lichBody == null || _lichBody.scaledBody == null)
            {
                return;
            }

            Vector3 playerPosition = Vector3.zero;
            bool hasPlayerPosition = false;

            if (FlightGlobals.ActiveVessel != null)
            {
                playerPosition = FlightGlobals.ActiveVessel.transform.position;
                hasPlayerPosition = true;
            }
            else if (Camera.main != null)
            {
                playerPosition = Camera.main.transform.position;
                hasPlayerPosition = true;
            }

            if (!hasPlayerPosition)
            {
                return;
            }

            Transform lichTransform = _lichBody.scaledBody.transform;
            // Measured from the body's world position, the space the player position is in; the
            // scaled body only gives the beam axis.
            Vector3 toPlayer = playerPosition - _lichBody.transform.position;
            // Skips the check when the player is almost at the body's centre, where the direction
            // is undefined.
            if (toPlayer.sqrMagnitude < 0.0001f)
            {
                return;
            }

            float angle = Vector3.Angle(lichTransform.up.normalized, toPlayer.normalized);
            // Both poles count as beams, so 170° folds to 10°, which is inside the default 18°
            // cone.
            float wrappedAngle = Mathf.Min(angle, Mathf.Abs(180.0f - angle));
            // Requires normalized above about 0.84, so the beam registers only near each peak.
            if (wrappedAngle <= beamConeHalfAngleDeg && pulseStrength > 0.35f)
            {
                IsInPulsarBeam = true;
            }
        }

        private void UpdateOptionalLight(float intensity)
        {
            // Stays null if the scaled body had no Light when it was bound.
            if (_pulsarLight == null)
            {
                return;
            }

            _pulsarLight.intensity = intensity;
        }
    }
}
