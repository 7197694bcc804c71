/*
 * Keeps the assistant view's private content shown only while this control, its top-level host and
 * any enclosing window are visible and not minimized. It also forwards button and picker events to
 * the view model's async commands. A DispatcherTimer drives a lease: each tick enforces the
 * model's private lease, re-arms to the remaining lease time capped at 1.5 seconds, and starts at
 * most one metadata refresh at a time. Binding follows DataContext changes and visual-tree
 * attachment, and detaching, hiding or minimizing stops the timer and deactivates the model.
 * Handlers capture the model before awaiting and afterwards act on the view only if the
 * DataContext still holds that same model.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using CodexWatchdog.App.Integrations;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views
{
    public partial class LcptAssistantView : UserControl
    {
        /// <summary>
        /// SyncPrivacyTimer overwrites this interval before starting the timer, and 1500 ms is also
        /// the upper clamp for each lease tick.
        /// </summary>
        readonly DispatcherTimer _privacyTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
        LcptAssistantViewModel? _bound;
        TopLevel? _host;
        bool _attached;
        /// <summary>
        /// Set while a metadata refresh is in flight, so ticks that arrive during the await do not
        /// start a second refresh.
        /// </summary>
        bool _polling;

        public LcptAssistantView()
        {
            InitializeComponent();
            _privacyTimer.Tick += OnPrivacyTick;
            // The DataContext can change while the control is attached, so BindModel moves the
            // PropertyChanged subscription to the new model.
            DataContextChanged += (_, _) => BindModel();
            PropertyChanged += OnVisibilityChanged;
        }

        LcptAssistantViewModel? Model => DataContext as LcptAssistantViewModel;

        public void Attach(LcptAssistantViewModel model) => DataContext = model;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _attached = true;
            _host = TopLevel.GetTopLevel(this);
            // The host subscription lets top-level visibility and window-state changes stop the
            // timer even when this control's own IsVisible stays the same.
            if (_host is not null) _host.PropertyChanged += OnHostChanged;
            BindModel();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Clearing this first makes PrivateViewportVisible false, so a sync or tick during
            // teardown stops the timer instead of restarting it.
            _attached = false;
            _privacyTimer.Stop();
            _bound?.Deactivate();
            if (_host is not null) _host.PropertyChanged -= OnHostChanged;
            _host = null;
            if (_bound is not null) _bound.PropertyChanged -= OnModelChanged;
            _bound = null;
            base.OnDetachedFromVisualTree(e);
        }

        void BindModel()
        {
            // Only a different model has its subscription moved and the old one deactivated.
            // Rebinding the same model just resyncs the timer.
            if (!ReferenceEquals(_bound, Model))
            {
                if (_bound is not null)
                {
                    _bound.PropertyChanged -= OnModelChanged;
                    _bound.Deactivate();
                }
                _bound = Model;
                if (_bound is not null) _bound.PropertyChanged += OnModelChanged;
            }
            SyncPrivacyTimer();
        }

        void OnModelChanged(object? sender, PropertyChangedEventArgs e) => SyncPrivacyTimer();

        /// <summary>
        /// All conditions must hold. A host that is not a Window skips the minimized check.
        /// </summary>
        bool PrivateViewportVisible =>
            _attached && IsEffectivelyVisible && _host?.IsVisible == true &&
            (_host is not Window window || window.WindowState != WindowState.Minimized);

        void OnVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only a change to hidden is handled. Nothing here restarts the timer when the control
            // is shown again; that waits for a model property change or another BindModel call.
            if (e.Property == IsVisibleProperty && !IsVisible)
            {
                _privacyTimer.Stop();
                Model?.Deactivate();
            }
        }

        void OnHostChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Other host property changes are ignored.
            if (e.Property != IsVisibleProperty && e.Property != Window.WindowStateProperty) return;
            if (PrivateViewportVisible) return;
            _privacyTimer.Stop();
            Model?.Deactivate();
        }

        void SyncPrivacyTimer()
        {
            if (!PrivateViewportVisible || Model is not { } model || !model.IsPageActive || !model.HasPrivateContent)
            {
                _privacyTimer.Stop();
                return;
            }
            // Examples: 4000 ms remaining gives a 1500 ms tick, 200 ms gives 200 ms, and zero or a
            // negative value clamps to 1 ms, so an expired lease is enforced on the next tick.
            var expectedLease = TimeSpan.FromMilliseconds(
                Math.Clamp(model.PrivateLeaseRemainingMilliseconds, 1d, 1500d));
            if (_privacyTimer.Interval != expectedLease) _privacyTimer.Interval = expectedLease;
            if (!_privacyTimer.IsEnabled) _privacyTimer.Start();
        }

        async void OnPrivacyTick(object? sender, EventArgs e)
        {
            var model = Model;
            // A tick can arrive after the view was hidden or the page went inactive; in that case
            // it deactivates the model instead of enforcing the lease.
            if (!PrivateViewportVisible || model is null || !model.IsPageActive)
            {
                _privacyTimer.Stop();
                model?.Deactivate();
                return;
            }
            // Enforcing the lease before syncing lets the interval follow the time now remaining.
            // If enforcement cleared the private content, the sync stops the timer.
            model.EnforcePrivateLease();
            SyncPrivacyTimer();
            // The refresh is skipped when there is nothing private, a refresh is already running,
            // or the model is busy.
            if (!model.HasPrivateContent || _polling || !model.IsNotBusy) return;
            _polling = true;
            // The finally block clears the flag and resyncs even if the refresh throws, so the
            // timer follows the post-refresh state.
            try { await model.RefreshPrivateMetadataAsync(); }
            finally { _polling = false; SyncPrivacyTimer(); }
        }

        async void OnOwnerChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Returning when the selection already equals SelectedOwner keeps the write-back below
            // from re-entering this handler.
            if (Model is not { } model || sender is not ComboBox picker ||
                ReferenceEquals(picker.SelectedItem, model.SelectedOwner)) return;
            await model.SelectOwnerAsync(picker.SelectedItem as LcptOwnerOption);
            // Writes back the owner the model settled on, which may differ from the pick. This is
            // skipped if the DataContext changed during the await.
            if (ReferenceEquals(Model, model)) picker.SelectedItem = model.SelectedOwner;
        }

        async void OnOpenClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.OpenAsync();
        }

        async void OnInboxClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.ReadInboxPageAsync(next: false);
        }

        async void OnNextInboxClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.ReadInboxPageAsync(next: true);
        }

        async void OnOwnerTasksClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.ReadOwnerTasksAsync();
        }

        async void OnReadInboxOriginalClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is not { } model) return;
            await model.ReadInboxOriginalAsync();
            // Scrolls only when the same model is still bound and the read actually produced
            // private content.
            if (ReferenceEquals(Model, model) && model.HasPrivateContent)
                PrivateViewport.BringIntoView();
        }

        async void OnReadWorkClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.ReadWorkAsync();
        }

        async void OnOwnerStageClicked(object? sender, RoutedEventArgs e)
        {
            // The stage comes from the button's Tag, so a button without a stage of that type does
            // nothing.
            if (Model is { } model && sender is Button { Tag: LcptOwnerTaskStage stage })
                await model.RunOwnerStageAsync(stage);
        }

        async void OnWorkStageClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model && sender is Button { Tag: LcptWorkStage stage })
                await model.RunWorkStageAsync(stage);
        }

        async void OnReadPrivateClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is not { } model) return;
            await model.ReadPrivateDraftAsync();
            if (ReferenceEquals(Model, model) && model.HasPrivateContent)
                PrivateViewport.BringIntoView();
        }

        async void OnSaveEditClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.SaveEditAsync();
        }

        async void OnAuthorizeClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.AuthorizeAsync();
        }

        async void OnPreviewSendClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.PreviewSendAsync();
        }

        async void OnSendClicked(object? sender, RoutedEventArgs e)
        {
            if (Model is { } model) await model.SendAsync();
        }

        /// <summary>
        /// These commands are synchronous and need no await or model-identity check.
        /// </summary>
        void OnHidePrivateClicked(object? sender, RoutedEventArgs e) => Model?.HidePrivate();
        void OnCancelFinalClicked(object? sender, RoutedEventArgs e) => Model?.CancelFinalConfirmation();
        void OnConnectionsClicked(object? sender, RoutedEventArgs e) => Model?.RequestConnections();
    }
}
