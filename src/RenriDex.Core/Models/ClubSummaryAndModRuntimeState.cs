using System.Text.Json;

namespace RenriDex.Core.Models;

/// <summary>
/// Сведения о клубе пользователя и его VIP-клубе в лаунчере
/// </summary>
/// <param name="Points">Количество клубных монет пользователя</param>
/// <param name="LevelTitle">Название текущего уровня в клубе</param>
/// <param name="LevelBadge">Изображение или символ уровня</param>
/// <param name="LevelColorKey">Ключ цвета уровня</param>
/// <param name="LevelNumber">Номер текущего уровня</param>
/// <param name="LevelCount">Количество уровней</param>
/// <param name="Xp">Опыт в клубе</param>
/// <param name="NextLevelTitle">Название следующего уровня</param>
/// <param name="XpToNextLevel">Опыт до следующего уровня</param>
/// <param name="ProgressPercent">Прогресс до следующего уровня в процентах</param>
/// <param name="RankPosition">Место в рейтинге лояльности</param>
/// <param name="Members">Членов в клубе</param>
/// <param name="IsVip">Есть ли активный VIP-статус</param>
/// <param name="VipExpiresAt">Дата окончания VIP-статуса</param>
/// <param name="VipDaysLeft">Дней до окончания VIP-статуса</param>
/// <param name="VipPointsBonusPercent">Бонус клубных монет у VIP-клуба в процентах</param>
/// <param name="VipPageUrl">Ссылка на страницу VIP-клуба</param>
/// <param name="ClubUrl">Ссылка на клуб</param>
public sealed record LauncherClubSummary(
    long Points,
    string LevelTitle,
    string LevelBadge,
    string LevelColorKey,
    int LevelNumber,
    int LevelCount,
    long Xp,
    string NextLevelTitle,
    long XpToNextLevel,
    int ProgressPercent,
    int? RankPosition,
    int Members,
    bool IsVip,
    DateTimeOffset? VipExpiresAt,
    int VipDaysLeft,
    int VipPointsBonusPercent,
    string VipPageUrl,
    string ClubUrl);

/// <summary>
/// Состояние мода в очереди/установке лаунчера
/// </summary>
/// <param name="QueueId">Идентификатор очереди</param>
/// <param name="ProductId">Идентификатор товара</param>
/// <param name="AccessId">Идентификатор доступа пользователя</param>
/// <param name="ModId">Идентификатор мода</param>
/// <param name="ProductTitle">Название товара</param>
/// <param name="ModTitle">Название мода</param>
/// <param name="Version">Версия мода</param>
/// <param name="State">Текущее состояние мода</param>
/// <param name="DownloadedBytes">Загружено байт</param>
/// <param name="TotalBytes">Общий размер в байтах</param>
/// <param name="CurrentFile">Текущий файл</param>
/// <param name="BytesPerSecond">Скорость загрузки</param>
/// <param name="Error">Текст ошибки (если есть)</param>
/// <param name="UpdatedAt">Когда обновлено</param>
public sealed record ModRuntimeState(
    long QueueId,
    long ProductId,
    long AccessId,
    long ModId,
    string ProductTitle,
    string ModTitle,
    string Version,
    ModOperationLocalState State,
    long DownloadedBytes,
    long TotalBytes,
    string CurrentFile,
    double BytesPerSecond,
    string Error,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Включить после установки (null = оставить текущее)
    /// </summary>
    public bool? EnableAfterInstall { get; init; }
}
