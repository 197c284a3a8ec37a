/*
 * Turns one or more sound-level time histories into per-period statistics. The span from start to
 * end is cut into periods counted in samples, and for every calculation the levels are pushed onto
 * a queue and drained period by period into the shared results array. Before queuing, samples are
 * filtered by markers, with excluded samples replaced by 0. Gaps between blocks or measurements
 * are padded so the sample count keeps pace with clock time. A zero level therefore means excluded
 * time throughout: every reducer counts it and shortens the period's duration by it, and Ln, Max
 * and Min also leave it out of their statistic. The synchronous overload drains the queue inline
 * after each block; the measurement overload loads data and markers through the core object,
 * drains on a background task, and finishes the leftovers itself.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvoZo.Betta.PeriodicCalculation
{
    /// <summary>
    /// Keeps the core object and the period results. Each Calculate overload replaces the results
    /// array and then fills it in place through ProcessQueue and LabelResults, so every calculation
    /// of one run shares the same array.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Source of time histories, markers and available rates in the measurement overload, and
        /// of ShowDecimalPlaces, which every reducer applies before it stores a value.
        /// </summary>
        private readonly Core core;
        /// <summary>
        /// One slot per period from CreatePeriods. A slot stays null until the first calculation
        /// that reaches its period labels it; later calculations of the same run only set their own
        /// values on that same object.
        /// </summary>
        private Result[] results;

        public Engine(Core core)
        {
            this.core = core;
        }

        /// <summary>
        /// Exposes the array itself, not a copy. An early return on empty input leaves the array
        /// from the previous run in place.
        /// </summary>
        public Result[] Results => results;

        /// <summary>
        /// Standard time history instead of master/muted, etc.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="firstPeriod"></param>
        /// <param name="end"></param>
        /// <param name="periodType"></param>
        /// <param name="repeatPeriod"></param>
        /// <param name="fixedPeriods"></param>
        /// <param name="markerUsage"></param>
        /// <param name="excludeUnmarked"></param>
        /// <param name="customMarkers"></param>
        /// <param name="calculations"></param>
        /// <param name="timeHistory"></param>
        /// <param name="markers"></param>
        public void Calculate(DateTime start,
                              DateTime firstPeriod,
                              DateTime end,
                              PeriodType periodType,
                              TimeSpan repeatPeriod,
                              IList<TimeSpan?> fixedPeriods,
                              MarkerUsage markerUsage,
                              bool excludeUnmarked,
                              IList<MarkerGroup> customMarkers,
                              IList<Calculation> calculations,
                              TimeHistorySeries timeHistory,
                              IList<Marker> markers)
        {
            // With no blocks nothing is computed and results is not replaced.
            if (timeHistory.Blocks.Count == 0)
            {
                return;
            }
            // The earliest block start is the time origin for startPoint below.
            DateTime earliest = DateTime.MaxValue;
            foreach (var block in timeHistory.Blocks)
            {
                if (block.StartTime < earliest)
                {
                    earliest = block.StartTime;
                }
            }
            // Every block must share the first block's rate; FilterAndEnqueueValues throws for a
            // block that differs. totalLength is the sample count from start to end, and
            // startPoint is the number of samples to skip before start. For example, start 10 s
            // after the earliest block at 8 samples per second gives startPoint 80.
            double samplesPerSec = timeHistory.Blocks[0].SampleRate;
            int totalLength = (int)(end.Subtract(start).TotalSeconds * samplesPerSec);
            int startPoint = (int)(start.Subtract(earliest).TotalSeconds * samplesPerSec);

            // create periods
            List<int> periods = CreatePeriods(start, firstPeriod, end, periodType, repeatPeriod, fixedPeriods, samplesPerSec, totalLength); 
            // One result slot per period, so a run with several calculations still produces one
            // row per period.
            results = new Result[periods.Count];
            // The series carries a single integrator, wrapped as a list because the Lavg branch of
            // ProcessQueue picks one from a list by type string.
            var integrators = new[]
            {
                 timeHistory.Integrator
            };

            // Each calculation gets a fresh queue, clock and period index, and walks every block
            // again from the start; only the results array is carried from one calculation to the
            // next.
            foreach (Calculation calc in calculations)
            {
                ConcurrentQueue<float> queue = new ConcurrentQueue<float>();
                DateTime currentEndTime = start;
                int point = -1; // here it does not know how many points there have been since overall time history start
                // Carried across blocks, so a period that spans two blocks is finished once enough
                // samples from the second block have arrived.
                int currentPeriodIndex = 0;

                for (int i = 0; i < timeHistory.Blocks.Count; i++)
                {
                    var storageRate = timeHistory.Blocks[i].SampleRate;
                    var thData = timeHistory.Blocks[i].Values;
                    // Blocks stored at fewer than one sample per second are rejected for TaktMax
                    // before anything of the block is queued.
                    if (calc.CalcType == CalculationType.TaktMax && storageRate < 1)
                    {
                        throw new InvalidOperationException(Language.PCErrorTaktMaxTHRate);
                    }

                    // Receives the last value queued from this block, which becomes the fill level
                    // if the next block starts less than 10 s later; it stays 0 if nothing was
                    // queued.
                    float lastValue = 0;
                    // Samples before startPoint are counted but not queued, and currentEndTime
                    // advances only by the queued part.
                    FilterAndEnqueueValues(start, markerUsage, excludeUnmarked, customMarkers, samplesPerSec, ref point, startPoint,
                                               markers, queue, ref currentEndTime,
                                               storageRate, thData, ref lastValue);

                    // No fill after the last block; the final partial period is handled by the
                    // lastOne call below.
                    if (i + 1 < timeHistory.Blocks.Count)
                    {
                        CheckAndFillGaps(timeHistory.Blocks[i + 1].StartTime, samplesPerSec, lastValue, queue, ref currentEndTime);
                    }
                    // Draining after every block keeps the queue to roughly one block plus an
                    // unfinished period, instead of the whole history.
                    ProcessQueue(queue, periods, false, samplesPerSec, calc, start, ref currentPeriodIndex, integrators);
                }

                // Final pass: whatever is left forms the last, possibly partial, period, and its
                // sample count becomes that period's duration.
                ProcessQueue(queue, periods, true, samplesPerSec, calc, start, ref currentPeriodIndex, integrators);

                // Values at or beyond ±500 are reset to 0 for this calculation; slots that no
                // calculation has labelled yet are null and skipped.
                for (int i = 0; i < results.Length; i++)
                {
                    if (results[i] != null)
                    {
                        float testValue = results[i].GetValue(calc);
                        if (testValue <= -500 || testValue >= 500)
                        {
                            results[i].SetValue(calc, 0);
                        }
                    }
                }
            }
        }

        public async Task Calculate(DateTime start,
                                    DateTime firstPeriod,
                                    DateTime end,
                                    PeriodType periodType,
                                    TimeSpan repeatPeriod,
                                    IList<TimeSpan?> fixedPeriods,
                                    MarkerUsage markerUsage,
                                    bool excludeUnmarked,
                                    IList<MarkerGroup> customMarkers,
                                    IList<Calculation> calculations,
                                    IList<MeasurementBase> measurements)
        {
            // sort and get start time
            measurements = measurements.OrderBy(x => x.StartTime).ToList();
            // Sorted before anything else so measurements[0] is the earliest one; its available
            // histories and integrators then stand for all measurements.
            if (measurements.Count == 0)
            {
                return;
            }
            // Equal to the first sorted start; it is the origin for startPoint.
            DateTime earliest = measurements.Min(x => x.StartTime);

            // get sample rate from available time histories (we currently only allow one TH time type period)
            double samplesPerSec;
            string masterLeqt1Param = null;
            string masterLeqt2Param = null;

            // Rates are looked up from the first measurement only. Every other measurement must
            // match, or FilterAndEnqueueValues throws when its stored rate differs.
            var availableTimeHistory = await core.GetAvailableTimeHistory(measurements[0]);
            IList<(string displayName, double samplesPerSec)> availableSamplesPerSec = availableTimeHistory.availableTimeHistory;
            string neededTimeHistory = availableTimeHistory.neededTimeHistory;
            string alternativeTimeHistory = availableTimeHistory.alternativeTimeHistory;
            // If every calculation is a band type (its DataType contains Hz, which also covers
            // Hz3), the first octave-type history's rate is used; otherwise the first non-octave
            // one is used.
            if (calculations.All(x => x.DataType.Contains("Hz")))
            {
                samplesPerSec = availableSamplesPerSec.FirstOrDefault(x => x.displayName.Contains("octave")).samplesPerSec;
            }
            else
            {
                samplesPerSec = availableSamplesPerSec.FirstOrDefault(x => !x.displayName.Contains("octave")).samplesPerSec;


                // The master moving-average settings are set only in the non-band branch; in a
                // band run they stay null. The LeqT1/LeqT2 check further down applies only to data
                // types that start with those names.
                masterLeqt1Param = neededTimeHistory;
                masterLeqt2Param = alternativeTimeHistory;
            }
            
            // Same sample arithmetic as the synchronous overload; for example, a 24 h span at 1
            // sample per second gives totalLength 86400.
            int totalLength = (int)(end.Subtract(start).TotalSeconds * samplesPerSec);
            int startPoint = (int)(start.Subtract(earliest).TotalSeconds * samplesPerSec);

            // create periods
            List<int> periods = CreatePeriods(start, firstPeriod, end, periodType, repeatPeriod, fixedPeriods, samplesPerSec, totalLength); 
            // Sized before any calculation runs, so all calculations share the same period slots.
            results = new Result[periods.Count];

            // load markers (if any used)
            List<Marker> markers =  await LoadMarkers(markerUsage, measurements);

            // get integrators
            IList<Integrator> integrators = measurements[0].Integrators;

            // Per calculation, a producer loop fills the queue while a background task drains
            // whole periods, and then the caller drains the rest.
            foreach (Calculation calc in calculations)
            {
                ConcurrentQueue<float> queue = new ConcurrentQueue<float>();
                DateTime currentEndTime = start;
                // Counts samples from the first measurement's start across all measurements, so
                // startPoint is applied only once over the joined data.
                int measurementPoint = -1;

                // Checked once here, since every measurement must be stored at samplesPerSec
                // anyway.
                if (calc.CalcType == CalculationType.TaktMax && samplesPerSec < 1)
                {
                    throw new InvalidOperationException(Language.PCErrorTaktMaxTHRate);
                }

                // The consumer starts before the data is loaded and polls the queue. This method
                // only enqueues until qTask has been awaited, so ProcessQueue never runs on both
                // threads at once.
                CancellationTokenSource cts = new CancellationTokenSource();
                Task<int> qTask = Task.Run(() => StartProcessingQueue(queue, periods, samplesPerSec, calc, start, integrators, cts.Token));

                // set correct type and move averaging periods to match
                Dictionary<long, (IList<Tuple<DateTime, IList<float>>> data, double SampleRate, string TimeHistoryDescription)> timeHistory = await LoadTimeHitory(measurements, calc);

                // iterate measurements, make time history readable
                for (int i = 0; i < measurements.Count; i++)
                {
                    MeasurementBase measurement = measurements[i];
                    // Measurements without an entry, such as one whose description lacks the
                    // requested band in LoadTimeHitory, are skipped and add no samples.
                    if (!timeHistory.TryGetValue(measurement.Id, out (IList<Tuple<DateTime, IList<float>>> data, double SampleRate, string TimeHistoryDescription) thObj))
                    {
                        continue;
                    }
                    var (data, storageRate, thTypeDescription) = thObj;

                    // check averaging periods
                    if (calc.DataType.StartsWith("LeqT1") && !MovingAverageHelper.CompareMovingAverageLeqParam(thTypeDescription, masterLeqt1Param) ||
                        calc.DataType.StartsWith("LeqT2") && !MovingAverageHelper.CompareMovingAverageLeqParam(thTypeDescription, masterLeqt2Param))
                    {
                        // Both settings are passed through GetTypeName_Display, so the message
                        // shows the expected averaging period next to the one found in this
                        // measurement.
                        string error;
                        if (calc.DataType == "LeqT1")
                        {
                            error = string.Format(Language.PCErrorMovAvgPeriod, SolvoZo.Betta.Data.Calculation.MovingAverageHelper.GetTypeName_Display(calc.DataType, masterLeqt1Param), SolvoZo.Betta.Data.Calculation.MovingAverageHelper.GetTypeName_Display(calc.DataType, thTypeDescription));
                        }
                        else
                        {
                            error = string.Format(Language.PCErrorMovAvgPeriod, SolvoZo.Betta.Data.Calculation.MovingAverageHelper.GetTypeName_Display(calc.DataType, masterLeqt2Param), SolvoZo.Betta.Data.Calculation.MovingAverageHelper.GetTypeName_Display(calc.DataType, thTypeDescription));
                        }
                        throw new InvalidOperationException(error);
                    }

                    // Merge multiple TH blocks with gaps between the blocks filled with zeroes
                    List<float> thData = MergeTimeHistoryBlocks(data, storageRate, measurement.StartTime);

                    // Process merged time history
                    if (thData.Count == 0)
                    {
                        continue;
                    }
                    // Within one measurement the blocks are already merged with zero-filled gaps,
                    // so FilterAndEnqueueValues sees one continuous run per measurement.
                    float lastValue = 0;
                    FilterAndEnqueueValues(start, markerUsage, excludeUnmarked, customMarkers, samplesPerSec, ref measurementPoint, startPoint,
                                           markers, queue, ref currentEndTime,
                                           storageRate, thData, ref lastValue);

                    // Between measurements, a short gap is bridged with the last queued level and
                    // a long one with zeros; see CheckAndFillGaps.
                    if (i + 1 < measurements.Count)
                    {
                        CheckAndFillGaps(measurements[i + 1].StartTime, samplesPerSec, lastValue, queue, ref currentEndTime);
                    }
                    // Yields between measurements so the consumer task gets a chance to drain.
                    await Task.Delay(1);
                }

                // The consumer keeps draining whole periods for up to another 500 ms and then
                // stops at its next loop check; it ends earlier once every period is done.
                cts.CancelAfter(500);
                // The consumer's period index is handed back, so the caller continues at the first
                // period the task did not finish.
                int currentPeriodIndex = await qTask;

                // Anything the background task left behind, whole periods first and then a final
                // partial period, is processed here on the calling thread.
                ProcessQueue(queue, periods, false, samplesPerSec, calc, start, ref currentPeriodIndex, integrators);
                ProcessQueue(queue, periods, true, samplesPerSec, calc, start, ref currentPeriodIndex, integrators);

                // Same ±500 reset as in the synchronous overload.
                for (int j = 0; j < results.Length; j++)
                {
                    if (results[j] != null)
                    {
                        float testValue = results[j].GetValue(calc);
                        if (testValue <= -500 || testValue >= 500)
                        {
                            results[j].SetValue(calc, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns, per measurement Id, the blocks of the time history a calculation needs, with
        /// their rate and the history description. Band types are narrowed to the one band named by
        /// DataType.
        /// </summary>
        private async Task<Dictionary<long, (IList<Tuple<DateTime, IList<float>>> data, double SampleRate, string TimeHistoryDescription)>>
            LoadTimeHitory(IList<MeasurementBase> measurements,
                           Calculation calc)
        {
            // Third-octave data types end in Hz3. Each block is cut down to the levels of the
            // matching band, so the rest of the engine sees a single level per sample.
            if (calc.DataType.EndsWith("Hz3"))
            {
                var temp = await core.GetOctaveTimeHistory(measurements, "thirdoctave");
                Dictionary<long, (IList<Tuple<DateTime, IList<float>>> Data, double SampleRate, string TimeHistoryDescription)> temp3 = new Dictionary<long, (IList<Tuple<DateTime, IList<float>>> Data, double SampleRate, string TimeHistoryDescription)>();
                foreach (var item in temp)
                {
                    // Band lists come from each measurement's own description, so the band index
                    // can differ between measurements. A measurement without the band is left out
                    // of the dictionary.
                    Data.Calculation.OctaveHelper.ThirdOctaveBand[] tempOBs = Data.Calculation.OctaveHelper.GetThirdOctaveBands(item.Value.TimeHistoryDescription);
                    int index = Data.Calculation.OctaveHelper.GetBandIndex(x => x.FullName3 == calc.DataType, tempOBs);
                    if (index == -1)
                    {
                        continue;
                    }
                    var blocks = new List<Tuple<DateTime, IList<float>>>();
                    foreach (var blockData in item.Value.Data)
                    {
                        // ReadLevels pulls the band at index out of each block's raw values, and
                        // the block's start time is kept.
                        var data = OctaveTHHelper.ReadLevels(index, blockData.Item2, item.Value.TimeHistoryDescription);
                        blocks.Add(new Tuple<DateTime, IList<float>>(blockData.Item1, data));
                    }
                    temp3.Add(item.Key, (blocks, item.Value.SampleRate, item.Value.TimeHistoryDescription));
                }
                return temp3;
            }
            else if (calc.DataType.EndsWith("Hz"))
            {
                // Same narrowing as above, for whole-octave bands matched on FullName instead of
                // FullName3.
                var temp = await core.GetOctaveTimeHistory(measurements, "octave");
                Dictionary<long, (IList<Tuple<DateTime, IList<float>>> Data, double SampleRate, string TimeHistoryDescription)> temp3 = new Dictionary<long, (IList<Tuple<DateTime, IList<float>>> Data, double SampleRate, string TimeHistoryDescription)>();
                foreach (var item in temp)
                {
                    Data.Calculation.OctaveHelper.OctaveBand[] tempOBs = Data.Calculation.OctaveHelper.GetOctaveBands(item.Value.TimeHistoryDescription);
                    int index = Data.Calculation.OctaveHelper.GetBandIndex(x => x.FullName == calc.DataType, tempOBs);
                    if (index == -1)
                    {
                        continue;
                    }
                    var blocks = new List<Tuple<DateTime, IList<float>>>();
                    foreach (var blockData in item.Value.Data)
                    {
                        var data = OctaveTHHelper.ReadLevels(index, blockData.Item2, item.Value.TimeHistoryDescription);
                        blocks.Add(new Tuple<DateTime, IList<float>>(blockData.Item1, data));
                    }
                    temp3.Add(item.Key, (blocks, item.Value.SampleRate, item.Value.TimeHistoryDescription));
                }
                return temp3;
            }
            else
            {
                // Max and Min variants read the same history as their base type: every Max and Min
                // is removed from the name before the lookup.
                string timeHistoryType = calc.DataType.Replace("Max", "").Replace("Min", "");
                // An empty marker list is passed in and not read afterwards; markers for filtering
                // come from LoadMarkers instead.
                List<Marker> timeHistoryMarkers = new List<Marker>();
                return await core.GetTimeHistory(measurements, 
                                                 timeHistoryType, 
                                                 timeHistoryMarkers);
            }
        }

        /// <summary>
        /// Joins one measurement's blocks into one list, padding with zeros wherever a block starts
        /// after the previous one ended. Sample positions therefore follow clock time, and those
        /// zeros later count as excluded samples.
        /// </summary>
        private static List<float> MergeTimeHistoryBlocks(IList<Tuple<DateTime, IList<float>>> data,
                                                          double sampleRate,
                                                          DateTime startTime)
        {
            var thData = new List<float>();
            // For example, a rate of 0.99 gives 1/0.99 = 1.0101..., which rounds to a gap of
            // 1.0101 s.
            double gap = Math.Round(1 / sampleRate, 4); // round to deal with sample rate .99 or .98
            DateTime previousEndTime = startTime;
            foreach (var item in data)
            {
                // Number of sample intervals between the previous block's end and this block's
                // start. A block that starts at or before that end gets no padding, and its values
                // are appended straight after.
                double timeDiff = item.Item1.Subtract(previousEndTime).TotalSeconds / gap;
                if (timeDiff > 0)
                {
                    // The loop runs while i is below the fractional count, so 2.3 intervals become
                    // 3 zeros.
                    for (int i = 0; i < timeDiff; i++)
                    {
                        thData.Add(0);
                    }
                }
                foreach (float val in item.Item2)
                {
                    thData.Add(val);
                }
                // A block ends at its start plus one interval per value. For example, 5 values at
                // 1 s starting 10:00:03 end at 10:00:08, and a next block starting then needs no
                // padding.
                previousEndTime = item.Item1.AddSecondsAccurately(gap * item.Item2.Count);
            }

            return thData;
        }

        /// <summary>
        ///  Method fills whole queue for calculation
        /// </summary>
        /// <param name="start"></param>
        /// <param name="markerUsage"></param>
        /// <param name="excludeUnmarked"></param>
        /// <param name="customMarkers"></param>
        /// <param name="samplesPerSec"></param>
        /// <param name="point">Point in all measurements</param>
        /// <param name="startPoint"></param>
        /// <param name="markers"></param>
        /// <param name="queue"></param>
        /// <param name="currentEndTime"></param>
        /// <param name="storageRate"></param>
        /// <param name="thData"></param>
        /// <param name="lastValue"></param>
        private static void FilterAndEnqueueValues(DateTime start,
                                            MarkerUsage markerUsage,
                                            bool excludeUnmarked,
                                            IList<MarkerGroup> customMarkers,
                                            double samplesPerSec,
                                            ref int point,
                                            int startPoint,
                                            IList<Marker> markers,
                                            ConcurrentQueue<float> queue,
                                            ref DateTime currentEndTime,
                                            double storageRate,
                                            IList<float> thData,
                                            ref float lastValue)
        {
            // Only histories at exactly the run's rate are accepted; anything else falls through
            // to the throw at the end.
            if (storageRate == samplesPerSec)
            {
                // Seconds from start to the current end of queued data. Auto and Custom modes
                // advance it by one interval per queued sample to find each sample's time.
                double secondsFromStart = currentEndTime.Subtract(start).TotalSeconds;
                if (markerUsage == MarkerUsage.Default)
                {
                    // Default mode queues every sample at or after startPoint unchanged.
                    for (int k = 0; k < thData.Count; k++)
                    {
                        // point counts every sample of the run, queued or not, and keeps counting
                        // across calls through ref.
                        point++;
                        if (point >= startPoint)
                        {
                            queue.Enqueue(thData[k]);
                            lastValue = thData[k];
                        }
                    }
                }
                else if (markerUsage == MarkerUsage.Auto)
                {
                    // Auto mode blanks samples covered by a Data marker, using a half-open [Start,
                    // End) test.
                    for (int k = 0; k < thData.Count; k++)
                    {
                        point++;
                        if (point >= startPoint)
                        {
                            // Advanced before the test, so the first queued sample is tested at
                            // currentEndTime plus one interval.
                            secondsFromStart = secondsFromStart + (1 / samplesPerSec);
                            // A marked sample is queued as 0, which the reducers then count as
                            // excluded time.
                            if (markers.Where(x => x.Start <= start.AddSeconds(secondsFromStart) && x.End > start.AddSeconds(secondsFromStart) && x.MarkerType == Marker.Type.Data).ToList().Count > 0)
                            {
                                queue.Enqueue(0);
                                lastValue = 0;
                            }
                            else
                            {
                                queue.Enqueue(thData[k]);
                                lastValue = thData[k];
                            }
                        }
                    }
                }
                else if (markerUsage == MarkerUsage.Custom)
                {
                    // Custom mode considers every marker type and uses an inclusive [Start, End]
                    // test, unlike Auto.
                    for (int k = 0; k < thData.Count; k++)
                    {
                        point++;
                        if (point >= startPoint)
                        {
                            secondsFromStart = secondsFromStart + (1 / samplesPerSec);
                            var markersAtPoint = markers.Where(x => x.Start <= start.AddSeconds(secondsFromStart) && x.End >= start.AddSeconds(secondsFromStart)).ToList();
                            if (markersAtPoint.Count == 0)
                            {
                                // Unmarked samples are blanked only when excludeUnmarked is set.
                                if (excludeUnmarked)
                                {
                                    queue.Enqueue(0);
                                    lastValue = 0;
                                }
                                else
                                {
                                    queue.Enqueue(thData[k]);
                                    lastValue = thData[k];
                                }
                            }
                            else
                            {
                                // The sample is blanked when any custom group that matches one of
                                // the markers here, on type, sub type, name and colour, has
                                // Exclude set. Marked samples whose groups do not exclude keep
                                // their level.
                                var temp = customMarkers
                                    .Where(temp2 =>
                                    {
                                        foreach (var tempmarker in markersAtPoint)
                                        {
                                            if (tempmarker.MarkerType == temp2.MarkerType &&
                                                tempmarker.MarkerSubType == temp2.MarkerSubType &&
                                                tempmarker.Name == temp2.Name &&
                                                tempmarker.Colour == temp2.Colour)
                                            {
                                                return true;
                                            }
                                        }
                                        return false;
                                    })
                                    .Any(mg => mg.Exclude.Value);
                                if (temp)
                                {
                                    queue.Enqueue(0);
                                    lastValue = 0;
                                }
                                else
                                {
                                    queue.Enqueue(thData[k]);
                                    lastValue = thData[k];
                                }
                            }
                        }
                    }
                }
                // currentEndTime moves by the samples queued from this block only; samples before
                // startPoint lie before start, where currentEndTime began.
                currentEndTime = currentEndTime.AddSeconds(Math.Min(thData.Count, Math.Max(0, point + 1 - startPoint)) / samplesPerSec);
            }
            else
            {
                // The message shows both intervals in milliseconds; for example, a run at 8
                // samples per second gives 125ms.
                throw new InvalidOperationException(string.Format(Language.PCErrorDifferentTH,
                                                                         (1000 / samplesPerSec).ToString() + "ms",
                                                                         (1000 / storageRate).ToString() + "ms"));
            }
        }

        /// <summary>
        /// Checks if there needs to be gap filled or added between measurements
        /// </summary>
        /// <param name="nextStartTime"></param>
        /// <param name="samplesPerSec"></param>
        /// <param name="lastValue">Value to fill gap with (up to a limit)</param>
        /// <param name="queue"></param>
        /// <param name="currentEndTime"></param>
        private static void CheckAndFillGaps(DateTime nextStartTime,
                                      double samplesPerSec,
                                      float lastValue,
                                      ConcurrentQueue<float> queue,
                                      ref DateTime currentEndTime)
        {
            // Pads the queue from currentEndTime to the next block's or measurement's start, so
            // the sample count stays aligned with clock time. An overlap, or no gap at all, adds
            // nothing.
            TimeSpan diff = nextStartTime.Subtract(currentEndTime);
            // Gaps under 10 s are bridged with the last level, which the reducers treat as normal
            // data.
            if (diff.TotalSeconds > 0 && diff.TotalSeconds < 10)
            {
                // Truncated to whole samples: for example, 2.3 s at 8 samples per second gives 18
                // samples and moves currentEndTime by 2.25 s.
                int points = (int)(diff.TotalSeconds * samplesPerSec);
                for (int j = 0; j < points; j++)
                {
                    queue.Enqueue(lastValue);
                }
                currentEndTime = currentEndTime.AddSeconds(points / samplesPerSec);
            }
            else if (diff.TotalSeconds > 0)
            {
                // Longer gaps are filled with zeros, which the reducers count as excluded time. A
                // 10 h gap at 100 samples per second enqueues 3.6 million zeros.
                int points = (int)(diff.TotalSeconds * samplesPerSec);
                // Any failure while enqueueing is reported as the localized span-too-great error.
                try
                {
                    for (int j = 0; j < points; j++)
                    {
                        queue.Enqueue(0);
                    }
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(Language.TimeSpanTooGreatForCalcError);
                }
                // Moves by the whole samples added, the same truncation as for short gaps.
                currentEndTime = currentEndTime.AddSeconds(points / samplesPerSec);
            }
        }

        /// <summary>
        /// Collects Trigger, User and Data markers of all measurements, without duplicates. In
        /// Default mode the list stays empty, since no filtering reads it.
        /// </summary>
        private async Task<List<Marker>> LoadMarkers(MarkerUsage markerUsage,
                                      IList<MeasurementBase> measurements)
        {
            List<Marker> markers = new List<Marker>();
            if (markerUsage != MarkerUsage.Default)
            {
                foreach (MeasurementBase measurement in measurements)
                {
                    var measurementMarkers = await measurement.GetTHAudioMarkers(core, false);
                    foreach (var item in measurementMarkers)
                    {
                        if (item.MarkerType == Marker.Type.Trigger ||
                            item.MarkerType == Marker.Type.User ||
                            item.MarkerType == Marker.Type.Data)
                        {
                            // Markers repeated across measurements are dropped by
                            // AddMarkerNoDuplicates.
                            AddMarkerNoDuplicates(markers, item);
                        }
                    }
                }
            }
            return markers;
        }

        /// <summary>
        ///  All periods except the last one after each measurement will be the length of repeatPeriod time
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="samplesPerSec"></param>
        private static List<int> CreatePeriods(DateTime start,
                                        DateTime firstPeriod,
                                        DateTime end,
                                        PeriodType periodType,
                                        TimeSpan repeatPeriod,
                                        IList<TimeSpan?> fixedPeriods,
                                        double samplesPerSec,
                                        int totalLength)
        {
            // Period lengths in samples, in order; a period's position in the list is the index of
            // its result slot.
            var periods = new List<int>();

            // Fixed mode cuts at clock times of day, repeated day after day from start's date. For
            // example, start 06:30, times 07:00 and 19:00, end 08:00 the next day, at 1 sample per
            // second: periods of 1800, 43200, 43200 and 3600, the last clamped to end.
            if (periodType == PeriodType.Fixed)
            {
                // Sorted on a copy, so the caller's list is untouched and times are visited in day
                // order. Null entries sort first and are skipped below.
                var dispFixedPeriods = new List<TimeSpan?>(fixedPeriods);
                dispFixedPeriods.Sort();
                DateTime startTime = start;
                int i = 0;
                int j = 0;
                while (true)
                {
                    // i walks the times cyclically, and j is the day offset, raised each time i
                    // wraps back to the first time.
                    var period = dispFixedPeriods[i % dispFixedPeriods.Count];
                    if (period.HasValue)
                    {
                        DateTime time = start.Date.AddDays(j).Add(period.Value);
                        // A cut past end is pulled back to end, so the last period stops there.
                        if (time > end)
                        {
                            time = end;
                        }

                        double diff = time.Subtract(startTime).TotalSeconds * samplesPerSec;
                        // Times at or before the previous cut add nothing; this drops, for
                        // example, times earlier than start on the first day.
                        if (diff > 0)
                        {
                            periods.Add((int)diff);
                            startTime = time;
                        }
                        // The loop ends only once a cut has reached end.
                        if (startTime >= end)
                        {
                            break;
                        }
                    }
                    i++;
                    if (i % dispFixedPeriods.Count == 0 && i != 0)
                        j++;
                }
            }
            else if (periodType == PeriodType.Single)
            {
                // Single mode yields one period covering start to end.
                periods.Add(totalLength);
            }
            else
            {
                // Repeating mode uses an optional lead-in from start to firstPeriod, then
                // repeatPeriod chunks with a shorter last one. For example, 1 sample per second,
                // 3600 s in total, firstPeriod 600 s after start and a repeat of 900 s give 600,
                // 900, 900, 900 and 300.
                int periodSize = (int)(repeatPeriod.TotalSeconds * samplesPerSec);
                int firstPeriodTotalLength = (int)(firstPeriod.Subtract(start).TotalSeconds * samplesPerSec);
                if (firstPeriodTotalLength > 0)
                {
                    periods.Add(firstPeriodTotalLength);
                }

                // i is the sample offset where the next chunk begins; a chunk that would pass
                // totalLength is cut to what is left.
                for (int i = firstPeriodTotalLength; i < totalLength; i += periodSize)
                {
                    if (totalLength - i > periodSize)
                    {
                        periods.Add(periodSize);
                    }
                    else
                    {
                        periods.Add(totalLength - i);
                    }
                }
            }
            return periods;
        }

        /// <summary>
        /// Two markers count as the same when start, end, type, name and colour agree; sub type is
        /// not compared.
        /// </summary>
        private static void AddMarkerNoDuplicates(List<Marker> markers,
                                           Marker item)
        {
            if (!markers.Exists(m => m.Start == item.Start &&
                                m.End == item.End &&
                                m.MarkerType == item.MarkerType &&
                                m.Name == item.Name &&
                                m.Colour == item.Colour))
            {
                markers.Add(item);
            }
        }

        /// <summary>
        /// Background consumer for the measurement overload. It drains whole periods as soon as
        /// enough samples are queued and returns the index of the next unfinished period.
        /// </summary>
        private async Task<int> StartProcessingQueue(ConcurrentQueue<float> queue,
                                   List<int> periods,
                                   double sampleRate,
                                   Calculation calc,
                                   DateTime start,
                                   IList<Integrator> integrators,
                                   CancellationToken ct)
        {
            int currentPeriodIndex = 0;
            // Stops when every period is done or cancellation is requested. It never runs the
            // lastOne pass, which is left to the caller.
            while (currentPeriodIndex < periods.Count && !ct.IsCancellationRequested)
            {
                // A single ProcessQueue call may finish several periods, because GetBlockSize
                // takes every whole period that fits.
                if (queue.Count >= periods[currentPeriodIndex])
                {
                    ProcessQueue(queue, periods, false, sampleRate, calc, start, ref currentPeriodIndex, integrators);
                    await Task.Delay(1); // without this (or some other return at some point) hangs when blocking
                }
                else
                {
                    // wait 1/10 second and check again
                    await Task.Delay(100);
                }
            }
            return currentPeriodIndex;
        }

        /// <summary>
        /// Dequeues one block of samples, applies time weighting, and reduces each whole period
        /// inside the block to one value for calc. It labels result slots on first use and advances
        /// currentPeriodIndex past every period it completes.
        /// </summary>
        private void ProcessQueue(ConcurrentQueue<float> queue,
                                  List<int> periods,
                                  bool lastOne,
                                  double sampleRate,
                                  Calculation calc,
                                  DateTime start,
                                  ref int currentPeriodIndex,
                                  IList<Integrator> integrators)
        {
            // Count is taken once. In the background case the queue may grow while this runs, and
            // those later samples wait for the next call.
            int count = queue.Count;

            // can not do next full period - so do last incompleted period OR do full period of any different length
            if (currentPeriodIndex < results.Length && (count >= periods[currentPeriodIndex] || lastOne))
            {
                // get length of block being processed this time
                int blockSize = GetBlockSize(count, periods, currentPeriodIndex);
                // blockSize covers as many whole periods as count holds, or just the current
                // period when lastOne is set and less than a period is queued. Slots past the
                // queued samples keep the array's 0.
                float[] blockValues = new float[blockSize];

                // length of blockvalues to do
                int remainder = 0;
                // In the last pass, remainder is the number of samples really queued. The reducers
                // stop each period there, and LabelResults uses it as the duration.
                if (lastOne)
                {
                    remainder = count;
                }


                // The coefficient is 0 when calc has no time weighting or the rate is not in the
                // table; the smoothing below then returns the raw level.
                float weightingModifier = FindTimeWeightCoeff(calc.TimeWeighting, sampleRate);
                // get block out of queue
                for (int j = 0; j < blockValues.Length && queue.Count > 0; j++)
                {
                    // Time weighting is an exponential average of sound energy over consecutive
                    // samples. The first sample of each block is taken as is, so the smoothing
                    // restarts with every block.
                    if (calc.TimeWeighting != null && j > 0)
                    {
                        // - time weighting
                        float prev = blockValues[j - 1];
                        if (!queue.TryDequeue(out float val))
                        {
                            val = 0;
                        }
                        // A zero on either side is passed through, so excluded samples stay 0 and
                        // the sample after them starts unsmoothed.
                        if (prev == 0 || val == 0)
                        {
                            blockValues[j] = val;
                        }
                        else
                        {
                            // For example, a coefficient of 0.5, a previous 60 dB and a new 70 dB
                            // give 0.5×10^6 + 0.5×10^7 = 5.5×10^6, about 67.4 dB.
                            blockValues[j] = (float)(10 * Math.Log10(weightingModifier * (Math.Pow(10, prev / 10)) + (1f - weightingModifier) * (Math.Pow(10, val / 10))));
                        }
                    }
                    else if (queue.TryDequeue(out float result))
                    {
                        blockValues[j] = result;
                    }
                    else
                    {
                        // The queue ran dry, so the slot becomes 0, an excluded sample.
                        blockValues[j] = 0;
                    }
                }

                //increase calculation result by A,C, Z octave offset
                float weightingOffset = 0;
                // A frequency weighting offset is added only for octave and third-octave data;
                // other data types keep 0 whatever the setting.
                if (calc.FrequencyWeighting != null)
                {
                    // Z is used unless A or C is chosen.
                    Data.Calculation.FrequencyWeighting w = Data.Calculation.FrequencyWeighting.Z;
                    if (calc.FrequencyWeighting.Value == FrequencyWeighting.A)
                    {
                        w = Data.Calculation.FrequencyWeighting.A;
                    }
                    else if (calc.FrequencyWeighting.Value == FrequencyWeighting.C)
                    {
                        w = Data.Calculation.FrequencyWeighting.C;
                    }

                    // The band is looked up by name in the full band list, independent of any
                    // measurement's description.
                    if (calc.DataType.EndsWith("Hz"))
                    {
                        SolvoZo.Betta.Data.Calculation.OctaveHelper.OctaveBand[] oB = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetOctaveBands();
                        SolvoZo.Betta.Data.Calculation.OctaveHelper.OctaveBand temp = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetBand(x => x.FullName == calc.DataType, oB);
                        weightingOffset = (float)SolvoZo.Betta.Data.Calculation.OctaveHelper.GetWeightingOffset(w, temp);
                    }
                    else if (calc.DataType.EndsWith("Hz3"))
                    {
                        SolvoZo.Betta.Data.Calculation.OctaveHelper.ThirdOctaveBand[] oB = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetThirdOctaveBands();
                        SolvoZo.Betta.Data.Calculation.OctaveHelper.ThirdOctaveBand temp = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetBand(x => x.FullName3 == calc.DataType, oB);
                        weightingOffset = (float)SolvoZo.Betta.Data.Calculation.OctaveHelper.GetWeightingOffset(w, temp);
                    }                    
                }

                switch (calc.CalcType)
                {
                    // Ln builds a histogram of the period's levels, then reads the level above
                    // which calc.Ln percent of the counted samples lie.
                    case CalculationType.Ln:
                        {
                            // point is the index of the last sample read, so it starts one before
                            // the block.
                            int point = -1;
                            // Continues while the next whole period still fits in the block. In
                            // the last pass the block is at least one period long, so the final
                            // partial period is reduced too.
                            while (currentPeriodIndex < results.Length && point < blockValues.Length && periods[currentPeriodIndex] <= blockValues.Length - point)
                            {
                                // 1500 buckets of 0.1 dB cover 0 to 149.9 dB, and the clamps below
                                // keep every index in range.
                                int[] temp = new int[1500]; // split into buckets of 1 tenth (hardcoded 150 limit for now but can be fixed very easily for any errors and limits)
                                int numberOfValuesTotal = 0;
                                int markers = 0;

                                for (int j = 0; j < periods[currentPeriodIndex]; j++) // get values into the buckets
                                {
                                    point++;
                                    if ((lastOne && j >= remainder) || point >= blockValues.Length)
                                    {
                                        break; // reached end of Measurement
                                    }
                                    float value = blockValues[point];
                                    // Zero samples are excluded time: they are counted, kept out
                                    // of the histogram, and later taken off the duration.
                                    if (value == 0)
                                    {
                                        markers++;
                                        continue;
                                    }
                                    // Negative levels land in the 0 dB bucket, and 150 dB or more
                                    // lands in the last bucket, index 1499.
                                    if (value < 0)
                                    {
                                        value = 0;
                                    }
                                    else if (value >= 150)
                                    {
                                        value = 149.9f;  // 150dB is of course equivalent to 100% of time so 149.9 actually makes no difference as far as results are concerned
                                    }

                                    // For example, 63.27 dB goes to bucket 632.
                                    temp[(int)(value * 10)]++;
                                    numberOfValuesTotal++;
                                }

                                // Only the first calculation to reach this period labels it, so
                                // only that calculation's excluded samples are taken off the
                                // duration. For example, 20 zeros at 8 samples per second remove
                                // Math.Round(2.5) = 2 s.
                                if (results[currentPeriodIndex] == null)
                                {
                                    LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                    results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(markers / sampleRate)));
                                }
                                // Fewer than 200 counted levels sets LnAccuracyWarning on the
                                // result; nothing here clears it again.
                                if (numberOfValuesTotal < 200)
                                {
                                    results[currentPeriodIndex].LnAccuracyWarning = true;
                                }

                                // Number of values that lie below the wanted level, truncated. For
                                // example, L90 over 1000 values gives 100, so the result is the
                                // bucket where the running count first passes 100.
                                int hundredPercentWOAll = (int)(numberOfValuesTotal / 100f * (100 - calc.Ln)); 
                                int ln = 0;
                                int valuesCounted = 0;

                                // which number are we stopping at
                                for (int j = 0; j < temp.Length; j++)
                                {
                                    valuesCounted += temp[j];
                                    if (valuesCounted > hundredPercentWOAll)
                                    {
                                        ln = j;
                                        break;
                                    }
                                }

                                // valuesCounted is 0 only when the period had no non-zero samples.
                                if (valuesCounted == 0)
                                {
                                    results[currentPeriodIndex].SetValue(calc, 0);
                                }
                                else
                                {
                                    // Converts the bucket index back to dB, the bucket's lower
                                    // edge (632 becomes 63.2), then adds the band weighting
                                    // offset.
                                    float ret = (float)ln / 10;
                                    results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(ret + weightingOffset));
                                }

                                currentPeriodIndex++;
                            }
                        }
                        break;
                    // Leq takes the period level from Converter.RecalculateLeq over the period's
                    // slice of the block; zeros are only counted here for the duration.
                    case CalculationType.Leq:
                        {
                            // Here point is the first index of the current period, advanced by the
                            // period length after each one.
                            int point = 0;
                            while (currentPeriodIndex < results.Length && point < blockValues.Length && periods[currentPeriodIndex] <= blockValues.Length - point)
                            {
                                // find how many markers are in this period (if period lenght is not at 0)
                                int markersInBlock = 0;
                                // A separate cursor counts the zeros, so point stays at the period
                                // start for RecalculateLeq.
                                int point2 = point;
                                for (int j = 0; j < periods[currentPeriodIndex]; j++)
                                {
                                    if ((lastOne && j >= remainder) || point2 >= blockValues.Length)
                                    {
                                        break; // reached end of Measurement
                                    }
                                    if (blockValues[point2] == 0)
                                    {
                                        markersInBlock++;
                                    }
                                    point2++;
                                }

                                // leq for the period
                                float result;
                                // Lavg types pass the integrator that matches DataType; other
                                // types call the overload without one.
                                if (calc.DataType.StartsWith("Lavg"))
                                {
                                    var integrator = Integrator.GetIntegratorByTypeString(calc.DataType, integrators);
                                    result = Converter.RecalculateLeq(blockValues, periods[currentPeriodIndex], point, periods[currentPeriodIndex], true, integrator, true)[0];
                                }
                                else
                                {
                                    result = Converter.RecalculateLeq(blockValues, periods[currentPeriodIndex], point, periods[currentPeriodIndex], true)[0];
                                }
                                // point moves to the start of the next period in the block.
                                point += periods[currentPeriodIndex];

                                if (results[currentPeriodIndex] == null)
                                {
                                    LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                    results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(markersInBlock / sampleRate)));
                                }

                                results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(result + weightingOffset));
                                currentPeriodIndex++;
                            }
                        }
                        break;
                    // Max takes the highest non-zero level of the period. If every sample is zero,
                    // max stays at float.MinValue.
                    case CalculationType.Max:
                        {
                            int point = -1;
                            while (currentPeriodIndex < results.Length && point < blockValues.Length && periods[currentPeriodIndex] <= blockValues.Length - point)
                            {
                                float max = float.MinValue;
                                int markers = 0;

                                for (int j = 0; j < periods[currentPeriodIndex]; j++)
                                {
                                    point++;
                                    if ((lastOne && j >= remainder) || point >= blockValues.Length)
                                    {
                                        break; // reached end of Measurement
                                    }
                                    if (blockValues[point] == 0)
                                    {
                                        markers++;
                                        continue;
                                    }
                                    // Zeros are skipped above, so they never become the maximum.
                                    max = Math.Max(blockValues[point], max);
                                }

                                if (results[currentPeriodIndex] == null)
                                {
                                    LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                    results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(markers / sampleRate)));
                                }

                                results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(max + weightingOffset));
                                currentPeriodIndex++;
                            }
                        }
                        break;
                    // Min takes the lowest non-zero level of the period. If every sample is zero,
                    // min stays at float.MaxValue.
                    case CalculationType.Min:
                        {
                            int point = -1;
                            while (currentPeriodIndex < results.Length && point < blockValues.Length && periods[currentPeriodIndex] <= blockValues.Length - point)
                            {
                                float min = float.MaxValue;
                                int markers = 0;
                                for (int j = 0; j < periods[currentPeriodIndex]; j++)
                                {
                                    point++;
                                    if ((lastOne && j >= remainder) || point >= blockValues.Length)
                                    {
                                        break; // reached end of Measurement
                                    }
                                    if (blockValues[point] == 0)
                                    {
                                        markers++;
                                        continue;
                                    }
                                    min = Math.Min(blockValues[point], min);
                                }

                                if (results[currentPeriodIndex] == null)
                                {
                                    LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                    results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(markers / sampleRate)));
                                }

                                results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(min + weightingOffset));
                                currentPeriodIndex++;
                            }
                        }
                        break;
                    // TaktMax cuts the period into takts of TaktMaxTime seconds, keeps the highest
                    // level of each takt, and stores the RecalculateLeq of those maxima. For
                    // example, 5 s takts at 1 sample per second over a 60-sample period give 12
                    // maxima.
                    case CalculationType.TaktMax:
                        {
                            int point = -1;
                            while (currentPeriodIndex < results.Length && point < blockValues.Length && periods[currentPeriodIndex] <= blockValues.Length - point)
                            {
                                // valsInATakt is zero when TaktMaxTime × rate is below 1, which
                                // makes the modulo below fail. Both Calculate overloads reject
                                // rates under 1 for TaktMax.
                                int valsInATakt = (int)(calc.TaktMaxTime * sampleRate);
                                // Sets capacity only, sized for the whole takts in the period.
                                List<float> vals = new List<float>(periods[currentPeriodIndex] / valsInATakt);
                                // Starts at 0, so a zero sample is counted as excluded but still
                                // yields a takt maximum of 0 when the whole takt is zero.
                                float max = 0f;
                                int markers = 0;
                                for (int j = 0; j < periods[currentPeriodIndex]; j++)
                                {
                                    point++;
                                    if ((lastOne && j >= remainder) || point >= blockValues.Length)
                                    {
                                        break; // reached end of Measurement
                                    }
                                    if (blockValues[point] == 0)
                                    {
                                        markers++;
                                    }
                                    max = Math.Max(blockValues[point], max);

                                    // A takt closes every valsInATakt samples, counted from the
                                    // period start; a trailing partial takt is not added to vals.
                                    if ((j + 1) % valsInATakt == 0)
                                    {
                                        vals.Add(max);
                                        max = 0f;
                                    }
                                }

                                // vals is empty when the period is shorter than one takt.
                                float result = Converter.RecalculateLeq(vals, vals.Count, 0, vals.Count, true)[0];

                                if (results[currentPeriodIndex] == null)
                                {
                                    LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                    results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(markers / sampleRate)));
                                }

                                results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(result + weightingOffset));
                                currentPeriodIndex++;
                            }
                        }
                        break;
                    // LE uses the same period level as Leq and turns it into an exposure level
                    // using the labelled duration.
                    case CalculationType.LE:
                        {
                            int point = 0;
                            while (currentPeriodIndex < results.Length && point < blockValues.Length && periods[currentPeriodIndex] <= blockValues.Length - point)
                            {
                                // find how many markers are in this period (if period lenght is not at 0)
                                int markersInBlock = 0;
                                int point2 = point;
                                for (int j = 0; j < periods[currentPeriodIndex]; j++)
                                {
                                    if ((lastOne && j >= remainder) || point2 >= blockValues.Length)
                                    {
                                        break; // reached end of Measurement
                                    }
                                    if (blockValues[point2] == 0)
                                    {
                                        markersInBlock++;
                                    }
                                    point2++;
                                }

                                if (results[currentPeriodIndex] == null)
                                {
                                    LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                    results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(markersInBlock / sampleRate)));
                                }

                                // Exposure level is derived from the period Leq plus the weighting
                                // offset and a duration in seconds. Duration was already reduced by
                                // the markers when the result was first labelled.
                                float result = CalcHelper.GetLeFromLeq(Converter.RecalculateLeq(blockValues, periods[currentPeriodIndex], point, periods[currentPeriodIndex], true)[0] + weightingOffset,
                                                                               (int)results[currentPeriodIndex].Duration.TotalSeconds);
                                // point moves to the next period's start after the level has been
                                // read.
                                point += periods[currentPeriodIndex];
                                results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(result));
                                currentPeriodIndex++;
                            }
                        }
                        break;
                    // Other calculation types leave the results untouched, although the block's
                    // samples have already been dequeued.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Sums the current period and every following period that still fits in queueCount. For
        /// example, with periods 600, 900, 900 and 2000 queued, 600 + 900 = 1500 fits, but adding
        /// 900 would make 2400, so the result is 1500. The first period is always included, even
        /// when it exceeds queueCount.
        /// </summary>
        private static int GetBlockSize(int queueCount,
                                        IList<int> periods,
                                        int currentPeriodIndex)
        {
            int blockSize = periods[currentPeriodIndex];
            // Local copy; the caller's index does not move.
            currentPeriodIndex++;
            while (currentPeriodIndex < periods.Count && (blockSize + periods[currentPeriodIndex]) <= queueCount)
            {
                blockSize += periods[currentPeriodIndex];
                currentPeriodIndex++;
            }
            return blockSize;

        }

        /// <summary>
        /// Creates the result for slot rI with its start, end and duration. Its start is chained to
        /// the previous slot's end, so slots must be labelled in index order, as the reducers do.
        /// </summary>
        private void LabelResults(double sampleRate,
                                 bool lastOne,
                                 int periodSize,
                                 int remainder,
                                 int rI,
                                 DateTime start)
        {
            results[rI] = new Result();
            if (rI == 0)
            {
                results[rI].StartTime = start;
            }
            else
            {
                results[rI].StartTime = results[rI - 1].EndTime;
            }
            if (lastOne)
            {
                // The last pass uses the queued sample count; for example, 300 samples at 8 per
                // second give Math.Round(37.5) = 38 s.
                results[rI].Duration = TimeSpan.FromSeconds(Math.Round(remainder / sampleRate));
            }
            else
            {
                results[rI].Duration = TimeSpan.FromSeconds(Math.Round(periodSize / sampleRate));
            }
            // EndTime always spans the full period, even in the last pass. For example, 4500
            // samples at 8 per second is 562.5 s, which Math.Round makes 562 s, and the next slot
            // starts there.
            results[rI].EndTime = results[rI].StartTime.Add(TimeSpan.FromSeconds(Math.Round(periodSize / sampleRate)));
        }

        /// <summary>
        ///  Returns weighting coeffecient for a given time weighting type
        /// </summary>
        private static float FindTimeWeightCoeff(TimeWeighting? type,
                                          double sampleRate)
        {
            // Looks up a fixed coefficient for Fast or Slow at rates 100, 16, 8, 4, 2, 1 and 0.5
            // samples per second, compared exactly. At each rate the Slow value is larger, giving
            // the previous level more weight and so heavier smoothing in ProcessQueue.
            if (type != null)
            {
                if (type == TimeWeighting.Fast)
                {
                    // kind of hard to make switch statement here
                    if (sampleRate == 100)
                    {
                        return 0.92593f;
                    }
                    if (sampleRate == 16)
                    {
                        return 0.60317f;
                    }
                    if (sampleRate == 8)
                    {
                        return 0.35897f;
                    }
                    if (sampleRate == 4)
                    {
                        return 0.13495f;
                    }
                    if (sampleRate == 2)
                    {
                        return 0.01768f;
                    }
                    if (sampleRate == 1)
                    {
                        return 0.001f;
                    }
                    if (sampleRate == 0.5)
                    {
                        return 0.00005f;
                    }
                }
                else if (type == TimeWeighting.Slow)
                {
                    // kind of hard to make switch statement here
                    if (sampleRate == 100)
                    {
                        return 0.9901f;
                    }
                    if (sampleRate == 16)
                    {
                        return 0.93947f;
                    }
                    if (sampleRate == 8)
                    {
                        return 0.8823f;
                    }
                    if (sampleRate == 4)
                    {
                        return 0.77876f;
                    }
                    if (sampleRate == 2)
                    {
                        return 0.6063f;
                    }
                    if (sampleRate == 1)
                    {
                        return 0.36306f;
                    }
                    if (sampleRate == 0.5)
                    {
                        return 0.12473f;
                    }
                }
            }
            // Any other rate, or no time weighting, returns 0, which leaves levels unsmoothed.
            return 0;
        }
    }
}
