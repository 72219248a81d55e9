/*
 * Loads config.xml once at construction and copies its folder list, chosen databases and schedule
 * days into bindable collections, which go back into Config only when Save runs. Save first
 * rereads config.xml to keep the worker's progress fields, then registers the customer through
 * ApiService while no customer number is stored. Restore works through RestoreFiles one item at a
 * time, writing progress into each item's Status. Cloud linking and update checks run from their
 * own commands and report back through message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SysaLor.Core.Helpers;
using SysaLor.Core.Models;
using SysaLor.Core.Security;
using SysaLor.Core.Services;
using SysaLor.UI.Views;

namespace SysaLor.UI.ViewModels;

/// <summary>
/// Modelo de vista de la ventana principal: todos los ajustes que lee el worker, la vinculación de
/// nubes, la lista principal de restauración y las actualizaciones.
/// </summary>
public class MainViewModel : INotifyPropertyChanged
{
    // Días en el formato que revisa BackupWorkerService; también se reconocen los nombres en inglés.
    private static readonly string[] DayNames = { "Lun", "Mar", "Mie", "Jue", "Vie", "Sab", "Dom" };
    /// <summary>
    /// Paired with DayNames by index, so Mon and Lun are both index 0; only the Spanish names are
    /// written back on Save.
    /// </summary>
    private static readonly string[] DayNamesEn = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

    /// <summary>
    /// Set and cleared only on the UI thread, where the awaits in ExecuteRestore resume, so a
    /// second click during a restore returns at once.
    /// </summary>
    private bool _isRestoring = false;

    public AppConfig Config { get; }

    /// <summary>
    /// A copy of Config.FolderBackups; additions and removals reach Config only when Save runs.
    /// </summary>
    public ObservableCollection<FolderBackupConfig> FolderBackups { get; }
    public ObservableCollection<SelectableItemViewModel> AvailableDatabases { get; } = new ObservableCollection<SelectableItemViewModel>();
    public ObservableCollection<SelectableItemViewModel> ScheduleDays { get; } = new ObservableCollection<SelectableItemViewModel>();
    public ObservableCollection<RestoreItemViewModel> RestoreFiles { get; } = new ObservableCollection<RestoreItemViewModel>();

    public ICommand SaveCommand { get; }
    public ICommand LoadDatabasesCommand { get; }
    public ICommand BrowseBackupPathCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RemoveFolderCommand { get; }
    public ICommand LinkOneDriveCommand { get; }
    public ICommand LinkGoogleDriveCommand { get; }
    public ICommand AddRestoreFilesCommand { get; }
    public ICommand RemoveRestoreFileCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand OpenContpaqiRestoreCommand { get; }
    public ICommand CheckUpdatesCommand { get; }

    public MainViewModel()
    {
        Config = ConfigManager.Load();

        FolderBackups = new ObservableCollection<FolderBackupConfig>(Config.FolderBackups);

        // Las bases ya elegidas se muestran marcadas aunque aún no se haya consultado el servidor.
        foreach (var db in Config.SelectedSqlDatabases)
        {
            AvailableDatabases.Add(new SelectableItemViewModel(db, true));
        }

        var days = Config.ScheduleDays.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < DayNames.Length; i++)
        {
            // Example: ScheduleDays "Lun, tue,Vie" splits and trims to three names, and
            // case-insensitive matching marks Lun, Mar and Vie; a name matching neither list is
            // dropped and will be gone after the next Save.
            bool selected = days.Contains(DayNames[i], StringComparer.OrdinalIgnoreCase) || days.Contains(DayNamesEn[i], StringComparer.OrdinalIgnoreCase);
            ScheduleDays.Add(new SelectableItemViewModel(DayNames[i], selected));
        }

        SaveCommand = new RelayCommand(_ => ExecuteSave());
        LoadDatabasesCommand = new RelayCommand(_ => ExecuteLoadDatabases());
        BrowseBackupPathCommand = new RelayCommand(_ => ExecuteBrowseBackupPath());
        AddFolderCommand = new RelayCommand(_ => ExecuteAddFolder());
        // Removes only when the parameter is a FolderBackupConfig in the list; any other parameter
        // does nothing.
        RemoveFolderCommand = new RelayCommand(p => { if (p is FolderBackupConfig f) FolderBackups.Remove(f); });
        LinkOneDriveCommand = new RelayCommand(_ => ExecuteLink(true));
        LinkGoogleDriveCommand = new RelayCommand(_ => ExecuteLink(false));
        AddRestoreFilesCommand = new RelayCommand(_ => ExecuteAddRestoreFiles());
        RemoveRestoreFileCommand = new RelayCommand(p => { if (p is RestoreItemViewModel r) RestoreFiles.Remove(r); });
        RestoreCommand = new RelayCommand(_ => ExecuteRestore());
        // Show opens a new non-modal window on each click.
        OpenContpaqiRestoreCommand = new RelayCommand(_ => new ContpaqiRestoreWindow(this).Show());
        CheckUpdatesCommand = new RelayCommand(_ => ExecuteCheckUpdates());
    }

    /// <summary>
    /// La contraseña SQL sólo se guarda cifrada con DPAPI; MainWindow la copia a y desde el PasswordBox.
    /// </summary>
    public string SqlPassword
    {
        // Decrypted on every read; CreateSqlService reads it each time it builds a service.
        get => DpapiHelper.Decrypt(Config.EncryptedSqlPassword);
        // Each set re-encrypts, so Config only ever holds the encrypted form.
        set { Config.EncryptedSqlPassword = DpapiHelper.Encrypt(value); OnPropertyChanged(nameof(SqlPassword)); }
    }

    public int RetentionDays
    {
        get => Config.RetentionDays;
        set
        {
            // Any int is accepted here, including zero or negative; the check only avoids a
            // notification when the value is unchanged.
            if (Config.RetentionDays != value)
            {
                Config.RetentionDays = value;
                OnPropertyChanged(nameof(RetentionDays));
            }
        }
    }

    /// <summary>
    /// A new service per call, so it always uses the server, login and password currently shown.
    /// </summary>
    private SqlBackupService CreateSqlService() =>
        new SqlBackupService(Config.SqlServerName, Config.UseWindowsAuthentication, Config.SqlUsername, SqlPassword);

    private async void ExecuteSave()
    {
        // El worker sólo lee la hora si TimeSpan.TryParse la acepta; se avisa antes de guardar.
        if (!TimeSpan.TryParse(Config.ScheduleTime, out _))
        {
            MessageBox.Show("La hora de respaldo debe tener el formato HH:mm (por ejemplo 13:00).", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Config.FolderBackups = FolderBackups.ToList();
        Config.SelectedSqlDatabases = AvailableDatabases.Where(d => d.IsSelected).Select(d => d.Name).ToList();
        // Days are written in list order as a comma list of the Spanish names, for example
        // Lun,Mie,Vie.
        Config.ScheduleDays = string.Join(",", ScheduleDays.Where(d => d.IsSelected).Select(d => d.Name));

        // El worker guarda en config.xml el avance del respaldo del día; se conserva el suyo para no
        // repetir un respaldo ya hecho al guardar una copia cargada antes.
        var stored = ConfigManager.Load();
        Config.LastBackupDate = stored.LastBackupDate;
        Config.FechaUltimoRespaldo = stored.FechaUltimoRespaldo;
        Config.CurrentState = stored.CurrentState;
        Config.LastErrorCheckTime = stored.LastErrorCheckTime;

        ConfigManager.Save(Config);
        // Applied on every save, whether or not RunOnStartup changed.
        RegistryHelper.SetAutoStart(Config.RunOnStartup);

        string message = "Configuración guardada.";
        if (string.IsNullOrEmpty(Config.NoCliente))
        {
            // Registration is tried on every Save until a number comes back; when it fails, the
            // settings saved above stay saved.
            var (noCliente, apiMessage) = await ApiService.InsertCustomerAsync(Config.EmpresaNombre, Config.EmpresaTelefono, Config.ClienteId, Config.EmpresaEmail, Config.ScheduleDays);
            if (!string.IsNullOrEmpty(noCliente))
            {
                Config.NoCliente = noCliente;
                // A second save is needed because the first one ran before the number was known.
                ConfigManager.Save(Config);
                message += $"\nCliente registrado con el número {noCliente}.";
            }
            else
            {
                message += $"\n\nNo se pudo registrar el cliente: {apiMessage}";
            }
        }

        // Avisar del cambio de Config refresca todos los enlaces que pasan por él (No. de cliente).
        OnPropertyChanged(nameof(Config));
        MessageBox.Show(message, "Guardar", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void ExecuteLoadDatabases()
    {
        var sql = CreateSqlService();
        string error = string.Empty;
        var databases = await Task.Run(() =>
        {
            // TestConnection fills error when it fails, and GetAllDatabases runs only after it
            // succeeds, both off the UI thread; null means failure in either case, while an empty
            // server list is not null and just clears the list.
            try { return sql.TestConnection(out error) ? sql.GetAllDatabases() : null; }
            catch (Exception ex) { error = "Error obteniendo bases de datos: " + ex.Message; return null; }
        });
        if (databases == null)
        {
            MessageBox.Show(error, "Error de Conexión", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Ticks made since the last load are read before clearing, so a reload keeps them; names
        // are compared ignoring case.
        var selected = AvailableDatabases.Where(d => d.IsSelected).Select(d => d.Name).ToList();
        AvailableDatabases.Clear();
        foreach (var name in databases)
        {
            AvailableDatabases.Add(new SelectableItemViewModel(name, selected.Contains(name, StringComparer.OrdinalIgnoreCase)));
        }
        // Una base elegida que hoy no aparece (fuera de línea) se conserva marcada.
        foreach (var name in selected.Where(n => !databases.Contains(n, StringComparer.OrdinalIgnoreCase)))
        {
            // Example: with A and B ticked and the server returning a and C, the list becomes a
            // ticked, C unticked, then B appended ticked.
            AvailableDatabases.Add(new SelectableItemViewModel(name, true));
        }
    }

    private void ExecuteBrowseBackupPath()
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta de respaldos locales" };
        if (dialog.ShowDialog() == true)
        {
            Config.LocalBackupPath = dialog.FolderName;
            // Config itself raises no change events, so this notification is what refreshes
            // bindings such as the path shown.
            OnPropertyChanged(nameof(Config));
        }
    }

    private void ExecuteAddFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta a respaldar", Multiselect = true };
        if (dialog.ShowDialog() == true)
        {
            foreach (var folder in dialog.FolderNames)
            {
                // Only SourcePath is set, and a folder already in the list is added again.
                FolderBackups.Add(new FolderBackupConfig { SourcePath = folder });
            }
        }
    }

    private async void ExecuteLink(bool oneDrive)
    {
        try
        {
            // Both sign-ins open the browser and store their tokens on disk right away, but the
            // account name reaches config.xml only on the next Save.
            string account = oneDrive
                ? await new OneDriveAuthService().LoginAsync()
                : await new GoogleDriveAuthService().LoginAsync();

            if (oneDrive) Config.OneDriveLinkedAccount = account;
            else Config.GoogleDriveLinkedAccount = account;
            OnPropertyChanged(nameof(Config));

            MessageBox.Show($"Cuenta vinculada: {account}\nPulsa Guardar para conservarla.", "Nube", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo vincular la cuenta:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteAddRestoreFiles()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "SQL Server Backup (*.bak)|*.bak",
            Title = "Seleccionar respaldos a restaurar",
            Multiselect = true
        };
        if (dialog.ShowDialog() == true)
        {
            foreach (var file in dialog.FileNames)
            {
                // Example: Ventas.bak gets target database Ventas; the Pendiente status is what
                // ExecuteRestore looks for.
                RestoreFiles.Add(new RestoreItemViewModel
                {
                    FilePath = file,
                    TargetDatabase = Path.GetFileNameWithoutExtension(file),
                    Status = "Pendiente"
                });
            }
        }
    }

    /// <summary>
    /// Restaura uno por uno los elementos pendientes, incluidos los "Pendiente (ADD)" que encola
    /// la ventana de CONTPAQi.
    /// </summary>
    private async void ExecuteRestore()
    {
        if (_isRestoring) return;
        _isRestoring = true;
        try
        {
            var sql = CreateSqlService();
            // ToList takes a snapshot, so rows added or removed during the awaits don't disturb
            // the loop; StartsWith also matches "Pendiente (ADD)", while rows already restored or
            // in error are skipped.
            foreach (var item in RestoreFiles.Where(r => r.Status.StartsWith("Pendiente", StringComparison.Ordinal)).ToList())
            {
                if (string.IsNullOrWhiteSpace(item.TargetDatabase))
                {
                    item.Status = "Error: falta el nombre de la base de datos";
                    continue;
                }

                item.Status = "Restaurando...";
                try
                {
                    bool ok = await sql.RestoreDatabaseAsync(item.FilePath, item.TargetDatabase);
                    // false is a failure reported by the service, while an exception is shown with
                    // its own message below.
                    item.Status = ok ? "Restaurado" : "Error al restaurar (ver registro)";
                }
                catch (Exception ex)
                {
                    item.Status = "Error: " + ex.Message;
                }
            }
        }
        finally
        {
            // Cleared even if CreateSqlService throws, so the command is never locked out.
            _isRestoring = false;
        }
    }

    private async void ExecuteCheckUpdates()
    {
        // The fallback string is used only when the assembly has no version.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
        var (hasUpdate, newVersion) = await AutoUpdater.CheckForUpdatesAsync(version);
        if (!hasUpdate)
        {
            MessageBox.Show($"No hay actualizaciones disponibles (versión actual {version}).", "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"Hay una nueva versión ({newVersion}). ¿Deseas descargarla e instalarla ahora?", "Actualizaciones", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var window = new UpdateProgressWindow();
        window.Show();
        // Progress is created on the UI thread, so its callback runs there and can update the
        // window directly.
        bool started = await AutoUpdater.DownloadAndRunInstallerAsync(new Progress<int>(p => window.UpdateProgress(p)));
        if (started)
        {
            // El instalador ya corre; se cierra el programa para que pueda reemplazar sus archivos.
            Application.Current.Shutdown();
        }
        else
        {
            // On failure the program keeps running and the progress window is closed.
            window.Close();
            MessageBox.Show("No se pudo descargar o ejecutar la actualización.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
