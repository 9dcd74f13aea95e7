/*
 * Tracks which guide ids each user has seen, read and added per user id.
 */
namespace RenriDex.Core.Contracts;

public interface IGuideSeenService
{
    IReadOnlyCollection<long> GetSeenGuideIds(long userId);
    void MarkGuidesSeen(long userId, IEnumerable<long> guideIds);
}
