namespace TallaTia.Libs.Core.Acp;

/// <summary>
/// The answer to an ACP permission request: one selected option, or cancelled.
/// </summary>
public sealed record AcpPermissionDecision
{
    private AcpPermissionDecision(string? selectedOptionId)
    {
        SelectedOptionId = selectedOptionId;
    }

    public static AcpPermissionDecision Cancelled { get; } = new(selectedOptionId: null);

    /// <summary>
    /// Null when the request was cancelled.
    /// </summary>
    public string? SelectedOptionId { get; }

    public bool IsCancelled => SelectedOptionId is null;

    public static AcpPermissionDecision Select(string optionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(optionId);
        return new AcpPermissionDecision(optionId);
    }
}
