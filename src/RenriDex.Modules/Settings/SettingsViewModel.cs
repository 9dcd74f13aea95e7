using RenriDex.Core.Primitives;

namespace RenriDex.Modules.Settings;

/// <summary>
/// ViewModel for the Settings page.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Starts empty rather than null, so bindings always receive a string.
    /// </summary>
    private string _rootPath = "";
    
    public string RootPath
    {
        get => _rootPath;
        set => SetProperty(ref _rootPath, value);
    }
}
