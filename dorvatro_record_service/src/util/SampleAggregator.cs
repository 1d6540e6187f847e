/*
 * Reduces a stream of samples to one min/max pair per block of NotificationCount samples.
 */
using System;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// Collects samples (-1..1) and raises MaximumCalculated with the block's minimum and maximum
    /// once every NotificationCount samples.
    /// </summary>
    public class SampleAggregator
    {
        public event EventHandler<MaxSampleEventArgs> MaximumCalculated;
        public int NotificationCount { get; set; }
        private float maxValue;
        private float minValue;
        private int count;

        public void Add(float value)
        {
            maxValue = Math.Max(maxValue, value);
            minValue = Math.Min(minValue, value);
            count++;
            // While NotificationCount is zero or less, nothing is ever reported.
            if (count >= NotificationCount && NotificationCount > 0)
            {
                if (MaximumCalculated != null)
                {
                    MaximumCalculated(this, new MaxSampleEventArgs(minValue, maxValue));
                }
                count = 0;
                // Both reset to zero, not to a sample, so a block of all 0.5 reports (0, 0.5).
                maxValue = minValue = 0;
            }
        }
    }
}
