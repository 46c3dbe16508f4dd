/*
 * Runs a background loop that clears expired footprints from the renderer and gathers timing
 * statistics. StartFootprintProcessing stores the player and renderer, fixes the batch settings
 * and starts the loop on a pool thread. Each pass snapshots the renderer's footprints and works
 * through them in FrameSlices batches spread over about 80% of IntervalMs, then waits IntervalMs
 * before the next pass. Expired footprints are removed from the renderer's dictionary and through
 * FootprintRenderer.RemoveFootprint. Each batch reports a sample to LODStatsLogger, whose TryLog
 * writes a summary at most every five seconds.
 */
using Footprints.src.behaviors.client;
using Footprints.src.managers.rendering;
using Footprints.src.utils;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Footprints.src.managers
{
    internal class LODManager
    {
        public LODStatsLogger statsLogger = new(Core.cApi);
        private CancellationTokenSource? footprintCheckCts;
        private Task? footprintCheckTask;
        private int IntervalMs;
        private int FrameSlices;
        private EntityPlayer? Player;
        private FootprintRenderer? Renderer;
        public void StartFootprintProcessing(EntityPlayer player, FootprintRenderer renderer)
        {
            Player = player;
            Renderer = renderer;

            UpdateBatchParameters();

            // Cancels any earlier loop first, so it stops at its next cancellation check instead
            // of carrying on beside the new one.
            footprintCheckCts?.Cancel();
            footprintCheckCts = new CancellationTokenSource();
            footprintCheckTask = Task.Run(() => FootprintProcessorLoop(footprintCheckCts.Token));
        }

        public void StopFootprintProcessing()
        {
            footprintCheckCts?.Cancel();
            footprintCheckCts = null;
        }

        private void UpdateBatchParameters()
        {
            // With 1000 ms the active time is 800 ms, and 800 / 50 gives 16 slices, each followed
            // by a 50 ms wait; the clamp keeps the count between 1 and 20.
            IntervalMs = 1000;
            double activeTimeMs = IntervalMs * 0.8;
            FrameSlices = Math.Clamp((int)(activeTimeMs / 50.0), 1, 20);
        }

        private async Task FootprintProcessorLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await ProcessFootprintsInSlicesAsync(token);
                }
                catch (Exception ex)
                {
                    Core.cApi.Logger.Error("FootprintProcessorLoop exception: {0}", ex);
                }
                // Cancellation during this wait throws and ends the loop task, while errors thrown
                // by a pass are logged above and the loop carries on.
                await Task.Delay(IntervalMs, token);
            }
        }

        private async Task ProcessFootprintsInSlicesAsync(CancellationToken token)
        {
            if (Renderer?.footprints == null || Player == null || Core.cApi?.World?.Calendar == null || Core.cApi.IsGamePaused)
                return;

            // Works on a copy so footprints added or removed while the pass runs do not disturb
            // the indices; footprints added later wait for the next pass.
            var snapshot = Renderer.footprints.Values.ToList();
            if (snapshot.Count == 0) return;

            int totalFootprints = snapshot.Count;
            // For example, 100 footprints over 16 slices gives 7 per slice, so the pass ends after
            // 15 slices once the index reaches 100.
            int footprintsPerSlice = Math.Max(1, (int)Math.Ceiling((double)snapshot.Count / FrameSlices));
            double sliceDelayMs = IntervalMs * 0.8 / FrameSlices;
            int currentIndex = 0;

            for (int slice = 0; slice < FrameSlices && currentIndex < totalFootprints; slice++)
            {
                if (token.IsCancellationRequested) break;
                if (Core.cApi?.World?.Calendar == null) break;

                int endIndex = Math.Min(currentIndex + footprintsPerSlice, totalFootprints);
                int processed = 0, invalid = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();

                for (int i = currentIndex; i < endIndex; i++)
                {
                    // Returns rather than breaks, dropping the rest of the pass without recording
                    // a stats sample for this slice.
                    if (token.IsCancellationRequested || Core.cApi?.World?.Calendar == null)
                        return;

                    var footprint = snapshot[i];
                    if (footprint == null) continue;

                    processed++;

                    if (footprint.IsExpired)
                    {
                        Renderer.footprints.TryRemove(footprint.Id, out _);
                        FootprintRenderer.RemoveFootprint(footprint);
                        invalid++;
                        continue;
                    }
                }

                sw.Stop();

                // One sample is recorded per slice, so for every batch the logger's slice total
                // grows by FrameSlices and its time total grows by this slice's time.
                if (Core.cApi?.World?.Calendar != null && !token.IsCancellationRequested)
                    statsLogger.AddCycleSample(totalFootprints, Renderer.GetVisibleFootprintCount(), processed, invalid, FrameSlices, sw.Elapsed.TotalMilliseconds);

                await Task.Delay((int)sliceDelayMs, token);
                currentIndex = endIndex;
            }

        }
    }


    internal class LODStatsLogger(ICoreClientAPI capi)
    {
        private readonly ICoreClientAPI capi = capi;
        private int topPrints, visiblePrints, processedPrints, invalidCount, frameSlices;
        private double totalSliceTimeMs;
        private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        private double lastLogTime;
        private const double LogIntervalSec = 5;
        private bool visualDebug = true;

        public void AddCycleSample(int total, int visible, int processed, int invalid, int slices, double sliceTimeMs)
        {
            // Runs before the max update so visiblePrints stays paired with the sample that set
            // the peak total: after (50 total, 10 visible) and then (40, 30), it is still 10.
            visiblePrints = total > topPrints ? visible : visiblePrints;
            topPrints = Math.Max(topPrints, total);
            processedPrints += processed;
            invalidCount += invalid;
            frameSlices += slices;
            totalSliceTimeMs += sliceTimeMs;
        }

        public void TryLog()
        {
            if (!Core.ConfigClient.DebugLogging)
                return;

            // The first call only places a debug grid near the player and logs nothing.
            if (visualDebug)
            {
                DebugUtils.SpawnDebugGrid(Core.cApi, Core.renderer, Core.cApi.World.Player.Entity.Pos.XYZ.AddCopy(2, -1, 2));
                visualDebug = false;
                return;
            }
            double timeNow = stopwatch.Elapsed.TotalSeconds;
            if (timeNow - lastLogTime < LogIntervalSec) return;

            lastLogTime = timeNow;

            // Both divisors are guarded: with no samples the slice divisor becomes 1 and the
            // visible percentage is 0.
            int slices = frameSlices == 0 ? 1 : frameSlices;
            double visiblePercent = topPrints > 0 ? (double)visiblePrints / topPrints * 100.0 : 0;
            double avgSliceTime = totalSliceTimeMs / slices;
            int maxFootprints = Core.ConfigClient.MaxFootprints;
            int maxVisibleFootprints = Core.ConfigClient.MaxVisibleFootprints;

            // processed is shown as an average per second over the five-second window, so 350
            // processed prints as 70; all counters restart after each summary.
            capi.Logger.Notification($"[FootprintsLOD] total={topPrints}(Max:{maxFootprints}), visible={visiblePrints}(Max:{maxVisibleFootprints}) ({visiblePercent:F1}%), processed={Math.Floor(processedPrints / LogIntervalSec)}, invalid={invalidCount}, slices={frameSlices}, avgSlice={avgSliceTime:F2}ms | in the last {LogIntervalSec}s");
            topPrints = visiblePrints = processedPrints = invalidCount = frameSlices = 0;
            totalSliceTimeMs = 0;
        }
    }
}
