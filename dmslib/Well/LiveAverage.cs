/*
 * Sum holds value × seconds and TotalSeconds holds the elapsed time; Average divides the two and
 * returns LastValue until some time has passed. Clear resets every field so the instance can be
 * reused.
 */
using System;

namespace dmslib
{
    /// <summary>
    /// Time-weighted running average: each value counts for the time since the previous point.
    /// ShiftPreviousTimeStamp leaves a pause out of the average.
    /// </summary>
    public class LiveAverage
    {
        public double Sum;
        public double TotalSeconds;
        public double LastValue;
        public int Count;
        public DateTime PreviousTimeStamp;

        public double Average
        {
            get
            {
                if (TotalSeconds > 0) return Sum / TotalSeconds;
                return LastValue;
            }
        }

        public void AddPoint(DateTime dateTime, double value)
        {
            // Each value is weighted by the interval that ends at it, so the first point only sets
            // the timestamp. Example: 5 at 0 s, 7 at 10 s and 4 at 30 s give Sum 150 over 30 s, an
            // average of 5. A timestamp that is not later adds no weight.
            if (Count > 0 && dateTime > PreviousTimeStamp)
            {
                double seconds = (dateTime - PreviousTimeStamp).TotalSeconds;
                Sum += value * seconds;
                TotalSeconds += seconds;
            }
            PreviousTimeStamp = dateTime;
            LastValue = value;
            Count++;
        }

        public void ShiftPreviousTimeStamp(DateTime dateTime)
        {
            // Before the first point this does nothing.
            if (Count > 0) PreviousTimeStamp = dateTime;
        }

        public void Clear()
        {
            Sum = 0;
            TotalSeconds = 0;
            LastValue = 0;
            Count = 0;
            PreviousTimeStamp = new DateTime();
        }
    }
}
