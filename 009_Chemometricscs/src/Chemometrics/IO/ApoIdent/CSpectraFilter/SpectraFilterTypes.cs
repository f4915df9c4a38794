namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
  /// <summary>
  /// Values are implicit (Exclude = 0 to Comment = 10), so inserting a column renumbers every
  /// column after it.
  /// </summary>
  public enum ConditionColumn
  {
    Exclude,            // selected
    SpectrumDate,       // "Datum / Zeit Messung"
    SpectrumProbeType,  // "Messtyp"
    IdentModulVersion,  // "Version Ident-Modul"
    IdentificationType, // "Identifikations-Typ" 
    BatchNumber,        // Ch-Nr.
    ExpiryDate,         // "Verfallsdatum"
    SubstanceClass,     // "Stoffklasse"
    Supplier,           // "Lieferant"
    SubstanceId,        // "Stoffnummer"
    Comment             // "Kommentar"
  }

  /// <summary>
  /// LessThan (0) is the default operator.
  /// </summary>
  public enum OperatorType
  {
    LessThan = 0,
    LessEqualsThan = 1,
    Equals = 2,
    GreaterEqualsThan = 3,
    GreaterThan = 4,
    Range = 5,
    Contains = 6
  }
}
