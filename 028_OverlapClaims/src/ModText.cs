/*
 * Resolves user-facing text by key. A translation from the game's language system wins, then a
 * built-in Russian table, and finally the key itself, so a lookup never returns nothing. Callers
 * pass one of the key constants and optional format arguments.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Config;

namespace OverlapClaims;

internal static class ModText
{
    /// <summary>
    /// Each constant is both the lookup key for the language system and the key into the fallback
    /// table below.
    /// </summary>
    public const string PlayerOnly = "overlapclaims.player-only";
    public const string OwnerRequired = "overlapclaims.changeowner.owner-required";
    public const string ServerApiUnavailable = "overlapclaims.server-api-unavailable";
    public const string ClaimsUnavailable = "overlapclaims.claims-unavailable";
    public const string LoadParentFirst = "overlapclaims.changeowner.load-parent-first";
    public const string SubclaimsNotAllowed = "overlapclaims.changeowner.subclaims-not-allowed";
    public const string NewOwnerMustBeOnline = "overlapclaims.changeowner.new-owner-must-be-online";
    public const string ReadyToSave = "overlapclaims.changeowner.ready-to-save";
    public const string PrepareError = "overlapclaims.changeowner.prepare-error";
    public const string LimitExceeded = "overlapclaims.changeowner.limit-exceeded";
    public const string DeleteBlockedBySubclaims = "overlapclaims.delete.blocked-by-subclaims";
    public const string LandInfoOwner = "overlapclaims.landinfo.owner";
    public const string LandInfoPlayers = "overlapclaims.landinfo.players";
    public const string LandInfoGroups = "overlapclaims.landinfo.groups";
    public const string CommonNone = "overlapclaims.common.none";
    public const string CommonUnknown = "overlapclaims.common.unknown";
    public const string ClaimFallback = "overlapclaims.landinfo.claim-fallback";
    public const string ChangeOwnerCommandDescription = "overlapclaims.changeowner.command-description";

    /// <summary>
    /// Fallback templates used when no translation is loaded; ordinal comparison means keys must
    /// match exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FallbackRu = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [PlayerOnly] = "Команда доступна только игроку.",
        [OwnerRequired] = "Укажите ник нового владельца.",
        [ServerApiUnavailable] = "Серверный API недоступен.",
        [ClaimsUnavailable] = "Не удалось получить список приватов.",
        [LoadParentFirst] = "Сначала загрузите родительский приват через /land claim load.",
        [SubclaimsNotAllowed] = "Передача прав на дочерние приваты не допускается.",
        [NewOwnerMustBeOnline] = "Новый владелец не найден. Он должен быть в сети.",
        [ReadyToSave] = "Приват готов к передаче новому владельцу. Выполните /land claim save, чтобы завершить передачу.",
        [PrepareError] = "Ошибка подготовки передачи прав на приват.",
        [LimitExceeded] = "Игрок не может стать владельцем привата из-за превышения ограничений на приваты.",
        [DeleteBlockedBySubclaims] = "Удаление привата, в котором есть дочерние приваты, невозможно!",
        [LandInfoOwner] = "Владелец",
        [LandInfoPlayers] = "Игроки",
        [LandInfoGroups] = "Группы",
        [CommonNone] = "Нет",
        [CommonUnknown] = "Неизвестно",
        [ClaimFallback] = "Приват #{0}",
        [ChangeOwnerCommandDescription] = "Подготовить передачу загруженного родительского привата новому владельцу"
    };

    public static string Get(string key, params object[] args)
    {
        // This is a three-step lookup. A key absent from both sources comes back as the key string
        // itself, e.g. Get("x.y") yields "x.y".
        var template = TryGetLocalizedTemplate(key) ?? (FallbackRu.TryGetValue(key, out var fallback) ? fallback : key);
        // Formatting runs only when arguments are given. With none, the claim fallback template
        // keeps its {0} placeholder literally; with argument 7, the placeholder becomes 7.
        return args != null && args.Length > 0 ? string.Format(template, args) : template;
    }

    private static string? TryGetLocalizedTemplate(string key)
    {
        try
        {
            var localized = Lang.Get(key);
            // Lang.Get returns the key unchanged when no translation exists, so that echo becomes
            // null and the fallback table answers instead.
            return string.Equals(localized, key, StringComparison.Ordinal) ? null : localized;
        }
        catch
        {
            // Any exception from the language system also falls through to the fallback table.
            return null;
        }
    }
}
