/*
 * Wraps a running HttpListener fixture server and its request loop, exposing its base address,
 * password and live request data through delegates passed in at construction. Each query member
 * calls its delegate on every access, so values reflect the loop's current state rather than a
 * copy taken when the handle was built. Disposal cancels the token, stops and closes the listener,
 * then waits for the loop task to finish.
 */
using System.Net;

namespace TallaTia.Libs.Providers.OpenCode;

public sealed class OpenCodeFixtureServerHandle : IAsyncDisposable
{
    private readonly HttpListener _listener;
    private readonly Task _loopTask;
    private readonly CancellationTokenSource _cts;
    private readonly Func<IReadOnlyList<OpenCodeFixtureFormSnapshot>> _formSnapshot;
    private readonly Func<long> _interruptCount;
    private readonly Func<string> _lastPromptBody;
    private readonly Func<long> _modelListingCount;
    private readonly Func<IReadOnlyList<string>> _steerRequestIds;
    private readonly string _startupOutput;
    private readonly object _sync = new();
    /// <summary>
    /// Becomes 1 on the first DisposeAsync call; Interlocked.Exchange makes any repeated or
    /// concurrent call return at once.
    /// </summary>
    private int _disposed;

    internal OpenCodeFixtureServerHandle(
        HttpListener listener,
        Uri baseUri,
        Task loopTask,
        CancellationTokenSource cts,
        string serverPassword,
        string startupOutput,
        Func<IReadOnlyList<OpenCodeFixtureFormSnapshot>> formSnapshot,
        Func<long> interruptCount,
        Func<string> lastPromptBody,
        Func<long> modelListingCount,
        Func<IReadOnlyList<string>> steerRequestIds)
    {
        _listener = listener;
        BaseUri = baseUri;
        _loopTask = loopTask;
        _cts = cts;
        ServerPassword = serverPassword;
        _startupOutput = startupOutput;
        _formSnapshot = formSnapshot;
        _interruptCount = interruptCount;
        _lastPromptBody = lastPromptBody;
        _modelListingCount = modelListingCount;
        _steerRequestIds = steerRequestIds;
    }

    public Uri BaseUri { get; }

    public string ServerPassword { get; }

    /// <summary>
    /// Always null, because this handle tracks no separate process.
    /// </summary>
    public int? ProcessId => null;

    /// <summary>
    /// Runs the stored startup output and the server password through OpenCodeSecretRedactor on
    /// every read.
    /// </summary>
    public string CapturedOutput => OpenCodeSecretRedactor.Redact(_startupOutput, ServerPassword);

    public IReadOnlyList<OpenCodeFixtureFormSnapshot> GetForms() => _formSnapshot();

    public long InterruptRequestCount => _interruptCount();

    public string LastPromptBody => _lastPromptBody();

    public IReadOnlyList<string> SteerRequestIds => _steerRequestIds();

    public long ModelListingRequestCount => _modelListingCount();

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Cancelling the token and stopping the listener ends the loop, so the await below can
        // complete.
        lock (_sync)
        {
            _cts.Cancel();
            _listener.Stop();
            _listener.Close();
        }

        try
        {
            // Any exception the loop ends with is swallowed here, so disposal itself does not
            // throw.
            await _loopTask;
        }
        catch
        {
            // Listener shutdown is best-effort for the fixture process.
        }
        finally
        {
            // The token source is disposed only after the loop task has ended, whether it
            // completed or threw, so the loop never sees a disposed source.
            _cts.Dispose();
        }
    }
}
