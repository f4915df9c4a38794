/*
 * Runs the evolutionary optimizer on a two-gene benchmark with a known minimum, first to the
 * generation limit and then with a fitness goal that stops it early. The first result must stay
 * within bounds, lie near the optimum, report the fitness a fresh evaluation gives, and match the
 * best generation's fitness. Its export must write the reason and gene count as KEY=VALUE lines.
 */
using System;
using System.IO;
using System.Linq;
using Obrinex.Chemometrics.Method.Optimization;
using Xunit;

namespace Obrinex.Tests.Chemometrics
{
    public class OptimizerTests
    {
        [Fact]
        public void EvolutionaryOptimizer_FindsSchwefelMinimum()
        {
            // Schwefel's function on [-500, 500]^2: global minimum -418.98 per gene at x = 420.97
            var problem = new SchwefelsFunctionProblem();
            // Two genes bounded by -500 and 500, as the range check on the chromosome confirms.
            var optimizer = new EvolutionaryOptimizer(problem, 40, 2, -500, 500, 1e-3, 4000, false);
            OptimizationResult result = optimizer.Calculate();

            Assert.Equal(OptimizationResultReason.MaxGenerationReached, result.OptimizationResultReason);
            Assert.Equal(problem.CalculateFitness(result.Chromosome), result.Fitness, 9);
            Assert.All(result.Chromosome, g => Assert.InRange(g, -500, 500));
            // Two genes at -418.98 each give about -837.97, so below -830 means both reached the
            // global basin.
            Assert.True(result.Fitness < -830, "fitness " + result.Fitness);
            Assert.All(result.Chromosome, g => Assert.InRange(g, 410, 430));
            Assert.Equal(result.Fitness, problem.CalculateFitness(optimizer.GetBestGeneration()), 6);

            // a fitness goal ends the search early
            var early = new EvolutionaryOptimizer(problem, 40, 2, -500, 500, 1e-3, 100000, false)
            {
                BreakOnFitnessEpsilon = true,
                FitnessEpsilon = -700,
            };
            OptimizationResult reached = early.Calculate();
            Assert.Equal(OptimizationResultReason.FitnessBelowEpsilon, reached.OptimizationResultReason);
            Assert.True(reached.Fitness <= -700);

            string dir = Path.Combine(Path.GetTempPath(), "chemo_opt_" + Guid.NewGuid().ToString("N"));
            try
            {
                // The returned directory holds OptimizationResult.txt; finally removes dir even
                // when an assertion fails.
                string exported = result.ExportOptimizationResult(dir);
                string[] lines = File.ReadAllLines(Path.Combine(exported, "OptimizationResult.txt"));
                Assert.Contains("RESULT_REASON=MaxGenerationReached", lines);
                Assert.Contains("GENE_SIZE=2", lines);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
