/*
 * Holds the outcome of an optimizer run and writes it as key=value lines to a text file, inside a
 * subdirectory named from the fitness, the gene count and the time the best was found.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Obrinex.Chemometrics.Method.Optimization;

public class OptimizationResult
{
    public OptimizationResult()
    {
    }

    public string LocalDirectory
    {
        get
        {
            // Fitness 12.34 with 10 genes gives FT0012.3_CL10_TS followed by the found time;
            // results that match in all three parts share a directory.
            return "FT" + this.Fitness.ToString("0000.0", CultureInfo.InvariantCulture) +
                "_CL" + this.Chromosome.Length +
                "_TS" + this.FoundTime.ToString("yyyy-MM-dd_HH-mm-ss");
        }
    }

    public string ExportOptimizationResult(string parent_dir)
    {
        var dir = GetExportDirectory(parent_dir);

        var file = Path.Combine(dir, "OptimizationResult.txt");

        // StreamWriter replaces any OptimizationResult.txt already in that directory.
        using (var sw = new StreamWriter(file))
        {
            sw.WriteLine("PATH=" + dir);
            sw.WriteLine("RESULT_REASON=" + OptimizationResultReason);
            sw.WriteLine("GENE_SIZE=" + this.Chromosome.Length);
            sw.WriteLine("FITNESS=" + this.Fitness.ToString(CultureInfo.InvariantCulture));
            sw.WriteLine("GENERATION_COUNT=" + this.GenerationCount);
            sw.WriteLine("MAX_GENERATIONS=" + this.MaxGenerations);
            sw.WriteLine("START_TIMESTAMP=" + this.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
            sw.WriteLine("END_TIMESTAMP=" + this.EndTime.ToString("yyyy-MM-dd HH:mm:ss"));
            sw.WriteLine("FOUND_TIMESTAMP=" + this.FoundTime.ToString("yyyy-MM-dd HH:mm:ss"));

            var ts = FoundTimeSpan;
            // Hours are the floored total hours, so a span of one day and two hours prints as 26h.
            sw.WriteLine("FOUND_TIMESPAN=" + Math.Floor(ts.TotalHours) + "h " + ts.Minutes.ToString("00") + "min " + ts.Seconds.ToString("00") + "s " + ts.Milliseconds.ToString("000") + "ms");

            ts = TotalTimeSpan;
            sw.WriteLine("TOTAL_TIMESPAN=" + Math.Floor(ts.TotalHours) + "h " + ts.Minutes.ToString("00") + "min " + ts.Seconds.ToString("00") + "s " + ts.Milliseconds.ToString("000") + "ms");

            // The genes are written once comma-joined and then one per line, numbered from 0001,
            // all in invariant culture, so the decimal separator is always a point.
            sw.WriteLine("CHROMOSOME=" + String.Join(",", this.Chromosome.Select(x => x.ToString(CultureInfo.InvariantCulture))));

            sw.WriteLine();


            for (int i = 0; i < this.Chromosome.Length; i++)
            {
                sw.WriteLine("CHROMOSOME#" + (i + 1).ToString("0000") + "=" + Chromosome[i].ToString(CultureInfo.InvariantCulture));
            }
        }

        return dir;
    }

    protected string GetExportDirectory(string parent_dir)
    {
        var path = Path.Combine(parent_dir, this.LocalDirectory);

        if (Directory.Exists(path) == false)
        {
            // CreateDirectory also creates any missing parent directories.
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public OptimizationResultReason OptimizationResultReason { get; set; }
    public double Fitness { get; set; }
    public double[] Chromosome { get; set; }
    public int MaxGenerations { get; set; }
    public int GenerationCount { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime FoundTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan TotalTimeSpan
    {
        get
        {
            return EndTime - StartTime;
        }
    }
    /// <summary>
    /// Time from the start until the best was last improved.
    /// </summary>
    public TimeSpan FoundTimeSpan
    {
        get
        {
            return FoundTime - StartTime;
        }
    }
}
