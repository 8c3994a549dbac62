using System;
using System.Collections.Generic;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Configures how an OpenCode standalone server process should be started, monitored, and stopped.
/// </summary>
public sealed record OpenCodeStandaloneServerOptions
{
    /// <summary>
    /// Gets the executable path used to invoke OpenCode.
    /// </summary>
    public string ExecutablePath { get; init; } = "opencode";

    /// <summary>
    /// Gets the base URL that the managed server should expose or that clients should target.
    /// </summary>
    public string BaseUrl { get; init; } = "http://127.0.0.1:9000";

    /// <summary>
    /// Gets the working directory for standalone server execution.
    /// </summary>
    public string WorkingDirectory { get; init; } = Environment.CurrentDirectory;

    /// <summary>
    /// Gets an optional workspace value forwarded to OpenCode.
    /// </summary>
    public string? Workspace { get; init; }

    /// <summary>
    /// Gets the maximum time to wait for the server health endpoint to become reachable.
    /// </summary>
    public TimeSpan? StartupTimeout { get; init; }

    /// <summary>
    /// Gets the request timeout used by the OpenCode client once the server is available.
    /// </summary>
    public TimeSpan? RequestTimeout { get; init; }

    /// <summary>
    /// Gets the optional password that protects the standalone server HTTP surface.
    /// </summary>
    public string? ServerPassword { get; init; }

    /// <summary>
    /// Gets extra environment variables applied to the managed server process.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets extra environment variables applied only to the discovered OpenCode runtime.
    /// </summary>
    public IReadOnlyDictionary<string, string> RunEnvironmentVariables { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets an optional idle timeout for server-owned session execution.
    /// </summary>
    public TimeSpan? SessionIdleTimeout { get; init; }

    /// <summary>
    /// Gets extra CLI arguments appended after the standard <c>serve</c> arguments.
    /// </summary>
    public IReadOnlyList<string> ExtraArguments { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Returns a summary of the options with the server password redacted.
    /// </summary>
    public override string ToString()
    {
        // An empty password prints as "null" too, so the text never shows whether a password was
        // set to an empty string or left unset.
        var password = string.IsNullOrEmpty(ServerPassword) ? "null" : "<redacted>";
        // This replaces the record's generated ToString, which would print every property
        // including ServerPassword. Only these five fields appear, so the timeouts, both
        // environment dictionaries and ExtraArguments are never printed. The doubled braces
        // produce literal braces in the output.
        return $"OpenCodeStandaloneServerOptions {{ ExecutablePath = {ExecutablePath}, BaseUrl = {BaseUrl}, WorkingDirectory = {WorkingDirectory}, Workspace = {Workspace}, ServerPassword = {password} }}";
    }
}
