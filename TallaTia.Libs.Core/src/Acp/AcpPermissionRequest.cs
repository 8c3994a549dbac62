using System.Text.Json;

namespace TallaTia.Libs.Core.Acp;

/// <summary>
/// One option of an ACP permission request: the id to answer with and its display name.
/// </summary>
public sealed record AcpPermissionOption(string OptionId, string Name);

/// <summary>
/// The params of an ACP <c>session/request_permission</c> request.
/// </summary>
public sealed record AcpPermissionRequest(
    string? ToolCallId,
    IReadOnlyList<AcpPermissionOption> Options,
    JsonElement Parameters)
{
    /// <summary>
    /// Reads <c>toolCall.toolCallId</c> and <c>options</c>; an option without a string
    /// <c>optionId</c> cannot be chosen and is left out. The params are kept whole.
    /// </summary>
    public static AcpPermissionRequest FromParameters(JsonElement parameters)
    {
        var options = new List<AcpPermissionOption>();
        if (ReadProperty(parameters, "options") is { ValueKind: JsonValueKind.Array } rawOptions)
        {
            foreach (var option in rawOptions.EnumerateArray())
            {
                if (ReadString(option, "optionId") is { } optionId)
                {
                    options.Add(new AcpPermissionOption(optionId, ReadString(option, "name") ?? string.Empty));
                }
            }
        }

        return new AcpPermissionRequest(
            ReadString(ReadProperty(parameters, "toolCall"), "toolCallId"),
            options,
            parameters.Clone());
    }

    private static JsonElement ReadProperty(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value)
            ? value
            : default;

    private static string? ReadString(JsonElement element, string propertyName) =>
        ReadProperty(element, propertyName) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
}
