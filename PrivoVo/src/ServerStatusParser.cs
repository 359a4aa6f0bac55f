/*
 * Turns a JSON server-status document into a one-line Russian status message. It rejects a root
 * that is not an object, an online field that is not a boolean, and a players field that is not a
 * non-negative 32-bit integer.
 */
using System.IO;
using System.Text.Json;

namespace PrivoVo;

internal static class ServerStatusParser
{
    internal static string Parse(byte[] bytes)
    {
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Invalid status object.");

        bool hasOnline = root.TryGetProperty("online", out JsonElement online);
        bool hasPlayers = root.TryGetProperty("players", out JsonElement players);
        int playerCount = 0;
        // Both fields are checked before any message is chosen, so a bad players value fails even
        // when online is false.
        if (hasOnline && online.ValueKind != JsonValueKind.True && online.ValueKind != JsonValueKind.False)
            throw new InvalidDataException("Invalid online state.");
        if (hasPlayers && (players.ValueKind != JsonValueKind.Number ||
            !players.TryGetInt32(out playerCount) || playerCount < 0))
            throw new InvalidDataException("Invalid player count.");

        // Either field may be absent, and online false wins over any count. For example,
        // {"online":true,"players":5} gives the online text with 5, and {} gives the
        // unknown-status text.
        if (hasOnline && !online.GetBoolean()) return "Сервер офлайн";
        if (hasOnline) return hasPlayers ? $"Сервер онлайн | Игроков: {playerCount}" : "Сервер онлайн";
        return hasPlayers ? $"Игроков онлайн: {playerCount}" : "Статус сервера неизвестен";
    }
}
