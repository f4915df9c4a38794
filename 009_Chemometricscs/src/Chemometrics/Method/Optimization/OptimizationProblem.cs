/*
 * Base for problems to minimize: lower CalculateFitness values count as better.
 */
using Obrinex.Common;

namespace Obrinex.Chemometrics.Method.Optimization;

public abstract class OptimizationProblem
{
    public abstract double CalculateFitness(double[] chromosome);

    public static volatile ProcessDurationForecast Forecast;
}
