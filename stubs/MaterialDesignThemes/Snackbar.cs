// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// A bar that shows the messages of its <see cref="MessageQueue"/> one at a time; it is
    /// collapsed while there is nothing to show.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new FrameworkPropertyMetadata(null, (d, e) =>
            {
                var snackbar = (Snackbar)d;
                (e.OldValue as SnackbarMessageQueue)?.Detach(snackbar);
                (e.NewValue as SnackbarMessageQueue)?.Attach(snackbar);
            }));

        static Snackbar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
        }

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        internal void Show(object message)
        {
            Content = message;
            Visibility = Visibility.Visible;
        }

        internal void Hide()
        {
            Visibility = Visibility.Collapsed;
            Content = null;
        }
    }

    /// <summary>
    /// Messages waiting for a <see cref="Snackbar"/>: each is shown for the queue's message
    /// duration, in the order enqueued. Enqueue may be called from any thread.
    /// </summary>
    public class SnackbarMessageQueue
    {
        private readonly Queue<object> _pending = new Queue<object>();
        private readonly List<Snackbar> _snackbars = new List<Snackbar>();
        private readonly DispatcherTimer _timer;
        private Snackbar _showing;

        public SnackbarMessageQueue() : this(TimeSpan.FromSeconds(3))
        {
        }

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            _timer = new DispatcherTimer { Interval = messageDuration };
            _timer.Tick += (s, e) => ShowNext();
        }

        public void Enqueue(object content)
        {
            _timer.Dispatcher.BeginInvoke(new Action(() =>
            {
                _pending.Enqueue(content);
                if (!_timer.IsEnabled) ShowNext();
            }));
        }

        internal void Attach(Snackbar snackbar)
        {
            _snackbars.Add(snackbar);
            if (!_timer.IsEnabled) ShowNext();
        }

        internal void Detach(Snackbar snackbar)
        {
            _snackbars.Remove(snackbar);
            if (_showing == snackbar)
            {
                snackbar.Hide();
                _showing = null;
            }
        }

        private void ShowNext()
        {
            _timer.Stop();
            _showing?.Hide();
            _showing = null;
            if (_pending.Count == 0 || _snackbars.Count == 0) return;

            _showing = _snackbars.Find(s => s.IsLoaded) ?? _snackbars[0];
            _showing.Show(_pending.Dequeue());
            _timer.Start();
        }
    }

    /// <summary>XAML <c>{materialDesign:MessageQueue}</c>: a new <see cref="SnackbarMessageQueue"/>.</summary>
    [MarkupExtensionReturnType(typeof(SnackbarMessageQueue))]
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => new SnackbarMessageQueue();
    }
}
