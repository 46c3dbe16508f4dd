/*
 * Maps a cast attempt status to a localization key and to the argument list that key's message
 * expects. Both methods must be given the same status and millisecond values to stay in step. A
 * timed key variant is chosen only when its millisecond value is positive, and in exactly those
 * cases GetLanguageArguments supplies one rounded-up seconds value; every other case gets no
 * arguments.
 */
using System;
using RunicMagic.Casting.Model;

namespace RunicMagic.Casting.Presentation
{
    public static class CastAttemptStatusPresentation
    {
        /// <summary>
        /// Success looks only at cooldownMilliseconds, and the four waiting statuses (cooldown,
        /// family burst, global lockout, overwhelming lockout) look only at retryAfterMilliseconds;
        /// the other listed statuses ignore both values. Any status without its own arm falls
        /// through to the generic execution-failed key.
        /// </summary>
        public static string GetLanguageKey(
            CastAttemptStatus status,
            int cooldownMilliseconds = 0,
            int retryAfterMilliseconds = 0)
        {
            return status switch
            {
                CastAttemptStatus.Success when cooldownMilliseconds > 0 => "cast-status-success-cooldown",
                CastAttemptStatus.Success => "cast-status-success",
                CastAttemptStatus.CooldownActive when retryAfterMilliseconds > 0 => "cast-status-cooldown-active-timed",
                CastAttemptStatus.CooldownActive => "cast-status-cooldown-active",
                CastAttemptStatus.FamilyBurstLimitReached when retryAfterMilliseconds > 0 =>
                    "cast-status-family-burst-limit-timed",
                CastAttemptStatus.FamilyBurstLimitReached => "cast-status-family-burst-limit",
                CastAttemptStatus.GlobalLockoutActive when retryAfterMilliseconds > 0 => "cast-status-global-lockout-active-timed",
                CastAttemptStatus.GlobalLockoutActive => "cast-status-global-lockout-active",
                CastAttemptStatus.OverwhelmingLockoutActive when retryAfterMilliseconds > 0 =>
                    "cast-status-overwhelming-lockout-active-timed",
                CastAttemptStatus.OverwhelmingLockoutActive => "cast-status-overwhelming-lockout-active",
                CastAttemptStatus.InvalidRequest => "cast-status-invalid-request",
                CastAttemptStatus.RateLimited => "cast-status-rate-limited",
                CastAttemptStatus.ParseRejected => "cast-status-parse-rejected",
                CastAttemptStatus.KnowledgeRejected => "cast-status-knowledge-rejected",
                CastAttemptStatus.UntrustedSource => "cast-status-untrusted-source",
                CastAttemptStatus.UnsupportedComponent => "cast-status-unsupported-component",
                CastAttemptStatus.IncompatibleComponent => "cast-status-incompatible-component",
                CastAttemptStatus.PowerLimitExceeded => "cast-status-power-limit-exceeded",
                CastAttemptStatus.ConditionUnavailable => "cast-status-condition-unavailable",
                CastAttemptStatus.CasterSacrificed => "cast-status-caster-sacrificed",
                CastAttemptStatus.CasterUnavailable => "cast-status-caster-unavailable",
                CastAttemptStatus.InvalidTarget => "cast-status-invalid-target",
                CastAttemptStatus.TargetOutOfRange => "cast-status-target-out-of-range",
                CastAttemptStatus.TargetObstructed => "cast-status-target-obstructed",
                CastAttemptStatus.PlayerHarmNotPermitted => "cast-status-player-harm-not-permitted",
                CastAttemptStatus.ResourceUnavailable => "cast-status-resource-unavailable",
                CastAttemptStatus.DeliveryUnavailable => "cast-status-delivery-unavailable",
                CastAttemptStatus.CatalystUnavailable => "cast-status-catalyst-unavailable",
                _ => "cast-status-execution-failed"
            };
        }

        /// <summary>
        /// Uses the same when-guards as GetLanguageKey. For example, CooldownActive with retryAfter
        /// 2500 selects the "-timed" key and returns { 3 }. With retryAfter 0 it selects the plain
        /// key and returns an empty array. Success with cooldown 0 also returns no arguments.
        /// </summary>
        public static object[] GetLanguageArguments(
            CastAttemptStatus status,
            int cooldownMilliseconds = 0,
            int retryAfterMilliseconds = 0)
        {
            int milliseconds = status switch
            {
                CastAttemptStatus.Success when cooldownMilliseconds > 0 => cooldownMilliseconds,
                CastAttemptStatus.CooldownActive when retryAfterMilliseconds > 0 => retryAfterMilliseconds,
                CastAttemptStatus.FamilyBurstLimitReached when retryAfterMilliseconds > 0 => retryAfterMilliseconds,
                CastAttemptStatus.GlobalLockoutActive when retryAfterMilliseconds > 0 => retryAfterMilliseconds,
                CastAttemptStatus.OverwhelmingLockoutActive when retryAfterMilliseconds > 0 => retryAfterMilliseconds,
                _ => 0
            };

            // Array.Empty hands back a shared empty array, so calls with no arguments allocate
            // nothing.
            return milliseconds > 0 ? new object[] { ToDisplaySeconds(milliseconds) } : Array.Empty<object>();
        }

        /// <summary>
        /// Rounds up, so a remaining fraction of a second is never shown as zero: 1 ms gives 1,
        /// 1000 gives 1 and 1001 gives 2. Math.Max keeps the result at 1 or more, and callers here
        /// only pass positive values.
        /// </summary>
        private static int ToDisplaySeconds(int milliseconds)
        {
            return Math.Max(1, (int)Math.Ceiling(milliseconds / 1000d));
        }

    }
}
