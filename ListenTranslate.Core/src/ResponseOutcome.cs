/*
 * Classifies response.done messages. Status reads response.status from response.done messages
 * only, and IsInterrupted treats cancelled, canceled, incomplete or failed as interrupted. Affects
 * ties such an interruption to one item.
 */
using System.Text.Json;

namespace ListenTranslate.Core;

// Decides whether a realtime response was interrupted and which item it affects.
public static class ResponseOutcome
{
    public static string? Status(JsonElement message)
    {
        if (JsonFields.String(message, "type") != "response.done") return null;
        // Every other message type has a null status, so it never counts as interrupted.
        return JsonFields.String(JsonFields.Child(message, "response"), "status");
    }

    public static bool IsInterrupted(JsonElement message)
    {
        return Status(message) is "cancelled" or "canceled" or "incomplete" or "failed";
    }

    // An interrupted response.done matches either by its response id or by an
    // output item whose own id is the source item.
    public static bool Affects(string itemId, string? responseId, JsonElement message)
    {
        if (!IsInterrupted(message)) return false;
        var response = JsonFields.Child(message, "response");
        if (responseId != null && JsonFields.String(response, "id") == responseId) return true;
        var output = JsonFields.Child(response, "output");
        // Output that is missing or is not an array never matches.
        return output.ValueKind == JsonValueKind.Array && output.EnumerateArray().Any(item => JsonFields.String(item, "id") == itemId);
    }
}
