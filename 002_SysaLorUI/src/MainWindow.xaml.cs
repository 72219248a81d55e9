/*
 * Main settings window: it binds to a MainViewModel it creates, puts a tray icon from the embedded
 * .ico, and turns the close button into hide-to-tray. A real exit happens only when the tray menu
 * or the Exit menu sets _forceClose and then calls Shutdown. The code-behind also handles the two
 * things bindings don't: retention steppers kept within 1..3650, and the SQL password, which
 * travels both ways by hand.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Drawing;
using SysaLor.UI.ViewModels;

namespace SysaLor.UI;

/// <summary>
/// Lógica de interacción para MainWindow.xaml
/// </summary>
public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Window_Closing reads this to tell a user close, which it cancels, from the close that
    /// Shutdown triggers, which must go through; set it before calling Shutdown.
    /// </summary>
    private bool _forceClose = false;
    private NotifyIcon? _notifyIcon;
    private readonly MainViewModel _viewModel;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainViewModel();
        this.DataContext = _viewModel;

        // PasswordBox.Password is not bindable, so the stored value is copied in once here and
        // SqlPasswordBox_PasswordChanged carries edits back.
        if (!string.IsNullOrEmpty(_viewModel.SqlPassword))
        {
            SqlPasswordBox.Password = _viewModel.SqlPassword;
        }
        
        // Cargar el icono oficial embebido como .ico para máxima compatibilidad con el Tray
        try
        {
            // If the resource is missing or the icon can't be built, the empty catch leaves
            // _notifyIcon null and the window runs without a tray icon; the exit paths use ?. for
            // that case.
            var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/icon.ico"));
            if (resourceStream?.Stream is System.IO.Stream iconStream)
            {
                _notifyIcon = new NotifyIcon();
                _notifyIcon.Icon = new System.Drawing.Icon(iconStream);
                _notifyIcon.Text = "+QRespaldos - Protección Activa";
                _notifyIcon.Visible = true;

                // Show comes first because Window_Closing may have hidden the window, and
                // restoring WindowState brings it back from minimized.
                _notifyIcon.DoubleClick += (s, e) =>
                {
                    this.Show();
                    this.WindowState = WindowState.Normal;
                    this.Activate();
                };

                var contextMenu = new ContextMenuStrip();
                contextMenu.Items.Add("Abrir Interfaz", null, (s, e) =>
                {
                    this.Show();
                    this.WindowState = WindowState.Normal;
                    this.Activate();
                });
                contextMenu.Items.Add("-");
                contextMenu.Items.Add("Salir completamente", null, (s, e) =>
                {
                    _forceClose = true;
                    _notifyIcon?.Dispose();
                    System.Windows.Application.Current.Shutdown();
                });
                _notifyIcon.ContextMenuStrip = contextMenu;
            }
        }
        catch { }
    }

    /// <summary>
    /// Cancelling and hiding keeps the process and the hosted backup worker running while the
    /// window is gone.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_forceClose)
        {
            e.Cancel = true;
            this.Hide(); // Minimizar a la barra al lado del reloj al cerrar la X
        }
    }

    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        _forceClose = true;
        _notifyIcon?.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    private void BtnIncreaseRetention_Click(object sender, RoutedEventArgs e)
    {
        // Upper limit 3650; at that value the click does nothing, and likewise the decrease button
        // stops at 1.
        if (_viewModel.RetentionDays < 3650)
        {
            _viewModel.RetentionDays++;
        }
    }

    private void BtnDecreaseRetention_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.RetentionDays > 1)
        {
            _viewModel.RetentionDays--;
        }
    }

    private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.SqlPassword = ((System.Windows.Controls.PasswordBox)sender).Password;
        }
    }
}
