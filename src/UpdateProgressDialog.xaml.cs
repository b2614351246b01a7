/*
 * A window showing update download progress, whose bar and status text are both refreshed through
 * SetProgress.
 */
using System;
using System.Windows;

namespace Goaheadinator;

public partial class UpdateProgressDialog : Window
{
    public UpdateProgressDialog(string statusText)
    {
        InitializeComponent();
        StatusText.Text = statusText;
    }

    public void SetProgress(int progress)
    {
        // Out-of-range input is clamped, so 150 shows as 100%.
        int clamped = Math.Clamp(progress, 0, 100);
        DownloadProgress.Value = clamped;
        StatusText.Text = $"Downloading update... {clamped}%";
    }
}
