using Obrinex.Common;
using Obrinex.Common.I18n;
using Obrinex.Spectroscopy;

namespace Obrinex.Chemometrics.Method.Optimization
{
  /// <summary>
  /// Unknown is 1 and the rest follow (MaxGenerationReached = 2 to AbortByUser = 5), so the default
  /// 0 matches no reason.
  /// </summary>
  public enum OptimizationResultReason
  {
    /// <summary>
    /// Unknown error
    /// </summary>
    Unknown = 1,

    /// <summary>
    /// Max generation reached
    /// </summary>
    MaxGenerationReached,

    /// <summary>
    /// Fitness value is below epsilon
    /// </summary>
    FitnessBelowEpsilon,

    /// <summary>
    /// Better fitness value is below epsilon
    /// </summary>
    BetterFitnessBelowEpsilon,

    /// <summary>
    /// Abort by user
    /// </summary>
    AbortByUser
  }

  /// <summary>
  /// StandardRandom is 0 and therefore the default generator type.
  /// </summary>
  public enum RandomType
  {
    /// <summary>
    /// Standard random number generator
    /// </summary>
    StandardRandom,

    /// <summary>
    /// Extended random number generator
    /// </summary>
    ExtendedRandom,

    /// <summary>
    /// rpyc random number generator
    /// </summary>
    PseudoRandom
  }
}
