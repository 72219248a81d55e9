/*
 * Drives the company restore window. Construction starts a load that checks the SQL settings, the
 * connection and that DB_Directory exists, then fills Companies with one row per company found.
 * For a row, SelectBak picks a .bak and ProcessRestore restores it into a database name worked out
 * from the company. It then compares the restored GuidDSL with the company's GUID and, on a match,
 * queues .bak files found beside it for the four related databases into MainViewModel.RestoreFiles
 * instead of restoring them here. Every failure ends in a message box; IsLoading and each row's
 * IsRestoring mark work in progress.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SysaLor.Core.Models;
using SysaLor.Core.Security;
using SysaLor.Core.Services;

namespace SysaLor.UI.ViewModels;

public class ContpaqiRestoreViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Read once in the constructor; settings saved later are not picked up by this instance.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Target list for the related restores this view model queues but does not run.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    private bool _isLoading = false;

    public ObservableCollection<ContpaqiCompanyViewModel> Companies { get; } = new ObservableCollection<ContpaqiCompanyViewModel>();

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
    }

    public ICommand SelectBakCommand { get; }
    public ICommand ProcessRestoreCommand { get; }

    public ContpaqiRestoreViewModel(MainViewModel mainViewModel)
    {
        _config = SysaLor.Core.Helpers.ConfigManager.Load();
        _mainViewModel = mainViewModel;

        SelectBakCommand = new RelayCommand(ExecuteSelectBak);
        ProcessRestoreCommand = new RelayCommand(ExecuteProcessRestore);

        // A constructor can't await, so the task is discarded; InitializeAsync catches its own
        // exceptions and clears IsLoading in finally on every path, including its early returns.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            if (string.IsNullOrEmpty(_config.SqlServerName))
            {
                System.Windows.MessageBox.Show("No se ha configurado la conexión SQL en la pestaña de SQL Server.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The password is decrypted each time a service is built; ExecuteProcessRestore builds
            // its own the same way.
            var sqlService = new SqlBackupService(_config.SqlServerName, _config.UseWindowsAuthentication, _config.SqlUsername, DpapiHelper.Decrypt(_config.EncryptedSqlPassword));

            if (!sqlService.TestConnection(out string error))
            {
                System.Windows.MessageBox.Show($"Falla en la conexión SQL configurada: {error}", "Error de Conexión", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // The company list is read from DB_Directory, so without it the load stops here with
            // Companies left empty.
            var dbExists = await sqlService.CheckDatabaseExistsAsync("DB_Directory");
            if (!dbExists)
            {
                System.Windows.MessageBox.Show("No se encontró la base de datos 'DB_Directory'. Por favor, restaura primero esa base de datos desde la opción normal de restaurar bases de datos.", "Falta DB_Directory", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var companies = await sqlService.GetContpaqiCompaniesAsync();
            Companies.Clear();
            foreach (var c in companies)
            {
                Companies.Add(new ContpaqiCompanyViewModel(c));
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al leer las empresas de DB_Directory:\n{ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The command parameter is the row; any other value is ignored, and cancelling the dialog
    /// keeps the earlier path.
    /// </summary>
    private void ExecuteSelectBak(object? parameter)
    {
        if (parameter is ContpaqiCompanyViewModel company)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "SQL Server Backup (*.bak)|*.bak",
                Title = $"Seleccionar Respaldo para {company.NombreEmpresa}"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                company.SelectedBakFilePath = openFileDialog.FileName;
            }
        }
    }

    /// <summary>
    /// async void because it is the ICommand handler; all work after the file check sits in try so
    /// no exception escapes, and finally resets IsRestoring on every return path.
    /// </summary>
    private async void ExecuteProcessRestore(object? parameter)
    {
        if (parameter is ContpaqiCompanyViewModel company)
        {
            // File.Exists rejects a path whose file was removed after it was chosen; this check
            // runs before IsRestoring is set.
            if (string.IsNullOrEmpty(company.SelectedBakFilePath) || !File.Exists(company.SelectedBakFilePath))
            {
                System.Windows.MessageBox.Show("Selecciona un archivo .bak válido primero.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            company.IsRestoring = true;
            try
            {
                var sqlService = new SqlBackupService(_config.SqlServerName, _config.UseWindowsAuthentication, _config.SqlUsername, DpapiHelper.Decrypt(_config.EncryptedSqlPassword));
                
                // 1. Identify target database name (CompanyPath usually ends with \)
                string targetDbName = company.CompanyPath;
                // Example: "C:\Data\CompanyA\" is trimmed to "C:\Data\CompanyA", then GetFileName
                // gives "CompanyA"; without TrimEnd it would return an empty string. A value with
                // no backslash is used as it is.
                if (!string.IsNullOrWhiteSpace(targetDbName) && targetDbName.Contains("\\"))
                {
                    targetDbName = targetDbName.TrimEnd('\\');
                    targetDbName = Path.GetFileName(targetDbName);
                }
                if (string.IsNullOrWhiteSpace(targetDbName) && !string.IsNullOrWhiteSpace(company.DB_DocumentsMetadata))
                {
                    // Fallback example: "CompanyA_DocumentsMetadata" becomes "CompanyA"; Replace
                    // removes the suffix wherever it appears, ignoring case.
                    targetDbName = company.DB_DocumentsMetadata.Replace("_DocumentsMetadata", "", StringComparison.OrdinalIgnoreCase);
                }

                if (string.IsNullOrWhiteSpace(targetDbName))
                {
                    System.Windows.MessageBox.Show("No se pudo determinar el nombre de la base de datos a partir de la información de la empresa.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // 2. Perform Main Restore
                var mainSuccess = await sqlService.RestoreDatabaseAsync(company.SelectedBakFilePath, targetDbName);
                // A false result stops before the GUID check, so nothing is queued.
                if (!mainSuccess)
                {
                    System.Windows.MessageBox.Show($"Ocurrió un error al intentar restaurar la base de datos {targetDbName}.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // 3. Validate GuidDSL
                var restoredGuid = await sqlService.GetGuidDslFromDatabaseAsync(targetDbName);
                // Case-insensitive match; a null GuidDSL fails unless GuidCompany is null too.
                if (string.Equals(restoredGuid, company.GuidCompany, StringComparison.OrdinalIgnoreCase))
                {
                    // 4. Search for ADD files in the same folder of the selected .bak
                    var bakDirectory = Path.GetDirectoryName(company.SelectedBakFilePath) ?? string.Empty;
                    // When no folder can be taken from the path, the branch is skipped: nothing is
                    // queued and no message is shown before finally runs.
                    if (!string.IsNullOrEmpty(bakDirectory))
                    {
                        var availableBaks = Directory.GetFiles(bakDirectory, "*.bak");
                        var addDatabases = new[] { company.DB_DocumentsMetadata, company.DB_DocumentsContent, company.DB_OthersMetadata, company.DB_OthersContent };
                        var queuedCount = 0;

                        foreach (var addDb in addDatabases)
                        {
                            // Empty related names are skipped and not counted.
                            if (string.IsNullOrEmpty(addDb)) continue;

                            // Find bak with matching name
                            var matchingBak = availableBaks.FirstOrDefault(f => 
                                Path.GetFileName(f).IndexOf(addDb, StringComparison.OrdinalIgnoreCase) >= 0);

                            if (matchingBak != null)
                            {
                                // Only queued with a pending status; the restore itself is left to
                                // the main restore list.
                                _mainViewModel.RestoreFiles.Add(new RestoreItemViewModel
                                {
                                    FilePath = matchingBak,
                                    TargetDatabase = addDb,
                                    Status = "Pendiente (ADD)"
                                });
                                queuedCount++;
                            }
                        }

                        // queuedCount counts only files found, so zero is a possible success
                        // result.
                        System.Windows.MessageBox.Show($"Restauración principal exitosa. El GUID coincide.\nSe encolaron {queuedCount} bases de datos ADD adicionales en la lista de restauración principal.", "Éxito", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }
                }
                else
                {
                    // The main database stays restored; only the queueing is skipped.
                    System.Windows.MessageBox.Show($"La base de datos fue restaurada, pero el GuidDSL ({restoredGuid}) no coincide con el de la empresa seleccionada ({company.GuidCompany}). No se agregarán las bases de datos ADD.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Failures from the service or the folder scan end here and are shown.
                System.Windows.MessageBox.Show($"Error durante el proceso:\n{ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                company.IsRestoring = false;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
