/*
 * Wraps a ContpaqiCompany for one row of the restore list: read-only pass-throughs of model fields
 * plus two UI states, the chosen .bak path and a restoring flag, which raise PropertyChanged only
 * on a real change.
 */
using System.ComponentModel;
using SysaLor.Core.Models;

namespace SysaLor.UI.ViewModels;

public class ContpaqiCompanyViewModel : INotifyPropertyChanged
{
    private readonly ContpaqiCompany _model;
    private bool _isRestoring = false;
    private string _selectedBakFilePath = string.Empty;

    public ContpaqiCompanyViewModel(ContpaqiCompany model)
    {
        _model = model;
    }

    public string NombreEmpresa => _model.NombreEmpresa;
    public string RFC => _model.RFC;
    public string GuidCompany => _model.GuidCompany;
    public string CompanyPath => _model.CompanyPath;
    public string DB_DocumentsMetadata => _model.DB_DocumentsMetadata;
    public string DB_DocumentsContent => _model.DB_DocumentsContent;
    public string DB_OthersMetadata => _model.DB_OthersMetadata;
    public string DB_OthersContent => _model.DB_OthersContent;

    public string SelectedBakFilePath
    {
        get => _selectedBakFilePath;
        set
        {
            if (_selectedBakFilePath != value)
            {
                _selectedBakFilePath = value;
                OnPropertyChanged(nameof(SelectedBakFilePath));
                // HasSelectedBak has no setter of its own, so raising it here is how bindings
                // learn it changed together with the path.
                OnPropertyChanged(nameof(HasSelectedBak));
            }
        }
    }

    /// <summary>
    /// Null and empty both count as no file chosen.
    /// </summary>
    public bool HasSelectedBak => !string.IsNullOrEmpty(SelectedBakFilePath);

    public bool IsRestoring
    {
        get => _isRestoring;
        set
        {
            if (_isRestoring != value)
            {
                _isRestoring = value;
                OnPropertyChanged(nameof(IsRestoring));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
