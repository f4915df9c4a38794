using System;

namespace Obrinex.Common
{
    /// <summary>
    /// Shows the progress of a loop in place on the current console line.
    /// </summary>
    public static class ConsoleSpinner
    {
        static readonly char[] SEQUENCE = { '|', '/', '-', '\\' };

        /// <summary>
        /// Defaults to off when output is redirected, so files and pipes don't collect
        /// carriage-return frames.
        /// </summary>
        public static bool Disabled { get; set; } = Console.IsOutputRedirected;

        public static void Turn(int counter, int max_counter)
        {
            if (Disabled)
            {
                return;
            }

            // A max_counter of zero or less shows 100%. Integer division truncates, so 1 of 3
            // gives 33. Min clamps overruns, so 150 of 100 shows 100.
            int percent = max_counter > 0 ? Math.Min(100, 100 * counter / max_counter) : 100;
            // "\r" rewrites the same line. The width of 3 keeps "  5%" as wide as "100%", so
            // shorter values fully overwrite longer ones.
            Console.Write("\r{0} {1,3}%", SEQUENCE[counter % SEQUENCE.Length], percent);
        }
    }
}
