using System;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Represents a standalone server lifecycle failure with structured context.
/// </summary>
public sealed class OpenCodeStandaloneServerLifecycleException : InvalidOperationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OpenCodeStandaloneServerLifecycleException"/> class.
    /// </summary>
    /// <param name="result">Structured lifecycle result associated with the failure.</param>
    public OpenCodeStandaloneServerLifecycleException(OpenCodeStandaloneServerLifecycleResult result)
        : this(result, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OpenCodeStandaloneServerLifecycleException"/> class.
    /// </summary>
    /// <param name="result">Structured lifecycle result associated with the failure.</param>
    /// <param name="innerException">Underlying exception that triggered the failure, if any.</param>
    public OpenCodeStandaloneServerLifecycleException(OpenCodeStandaloneServerLifecycleResult result, Exception? innerException)
        : base(result?.ErrorMessage ?? "OpenCode standalone lifecycle failed.", innerException)
    {
        // The base constructor runs before this line and reads result with ?., so a null result
        // reaches this check instead of failing there. Result is therefore never null. The
        // fallback message is used whenever ErrorMessage is null.
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    /// <summary>
    /// Gets the structured lifecycle result associated with the failure.
    /// </summary>
    public OpenCodeStandaloneServerLifecycleResult Result { get; }
}
