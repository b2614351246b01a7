/*
 * A modal message window with a title, a message, a primary button and an optional secondary
 * button; the static helpers build it, set its owner and block on ShowDialog until it closes. The
 * primary button sets DialogResult to true and the secondary to false, so Show returns true only
 * when the primary button was chosen, and closing the window any other way also yields false.
 */
using System.Windows;
using System.Windows.Automation;

namespace Goaheadinator;

public partial class ThemedMessageDialog : Window
{
    public ThemedMessageDialog(
        string title,
        string message,
        string primaryButtonText = "OK",
        string? secondaryButtonText = null)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        CloseButton.Content = primaryButtonText;
        // The automation name is set to the caption so screen readers announce the custom button
        // text.
        CloseButton.SetValue(AutomationProperties.NameProperty, primaryButtonText);

        // A blank or null secondary caption leaves that button as the XAML defines it, giving a
        // single-button dialog.
        if (!string.IsNullOrWhiteSpace(secondaryButtonText))
        {
            SecondaryButton.Content = secondaryButtonText;
            SecondaryButton.SetValue(AutomationProperties.NameProperty, secondaryButtonText);
            SecondaryButton.Visibility = Visibility.Visible;
        }

        // Focus is applied once the window has loaded, so the primary button starts with keyboard
        // focus.
        Loaded += (_, _) => CloseButton.Focus();
    }

    public static bool Show(
        Window? owner,
        string title,
        string message,
        string primaryButtonText,
        string secondaryButtonText)
    {
        var dialog = new ThemedMessageDialog(title, message, primaryButtonText, secondaryButtonText)
        {
            Owner = owner
        };

        return dialog.ShowDialog() == true;
    }

    public static void ShowMessage(
        Window? owner,
        string title,
        string message,
        string buttonText = "OK")
    {
        var dialog = new ThemedMessageDialog(title, message, buttonText)
        {
            Owner = owner
        };

        dialog.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
