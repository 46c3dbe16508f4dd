/*
 * Estimates how long the game was suspended by comparing the world-clock gap between calls with
 * the frame's delta time, and updates the caller's stored timestamp on every call.
 */
namespace RunicMagic.Casting.Services;

public static class RunicPauseCompensation
{
    private const long MinimumSuspendedGapMilliseconds = 500;
    private const long MaximumCreditedTickMilliseconds = 250;

    public static long DetectSuspendedMilliseconds(
        ref long lastWorldMilliseconds,
        long nowWorldMilliseconds,
        float deltaTimeSeconds)
    {
        // A non-positive previous stamp, or a clock that did not advance, only records the new
        // stamp and reports no suspension.
        if (lastWorldMilliseconds <= 0
            || nowWorldMilliseconds <= lastWorldMilliseconds)
        {
            lastWorldMilliseconds = nowWorldMilliseconds;
            return 0;
        }

        var wallGap = nowWorldMilliseconds - lastWorldMilliseconds;
        lastWorldMilliseconds = nowWorldMilliseconds;

        var creditedTick = (long)Math.Round(Math.Clamp(
            deltaTimeSeconds * 1000d,
            0,
            MaximumCreditedTickMilliseconds));
        // With stamps 1000 and 2000 and a 0.016 s delta, 16 ms is credited and 984 is returned; a
        // remaining gap under 500 ms counts as 0.
        var suspended = wallGap - creditedTick;
        return suspended < MinimumSuspendedGapMilliseconds ? 0 : suspended;
    }
}
