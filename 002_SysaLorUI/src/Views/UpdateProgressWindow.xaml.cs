/*
 * Shows download progress; UpdateProgress goes through Dispatcher.Invoke so callers on any thread
 * can update the bar and percentage text.
 */
using System.Windows;
using System.Windows.Controls;

namespace SysaLor.UI.Views;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    public void UpdateProgress(int percent)
    {
        Dispatcher.Invoke(() =>
        {
            DownloadProgressBar.Value = percent;
            PercentText.Text = $"{percent}%";
        });
    }
}
