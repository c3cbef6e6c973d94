/*
 * Keeps the chat scrolled to the newest message. Whenever the bound AskAiViewModel's Messages
 * collection changes, it queues a scroll of ChatScroll to the end. The subscription is moved
 * whenever DataContext changes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

using GarteVia.Presentation.Pages;



namespace GarteVia.App.Views
{
    public partial class AskAiView : UserControl
    {
        private AskAiViewModel? _page;

        public AskAiView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_page != null)
            {
                // Unhooks from the previous model, so it no longer drives scrolling in this view.
                _page.Messages.CollectionChanged -= OnMessagesChanged;
            }

            _page = DataContext as AskAiViewModel;

            if (_page != null)
            {
                _page.Messages.CollectionChanged += OnMessagesChanged;
            }
        }

        private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Background priority runs after pending layout and render work, so the new message is
            // laid out before scrolling.
            Dispatcher.InvokeAsync(ChatScroll.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
