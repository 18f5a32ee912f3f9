/*
 * Tracks progress from cumulative samples of elapsed time and bytes processed. It derives a
 * current speed over a rolling window of about five seconds, an average speed over the whole run,
 * and an estimate of the time left. Each UpdateSpeed call appends a sample, advances the window
 * start, then recalculates.
 */
using EventLogging;
using IBusinessLogic.Entities.Speed;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExecutionLogic.Process
{
    public class Speed : ISpeed
    {
        /// <summary>
        /// Window length in seconds.
        /// </summary>
        private const int SPEEDINTERVAL = 5;

        private long m_TotalBytesToProcess;

        public long Currentspeed { get; private set; }
        public long AverageSpeed { get; private set; }
        public TimeSpan ExpectedTimeRemaining { get; private set; }
        
        /*
            Item1 -- Actual time
            Item2 -- Bytes Processeded
        */
        public List<Tuple<TimeSpan, long>> DataPoints { get; private set; }

        /// <summary>
        /// Index of the sample the current speed is measured from; it only ever moves forward.
        /// </summary>
        private int m_IndexOfRollingInterval;

        public Speed(long totalBytesToProcess)
        {
            m_TotalBytesToProcess = totalBytesToProcess;

            DataPoints = new List<Tuple<TimeSpan, long>>();

            // Start values
            DataPoints.Add(new Tuple<TimeSpan, long>(TimeSpan.Zero, 0));

            m_IndexOfRollingInterval = 0;
        }

        /// <summary>
        /// Elapsed time
        /// </summary>
        public void UpdateSpeed(TimeSpan elapsed, long bytesProcessed)
        {
            // Errors are logged and not rethrown, so a bad sample does not propagate to the
            // caller.
            try
            {
                DataPoints.Add(new Tuple<TimeSpan, long>(elapsed, bytesProcessed));

                DetermineRollingIntervalIndex(SPEEDINTERVAL, elapsed.TotalMilliseconds);

                CalculateSpeed();
            }
            catch (Exception ex)
            {
                EventLogging.EventLogsProvider.Instance.ExceptionOccured(this.ToString(), ex);
            }
        }

        /// <summary>
        /// Remaining time divides remaining bytes by the current speed as whole numbers, so it is
        /// whole seconds: 1,500,000 bytes left at 1,000,000 bytes/s gives 1 s. Once the processed
        /// bytes reach the total, it is forced to zero.
        /// </summary>
        private void CalculateSpeed()
        {
            int indexOfLastRollingInterval = m_IndexOfRollingInterval;

            // Example: a window start at (2 s, 2,000,000) and the latest sample at (8 s,
            // 8,000,000) give 6,000,000 bytes over 6000 ms, which is 1,000,000 bytes/s. A zero
            // time span leaves the previous speed in place.
            var milisecondsDifference = (long)(DataPoints[DataPoints.Count - 1].Item1.TotalMilliseconds - DataPoints[indexOfLastRollingInterval].Item1.TotalMilliseconds);
            var bytesDifference = DataPoints[DataPoints.Count - 1].Item2 - DataPoints[indexOfLastRollingInterval].Item2;

            // Update the current speed
            if (milisecondsDifference > 0)
                Currentspeed = bytesDifference * 1000 / milisecondsDifference;

            // Update the overall speed
            if (DataPoints.Last().Item1.TotalSeconds > 0)
                AverageSpeed = (long)(DataPoints.Last().Item2 / DataPoints.Last().Item1.TotalSeconds);

            // Update Expected time remaining
            if (Currentspeed > 0)
                ExpectedTimeRemaining = TimeSpan.FromSeconds((m_TotalBytesToProcess - DataPoints.Last().Item2) / Currentspeed);

            // No time remaining once all bytes are processed
            if (DataPoints.Last().Item2 == m_TotalBytesToProcess)
                ExpectedTimeRemaining = TimeSpan.Zero;
        }

        /// <summary>
        /// Moves the window start to the newest earlier sample that is more than intervalInSeconds
        /// older than now, stopping at the first sample inside the window. With samples at 0, 2, 4,
        /// 6 and 8 s and now 8 s, it picks 0, then 2, and stops at 4, leaving the start at the 2 s
        /// sample.
        /// </summary>
        private void DetermineRollingIntervalIndex(int intervalInSeconds, double totalMilliseconds)
        {
            int currentIndex = m_IndexOfRollingInterval;

            // Update rollingIntervalIndex; The actual index to base a new speed calculation

            if (DataPoints.Count > 0)
            {
                // The last sample is the one just added and is never a candidate.
                for (int i = m_IndexOfRollingInterval; i < DataPoints.Count - 1; i++)
                {
                    if (totalMilliseconds - (DataPoints[i].Item1.TotalMilliseconds) > intervalInSeconds * 1000)
                        currentIndex = i;

                    // Pushing i past the end exits the loop. A sample exactly 5000 ms old matches
                    // neither test, so the scan goes on.
                    if (totalMilliseconds - (DataPoints[i].Item1.TotalMilliseconds) < intervalInSeconds * 1000)
                        i = DataPoints.Count + 1;
                }

                m_IndexOfRollingInterval = currentIndex;
            }
        }
    }
}
