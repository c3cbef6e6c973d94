namespace GarteVia.Presentation.Services;

/// <summary>Which button of a dialog it is.</summary>
public enum DialogButton
{
    /// <summary>
    /// Close is zero, so a default DialogButton means the dialog was closed.
    /// </summary>
    Close = 0,
    Primary = 1,
    Secondary = 2
}

/// <summary>Shows one in-app dialog and returns what the user did.</summary>
public interface IDialogPresenter
{
    /// <summary>
    /// The token lets a caller stop waiting on a dialog before the user answers.
    /// </summary>
    Task<DialogOutcome> ShowAsync(DialogModel model, CancellationToken cancellationToken);
}
