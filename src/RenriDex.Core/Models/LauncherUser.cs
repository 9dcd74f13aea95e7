/*
 * Immutable record of a launcher user's numeric id, names and contact details.
 */
namespace RenriDex.Core.Models;

public sealed record LauncherUser(
    long Id,
    string DisplayName,
    string FirstName,
    string LastName,
    string Email,
    string Mobile);
