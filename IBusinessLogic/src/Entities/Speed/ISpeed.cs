using System;

namespace IBusinessLogic.Entities.Speed
{
    /// <summary>
    /// Transfer speed and the time left, updated with each progress report.
    /// </summary>
    public interface ISpeed
    {
        long Currentspeed { get; }
        TimeSpan ExpectedTimeRemaining { get; }

        void UpdateSpeed(TimeSpan elapsed, long bytesProcessed);
    }
}
