/*
 * Edits the session's settings and tracked phrases. The constructor loads current values into the
 * controls. Control events then write the values straight back into PresenterSessionState.Settings
 * and call NotifySettingsChanged, so there is no separate save step. Adding and removing phrases
 * go through the session state, and the phrase buttons are rebuilt from its PhrasesChanged event
 * until the window closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator;

public partial class SettingsDialog : Window
{
    private readonly PresenterSessionState _sessionState;
    private readonly IDisplayService _displayService;
    /// <summary>
    /// Starts true so change events raised while InitializeComponent builds the controls are
    /// ignored and do not overwrite the saved settings.
    /// </summary>
    private bool _isUpdatingSettings = true;

    public SettingsDialog(PresenterSessionState sessionState, IDisplayService displayService)
    {
        _sessionState = sessionState;
        _displayService = displayService;

        InitializeComponent();

        // Detached in OnClosed so the closed dialog stops rebuilding buttons on later phrase
        // changes.
        _sessionState.PhrasesChanged += SessionState_PhrasesChanged;
        ApplySettingsToControls();
        RenderTrackedPhrases();
    }

    protected override void OnClosed(EventArgs e)
    {
        _sessionState.PhrasesChanged -= SessionState_PhrasesChanged;
        base.OnClosed(e);
    }

    private void SessionState_PhrasesChanged(object? sender, EventArgs e)
    {
        // Queued on the UI thread because the event may be raised from another thread.
        Dispatcher.BeginInvoke(RenderTrackedPhrases);
    }

    private void ApplySettingsToControls()
    {
        // Guards the handlers so filling the controls below does not write partly loaded values
        // back into the settings.
        _isUpdatingSettings = true;

        MicrophoneComboBox.ItemsSource = AudioInputDeviceCatalog.GetInputDevices();
        var displays = _displayService.GetDisplays();
        TouchDisplayComboBox.ItemsSource = displays;

        MicrophoneComboBox.SelectedValue = _sessionState.Settings.MicrophoneDeviceName;
        // A saved microphone name that matches no entry leaves no selection, so the first device
        // is chosen instead.
        if (MicrophoneComboBox.SelectedIndex < 0)
        {
            MicrophoneComboBox.SelectedIndex = 0;
        }

        BeepCheckBox.IsChecked = _sessionState.Settings.BeepOnDetection;
        AlwaysOnTopCheckBox.IsChecked = _sessionState.Settings.AlwaysOnTop;

        var touchSettings = _sessionState.Settings.TouchDisplay;
        TouchModeCheckBox.IsChecked = touchSettings.TouchModeEnabled;
        StartTouchFullscreenCheckBox.IsChecked = touchSettings.StartFullscreenOnTouchDisplay;

        var preferredDisplay = _displayService.FindPreferredDisplay(touchSettings);
        TouchDisplayComboBox.SelectedValue = preferredDisplay?.DeviceName;
        // Falls back to the first display only when one exists, so an empty list stays unselected.
        if (TouchDisplayComboBox.SelectedIndex < 0 && displays.Count > 0)
        {
            TouchDisplayComboBox.SelectedIndex = 0;
        }

        _isUpdatingSettings = false;
    }

    private void ReadSettingsFromControls()
    {
        // The null checks cover handlers that fire during InitializeComponent before every named
        // control field is assigned.
        if (_isUpdatingSettings || BeepCheckBox is null || AlwaysOnTopCheckBox is null ||
            MicrophoneComboBox is null || TouchModeCheckBox is null ||
            StartTouchFullscreenCheckBox is null)
        {
            return;
        }

        // With no selection this stores null.
        _sessionState.Settings.MicrophoneDeviceName = MicrophoneComboBox.SelectedValue as string;
        _sessionState.Settings.BeepOnDetection = BeepCheckBox.IsChecked == true;
        _sessionState.Settings.AlwaysOnTop = AlwaysOnTopCheckBox.IsChecked == true;
        _sessionState.Settings.TouchDisplay.TouchModeEnabled = TouchModeCheckBox.IsChecked == true;
        _sessionState.Settings.TouchDisplay.StartFullscreenOnTouchDisplay = StartTouchFullscreenCheckBox.IsChecked == true;
        _sessionState.NotifySettingsChanged();
    }

    /// <summary>
    /// Removes and recreates every phrase button on each call; each button's Tag holds the phrase
    /// Id used to remove it.
    /// </summary>
    private void RenderTrackedPhrases()
    {
        TrackedPhrasesPanel.Children.Clear();
        foreach (var phrase in _sessionState.TrackedPhrases)
        {
            var button = new Button
            {
                Content = phrase.Text + " x",
                Tag = phrase.Id,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 4, 10, 4),
                MinHeight = 32,
                ToolTip = $"Remove tracked phrase {phrase.Text}",
                BorderBrush = FindBrush("BorderBrushStrong"),
                Background = FindBrush("CardBackgroundBrush"),
                Foreground = FindBrush("PrimaryTextBrush"),
            };
            // Gives assistive technology the same removal text as the tooltip instead of the "x"
            // caption.
            button.SetValue(AutomationProperties.NameProperty, $"Remove tracked phrase {phrase.Text}");
            button.Click += RemovePhraseButton_Click;
            TrackedPhrasesPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// FindResource throws if the key is missing from the resources in scope.
    /// </summary>
    private Brush FindBrush(string key) => (Brush)FindResource(key);

    private void SettingsControl_Changed(object sender, RoutedEventArgs e)
    {
        ReadSettingsFromControls();
    }

    /// <summary>
    /// Saves the chosen display's name and its bounds rounded to whole pixels. Math.Round rounds
    /// halves to even, so a Left of 1919.5 is stored as 1920 and a Width of 1280.4 as 1280.
    /// </summary>
    private void TouchDisplayComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingSettings || TouchDisplayComboBox.SelectedItem is not DisplayInfo display)
        {
            return;
        }

        var touchSettings = _sessionState.Settings.TouchDisplay;
        touchSettings.PreferredDisplayDeviceName = display.DeviceName;
        touchSettings.PreferredDisplayLeft = (int)Math.Round(display.Left);
        touchSettings.PreferredDisplayTop = (int)Math.Round(display.Top);
        touchSettings.PreferredDisplayWidth = (int)Math.Round(display.Width);
        touchSettings.PreferredDisplayHeight = (int)Math.Round(display.Height);
        _sessionState.NotifySettingsChanged();
    }

    private void AddPhraseButton_Click(object sender, RoutedEventArgs e)
    {
        // The box is cleared only when the session accepts the phrase, so rejected text stays for
        // editing; the list itself redraws through PhrasesChanged.
        if (_sessionState.AddPhrase(AddPhraseTextBox.Text))
        {
            AddPhraseTextBox.Clear();
        }
    }

    private void RemovePhraseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag is a string is acted on; any other sender is ignored.
        if (sender is Button { Tag: string phraseId })
        {
            _sessionState.RemovePhrase(phraseId);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
