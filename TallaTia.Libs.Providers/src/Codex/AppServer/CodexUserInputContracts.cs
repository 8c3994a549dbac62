namespace TallaTia.Libs.Providers.Codex.AppServer;

/// <summary>
/// Delegate for handling user input when Codex requests clarification or interactive input.
/// </summary>
/// <param name="request">The user question request from Codex.</param>
/// <param name="cancellationToken">Cancellation token for the operation.</param>
/// <returns>A task that resolves to the user's response.</returns>
public delegate Task<CodexUserQuestionResponse> CodexUserInputHandler(
    CodexUserQuestionRequest request,
    CancellationToken cancellationToken);
