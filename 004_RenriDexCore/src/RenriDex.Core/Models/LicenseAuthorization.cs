namespace RenriDex.Core.Models;

/// <summary>The server's verdict on a file download the licence does not cover.</summary>
public sealed record LicenseAuthorizationResult(bool IsAllowed, string? Reason = null, string? Message = null);

public sealed class LicenseAuthorizationException(LicenseAuthorizationResult result)
    : Exception(result.Message ?? "مجوز این محصول اجازهٔ این دانلود را نمی‌دهد.")
{
    public LicenseAuthorizationResult Result { get; } = result;
}
