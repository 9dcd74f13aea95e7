/*
 * Stores a chosen avatar id per user id; the id may be null.
 */
namespace RenriDex.Core.Contracts;

public interface IAvatarPreferenceService
{
    string? GetSelectedAvatarId(long userId);

    void SetSelectedAvatarId(long userId, string? avatarId);
}
