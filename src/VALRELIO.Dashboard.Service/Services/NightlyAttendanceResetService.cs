/*
 * Runs the attendance reset 30 seconds after startup and then each night at 00:05 local time. Each
 * run gets its own DI scope, because the reset service is scoped and this service lives for the
 * whole process. Stopping the host ends the wait without an error.
 */
namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Zeitgeber für den nächtlichen Anwesenheits-Reset: kurz nach dem Start und danach jede Nacht nach
/// Mitternacht archiviert <see cref="IAttendanceService.PerformNightlyResetAsync"/> die Vortage.
/// </summary>
public sealed class NightlyAttendanceResetService : BackgroundService
{
    private static readonly TimeSpan RunAfterMidnight = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<NightlyAttendanceResetService> _logger;

    public NightlyAttendanceResetService(IServiceScopeFactory scopeFactory, ILogger<NightlyAttendanceResetService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunResetAsync(stoppingToken);
                // The next run is always 00:05 of the next calendar day: a run finishing at 14:00
                // waits about 10 hours, and one finishing at 23:58 waits 7 minutes.
                var next = DateTime.Today.AddDays(1) + RunAfterMidnight;
                await Task.Delay(next - DateTime.Now, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Ein Durchlauf des Resets in einem eigenen Scope.</summary>
    public async Task RunResetAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Nächtlicher Anwesenheits-Reset startet.");
        // Disposing the scope after each run releases the scoped services the reset used.
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IAttendanceService>().PerformNightlyResetAsync(cancellationToken);
    }
}
