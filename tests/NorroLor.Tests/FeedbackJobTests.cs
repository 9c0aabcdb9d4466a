/*
 * Exercises FeedbackService end to end against a local feedback server: a successful send,
 * refusals for a missing body and for rate limiting, and queuing to disk while the server is
 * unreachable. The service reads its base URL from a static field, so each case sets it before
 * building the container. The on-disk queue lives in the user's application-data folder, so every
 * case deletes it first. The AppData collection keeps these tests from running in parallel with
 * others that touch the same folder.
 */
using Microsoft.Extensions.DependencyInjection;
using NorroLor.Services;
using NorroLor.Stubs.Servers;

namespace NorroLor.Tests;

/// <summary>Feedback from the free tier: sent, refused, and queued while the server is down.</summary>
[Collection("AppData")]
public class FeedbackJobTests
{
    private static readonly string QueueFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroLor", "feedback_queue.json");

    /// <summary>
    /// Sets the static URL and clears the queue file before resolving the service, so a fresh
    /// service sees neither an old address nor old entries.
    /// </summary>
    private static ServiceProvider Start(string url, out FeedbackService feedback)
    {
        FeedbackService.ServerBaseURL = url;
        File.Delete(QueueFile); // no submissions queued by an earlier run
        var sp = AppLayer.Build();
        feedback = sp.GetRequiredService<FeedbackService>();
        return sp;
    }

    [Fact]
    public async Task Feedback_is_sent()
    {
        using var server = new FeedbackServer();
        using var sp = Start(server.Url, out var feedback);
        feedback.OpenDialog(FeedbackType.Suggestion);

        Assert.True(await feedback.SubmitAsync(feedback.CreateSubmission("Dark tray icon", "Please add one.", attachLogs: false)));

        // A successful submit closes the dialog that OpenDialog showed.
        Assert.True(feedback.LastSuccess);
        Assert.False(feedback.ShowFeedbackDialog);
        var sent = Assert.Single(server.Accepted);
        Assert.Equal(("suggestion", "Dark tray icon", "Please add one."),
            (sent.GetProperty("type").GetString(), sent.GetProperty("subject").GetString(), sent.GetProperty("body").GetString()));
    }

    [Fact]
    public async Task Feedback_is_refused_for_an_empty_body_and_when_sent_too_fast()
    {
        // limitPerWindow: 1 lets one submission through, then refuses the next within the same
        // window.
        using var server = new FeedbackServer(limitPerWindow: 1);
        using var sp = Start(server.Url, out var feedback);

        Assert.False(await feedback.SubmitAsync(feedback.CreateSubmission("Crash", "", attachLogs: false)));
        Assert.Equal("The body field is required.", feedback.LastError);

        Assert.True(await feedback.SubmitAsync(feedback.CreateSubmission("Crash", "On hold.", attachLogs: false)));
        Assert.False(await feedback.SubmitAsync(feedback.CreateSubmission("Crash", "Again.", attachLogs: false)));
        Assert.Equal("Too many submissions. Please try again in 60 minutes.", feedback.LastError);
        // Refused submissions are not queued. Only an unreachable server leads to queuing.
        Assert.False(File.Exists(QueueFile));
    }

    [Fact]
    public async Task Feedback_is_queued_while_the_server_is_down_and_sent_on_retry()
    {
        string downUrl;
        // The server is disposed as soon as its URL is read, so that address has nothing listening
        // and the submit fails to connect.
        using (var stopped = new FeedbackServer()) downUrl = stopped.Url;
        using var sp = Start(downUrl, out var feedback);

        Assert.False(await feedback.SubmitAsync(feedback.CreateSubmission("No audio", "Headset silent.", attachLogs: false)));
        Assert.StartsWith("Could not reach server.", feedback.LastError);

        using var server = new FeedbackServer();
        FeedbackService.ServerBaseURL = server.Url;
        await feedback.RetryQueuedFeedbackAsync();
        // A second retry with an empty queue must send nothing more. Assert.Single below would
        // catch a duplicate send.
        await feedback.RetryQueuedFeedbackAsync(); // the queue is empty now

        Assert.Equal("No audio", Assert.Single(server.Accepted).GetProperty("subject").GetString());
    }
}
