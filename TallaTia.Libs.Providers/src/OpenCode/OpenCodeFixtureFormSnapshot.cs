/*
 * Immutable record of six string fields, compared by value, never validated.
 */
namespace TallaTia.Libs.Providers.OpenCode;

public sealed record OpenCodeFixtureFormSnapshot(
    string Id,
    string SessionId,
    string Kind,
    string State,
    string Message,
    string AnswerJson);
