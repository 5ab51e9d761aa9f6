namespace TorvaLin.Agent;

/// <summary>Карточка мастера (запрошенная агентом), для показа в боте.</summary>
public sealed record TechCard(
    string Username,
    string Name,
    string Status,
    double? Rating,
    int Ratings,
    int Sessions,
    string City,
    IReadOnlyList<string> Badges,
    byte[]? Photo,
    string ProfileUrl)
{
    /// <summary>Есть ли осмысленное имя (иначе Name = @username).</summary>
    public bool HasName => Name != "@" + Username;
}

/// <summary>Итог запроса карточки в хабе.</summary>
public sealed record TechCardResult(
    TechCard? Card,
    bool NotFound,
    string? Message,
    UpdateInfo? Update = null);
