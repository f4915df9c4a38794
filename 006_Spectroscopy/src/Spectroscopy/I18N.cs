namespace Obrinex.Spectroscopy
{
    /// <summary>
    /// Target of "using static Obrinex.Spectroscopy.I18N" (RawParserRegex.cs); holds no members yet.
    /// </summary>
    public static class I18N
    {
    }
}
