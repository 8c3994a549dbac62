/*
 * Declares thread item records, each passing its Id and a fixed type string to the ThreadItem
 * base, so the discriminator cannot differ from the record type.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyneVio.CodexSharpSDK.Models;

/// <summary>
/// Arguments stays an untyped JsonNode; Result and Error are both nullable.
/// </summary>
public sealed record McpToolCallItem(
    string Id,
    string Server,
    string Tool,
    JsonNode Arguments,
    McpToolCallResult? Result,
    McpToolCallError? Error,
    McpToolCallStatus Status) : ThreadItem(Id, "mcp_tool_call");

public sealed record CollabToolCallItem(
    string Id,
    CollabTool Tool,
    string SenderThreadId,
    IReadOnlyList<string> ReceiverThreadIds,
    string Prompt,
    IReadOnlyDictionary<string, CollabAgentState> AgentsStates,
    CollabToolCallStatus Status) : ThreadItem(Id, "collab_tool_call");

public sealed record WebSearchItem(
    string Id,
    string Query) : ThreadItem(Id, "web_search");

public sealed record TodoListItem(
    string Id,
    IReadOnlyList<TodoItem> Items) : ThreadItem(Id, "todo_list");

public sealed record ErrorItem(string Id, string Message) : ThreadItem(Id, "error");

/// <summary>
/// The only record whose type string comes from a parameter; Raw keeps the unparsed JSON element.
/// </summary>
public sealed record UnknownThreadItem(string Id, string ItemType, JsonElement Raw) : ThreadItem(Id, ItemType);
