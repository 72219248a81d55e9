/*
 * Window whose view model receives the main view model, so the database restores it queues land in
 * the main restore list.
 */
using System.Windows;
using SysaLor.UI.ViewModels;

namespace SysaLor.UI.Views;

/// <summary>
/// Lógica de interacción para ContpaqiRestoreWindow.xaml
/// </summary>
public partial class ContpaqiRestoreWindow : Window
{
    public ContpaqiRestoreWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();
        this.DataContext = new ContpaqiRestoreViewModel(mainViewModel);
    }
}
