/*
 * Wraps a launcher slide for display, deriving visibility flags from its text fields and target
 * type and holding a bindable active state.
 */
using System;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;

namespace RenriDex.Modules.Home;

public sealed class HomeSlideViewModel : ObservableObject
{
    private bool _isActive;

    public HomeSlideViewModel(LauncherSlide model)
    {
        Model = model;
    }

    public LauncherSlide Model { get; }

    /// <summary>
    /// Only "url" or "action" targets, in any letter case, count as actionable.
    /// </summary>
    public bool HasAction => Model.TargetType.Equals("url", StringComparison.OrdinalIgnoreCase) ||
                             Model.TargetType.Equals("action", StringComparison.OrdinalIgnoreCase);

    public bool HasTitle => !string.IsNullOrWhiteSpace(Model.Title);

    public bool HasDescription => !string.IsNullOrWhiteSpace(Model.Description);

    /// <summary>
    /// Button text on a slide that is not actionable stays hidden.
    /// </summary>
    public bool HasButtonText => HasAction && !string.IsNullOrWhiteSpace(Model.ButtonText);

    /// <summary>
    /// False when title, description and button are all hidden.
    /// </summary>
    public bool HasCopy => HasTitle || HasDescription || HasButtonText;

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }
}
