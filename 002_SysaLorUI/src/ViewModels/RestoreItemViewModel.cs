/*
 * Holds one row of the restore list: the .bak path, the target database and a status text. Each
 * setter raises PropertyChanged only when the value really changes, so the list redraws as
 * ExecuteRestore moves Status from Pendiente through Restaurando... to its result.
 */
using System.ComponentModel;

namespace SysaLor.UI.ViewModels;

/// <summary>
/// Un archivo .bak de la lista principal de restauración. Status cambia mientras corre la restauración.
/// </summary>
public class RestoreItemViewModel : INotifyPropertyChanged
{
    private string _filePath = string.Empty;
    /// <summary>
    /// If this is left empty or blank, ExecuteRestore marks the row as an error instead of
    /// restoring it.
    /// </summary>
    private string _targetDatabase = string.Empty;
    private string _status = string.Empty;

    public string FilePath
    {
        get => _filePath;
        set { if (_filePath != value) { _filePath = value; OnPropertyChanged(nameof(FilePath)); } }
    }

    public string TargetDatabase
    {
        get => _targetDatabase;
        set { if (_targetDatabase != value) { _targetDatabase = value; OnPropertyChanged(nameof(TargetDatabase)); } }
    }

    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
