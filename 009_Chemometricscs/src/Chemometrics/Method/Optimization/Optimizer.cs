/*
 * Base for optimizers: binds the problem at construction; Calculate runs the search and returns
 * its result.
 */
namespace Obrinex.Chemometrics.Method.Optimization;

public abstract class Optimizer
{
    public OptimizationProblem Problem { get; private set; }

    /// <summary>
    /// Because this constructor is internal, only types in this assembly can derive.
    /// </summary>
    internal Optimizer(OptimizationProblem problem)
    {
        this.Problem = problem;
    }

    public abstract OptimizationResult Calculate();
}
