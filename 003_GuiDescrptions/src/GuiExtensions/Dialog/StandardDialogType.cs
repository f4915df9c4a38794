/*
 * Lists dialog kinds; only the four Error values make CompleteErrorMessage return text.
 */
namespace Obrinex.GuiExtensions.Dialog;

public enum StandardDialogType
{
    None = 0,
    Error,
    ErrorWithServiceMessage,
    ErrorWithHelp,
    ErrorWithQuesteion,
    Info,
    Warning,
    Question,
    DontShowAgainQuestion,
    DontShowAgainInfo,
    RemindSaving,
}
