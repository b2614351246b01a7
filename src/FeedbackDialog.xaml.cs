using System.Windows;
using Goaheadinator.Services;
using Microsoft.Win32;

namespace Goaheadinator;

public partial class FeedbackDialog : Window
{
    private readonly FeedbackService _feedbackService;

    public FeedbackDialog(FeedbackService feedbackService)
    {
        _feedbackService = feedbackService;

        InitializeComponent();

        FeedbackTypeComboBox.ItemsSource = new[] { "Bug", "Idea", "Other" };
        FeedbackTypeComboBox.SelectedIndex = 0;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var fileDialog = new OpenFileDialog
        {
            Title = "Choose a screenshot",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*"
        };
        if (fileDialog.ShowDialog(this) == true)
        {
            ScreenshotTextBox.Text = fileDialog.FileName;
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        SendButton.IsEnabled = false;
        FeedbackSendResult result;
        try
        {
            result = await _feedbackService.SendAsync(new FeedbackRequest(
                (string)FeedbackTypeComboBox.SelectedItem,
                MessageTextBox.Text,
                string.IsNullOrWhiteSpace(EmailTextBox.Text) ? null : EmailTextBox.Text.Trim(),
                string.IsNullOrWhiteSpace(ScreenshotTextBox.Text) ? null : ScreenshotTextBox.Text.Trim()));
        }
        catch (TaskCanceledException)
        {
            // SendAsync leaves a timeout to its caller.
            result = new FeedbackSendResult(false, "The feedback service did not answer in time. Try again later.");
        }
        finally
        {
            SendButton.IsEnabled = true;
        }

        ThemedMessageDialog.ShowMessage(this, "Send feedback", result.Message);
        // Closed once sent, so a failed send can be corrected and tried again.
        if (result.Success)
        {
            DialogResult = true;
        }
    }
}
