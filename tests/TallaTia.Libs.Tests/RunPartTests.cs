/*
 * Runs every provider's run-steering handle through one shared scenario, then checks the Copilot,
 * Omp and Codebuddy trackers. These trackers match sent steer texts against the user messages
 * echoed back to decide whether each steer was Consumed or NotConsumed. Outcomes raised through
 * OutcomeObserved are appended in order to _observed, which the assertions compare as a whole. The
 * last test checks that the standalone OpenCode server options redact the password in ToString.
 */
using TallaTia.Libs.Core.Acp;
using TallaTia.Libs.Providers.ClaudeCode;
using TallaTia.Libs.Providers.Codebuddy;
using TallaTia.Libs.Providers.Codex;
using TallaTia.Libs.Providers.Copilot;
using TallaTia.Libs.Providers.Omp;
using TallaTia.Libs.Providers.OpenCode;
using TallaTia.Libs.Providers.Pi;

namespace TallaTia.Libs.Tests;

public sealed class RunPartTests
{
    /// <summary>
    /// xUnit builds a new test class instance per test, so each test starts with an empty list.
    /// </summary>
    private readonly List<(string SteerId, string Outcome)> _observed = [];

    [Fact]
    public Task ClaudeRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new ClaudeRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        // Claude's sink takes a nullable text, so the lambda adapts it to AssertSteering's shape.
        // Claude's Report takes a resolution record instead of an id and outcome.
        return AssertSteering(steering.SteerAsync, sink => steering.Attach((id, text, token) => sink(id, text!, token)),
            steering.Detach, () => steering.Report(new ClaudeSteerResolution("s1", ClaudeSteerOutcome.NotConsumed)), blankTextIsAnswered: false);
    }

    [Fact]
    public Task CodebuddyRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new CodebuddyRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        return AssertSteering(steering.SteerAsync, steering.Attach, steering.Detach,
            () => steering.Report("s1", CodebuddySteerOutcome.NotConsumed), blankTextIsAnswered: true);
    }

    [Fact]
    public Task CodexRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new CodexRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        return AssertSteering(steering.SteerAsync, steering.Attach, steering.Detach,
            () => steering.Report("s1", CodexSteerOutcome.NotConsumed), blankTextIsAnswered: false);
    }

    [Fact]
    public Task CopilotRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new CopilotRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        return AssertSteering(steering.SteerAsync, steering.Attach, steering.Detach,
            () => steering.Report("s1", CopilotSteerOutcome.NotConsumed), blankTextIsAnswered: false);
    }

    [Fact]
    public Task OpenCodeRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new OpenCodeRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        return AssertSteering(steering.SteerAsync, steering.Attach, steering.Detach,
            () => steering.Report("s1", OpenCodeSteerOutcome.NotConsumed), blankTextIsAnswered: false);
    }

    [Fact]
    public Task OmpRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new OmpRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        return AssertSteering(steering.SteerAsync, steering.Attach, steering.Detach,
            () => steering.Report("s1", OmpSteerOutcome.NotConsumed), blankTextIsAnswered: true);
    }

    [Fact]
    public Task PiRunSteeringForwardsToItsSinkWhileAttached()
    {
        var steering = new PiRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        return AssertSteering(steering.SteerAsync, steering.Attach, steering.Detach,
            () => steering.Report("s1", PiSteerOutcome.NotConsumed), blankTextIsAnswered: true);
    }

    [Fact]
    public async Task CopilotSteerTurnReportsEchoedSteersConsumedAndTheRestNotConsumed()
    {
        var handle = new CopilotRunSteering();
        handle.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        var turn = new CopilotSteerTurn(handle, TimeSpan.FromMinutes(5));
        // Before Start, steering is refused.
        Assert.Equal(CopilotSteerResult.NotSteerable, await turn.SteerAsync("s0", "early", default));
        await turn.Start((_, _) => Task.CompletedTask, () => Task.CompletedTask);

        Assert.Equal(CopilotSteerResult.Sent, await turn.SteerAsync("s1", "go", default));
        Assert.Equal(CopilotSteerResult.Sent, await turn.SteerAsync("s2", "wait", default));
        // A second steer reusing id s2 is refused even though the turn is open.
        Assert.Equal(CopilotSteerResult.NotSteerable, await turn.SteerAsync("s2", "again", default));
        // The echo "go" matches s1, which is reported Consumed. Close then reports the unmatched
        // s2 as NotConsumed, and any later steer is refused.
        turn.ObserveUserMessage("go");
        turn.Close();

        Assert.Equal([("s1", "Consumed"), ("s2", "NotConsumed")], _observed);
        Assert.Equal(CopilotSteerResult.NotSteerable, await turn.SteerAsync("s3", "late", default));
    }

    [Fact]
    public async Task CopilotSteerTurnReportsATimedOutSteerOnceEvenWhenItIsEchoedLate()
    {
        var handle = new CopilotRunSteering();
        var timedOut = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        handle.OutcomeObserved += (_, e) =>
        {
            _observed.Add((e.SteerId, e.Outcome.ToString()));
            timedOut.TrySetResult();
        };
        // With a 10 ms window, s1 times out and is reported NotConsumed. The echo arriving
        // afterwards must not add a second, Consumed report.
        var turn = new CopilotSteerTurn(handle, TimeSpan.FromMilliseconds(10));
        await turn.Start((_, _) => Task.CompletedTask, () => Task.CompletedTask);

        await turn.SteerAsync("s1", "go", default);
        await timedOut.Task.WaitAsync(TimeSpan.FromSeconds(10));
        turn.ObserveUserMessage("go");
        turn.Close();

        Assert.Equal([("s1", "NotConsumed")], _observed);
    }

    [Fact]
    public async Task OmpSteerTrackerReportsConsumedWhenReplyAndEchoMeetInEitherOrder()
    {
        var steering = new OmpRunSteering();
        steering.OutcomeObserved += (_, e) => _observed.Add((e.SteerId, e.Outcome.ToString()));
        var tracker = new OmpSteerTracker(steering);
        // Registration only works after TryOpen.
        Assert.False(tracker.TryRegister("s0", "early", out _));
        Assert.True(tracker.TryOpen());

        Assert.True(tracker.TryRegister("s1", "go", out var replyFirst));
        Assert.True(tracker.TryRegister("s2", "go", out var echoFirst));
        Assert.True(tracker.TryRegister("s3", "never echoed", out var accepted));
        Assert.True(tracker.TryRegister("s4", "refused", out var refused));
        Assert.True(tracker.TryRegister("s5", "unanswered", out var unanswered));
        // A reused steer id is refused.
        Assert.False(tracker.TryRegister("s1", "again", out _));
        // For s1 the accepting reply arrives before its echo, and s1 is Consumed once both are in.
        tracker.OnReply(new OmpSteerReply(replyFirst!.RequestId, true));
        tracker.OnSteeringMessage("go");
        Assert.Equal([("s1", "Consumed")], _observed);
        // For s2 the echo arrives first, and s2 becomes Consumed only when its accepting reply
        // follows.
        tracker.OnSteeringMessage("go");
        tracker.OnReply(new OmpSteerReply(echoFirst!.RequestId, true));
        tracker.OnReply(new OmpSteerReply(accepted!.RequestId, true));
        // The refused s4 and the never-answered s5 resolve their Reply tasks to NotSteerable and
        // raise no outcome. The accepted but never echoed s3 is reported NotConsumed at Finish.
        tracker.OnReply(new OmpSteerReply(refused!.RequestId, false));
        tracker.CloseWindow();
        // After CloseWindow, new steers are refused.
        Assert.False(tracker.TryRegister("s6", "late", out _));
        tracker.Finish();

        Assert.Equal([("s1", "Consumed"), ("s2", "Consumed"), ("s3", "NotConsumed")], _observed);
        Assert.Equal(
            [OmpSteerResult.Sent, OmpSteerResult.Sent, OmpSteerResult.Sent, OmpSteerResult.NotSteerable, OmpSteerResult.NotSteerable],
            await Task.WhenAll(replyFirst.Reply.Task, echoFirst.Reply.Task, accepted.Reply.Task, refused.Reply.Task, unanswered!.Reply.Task));
    }

    [Fact]
    public async Task CodebuddySteerTrackerReportsEachAcceptedSteerAtFinish()
    {
        CodebuddySteerTracker? tracker = null;
        // The fake send callback can deliver the echo before its own acknowledgment returns; the
        // notification's messageId meta names the steer id s1. For "refused" it returns steered as
        // the string "true", which must count as not steered.
        tracker = new CodebuddySteerTracker((_, text, _) =>
        {
            // The echo may come ahead of the acknowledgment.
            if (text == "go")
            {
                Assert.True(tracker!.Observe(new AcpNotification("session/update", Json.Parse("""
                    {"update":{"sessionUpdate":"user_message_chunk","_meta":{"codebuddy.ai/messageId":"s1"}}}
                    """))));
            }

            return Task.FromResult(Json.Parse(text == "refused" ? """{"steered":"true"}""" : """{"steered":true}"""));
        }, TimeSpan.FromMinutes(5));

        Assert.Equal(CodebuddySteerResult.Sent, await tracker.SteerAsync("s1", "go"));
        Assert.Equal(CodebuddySteerResult.Sent, await tracker.SteerAsync("s2", "never echoed"));
        Assert.Equal(CodebuddySteerResult.NotSteerable, await tracker.SteerAsync("s3", "refused"));
        Assert.Equal(CodebuddySteerResult.NotSteerable, await tracker.SteerAsync("s1", "again"));
        tracker.CloseWindow();
        Assert.Equal(CodebuddySteerResult.NotSteerable, await tracker.SteerAsync("s4", "late"));

        // Finish returns the outcomes rather than raising events: s2 was accepted but never
        // echoed, and the refused s3 is left out.
        Assert.Equal([("s1", CodebuddySteerOutcome.Consumed), ("s2", CodebuddySteerOutcome.NotConsumed)], tracker.Finish());
    }

    [Fact]
    public void OpenCodeStandaloneServerOptionsNeverPrintThePassword()
    {
        var text = new OpenCodeStandaloneServerOptions { ServerPassword = "hunter2-secret" }.ToString();

        Assert.DoesNotContain("hunter2-secret", text);
        Assert.Contains("ServerPassword = <redacted>", text);
    }

    /// <summary>
    /// Steers with nothing attached, then through a sink that answers Sent, then after Detach, and
    /// checks that the reported outcome reaches OutcomeObserved.
    /// </summary>
    private async Task AssertSteering<TResult>(
        Func<string, string, CancellationToken, Task<TResult>> steer,
        Action<Func<string, string, CancellationToken, Task<TResult>>> attach,
        Action detach,
        Action reportNotConsumed,
        bool blankTextIsAnswered)
        where TResult : struct, Enum
    {
        // The enum members are looked up by name, so every provider's result enum must have
        // members named Sent and NotSteerable.
        var sent = Enum.Parse<TResult>("Sent");
        var notSteerable = Enum.Parse<TResult>("NotSteerable");
        var delivered = new List<string>();

        Assert.Equal(notSteerable, await steer("s1", "go", default));
        // A blank steer id throws whether or not a sink is attached.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => steer(" ", "go", default));
        attach((id, text, _) =>
        {
            delivered.Add($"{id}:{text}");
            return Task.FromResult(sent);
        });
        Assert.Equal(sent, await steer("s1", "go", default));
        // Providers differ on blank text: some answer NotSteerable, others throw
        // ArgumentException, and in neither case does the sink receive it.
        if (blankTextIsAnswered)
        {
            Assert.Equal(notSteerable, await steer("s2", " ", default));
        }
        else
        {
            await Assert.ThrowsAnyAsync<ArgumentException>(() => steer("s2", " ", default));
        }

        detach();
        // After Detach, s3 is refused without reaching the sink, which leaves "s1:go" as the only
        // delivery.
        Assert.Equal(notSteerable, await steer("s3", "go", default));
        reportNotConsumed();

        Assert.Equal(["s1:go"], delivered);
        // The only event comes from reportNotConsumed; steering through the sink raised none of
        // its own.
        Assert.Equal([("s1", "NotConsumed")], _observed);
    }
}
