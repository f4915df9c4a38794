/*
 * Declares an empty identification data type that has only a parameterless constructor.
 */
namespace Obrinex.AnalysisModule.Identification
{
  public class LdaData
  {
    public LdaData() : base()
    {
    }

  }
}
