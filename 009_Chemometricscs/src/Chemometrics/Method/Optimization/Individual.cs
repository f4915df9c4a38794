/*
 * Holds one candidate solution, a gene array and its fitness, and computes that fitness on
 * construction through the static Problem, which must be set before any Individual is created.
 * Individuals sort by ascending fitness, so lower fitness ranks first. Mutate and Normalize change
 * genes in place and leave Fitness as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrinex.Chemometrics.Method.Optimization;

class Individual : IComparable<Individual>
{
    Randomize random;

    public double[] Chromosome;
    public double Fitness;

    int NumGenes;

    double MinGene;
    double MaxGene;
    double MutateRate;
    double Precision;

    bool Normalizing;

    public static OptimizationProblem Problem { get; set; }

    public Individual(int num_genes, double min_genes, double max_genes, double mutate_rate, double precision, bool normalize = false)
    {
        this.random = new Randomize(RandomType.ExtendedRandom);
        this.NumGenes = num_genes;
        this.MinGene = min_genes;
        this.MaxGene = max_genes;
        this.MutateRate = mutate_rate;
        this.Precision = precision;
        this.Chromosome = new double[num_genes];

        this.Normalizing = normalize;

        for (int i = 0; i < this.Chromosome.Length; i++)
        {
            // Each gene is drawn uniformly from [min_genes, max_genes).
            this.Chromosome[i] = (max_genes - min_genes) * random.NextDouble() + min_genes;
        }

        if (normalize)
        {
            this.Normalize();
        }

        this.Fitness = Problem.CalculateFitness(this.Chromosome);
    }

    public Individual(double[] chromosome, double min_genes, double max_genes, double mutate_rate, double precision, bool normalize = false)
    {
        this.random = new Randomize(RandomType.ExtendedRandom);
        this.NumGenes = chromosome.Length;
        this.MinGene = min_genes;
        this.MaxGene = max_genes;
        this.MutateRate = mutate_rate;
        this.Precision = precision;
        this.Chromosome = new double[NumGenes];

        this.Normalizing = normalize;

        chromosome.CopyTo(this.Chromosome, 0);

        if (normalize)
        {
            this.Normalize();
        }

        this.Fitness = Problem.CalculateFitness(Chromosome);
    }

    public int CompareTo(Individual other)
    {
        // A NaN fitness compares equal to everything, since both tests fail.
        if (this.Fitness < other.Fitness) return -1;
        if (this.Fitness > other.Fitness) return 1;
        else return 0;
    }

    /// <summary>
    /// Scales all genes so that the largest equals MaxGene, then raises any gene below MinGene to
    /// MinGene; MaxGene 10 and genes [2, 5] give a factor of 2 and [4, 10].
    /// </summary>
    public void Normalize()
    {
        var max = Chromosome.Max();

        var fak = this.MaxGene / max;

        for (int i = 0; i < NumGenes; i++)
        {
            Chromosome[i] = Chromosome[i] * fak;

            if (Chromosome[i] < MinGene)
            {
                Chromosome[i] = MinGene;
            }
        }
    }

    /// <summary>
    /// Each gene changes with probability MutateRate by a uniform shift in [-Precision*MaxGene,
    /// Precision*MaxGene), so Precision 0.01 and MaxGene 500 allow ±5. Shifted genes are not held
    /// to the gene range unless Normalize runs.
    /// </summary>
    public void Mutate()
    {
        var adjust_max = Precision * MaxGene;
        var adjust_min = -adjust_max;

        for (int i = 0; i < Chromosome.Length; i++)
        {
            var test = random.NextDouble();
            if (test < MutateRate)
            {
                Chromosome[i] += (adjust_max - adjust_min) * random.NextDouble() + adjust_min;
            }
        }

        if (Normalizing)
        {
            Normalize();
        }
    }
}
