/*
 * Three message kinds as an enum: Raw is 0, Debug 1, LatinNameFASTA 2.
 */
namespace Obrinex.Common.I18n
{
public enum MessageType
{
    Raw,
    Debug,
    LatinNameFASTA
}
}
