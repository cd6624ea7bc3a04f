/*
 * Measures elapsed whole milliseconds with a Stopwatch. StartDuration begins timing, and
 * GetDuration stops it, rounds the elapsed time and resets it, so each measurement starts from
 * zero.
 */
using System;
using System.Diagnostics;

namespace PRISAVIA.BarcodeReader
{
    internal class DurationTimer
    {
        private Stopwatch _stopWatch;

        internal DurationTimer()
        {
            _stopWatch = new Stopwatch();
        }

        internal void StartDuration()
        {
            _stopWatch.Start();
        }

        internal double GetDuration()
        {
            _stopWatch.Stop();
            double elapsedMilliseconds = Math.Round(_stopWatch.Elapsed.TotalMilliseconds);
            _stopWatch.Reset();

            return elapsedMilliseconds;
        }
    }
}
