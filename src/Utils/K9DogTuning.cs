using System.Globalization;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// How fast the dog runs, resolved once per dog when it is built.
    ///
    /// <para><b>The host's values win in multiplayer</b>, so every client
    /// moves the dog at the same speed.</para>
    ///
    /// <para><b>Wire format</b> (version 1):
    /// <c>"1|baseSpeed|accel|angular|catchupStartDistance|catchupMaxMultiplier|hardWarpDistance|hardWarpVerticalDelta|warpCooldown"</c>,
    /// invariant-culture floats with the round-trip "R" format. An unrecognised version is ignored
    /// wholesale, falling back to local config.</para>
    /// </summary>
    internal static class K9DogTuning
    {
        /// <summary>
        /// Must match on both sides; any other version makes a client ignore the payload.
        /// </summary>
        private const int PAYLOAD_VERSION = 1;

        private static bool _hasHost;
        private static float _baseSpeed;
        private static float _accel;
        private static float _angular;
        private static float _catchStart;
        private static float _catchMax;
        private static float _warpDist;
        private static float _warpVert;
        private static float _warpCooldown;
        internal static bool UsingHostValues { get => _hasHost; }

        internal static float BaseSpeed { get => _hasHost ? _baseSpeed : K9Config.DogBaseSpeed.Value; }
        internal static float Acceleration { get => _hasHost ? _accel : K9Config.DogAcceleration.Value; }
        internal static float AngularSpeed { get => _hasHost ? _angular : K9Config.DogAngularSpeed.Value; }
        internal static float CatchupStart { get => _hasHost ? _catchStart : K9Config.CatchupStartDistance.Value; }
        internal static float CatchupMax { get => _hasHost ? _catchMax : K9Config.CatchupMaxMultiplier.Value; }
        internal static float HardWarpDistance { get => _hasHost ? _warpDist : K9Config.HardWarpDistance.Value; }
        internal static float HardWarpVertical { get => _hasHost ? _warpVert : K9Config.HardWarpVerticalDelta.Value; }
        internal static float WarpCooldown { get => _hasHost ? _warpCooldown : K9Config.WarpCooldown.Value; }

        /// <summary>Host side - the local config values, in the wire format.</summary>
        internal static string BuildHostPayload()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture and "R" so a client in a comma-decimal locale reads the same
            // floats back exactly, and the "|" separator never clashes with a number.
            return string.Join("|",
                PAYLOAD_VERSION.ToString(inv),
                K9Config.DogBaseSpeed.Value.ToString("R", inv),
                K9Config.DogAcceleration.Value.ToString("R", inv),
                K9Config.DogAngularSpeed.Value.ToString("R", inv),
                K9Config.CatchupStartDistance.Value.ToString("R", inv),
                K9Config.CatchupMaxMultiplier.Value.ToString("R", inv),
                K9Config.HardWarpDistance.Value.ToString("R", inv),
                K9Config.HardWarpVerticalDelta.Value.ToString("R", inv),
                K9Config.WarpCooldown.Value.ToString("R", inv));
        }

        /// <summary>
        /// Client side - applies the host's values.
        /// Values are clamped defensively: a corrupt payload must not be able to hand a client NaN or a 1e9 warp distance.
        /// </summary>
        internal static void ApplyHostPayload(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;

            try
            {
                string[] parts = payload.Split('|');
                // Exactly 9 fields: version plus the eight values; a longer or shorter payload is
                // dropped whole.
                if (parts.Length != 9)
                {
                    Logger.Warning($"K9 tuning payload has {parts.Length} fields, expected 9 - ignoring, staying on local config.");
                    return;
                }

                CultureInfo inv = CultureInfo.InvariantCulture;
                if (!int.TryParse(parts[0], NumberStyles.Integer, inv, out int version) || version != PAYLOAD_VERSION)
                {
                    Logger.Warning($"K9 tuning payload version '{parts[0]}' is not {PAYLOAD_VERSION} - ignoring, staying on local config.");
                    return;
                }

                // Whole-record gate: if ANY field is malformed we discard the whole payload and
                // fall back to local config uniformly.
                if (!float.TryParse(parts[1], NumberStyles.Float, inv, out float baseSpeed)
                    || !float.TryParse(parts[2], NumberStyles.Float, inv, out float accel)
                    || !float.TryParse(parts[3], NumberStyles.Float, inv, out float angular)
                    || !float.TryParse(parts[4], NumberStyles.Float, inv, out float catchStart)
                    || !float.TryParse(parts[5], NumberStyles.Float, inv, out float catchMax)
                    || !float.TryParse(parts[6], NumberStyles.Float, inv, out float warpDist)
                    || !float.TryParse(parts[7], NumberStyles.Float, inv, out float warpVert)
                    || !float.TryParse(parts[8], NumberStyles.Float, inv, out float warpCool))
                {
                    Logger.Warning("K9 tuning payload did not parse - ignoring, staying on local config.");
                    return;
                }

                // Defensive clamps.
                _baseSpeed = Clamp(baseSpeed, 0.1f, 50f);
                _accel = Clamp(accel, 0.1f, 200f);
                _angular = Clamp(angular, 10f, 5000f);
                _catchStart = Clamp(catchStart, 0.5f, 200f);
                _catchMax = Clamp(catchMax, 1f, 10f);
                _warpDist = Clamp(warpDist, 1f, 500f);
                _warpVert = Clamp(warpVert, 0.5f, 200f);
                _warpCooldown = Clamp(warpCool, 0f, 60f);
                // Set last, so the getters never mix host and local values mid-apply.
                _hasHost = true;

                Logger.Msg($"K9 dog tuning applied from host: baseSpeed={_baseSpeed} accel={_accel} angular={_angular} "
                           + $"catchStart={_catchStart} catchMax={_catchMax} hardWarp={_warpDist} warpVert={_warpVert} warpCd={_warpCooldown}");
            }
            catch (System.Exception ex)
            {
                Logger.Warning("K9 tuning payload threw while parsing (" + ex.Message + ") - staying on local config.");
            }
        }

        /// <summary>Back to local config values.</summary>
        internal static void Clear()
        {
            // Stored host values stay in the fields but are ignored until the next payload sets
            // _hasHost again.
            if (!_hasHost) return;
            _hasHost = false;
            Logger.Debug("K9 dog tuning cleared - back to local config values.");
        }

        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
