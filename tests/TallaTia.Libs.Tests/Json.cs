/*
 * Parses JSON into a standalone JsonElement and wraps it as a CliMessage for tests.
 */
using System.Text.Json;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Tests;

internal static class Json
{
    public static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement.Clone();

    public static CliMessage Message(string type, string json) => new(type, Parse(json));
}
