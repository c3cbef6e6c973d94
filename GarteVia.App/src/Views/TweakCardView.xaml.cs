/*
 * Makes a tweak card glow when its view model's IsOn turns true within one minute of a switch
 * click. The view listens to the model's PropertyChanged only while loaded. It rebinds when the
 * DataContext changes and detaches on unload. A click opens the one-minute window. The first
 * switch to on inside that window closes the window and queues the glow.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GarteVia.App.Controls;
using GarteVia.Presentation.Cards;

namespace GarteVia.App.Views;

public partial class TweakCardView : UserControl
{
    private TweakCardViewModel? _card;
    /// <summary>
    /// The default value means no window is open, because the current UTC time is never earlier
    /// than it.
    /// </summary>
    private DateTime _waitingUntil;

    public TweakCardView()
    {
        InitializeComponent();

        // Watched while the card is loaded; a DataContext set before the card
        // is loaded is caught as well.
        Loaded += (_, _) => Watch(DataContext as TweakCardViewModel);
        Unloaded += (_, _) => Watch(null);
        DataContextChanged += (_, e) =>
        {
            if (IsLoaded)
            {
                Watch(e.NewValue as TweakCardViewModel);
            }
        };
    }

    /// <summary>
    /// Detaches from the previous model before taking the new one, so events from only one model
    /// arrive. Null just detaches. The window is reset so a click made on an old model cannot make
    /// a new one glow.
    /// </summary>
    private void Watch(TweakCardViewModel? card)
    {
        if (_card is not null)
        {
            _card.PropertyChanged -= OnCardChanged;
        }

        _card = card;
        _waitingUntil = default;

        if (card is not null)
        {
            card.PropertyChanged += OnCardChanged;
        }
    }

    private void OnSwitchClick(object sender, RoutedEventArgs e)
    {
        _waitingUntil = DateTime.UtcNow + TimeSpan.FromMinutes(1);
    }

    private void OnCardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TweakCardViewModel.IsOn))
        {
            return;
        }

        // Only a switch to on shortly after a user's click glows.
        if (_card is { IsOn: true } && DateTime.UtcNow < _waitingUntil)
        {
            _waitingUntil = default;
            Dispatcher.InvokeAsync(() => Motion.Glow(Glow));
        }
    }
}
