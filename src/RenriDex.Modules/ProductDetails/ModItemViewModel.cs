/*
 * Wraps one ModSummary as a bindable list or detail item for the UI. It combines the summary's
 * fixed data (lock, access, compatibility, permanence, files) with local state that callers set:
 * enabled, installed, purchasing, awaiting payment and the current operation. From these it
 * derives Persian display texts and action flags. Each setter raises change events for the derived
 * properties that read its field, so bound views refresh without recomputing anything themselves.
 */
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;

namespace RenriDex.Modules.ProductDetails;

public sealed class ModItemViewModel : ObservableObject
{
    private bool _isEnabled;
    private bool _isInstalled;
    private bool _isBusy;
    private bool _isPurchasing;
    private bool _isAwaitingPayment;
    private ModOperationLocalState _operationState;
    private double _operationProgress;
    private readonly ModSummary _model;

    public ModItemViewModel(ModSummary model)
    {
        _model = model;
        // Enabled and installed are copied from the model once. After that they change only
        // through the setters, and the model itself is not updated.
        _isEnabled = model.IsEnabled;
        _isInstalled = model.IsInstalled;
    }

    public ModSummary Model => _model;

    public bool IsEnabled
    {
        get => _isEnabled;
        // Status, IsPermanentInstalled, ActionLabel and CanAct all read IsEnabled, so each is
        // re-announced whenever the value actually changes.
        set { if (SetProperty(ref _isEnabled, value)) { OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsPermanentInstalled)); OnPropertyChanged(nameof(ActionLabel)); OnPropertyChanged(nameof(CanAct)); } }
    }

    public bool IsInstalled
    {
        get => _isInstalled;
        set { if (SetProperty(ref _isInstalled, value)) { OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(ActionLabel)); } }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(CanAct)); } }
    }

    public bool IsPurchasing
    {
        get => _isPurchasing;
        set { if (SetProperty(ref _isPurchasing, value)) { OnPropertyChanged(nameof(ActionLabel)); OnPropertyChanged(nameof(CanAct)); } }
    }

    public bool IsAwaitingPayment
    {
        get => _isAwaitingPayment;
        set { if (SetProperty(ref _isAwaitingPayment, value)) { OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(ActionLabel)); } }
    }

    public bool IsLocked => Model.IsLocked;
    public bool IsPurchaseLocked => IsLocked;
    public bool HasAccessBadge => !string.IsNullOrEmpty(AccessBadgeText);
    /// <summary>
    /// A price appears only when Access exists and PriceToman is above zero. A null Access, a null
    /// price or zero all yield an empty string, which AccessBadgeText and ActionLabel then treat as
    /// having no price.
    /// </summary>
    public string PriceText => Model.Access?.PriceToman is long p && p > 0
        ? FormatToman(p) + " تومان"
        : "";

    /// <summary>
    /// Arms are tried in order, so a locked entry wins over any UnlockSource. A null Access falls
    /// through to the discard and gives an empty badge.
    /// </summary>
    public string AccessBadgeText => Model.Access switch
    {
        { IsLocked: true } => string.IsNullOrEmpty(PriceText) ? "قفل شده" : $"قفل شده - {PriceText}",
        { UnlockSource: "free" } => "رایگان افزودنی",
        { UnlockSource: "role" } => "دسترسی دارید",
        _ => ""
    };
    public string AccessDescription => Model.Access switch
    {
        { IsLocked: true } => "برای استفاده، این افزودنی را با پروفایل دیگری بخرید.",
        { UnlockSource: "free" } => "در اشتراک شما موجود است.",
        { UnlockSource: "role" } => "در پروفایل دیگری خریداری شده و همچنان در دسترس است.",
        _ => ""
    };
    public bool HasAccessDescription => !string.IsNullOrEmpty(AccessDescription);

    /// <summary>
    /// Formats with invariant grouping, then swaps each ASCII digit for the character at the same
    /// index in the eastern string, and each comma for the Arabic thousands separator. For example,
    /// 1500000 becomes "1,500,000" first and then the same pattern in eastern digits.
    /// </summary>
    static string FormatToman(long value)
    {
        var eastern = "۰۱۲۳۴۵۶۷۸۹";
        var s = value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
            sb.Append(c >= '0' && c <= '9' ? eastern[c - '0'] : c == ',' ? '٬' : c);
        return sb.ToString();
    }

    public ModOperationLocalState OperationState
    {
        get => _operationState;
        set
        {
            if (SetProperty(ref _operationState, value))
            {
                // Paused counts as busy together with the three active stages, while Failed and
                // the default state leave the item free.
                IsBusy = value is ModOperationLocalState.Downloading or ModOperationLocalState.Verifying or ModOperationLocalState.Patching or ModOperationLocalState.Paused;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(ActionLabel));
            }
        }
    }

    public double OperationProgress
    {
        get => _operationProgress;
        set => SetProperty(ref _operationProgress, value);
    }

    public string Status
    {
        get
        {
            // The lock check comes first, then compatibility, then the operation stage, and
            // enabled/installed only matter when no special stage applies.
            if (IsLocked) return IsAwaitingPayment ? "در انتظار تأیید پرداخت" : "قفل";

            if (!Model.IsCompatible) return "ناسازگار";

            return OperationState switch
            {
                ModOperationLocalState.Downloading => "در حال دانلود",
                ModOperationLocalState.Paused => "متوقف شده",
                ModOperationLocalState.Verifying => "در حال بررسی",
                ModOperationLocalState.Patching => "در حال نصب",
                ModOperationLocalState.Failed => "مشکل دار",
                _ when IsEnabled => Model.IsPermanent ? "نصب شده" : "فعال",
                _ when IsInstalled => "غیرفعال",
                _ => "نصب نشده",
            };
        }
    }
    public bool IsPermanentInstalled => Model.IsPermanent && IsEnabled;
    /// <summary>
    /// A locked item can act (to buy) unless a purchase is already running. An unlocked item can
    /// act unless it is permanent and already enabled.
    /// </summary>
    public bool CanAct => IsLocked ? !IsPurchasing : !IsPermanentInstalled;
    public string InstallModeLabel => Model.IsPermanent ? "دائمی" : "موقت";
    public string ActionLabel
    {
        get
        {
            if (IsLocked)
            {
                if (IsPurchasing) return "در حال خرید...";
                if (IsAwaitingPayment) return "در انتظار تأیید";
                return string.IsNullOrEmpty(PriceText) ? "خرید" : $"خرید - {PriceText}";
            }

            if (!Model.IsCompatible) return "ناسازگار";

            // Mirrors Status precedence, but Paused offers resume, Failed offers retry, and the
            // uninstalled default separates permanent from temporary mods.
            return OperationState switch
            {
                ModOperationLocalState.Downloading => "در حال دانلود...",
                ModOperationLocalState.Paused => "ادامه",
                ModOperationLocalState.Verifying => "در حال بررسی...",
                ModOperationLocalState.Patching => "در حال نصب...",
                ModOperationLocalState.Failed => "تلاش دوباره",
                _ when IsEnabled => Model.IsPermanent ? "نصب دائمی" : "غیرفعال‌سازی",
                _ when IsInstalled => "فعال‌سازی",
                _ when Model.IsPermanent => "نصب/فعال‌سازی دائمی",
                _ => "دانلود/فعال‌سازی",
            };
        }
    }
    public string CompatibilityLabel => Model.IsCompatible ? "سازگار" : "ناسازگار";
    public string DisplayDescription => !string.IsNullOrWhiteSpace(Model.FullDescription)
        ? Model.FullDescription
        : Model.Description;
    public string EstimatedRequiredSpace
    {
        get
        {
            // The total is floored at 1 byte so an empty file list still yields a size, and then
            // doubled. Overflow is clamped to long.MaxValue.
            var bytes = Math.Max(1L, Model.Files.Sum(x => x.SizeBytes));
            var required = bytes > (long.MaxValue / 2) ? long.MaxValue : bytes * 2L;
            // For example, 600 MB of files doubles to 1,258,291,200 bytes, which passes the GB
            // threshold and shows as 1.2 GB. A 1-byte floor doubles to 2 bytes and shows as 0 KB.
            if (required >= 1_073_741_824L) return $"فضای موردنیاز: {required / 1_073_741_824d:0.#} GB";
            if (required >= 1_048_576L) return $"فضای موردنیاز: {required / 1_048_576d:0.#} MB";
            return $"فضای موردنیاز: {required / 1024d:0.#} KB";
        }
    }
}
