using System.Windows;
using Goaheadinator.Input;
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator;

/// <summary>
/// The one place that creates the program's parts and connects them.
/// </summary>
public partial class App : Application
{
    private readonly PresenterSessionState _sessionState = new();
    private readonly EcgBeepPlayer _beepPlayer = new();
    private readonly SettingsStore _settingsStore = new(SettingsStore.DefaultPath);
    private readonly DisplayService _displayService = new();
    private readonly GoAheadRecognitionService _recognitionService;
    private MainWindow _mainWindow = null!;
    private CompanionStatusWindow _companionWindow = null!;
    private WindowState _mainWindowRestoreState = WindowState.Normal;

    public App()
    {
        // The kept settings are loaded before anything reads them.
        _settingsStore.Load(_sessionState);
        _recognitionService = new GoAheadRecognitionService(_sessionState);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _mainWindow = new MainWindow(
            _sessionState,
            ToggleListening,
            new RecordingAnalysisService(new FfmpegAudioExtractionService(), new LocalPhraseRecognitionService()),
            _displayService,
            new FeedbackService());
        MainWindow = _mainWindow;
        _companionWindow = new CompanionStatusWindow(
            _sessionState,
            RestoreMainWindow,
            ToggleListening,
            _sessionState.ResetSession,
            Shutdown);

        _recognitionService.ListeningStateChanged += RecognitionService_ListeningStateChanged;
        _recognitionService.PhraseDetected += RecognitionService_PhraseDetected;
        _recognitionService.RecognitionError += RecognitionService_RecognitionError;
        _recognitionService.AudioInputLevelChanged += RecognitionService_AudioInputLevelChanged;
        _mainWindow.StateChanged += MainWindow_StateChanged;
        _sessionState.SettingsChanged += SessionState_SettingsChanged;
        _sessionState.PhrasesChanged += (_, _) => _settingsStore.Save(_sessionState);
        TouchSurfaceBehavior.AddGestureHandler(_mainWindow.SummaryArea, SummaryArea_Gesture);
        ApplySettingsToMainWindow();

        var touchSettings = _sessionState.Settings.TouchDisplay;
        if (touchSettings.TouchModeEnabled &&
            touchSettings.StartFullscreenOnTouchDisplay &&
            _displayService.FindPreferredDisplay(touchSettings) is { } touchDisplay)
        {
            _displayService.MoveWindowToDisplay(_mainWindow, touchDisplay, fullscreen: true);
        }

        _mainWindow.Show();
        CheckForUpdate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _recognitionService.Dispose();
        _beepPlayer.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Offers a newer version, if the update service has one, and installs it on request.
    /// </summary>
    private async void CheckForUpdate()
    {
        AvailableUpdate? update;
        try
        {
            update = await AppUpdateService.CheckForUpdateAsync();
        }
        catch
        {
            // Being offline is normal, so a failed check says nothing.
            return;
        }

        if (update is null ||
            !ThemedMessageDialog.Show(
                _mainWindow,
                "Update available",
                $"Goaheadinator {update.Version} is available. You have version {AppUpdateService.DisplayVersion}.",
                "Download",
                "Later"))
        {
            return;
        }

        var progressDialog = new UpdateProgressDialog($"Downloading Goaheadinator {update.Version}...") { Owner = _mainWindow, Title = "Update" };
        var progressDialogClosed = false;
        progressDialog.Closed += (_, _) => progressDialogClosed = true;
        progressDialog.Show();
        try
        {
            // Progress made here reports on the UI thread.
            var installerPath = await AppUpdateService.DownloadAsync(update, new Progress<int>(progressDialog.SetProgress));
            if (progressDialogClosed)
            {
                // Closing the progress dialog declines the update, so the program keeps running.
                return;
            }

            AppUpdateService.StartInstaller(installerPath);
        }
        catch (Exception ex)
        {
            progressDialog.Close();
            ThemedMessageDialog.ShowMessage(_mainWindow, "Update", $"The update failed: {ex.Message}");
            return;
        }

        Shutdown();
    }

    private void ToggleListening()
    {
        if (_recognitionService.IsListening)
        {
            _recognitionService.Stop();
        }
        else
        {
            _recognitionService.Start();
        }
    }

    private void SessionState_SettingsChanged(object? sender, EventArgs e)
    {
        _settingsStore.Save(_sessionState);
        ApplySettingsToMainWindow();
    }

    private void ApplySettingsToMainWindow()
    {
        _mainWindow.Topmost = _sessionState.Settings.AlwaysOnTop;
        TouchSurfaceBehavior.SetIsEnabled(_mainWindow.SummaryArea, _sessionState.Settings.TouchDisplay.TouchModeEnabled);
    }

    /// <summary>
    /// In touch mode a tap on the session summary starts or stops listening.
    /// </summary>
    private void SummaryArea_Gesture(object? sender, TouchGestureEventArgs e)
    {
        if (e.Kind == TouchGestureKind.Tap)
        {
            ToggleListening();
        }
    }

    // The recognition service raises its events from other threads too, so each is handled on the
    // UI thread.
    private void RecognitionService_ListeningStateChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_recognitionService.IsListening)
            {
                _sessionState.StartMonitoring();
            }
            else
            {
                _sessionState.StopMonitoring();
                _mainWindow.MicrophoneLevel.Value = 0;
            }
        });
    }

    private void RecognitionService_PhraseDetected(object? sender, PhraseDetectedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _sessionState.AddDetection(new DetectionEvent(
                e.Phrase,
                e.Timestamp,
                intensity: e.Intensity,
                thresholdDb: 0,
                confidence: e.Confidence));
            if (_sessionState.Settings.BeepOnDetection)
            {
                _beepPlayer.Play();
            }
        });
    }

    private void RecognitionService_AudioInputLevelChanged(object? sender, MicrophoneLevelChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(() => _mainWindow.MicrophoneLevel.Value = e.Level);
    }

    private void RecognitionService_RecognitionError(object? sender, RecognitionErrorEventArgs e)
    {
        Dispatcher.BeginInvoke(() => ThemedMessageDialog.ShowMessage(_mainWindow, "Microphone recognition", e.Message));
    }

    /// <summary>
    /// Minimizing hands the desktop to the companion widget; any other state is the one a restore
    /// returns to.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (_mainWindow.WindowState != WindowState.Minimized)
        {
            _mainWindowRestoreState = _mainWindow.WindowState;
            return;
        }

        _mainWindow.Hide();
        _companionWindow.ShowCompanion();
    }

    private void RestoreMainWindow()
    {
        _mainWindow.Show();
        _mainWindow.WindowState = _mainWindowRestoreState;
        _mainWindow.Activate();
        _companionWindow.HideCompanion();
    }
}
