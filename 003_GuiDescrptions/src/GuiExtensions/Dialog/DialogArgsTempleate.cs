/*
 * Holds the settings and outcome of one dialog: texts, standard dialog type, icon, response, an
 * optional exception, a don't-show-again choice, an optional event handler with its object and
 * arguments, and a timeout in milliseconds. CompleteErrorMessage builds a printable error text
 * from the type, the message and the exception.
 */
namespace Obrinex.GuiExtensions.Dialog;

public abstract class DialogArgsTempleate
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Yields text only for the four error types: "Error: " plus Message, then a newline and the
    /// exception's ToString() when Exception is set. For type Error, Message "Disk full" and no
    /// exception, it returns "Error: Disk full". Every other type, RemindSaving included through
    /// default, gives an empty string.
    /// </summary>
    public string CompleteErrorMessage
    {
        get
        {
            var s = string.Empty;
            switch (this.StandardDialogType)
            {
                case StandardDialogType.Error:
                case StandardDialogType.ErrorWithHelp:
                case StandardDialogType.ErrorWithQuesteion:
                case StandardDialogType.ErrorWithServiceMessage:
                    s = $"Error: {this.Message}";
                    if (this.Exception != null)
                    {
                        s += "\n" + this.Exception.ToString();
                    }
                    break;
                case StandardDialogType.None:
                case StandardDialogType.Info:
                case StandardDialogType.Warning:
                case StandardDialogType.Question:
                case StandardDialogType.DontShowAgainQuestion:
                case StandardDialogType.DontShowAgainInfo:
                default:
                    break;
            }

            return s;
        }
    }

    public StandardDialogType StandardDialogType { get; set; } = StandardDialogType.None;
    public IconType IconType { get; set; } = IconType.None;
    public DialogRespnseType Response { get; set; } = DialogRespnseType.None;
    public bool UseMarkup { get; set; } = false;
    public Exception? Exception { get; set; } = default;
    public bool WriteErrorToConsole { get; set; } = false;
    public string DontShowAgainMesssage { get; set; } = string.Empty;
    public bool DontShowAgain { get; set; } = false;
    public string? Sender { get; set; }
    public EventHandler? EventHandler { get; set; }
    public object? EventHandlerObject { get; set; } = default;
    public EventArgs EventHandlerEventArgs { get; set; } = EventArgs.Empty;
    public uint TimeOutMilliSeconds { get; set; } = 0;
}
