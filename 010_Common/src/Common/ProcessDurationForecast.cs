/*
 * Prints progress and time-remaining estimates for a job of a known number of units. The
 * constructor records the start time, after an optional garbage collection, and prints a start
 * line. Increment counts units and, every Interval units, prints an estimate extrapolated from the
 * average time per unit so far. WriteSummary prints the total run time once the count equals the
 * total. Every step holds Sync, so several threads may call Increment, but each forced collection
 * and its sleep block the others.
 */
using System;
using System.Threading;

namespace Obrinex.Common
{
    public class ProcessDurationForecast
    {
        private bool Quiet { get; set; }
        private long TotalCount { get; set; }
        private long Interval { get; set; }
        private DateTime Timer { get; set; }
        private long CurrentCount { get; set; }
        private object Sync { get; set; }
        private bool UseGC { get; set; }
        public int GCSleepingTime { get; private set; } = 2000;
        /// <summary>
        /// Decides whether the count is raised before or after the interval check in Increment.
        /// </summary>
        private bool PostIncrement { get; set; }

        public ProcessDurationForecast(long total_counts, long interval, bool use_gc_collector, bool post_increment, bool quiet, int gc_sleeping_time=2000)
        {
            this.Interval = interval;
            this.TotalCount = total_counts;
            this.CurrentCount = 0;
            this.Sync = new object();
            this.Quiet = quiet;
            this.UseGC = use_gc_collector;
            this.PostIncrement = post_increment;
            this.GCSleepingTime = gc_sleeping_time;

            this.WriteInitialForecast();
        }

        private void WriteInitialForecast()
        {
            lock (this.Sync)
            {
                if (this.UseGC)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Thread.Sleep(this.GCSleepingTime);
                }

                // The start time is taken after the collection and its sleep, so that pause is not
                // counted as run time.
                this.Timer = DateTime.Now;

                if (this.Quiet)
                    return;

                Console.WriteLine(Unix.Catalog.GetString("Process (after {0,5}%) started at: {1}:{2:D2}:{3:D2}"), 0d.ToString("f1"),
                                                           this.Timer.Hour, this.Timer.Minute, this.Timer.Second);
            }
        }

        public void Increment()
        {
            lock (this.Sync)
            {
                // With interval 10 and pre-increment, the 10th call makes the count 10 and
                // reports; with post-increment the 11th call reports, checking 10 before raising
                // it to 11.
                if (this.PostIncrement is false)
                    CurrentCount++;

                // The non-zero test stops a report on the first post-increment call, when 0 %
                // Interval is 0; an Interval of 0 makes the modulo throw DivideByZeroException.
                if (CurrentCount % Interval == 0 && CurrentCount != 0)
                {
                    if (this.UseGC)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        // This sleep happens before the estimate is computed, so it counts toward
                        // the measured elapsed time.
                        Thread.Sleep(this.GCSleepingTime);
                    }

                    if (!this.Quiet)
                        Console.WriteLine(this.GetExpectedDurationTime());
                }

                if (this.PostIncrement is true)
                    CurrentCount++;
            }
        }

        public void WriteSummary()
        {
            lock (this.Sync)
            {
                // Prints only when the count equals TotalCount exactly; a short or overshot count
                // prints no summary.
                if (CurrentCount == TotalCount)
                {
                    if (!this.Quiet)
                    {
                        var spanForTimeTaken = DateTime.Now - this.Timer;
                        // Hours come from TotalHours, so runs over a day show more than 23 hours
                        // instead of wrapping.
                        Console.WriteLine(Unix.Catalog.GetString("Process (after {0,5}%) ran: {1}:{2:D2}:{3:D2} hours"), 100d.ToString("f1"),
                                               (long)spanForTimeTaken.TotalHours, spanForTimeTaken.Minutes, spanForTimeTaken.Seconds);
                    }

                    if (this.UseGC)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        Thread.Sleep(this.GCSleepingTime);
                    }
                }
            }
        }


        private long GetTicksPerUnit()
        {
            if (CurrentCount == 0)
                return 0;
            // Average elapsed ticks per completed unit; 0 before any unit is done, which makes the
            // estimate zero.
            return (DateTime.Now - this.Timer).Ticks / CurrentCount;
        }


        private string GetExpectedDurationTime()
        {
            // For example, 100 of 1000 units in 50 s give 0.5 s per unit, so 900 units remain for
            // about 450 s, shown as 0:07:30 at 10.0%.
            long ticks = (TotalCount - CurrentCount) * GetTicksPerUnit();
            var timeLeft = new TimeSpan(ticks);
            var percent = ((double)CurrentCount / (double)TotalCount) * 100;
            var hours = (int)timeLeft.TotalHours;

            return string.Format(Unix.Catalog.GetString("Process (after {0,5}%) is still running about: {1}:{2:D2}:{3:D2} hours"), percent.ToString("f1"),
                                      hours, timeLeft.Minutes, timeLeft.Seconds);
        }
    }
}
