/*
 * Minimizes an OptimizationProblem with a steady-state genetic algorithm over a fixed-size array
 * of Individual objects. In each generation of Calculate, Select picks two parents by tournament
 * and Reproduce crosses and mutates them. Accept then sorts the population and overwrites the two
 * worst slots with the children, and Immigrate overwrites the third-worst with a random newcomer,
 * so only those three slots are checked for a new best. After a new best, an optional line search
 * with growing steps follows the direction of that improvement. The indexes array must hold a
 * permutation of 0..pop_size-1, so every path that changes pop_size rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrinex.Chemometrics.Method.Optimization;

public class EvolutionaryOptimizer : Optimizer
{
    /// <summary>
    /// Number of individuals; Accept and Immigrate write the last three slots and gradient descent
    /// the fourth-last, so Calculate needs at least 3, or 4 with gradient descent on.
    /// </summary>
    int pop_size;
    Individual[] population;
    int num_genes;
    double min_gene;
    double max_gene;
    double mutate_rate;
    double precision;
    double tau;
    /// <summary>
    /// Permutation of population positions that ShuffleIndexes reorders in place; Select reads its
    /// first entries as random, non-repeating candidates.
    /// </summary>
    int[] indexes;
    int max_generations;

    double fitness_epsilon;
    bool break_on_fitness_epsilon;

    /// <summary>
    /// With break_on_better_epsilon, the search stops once each of the last
    /// max_better_epsilon_count improvements of the best fitness was no larger than better_epsilon
    /// in size.
    /// </summary>
    double better_epsilon = 1E-5;
    int max_better_epsilon_count = 5;
    bool break_on_better_epsilon;

    bool debug;
    bool normalize;

    /// <summary>
    /// The factor for descent step k is 1 + linear*k + square*k² + cubic*k³ + quadro*k⁴; with the
    /// defaults (0.5, 0.02, 0, 0), step 2 moves 1 + 1 + 0.08 = 2.08 times the improvement vector.
    /// </summary>
    bool gradient_descent;
    int max_gradient_decent_generations = 35;
    double gradient_descent_epsilon = 1E-3;
    double gradient_descent_quadro_multiplier;
    double gradient_descent_cubic_multiplier;
    double gradient_descent_square_multiplier = 2E-2;
    double gradient_descent_linear_multiplier = 5E-1;
    /// <summary>
    /// Sliding window of the latest improvements, each negative (new best minus old best), holding
    /// at most max_better_epsilon_count entries.
    /// </summary>
    List<double> better_history = [];

    Randomize random;

    /// <summary>
    /// Mutation rate defaults to 1/num_genes, so on average one gene changes per Mutate call; 10
    /// genes give 0.1.
    /// </summary>
    public EvolutionaryOptimizer(OptimizationProblem problem, int pop_size, int num_genes, double min_gene, double max_gene, double precision, double tau, int max_generations, bool debug = true)
        : this(problem, pop_size, num_genes, min_gene, max_gene, 1.0 / num_genes, precision, tau, max_generations, debug)
    { }

    /// <summary>
    /// Tau defaults to 0.5, so Select draws half the population as tournament candidates.
    /// </summary>
    public EvolutionaryOptimizer(OptimizationProblem problem, int pop_size, int num_genes, double min_gene, double max_gene, double precision, int max_generations, bool debug = true)
        : this(problem, pop_size, num_genes, min_gene, max_gene, precision, 0.5, max_generations, debug)
    { }

    /// <summary>
    /// Builds pop_size random individuals, and each one computes its fitness when it is created, so
    /// construction alone costs pop_size fitness evaluations.
    /// </summary>
    public EvolutionaryOptimizer(OptimizationProblem problem, int pop_size, int num_genes, double min_gene, double max_gene, double mutate_rate, double precision, double tau, int max_generation, bool debug = true, bool normalize = false)
        : base(problem)
    {
        this.pop_size = pop_size;
        this.num_genes = num_genes;
        this.min_gene = min_gene;
        this.max_gene = max_gene;
        this.mutate_rate = mutate_rate;
        this.precision = precision;
        this.tau = tau;
        this.max_generations = max_generation;
        this.indexes = new int[pop_size];
        this.debug = debug;
        this.gradient_descent = false;
        this.normalize = normalize;

        // Individual.Problem is static and set only while unset, so every Individual computes its
        // fitness with the problem of the first optimizer built in the process, while Reproduce
        // uses this optimizer's Problem.
        if (Individual.Problem == null)
        {
            Individual.Problem = problem;
        }

        if (debug)
        {
            Console.WriteLine("Creating population:  (numgen=" + this.num_genes +
                " on Thread " + Thread.CurrentThread.ManagedThreadId + ") ...");
        }

        this.population = new Individual[pop_size];


        for (int i = 0; i < pop_size; i++)
        {
            this.population[i] = new Individual(num_genes, min_gene, max_gene, mutate_rate, precision, normalize);
            if (debug)
            {
                Console.WriteLine("  " + (i + 1).ToString() + " / " + pop_size);
            }
        }

        if (debug)
        {
            Console.WriteLine("Creating population done (numgen=" + this.num_genes +
                " on Thread " + Thread.CurrentThread.ManagedThreadId + ") ...");
        }

        // Starts as the identity permutation; Select shuffles it before each use.
        for (int i = 0; i < this.indexes.Length; i++)
        {
            this.indexes[i] = i;
        }

        max_generations = max_generation;

        if (random == null)
        {
            random = new Randomize(RandomType.ExtendedRandom);
        }
    }

    /// <summary>
    /// start_population is enumerated several times (Count, First, and ElementAt per index), so it
    /// must yield the same sequence each time; num_genes comes from the first chromosome, and every
    /// chromosome is copied into its Individual.
    /// </summary>
    public EvolutionaryOptimizer(OptimizationProblem problem, IEnumerable<double[]> start_population, double min_gene, double max_gene, double mutate_rate, double precision, double tau, int max_generation, bool debug = true, bool normalize = false)
        : base(problem)
    {
        this.pop_size = start_population.Count();
        this.num_genes = start_population.First().Length;
        this.min_gene = min_gene;
        this.max_gene = max_gene;
        this.mutate_rate = mutate_rate;
        this.precision = precision;
        this.tau = tau;
        this.max_generations = max_generation;
        this.indexes = new int[pop_size];
        this.debug = debug;
        this.gradient_descent = false;
        this.normalize = normalize;

        if (Individual.Problem == null)
        {
            Individual.Problem = problem;
        }

        if (debug)
        {
            Console.WriteLine("Copying population:  (numgen=" + this.num_genes +
                " on Thread " + Thread.CurrentThread.ManagedThreadId + ") ...");
        }

        this.population = new Individual[pop_size];


        for (int i = 0; i < pop_size; i++)
        {
            this.population[i] = new Individual(start_population.ElementAt(i), min_gene, max_gene, mutate_rate, precision, normalize);
            if (debug)
            {
                Console.WriteLine("  " + (i + 1).ToString() + " / " + pop_size);
            }
        }

        if (debug)
        {
            Console.WriteLine("Copying population done (numgen=" + this.num_genes +
                " on Thread " + Thread.CurrentThread.ManagedThreadId + ") ...");
        }

        for (int i = 0; i < this.indexes.Length; i++)
        {
            this.indexes[i] = i;
        }

        max_generations = max_generation;

        if (random == null)
        {
            random = new Randomize(RandomType.ExtendedRandom);
        }
    }

    /// <summary>
    /// Mutation rate defaults to one over the length of the first starting chromosome.
    /// </summary>
    public EvolutionaryOptimizer(OptimizationProblem problem, IEnumerable<double[]> start_population, double min_gene, double max_gene, double precision, double tau, int max_generation, bool debug = true)
        : this(problem, start_population, min_gene, max_gene, 1.0 / start_population.First().Length, precision, tau, max_generation, debug)
    { }

    /// <summary>
    /// Same defaults as above, plus tau 0.5.
    /// </summary>
    public EvolutionaryOptimizer(OptimizationProblem problem, IEnumerable<double[]> start_population, double min_gene, double max_gene, double precision, int max_generation, bool debug = true)
        : this(problem, start_population, min_gene, max_gene, 1.0 / start_population.First().Length, precision, 0.5, max_generation, debug)
    { }

    /// <summary>
    /// Runs generations until max_generations or an enabled epsilon rule ends the loop. It tracks
    /// the best fitness and its genes apart from the population and records in the result why it
    /// stopped.
    /// </summary>
    public override OptimizationResult Calculate()
    {
        var start_time = DateTime.Now;
        var result = new OptimizationResult();

        // The best-so-far is seeded from population[0] as it stands; the population is not sorted
        // before the first Accept.
        double min = population[0].Fitness;
        var min_gene_values = new double[num_genes];
        // Vector from the previous best genes to the newest best, used only by gradient descent.
        var descent_direction = new double[num_genes];

        population[0].Chromosome.CopyTo(min_gene_values, 0);

        var min_found_time = DateTime.Now;

        int generation = 0;

        // Generation of the latest improvement, reported as GenerationCount.
        int good_gen = 0;

        bool do_break = false;

        while (!do_break)
        {
            // Checked before a generation runs, so max_generations 0 returns the seed without
            // creating any children.
            if (generation >= max_generations)
            {
                do_break = true;
                result.OptimizationResultReason = OptimizationResultReason.MaxGenerationReached;
                break;
            }

            bool new_found = false;

            var parents = Select(2);
            var children = Reproduce(parents[0], parents[1]);
            // After Accept and Immigrate, the last three positions hold exactly this generation's
            // new individuals, which is why the loop below scans only them.
            this.Accept(children[0], children[1]);

            this.Immigrate();

            for (int i = pop_size - 3; i < pop_size; i++)
            {
                if (population[i].Fitness < min)
                {
                    // better is negative: a min of 10.0 and a new fitness of 9.5 give -0.5.
                    var better = population[i].Fitness - min;

                    new_found = true;

                    if (gradient_descent)
                    {
                        for (int g = 0; g < num_genes; g++)
                        {
                            // Computed before min_gene_values is overwritten, so the vector runs
                            // from the old best to the new best.
                            descent_direction[g] = population[i].Chromosome[g] - min_gene_values[g];
                        }
                    }

                    min = population[i].Fitness;
                    population[i].Chromosome.CopyTo(min_gene_values, 0);
                    good_gen = generation;

                    min_found_time = DateTime.Now;

                    if (break_on_better_epsilon)
                    {
                        // Keeps only the last max_better_epsilon_count improvements: once the
                        // window is full, the oldest is dropped.
                        if (better_history.Count < max_better_epsilon_count)
                        {
                            better_history.Add(better);
                        }
                        else
                        {
                            better_history.RemoveAt(0);
                            better_history.Add(better);
                        }

                        // The Min of the negative improvements is the largest gain, so when its
                        // absolute value is at or below better_epsilon, every gain in the full
                        // window was that small; with a window of five entries all between -1e-6
                        // and -8e-6 and an epsilon of 1e-5, the search stops. The break leaves
                        // only the for loop, and do_break ends the while.
                        if (better_history.Count >= max_better_epsilon_count &&
                            Math.Abs(better_history.Min()) <= better_epsilon)
                        {
                            result.OptimizationResultReason = OptimizationResultReason.BetterFitnessBelowEpsilon;
                            do_break = true;
                            break;
                        }
                    }

                    if (debug)
                    {
                        Console.WriteLine("new min (evolut): " + min.ToString("###,###,###,###,##0.000") + " at gen " + generation + "/" + max_generations + " (numgen=" + num_genes + " on Thread " + Thread.CurrentThread.ManagedThreadId + " + better: " + better + ")");
                    }
                }
            }

            // Line search from the new best along descent_direction, run only after a generation
            // that improved the best without a stop rule firing.
            if (new_found && gradient_descent && !do_break)
            {
                // descgen accumulates steps, so each trial lands on the previous successful point
                // plus the scaled direction, not on the original best.
                var descgen = new double[num_genes];
                min_gene_values.CopyTo(descgen, 0);

                int descentgen = 0;

                while (true)
                {
                    if (descentgen >= max_gradient_decent_generations)
                    {
                        break;
                    }

                    // Before scaling, x through x4 are k, k², k³ and k⁴ for step k = descentgen.
                    double x = descentgen;
                    double x2 = x * descentgen;
                    double x3 = x2 * descentgen;
                    double x4 = x3 * descentgen;

                    x *= gradient_descent_linear_multiplier;
                    x2 *= gradient_descent_square_multiplier;
                    x3 *= gradient_descent_cubic_multiplier;
                    x4 *= gradient_descent_quadro_multiplier;

                    for (int g = 0; g < num_genes; g++)
                    {
                        descgen[g] += descent_direction[g] * (1.0 + x + x4 + x3 + x2);
                    }

                    // Each trial point costs one fitness evaluation in the Individual constructor;
                    // with normalize on, the point is rescaled first.
                    var child = new Individual(descgen, min_gene, max_gene, mutate_rate, precision, normalize);

                    if (child.Fitness < min)
                    {
                        var better = child.Fitness - min;
                        min = child.Fitness;

                        child.Chromosome.CopyTo(min_gene_values, 0);
                        good_gen = generation;

                        min_found_time = DateTime.Now;

                        // A successful trial replaces the fourth-worst slot after this
                        // generation's Accept, so the population keeps it for later tournaments.
                        population[pop_size - 4] = child;

                        descentgen++;

                        if (debug)
                        {
                            Console.WriteLine("new min (grad " + descentgen + "): " + min + " at gen " + generation + "/" + max_generations + " (numgen=" + num_genes + " on Thread " + Thread.CurrentThread.ManagedThreadId + " + better: " + better + ")");
                        }

                        // Stops when the gain is smaller than gradient_descent_epsilon; a failed
                        // trial also stops, so at most max_gradient_decent_generations successful
                        // steps follow one improvement.
                        if (Math.Abs(better) < gradient_descent_epsilon)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if (break_on_fitness_epsilon)
            {
                // Checked once per generation, after gradient descent, against the best fitness
                // found so far.
                if (min <= fitness_epsilon)
                {
                    result.OptimizationResultReason = OptimizationResultReason.FitnessBelowEpsilon;
                    do_break = true;
                    break;
                }
            }

            generation++;
        }

        // Leaves the population sorted best first for later calls such as ExpandPopulation; the
        // result genes come from min_gene_values.
        Array.Sort(population);

        result.Chromosome = new double[num_genes];

        min_gene_values.CopyTo(result.Chromosome, 0);

        result.Fitness = min;
        // The generation of the last improvement, not the number of generations run.
        result.GenerationCount = good_gen;
        result.MaxGenerations = max_generations;
        result.StartTime = start_time;
        result.FoundTime = min_found_time;
        result.EndTime = DateTime.Now;

        return result;
    }

    /// <summary>
    /// Negative n keeps the best pop_size+n individuals, so 20 with n = -5 leaves the 15 fittest.
    /// Positive n appends n newcomers, either mutated copies of the current best or random ones,
    /// and re-sorts. Both paths rebuild indexes for the new size.
    /// </summary>
    public void ExpandPopulation(int n, bool by_mutation)
    {
        if (n == 0)
        {
            return;
        }

        if (n < 0)
        {
            Array.Sort(population);
            population = population.Take(pop_size + n).ToArray();
            pop_size += n;

            this.indexes = new int[pop_size];

            for (int i = 0; i < this.indexes.Length; i++)
            {
                this.indexes[i] = i;
            }
        }
        else
        {
            var old_pop = new Individual[pop_size];

            this.population.CopyTo(old_pop, 0);

            // The copy is sorted, so old_pop[0] is the best and the new array starts with the old
            // individuals in order.
            Array.Sort(old_pop);

            var best = old_pop[0];

            this.population = new Individual[pop_size + n];

            old_pop.CopyTo(this.population, 0);

            for (int i = pop_size; i < pop_size + n; i++)
            {
                if (by_mutation)
                {
                    // The constructor copies best.Chromosome, so mutating new_ind leaves the best
                    // individual unchanged.
                    var new_ind = new Individual(best.Chromosome, min_gene, max_gene, mutate_rate, precision, normalize);
                    new_ind.Mutate();
                    this.population[i] = new_ind;
                }
                else
                {
                    var new_ind = new Individual(num_genes, min_gene, max_gene, mutate_rate, precision, normalize);
                    this.population[i] = new_ind;
                }
            }

            Array.Sort(population);

            old_pop = null;

            pop_size += n;

            this.indexes = new int[pop_size];

            for (int i = 0; i < this.indexes.Length; i++)
            {
                this.indexes[i] = i;
            }
        }

        if (debug)
        {
            Console.WriteLine("Expand population done (numgen=" + this.num_genes +
                " on Thread " + Thread.CurrentThread.ManagedThreadId + ") ...");
        }
    }

    public void ExpandPopulationByRandom(int n)
    {
        ExpandPopulation(n, false);
    }

    public void ExpandPopulationByMuation(int n)
    {
        ExpandPopulation(n, true);
    }

    /// <summary>
    /// Sorts a copy, so the population order stays as it is. The returned arrays are the
    /// individuals' own Chromosome arrays, so changing them changes those individuals; a count
    /// above pop_size returns all of them.
    /// </summary>
    public IEnumerable<double[]> GetBestGenerations(int count)
    {
        var sort_pop = new Individual[pop_size];

        this.population.CopyTo(sort_pop, 0);

        Array.Sort(sort_pop);

        return sort_pop.Take(count).Select(x => x.Chromosome);
    }

    /// <summary>
    /// Genes of the lowest-fitness individual; First throws if the population is empty.
    /// </summary>
    public double[] GetBestGeneration()
    {
        return GetBestGenerations(1).First();
    }

    /// <summary>
    /// Tournament: tau*pop_size candidates (truncated, and at least n) are drawn without repetition
    /// through the shuffled indexes, sorted, and the n fittest returned; pop_size 20 with tau 0.5
    /// gives 10 candidates.
    /// </summary>
    private Individual[] Select(int n)
    {
        int n_sel = (int)(tau * pop_size);

        if (n_sel < n)
        {
            n_sel = n;
        }

        var selected_ind = new Individual[n_sel];

        this.ShuffleIndexes();

        for (int i = 0; i < n_sel; i++)
        {
            selected_ind[i] = this.population[this.indexes[i]];
        }

        Array.Sort(selected_ind);

        var ret_ind = new Individual[n];

        for (int i = 0; i < n; i++)
        {
            ret_ind[i] = selected_ind[i];
        }

        return ret_ind;
    }

    /// <summary>
    /// Fisher–Yates shuffle: position i swaps with a random position from i to the end, which makes
    /// every permutation equally likely for a uniform generator.
    /// </summary>
    private void ShuffleIndexes()
    {
        for (int i = 0; i < indexes.Length; i++)
        {
            var k = random.NextInt(i, this.indexes.Length);

            var tmp = indexes[k];
            indexes[k] = indexes[i];
            indexes[i] = tmp;
        }
    }

    /// <summary>
    /// Single-point crossover at a random cut x: child1 takes genes 0..x from parent1 and the rest
    /// from parent2, and child2 the reverse; with 5 genes and x = 1, child1 is p1[0], p1[1], p2[2],
    /// p2[3], p2[4].
    /// </summary>
    private Individual[] Reproduce(Individual parent1, Individual parent2)
    {
        // The upper bound is exclusive, so x is at most num_genes-2, and each child gets at least
        // one gene from each parent when there are two or more genes.
        var x = random.NextInt(0, num_genes - 1);

        // The children start as random individuals whose genes are all overwritten below; their
        // fitness is recomputed after Mutate.
        var child1 = new Individual(num_genes, min_gene, max_gene, mutate_rate, precision, normalize);
        var child2 = new Individual(num_genes, min_gene, max_gene, mutate_rate, precision, normalize);

        for (int i = 0; i <= x; i++)
        {
            child1.Chromosome[i] = parent1.Chromosome[i];
        }

        for (int i = (x + 1); i < num_genes; i++)
        {
            child2.Chromosome[i] = parent1.Chromosome[i];
        }

        for (int i = 0; i <= x; i++)
        {
            child2.Chromosome[i] = parent2.Chromosome[i];
        }

        for (int i = (x + 1); i < num_genes; i++)
        {
            child1.Chromosome[i] = parent2.Chromosome[i];
        }

        child1.Mutate();
        child2.Mutate();

        child1.Fitness = Problem.CalculateFitness(child1.Chromosome);
        child2.Fitness = Problem.CalculateFitness(child2.Chromosome);

        return [child1, child2];
    }

    /// <summary>
    /// Sorts best first, then throws away the two worst individuals for the children, even when the
    /// children are worse.
    /// </summary>
    private void Accept(Individual child1, Individual child2)
    {
        Array.Sort(population);

        population[pop_size - 1] = child1;
        population[pop_size - 2] = child2;
    }

    /// <summary>
    /// Puts a random newcomer into the third-worst slot each generation, adding fresh random genes.
    /// </summary>
    private void Immigrate()
    {
        var newimm = new Individual(num_genes, min_gene, max_gene, mutate_rate, precision, normalize);
        population[pop_size - 3] = newimm;
    }

    public int PopSize
    {
        get { return pop_size; }
    }

    /// <summary>
    /// Precision, MinGene, MaxGene, MutateRate and Normalize are handed to individuals when they
    /// are created, so changing them affects only individuals created afterward.
    /// </summary>
    public double Precision
    {
        get { return precision; }
        set { precision = value; }
    }

    public double MinGene
    {
        get { return min_gene; }
        set { min_gene = value; }
    }

    public double MaxGene
    {
        get { return max_gene; }
        set { max_gene = value; }
    }

    public double MutateRate
    {
        get { return mutate_rate; }
        set { mutate_rate = value; }
    }

    public double NumGenes
    {
        get { return num_genes; }
    }

    /// <summary>
    /// Read on each Select call, so a change applies from the next generation.
    /// </summary>
    public double Tau
    {
        get { return tau; }
        set { tau = value; }
    }

    /// <summary>
    /// Compared at the start of every generation in Calculate.
    /// </summary>
    public int MaxGeneration
    {
        get { return max_generations; }
        set { max_generations = value; }
    }

    public bool GradientDescent
    {
        get { return gradient_descent; }
        set { gradient_descent = value; }
    }

    public int MaxGradientDescentGenerations
    {
        get { return max_gradient_decent_generations; }
        set { max_gradient_decent_generations = value; }
    }

    public double GradientDescentEpsilon
    {
        get { return gradient_descent_epsilon; }
        set { gradient_descent_epsilon = value; }
    }

    public double GradientDescentQuadroMultiplier
    {
        get { return gradient_descent_quadro_multiplier; }
        set { gradient_descent_quadro_multiplier = value; }
    }

    public double GradientDescentCubicMultiplier
    {
        get { return gradient_descent_cubic_multiplier; }
        set { gradient_descent_cubic_multiplier = value; }
    }

    public double GradientDescentSqareMultiplier
    {
        get { return gradient_descent_square_multiplier; }
        set { gradient_descent_square_multiplier = value; }
    }

    public double GradientDescentLinearMultiplier
    {
        get { return gradient_descent_linear_multiplier; }
        set { gradient_descent_linear_multiplier = value; }
    }

    public double FitnessEpsilon
    {
        get { return fitness_epsilon; }
        set { fitness_epsilon = value; }
    }

    public bool BreakOnFitnessEpsilon
    {
        get { return break_on_fitness_epsilon; }
        set { break_on_fitness_epsilon = value; }
    }

    public double BetterEpsilon
    {
        get { return better_epsilon; }
        set { better_epsilon = value; }
    }

    public int MaxBetterEpsilonCount
    {
        get { return max_better_epsilon_count; }
        set { max_better_epsilon_count = value; }
    }

    public bool BreakOnBetterEpsilon
    {
        get { return break_on_better_epsilon; }
        set { break_on_better_epsilon = value; }
    }

    public bool Normalize
    {
        get { return normalize; }
        set { normalize = value; }
    }
}
