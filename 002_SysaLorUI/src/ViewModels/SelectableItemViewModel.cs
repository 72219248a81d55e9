using System.ComponentModel;

namespace SysaLor.UI.ViewModels;

/// <summary>
/// Un nombre con casilla de selección: bases de datos del servidor y días de la programación.
/// </summary>
public class SelectableItemViewModel : INotifyPropertyChanged
{
    private bool _isSelected;

    public SelectableItemViewModel(string name, bool isSelected)
    {
        Name = name;
        _isSelected = isSelected;
    }

    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
