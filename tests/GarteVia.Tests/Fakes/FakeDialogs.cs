using GarteVia.Presentation.Services;

namespace GarteVia.Tests.Fakes;

/// <summary>The window's dialogs: each one shown is kept, and answered with the given outcome.</summary>
public sealed class FakeDialogs(DialogOutcome answer) : IDialogPresenter
{
    public List<DialogModel> Shown { get; } = [];

    public Task<DialogOutcome> ShowAsync(DialogModel model, CancellationToken cancellationToken)
    {
        Shown.Add(model);
        return Task.FromResult(answer);
    }
}
