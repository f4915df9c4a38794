using System;

namespace Obrinex.Chemometrics.Method.Optimization;

/// <summary>
/// Schwefels Function was used as first optimization problem for Envolution Algorithm
/// 
/// Source: http://de.wikipedia.org/wiki/Schwefels_Funktion
/// </summary>
public class SchwefelsFunctionProblem : OptimizationProblem
{
    /// <summary>
    /// Sums -x·sin(sqrt|x|) over all genes. An empty chromosome gives 0, and each zero gene adds 0.
    /// </summary>
    public override double CalculateFitness(double[] chromosome)
    {
        double erg = 0;

        for (int i = 0; i < chromosome.Length; i++)
        {
            erg += -1 * chromosome[i] * Math.Sin(Math.Sqrt(Math.Abs(chromosome[i])));
        }

        return erg;
    }
}
