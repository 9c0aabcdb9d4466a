// Stands in for the feedback endpoint of the licensing server (POST /api/license/feedback) that
// FeedbackService posts to: 201 with a new feedback_id for a valid submission, 422 with per-field errors
// when subject or body is missing, 429 with retry_after (seconds) when one machine sends more than its
// limit within the window. Accepted submissions are kept.
using System.Net;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class FeedbackServer : LoopbackServer
{
    private readonly int _limit;
    private readonly TimeSpan _window;
    private readonly List<JsonElement> _accepted = new();
    private readonly Dictionary<string, List<DateTime>> _sentAt = new(); // by machine_id
    private int _nextId = 1;

    public FeedbackServer(int limitPerWindow = 5, TimeSpan? window = null)
    {
        _limit = limitPerWindow;
        _window = window ?? TimeSpan.FromHours(1);
    }

    public List<JsonElement> Accepted { get { lock (_lock) return _accepted.ToList(); } }

    protected override Task HandleAsync(HttpListenerContext ctx)
    {
        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url!.AbsolutePath != "/api/license/feedback")
        {
            Reply(ctx.Response, 404, new { message = "Not found." });
            return Task.CompletedTask;
        }
        var body = ReadJson(ctx.Request);
        var errors = new Dictionary<string, string[]>();
        foreach (var field in new[] { "subject", "body" })
            if (string.IsNullOrWhiteSpace(Str(body, field)))
                errors[field] = new[] { $"The {field} field is required." };
        if (errors.Count > 0)
        {
            Reply(ctx.Response, 422, new { message = "The given data was invalid.", errors });
            return Task.CompletedTask;
        }
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var machine = Str(body, "machine_id") ?? "";
            var times = _sentAt.TryGetValue(machine, out var t) ? t : _sentAt[machine] = new List<DateTime>();
            times.RemoveAll(x => now - x >= _window);
            if (times.Count >= _limit)
            {
                var retryAfter = (int)Math.Ceiling((times[0] + _window - now).TotalSeconds);
                Reply(ctx.Response, 429, new { message = "Too many submissions.", retry_after = retryAfter });
                return Task.CompletedTask;
            }
            times.Add(now);
            _accepted.Add(body!.Value);
            Reply(ctx.Response, 201, new { feedback_id = _nextId++ });
        }
        return Task.CompletedTask;
    }
}
