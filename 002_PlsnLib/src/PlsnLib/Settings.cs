/*
 * Holds process-wide settings as static properties.
 */
namespace Obrinex.PlsnLib;

public static class Settings
{
  public static bool VerboseMode { get; set; }
}
