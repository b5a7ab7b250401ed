/*
 * Slows down repeated failed logins for each key, where a key stands for a login name and address.
 * The caller awaits DelayAsync before checking a password. It then calls RegisterFailure or
 * RegisterSuccess. The counts sit in one shared concurrent dictionary, so the class must be used
 * as a single instance.
 */
using System.Collections.Concurrent;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Bremst wiederholte Fehlanmeldungen je Anmeldename und Adresse: jede Fehlanmeldung verlängert die
/// Wartezeit vor dem nächsten Versuch; eine erfolgreiche Anmeldung setzt sie zurück.
/// </summary>
public sealed class LoginThrottle
{
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan Forget = TimeSpan.FromMinutes(15);

    private readonly ConcurrentDictionary<string, (int Failures, DateTime LastFailure)> _failures = new();

    public Task DelayAsync(string key, CancellationToken cancellationToken)
    {
        // More than 15 minutes after the last failure there is no delay, but the entry stays until
        // a success, so the next failure adds to the old count.
        if (!_failures.TryGetValue(key, out var entry) || DateTime.UtcNow - entry.LastFailure > Forget)
        {
            return Task.CompletedTask;
        }

        // Delay is 500 ms per failure, capped at 8 s: 3 failures wait 1.5 s, and 16 or more wait 8
        // s.
        var delay = TimeSpan.FromTicks(Math.Min(Step.Ticks * entry.Failures, MaxDelay.Ticks));
        return Task.Delay(delay, cancellationToken);
    }

    public void RegisterFailure(string key)
    {
        _failures.AddOrUpdate(key, _ => (1, DateTime.UtcNow), (_, entry) => (entry.Failures + 1, DateTime.UtcNow));
    }

    public void RegisterSuccess(string key)
    {
        _failures.TryRemove(key, out _);
    }
}
