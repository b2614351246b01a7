/*
 * Shows a small status window for a presenter session, placed 16 units inside the bottom-right
 * corner of the primary work area. It shows go-ahead and disfluency per-minute rates as coloured
 * badges, plus a listening dot. Its context menu forwards restore, start/stop, reset and exit to
 * callbacks supplied by the owner. Readouts refresh from a one-second timer while visible, from
 * the session's StateChanged event marshalled to the UI thread, and when the menu opens. A second
 * timer blinks the dot whenever the detection count rises, and closing detaches every handler and
 * timer the constructor attached.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Goaheadinator.Services;
using Microsoft.Win32;

namespace Goaheadinator
{
    public partial class CompanionStatusWindow : Window
    {
        /// <summary>
        /// Polling keeps the displayed rates current between state-change events; it only runs
        /// while the window is visible.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Together with the 8-tick countdown set in StartPulse, a pulse lasts about 8 × 70 ms =
        /// 560 ms.
        /// </summary>
        private static readonly TimeSpan PulseInterval = TimeSpan.FromMilliseconds(70);

        private readonly PresenterSessionState _sessionState;
        /// <summary>
        /// The window never changes the session itself; these callbacks let the owner decide what
        /// each action does.
        /// </summary>
        private readonly Action _restoreMainWindow;
        private readonly Action _toggleListening;
        private readonly Action _resetSession;
        private readonly Action _exitApplication;
        private readonly DispatcherTimer _refreshTimer;
        private readonly DispatcherTimer _pulseTimer;

        /// <summary>
        /// Baseline for spotting new detections; seeded from the session in the constructor so an
        /// existing count does not trigger a pulse on the first change.
        /// </summary>
        private int _lastDetectionCount;
        /// <summary>
        /// Counts down once per pulse tick; its parity picks the dot's opacity.
        /// </summary>
        private int _pulseTicksRemaining;

        public CompanionStatusWindow(
            PresenterSessionState sessionState,
            Action restoreMainWindow,
            Action toggleListening,
            Action resetSession,
            Action exitApplication)
        {
            _sessionState = sessionState;
            _restoreMainWindow = restoreMainWindow;
            _toggleListening = toggleListening;
            _resetSession = resetSession;
            _exitApplication = exitApplication;

            // Must run before UpdateReadouts below, which writes to named elements created here.
            InitializeComponent();

            // Background priority lets the periodic refresh yield to input and rendering, while
            // the pulse runs at Render priority so the blink stays smooth.
            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = RefreshInterval
            };
            _refreshTimer.Tick += RefreshTimer_Tick;

            _pulseTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = PulseInterval
            };
            _pulseTimer.Tick += PulseTimer_Tick;

            _lastDetectionCount = _sessionState.TotalDetections;
            _sessionState.StateChanged += SessionState_StateChanged;
            // SystemEvents is static and keeps a reference to this window until the Closed handler
            // removes it.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            Loaded += CompanionStatusWindow_Loaded;
            IsVisibleChanged += CompanionStatusWindow_IsVisibleChanged;
            Closed += CompanionStatusWindow_Closed;

            // Fills the readouts and menu header before the window is first shown.
            UpdateReadouts();
        }

        public void ShowCompanion()
        {
            // Positioning happens before Show so the window appears in place, and Activate gives
            // it keyboard focus for the Enter/Space handler.
            PositionNearTaskbar();
            UpdateReadouts();
            Show();
            Activate();
        }

        public void HideCompanion()
        {
            Hide();
        }

        private void CompanionStatusWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PositionNearTaskbar();
            UpdateReadouts();
        }

        private void CompanionStatusWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becoming visible starts polling and repositions, because the work area may have
            // changed while hidden.
            if (IsVisible)
            {
                _refreshTimer.Start();
                PositionNearTaskbar();
                UpdateReadouts();
            }
            else
            {
                // No timers tick while hidden; StartPulse also refuses to start a pulse in that
                // state.
                _refreshTimer.Stop();
                _pulseTimer.Stop();
            }
        }

        private void CompanionStatusWindow_Closed(object sender, EventArgs e)
        {
            _sessionState.StateChanged -= SessionState_StateChanged;
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            Loaded -= CompanionStatusWindow_Loaded;
            IsVisibleChanged -= CompanionStatusWindow_IsVisibleChanged;
            Closed -= CompanionStatusWindow_Closed;
            _refreshTimer.Stop();
            _refreshTimer.Tick -= RefreshTimer_Tick;
            _pulseTimer.Stop();
            _pulseTimer.Tick -= PulseTimer_Tick;
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // The event may arrive off the UI thread, so repositioning is queued to the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(PositionNearTaskbar));
        }

        private void SessionState_StateChanged(object sender, EventArgs e)
        {
            // StateChanged may be raised from any thread, so both the comparison and the UI update
            // run on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only an increase pulses; a drop, such as after a reset, just moves the baseline
                // down.
                if (_sessionState.TotalDetections > _lastDetectionCount)
                {
                    StartPulse();
                }

                _lastDetectionCount = _sessionState.TotalDetections;
                UpdateReadouts();
            }));
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateReadouts();
        }

        private void PulseTimer_Tick(object sender, EventArgs e)
        {
            _pulseTicksRemaining--;
            // Trace from 8: the ticks leave 7, 6, …, 0, giving opacities 0.45, 1, 0.45, … and 1,
            // so the dot dims four times.
            ListeningDot.Opacity = _pulseTicksRemaining % 2 == 0 ? 1 : 0.45;

            if (_pulseTicksRemaining <= 0)
            {
                _pulseTimer.Stop();
                ListeningDot.Opacity = 1;
            }
        }

        private void StartPulse()
        {
            if (!IsVisible)
            {
                return;
            }

            _pulseTicksRemaining = 8;
            ListeningDot.Opacity = 1;
            _pulseTimer.Start();
        }

        /// <summary>
        /// Uses the declared Width and Height, not the rendered size; for example, a work area
        /// right edge of 1920 and Width 300 give Left = 1604.
        /// </summary>
        private void PositionNearTaskbar()
        {
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 16;
            Top = workArea.Bottom - Height - 16;
        }

        private void UpdateReadouts()
        {
            // The header is set before the branch so it is correct whether or not monitoring is
            // on.
            StartStopMenuItem.Header = _sessionState.IsMonitoring
                ? "Stop listening"
                : "Start listening";

            // When not monitoring, no rates are computed: both values show a dash, the badges go
            // neutral and the dot is muted.
            if (!_sessionState.IsMonitoring)
            {
                GpmText.Text = "—";
                DpmText.Text = "—";
                ApplyNeutralBadge(GpmBadge, GpmText, GpmIcon);
                ApplyNeutralBadge(DpmBadge, DpmText, DpmIcon);
                ListeningDot.Fill = FindBrush("MutedTextBrush");
                return;
            }

            var gpm = RateBandService.GetGoAheadPerMinute(_sessionState);
            var dpm = RateBandService.GetDisfluenciesPerMinute(_sessionState);
            // Invariant culture with one decimal, so 3.456 shows as "3.5" whatever the user's
            // locale.
            GpmText.Text = gpm.ToString("0.0", CultureInfo.InvariantCulture);
            DpmText.Text = dpm.ToString("0.0", CultureInfo.InvariantCulture);
            ApplyRateBand(GpmBadge, GpmText, GpmIcon, RateBandService.GetGpmBand(gpm));
            ApplyRateBand(DpmBadge, DpmText, DpmIcon, RateBandService.GetDpmBand(dpm));
            ListeningDot.Fill = FindBrush("GoAheadSignalBrush");
        }

        /// <summary>
        /// One foreground brush colours the text, icon and border; the background comes from a
        /// separate key, and the band's label becomes the tooltip.
        /// </summary>
        private void ApplyRateBand(Border badge, TextBlock text, Path icon, RateBand band)
        {
            var brush = FindBrush(band.ForegroundBrushKey);
            text.Foreground = brush;
            icon.Fill = brush;
            icon.Data = GetIconGeometry(band.Icon);
            badge.BorderBrush = brush;
            badge.Background = FindBrush(band.BackgroundBrushKey);
            ToolTipService.SetToolTip(badge, band.Label);
        }

        private void ApplyNeutralBadge(Border badge, TextBlock text, Path icon)
        {
            var brush = FindBrush("MutedTextBrush");
            text.Foreground = brush;
            icon.Fill = brush;
            icon.Data = GetNeutralIconGeometry();
            badge.BorderBrush = FindBrush("BorderBrushStrong");
            badge.Background = FindBrush("CardBackgroundBrush");
            // Clearing the tooltip stops a stale band label showing while idle.
            ToolTipService.SetToolTip(badge, null);
        }

        /// <summary>
        /// Shapes are drawn in a 10×10 box, and a fresh Geometry is parsed on each call; any
        /// unlisted enum value falls back to the neutral bar.
        /// </summary>
        private static Geometry GetIconGeometry(RateBandIcon icon)
        {
            switch (icon)
            {
                case RateBandIcon.Check:
                    return Geometry.Parse("M1,5 L4,8 L9,1 L10,2 L4,10 L0,6 Z");
                case RateBandIcon.Info:
                    return Geometry.Parse("M5,0 A5,5 0 1 1 5,10 A5,5 0 1 1 5,0 M4.5,4 L5.8,4 L5.8,8 L4.5,8 Z M4.5,2 L5.8,2 L5.8,3.2 L4.5,3.2 Z");
                case RateBandIcon.Warning:
                    return Geometry.Parse("M5,0 L10,10 L0,10 Z M4.4,3.4 L5.6,3.4 L5.4,7 L4.6,7 Z M4.4,8 L5.6,8 L5.6,9 L4.4,9 Z");
                case RateBandIcon.Alert:
                    return Geometry.Parse("M5,0 L10,2.8 L9,8 L5,10 L1,8 L0,2.8 Z M4.4,2.8 L5.6,2.8 L5.4,6.8 L4.6,6.8 Z M4.4,7.8 L5.6,7.8 L5.6,8.8 L4.4,8.8 Z");
                case RateBandIcon.Stop:
                    return Geometry.Parse("M3,0 L7,0 L10,3 L10,7 L7,10 L3,10 L0,7 L0,3 Z M2.5,4.4 L7.5,4.4 L7.5,5.6 L2.5,5.6 Z");
                default:
                    return GetNeutralIconGeometry();
            }
        }

        private static Geometry GetNeutralIconGeometry()
        {
            return Geometry.Parse("M1,4 L9,4 L9,6 L1,6 Z");
        }

        private Brush FindBrush(string key)
        {
            // FindResource throws if the key cannot be found anywhere in the resource lookup
            // chain, so each key used here must be defined.
            return (Brush)FindResource(key);
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _restoreMainWindow();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key as handled stops it routing further, for example to a focused
            // control.
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                _restoreMainWindow();
                e.Handled = true;
            }
        }

        private void Window_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Refreshes just before the menu appears so the Start/Stop header matches the current
            // monitoring state.
            UpdateReadouts();
        }

        private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _restoreMainWindow();
        }

        private void StartStopMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _toggleListening();
        }

        private void ResetSessionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _resetSession();
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _exitApplication();
        }
    }
}
