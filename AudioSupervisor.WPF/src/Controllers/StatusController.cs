/*
 * Reports system status from the database by counting sources by their Enabled flag, counting
 * events in the last 24 hours and the last 5 minutes, and finding the newest event. These figures
 * are folded into a StatusDto with an overall health label. The separate health route touches
 * nothing and only shows that the process answers HTTP. Neither route checks authorization.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AudioSupervisor.Core.Data;
using AudioSupervisor.Core.DTOs;

namespace AudioSupervisor.WPF.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class StatusController : ControllerBase
    {
        /// <summary>
        /// Because the field is static, it is set once per process, no later than first use of the
        /// type. StartedAt therefore stays fixed across requests even though a new controller
        /// instance serves each one.
        /// </summary>
        private static readonly DateTime _startTime = DateTime.UtcNow;
        private readonly ILogger<StatusController> _logger;
        private readonly AudioSupervisorDbContext _context;

        public StatusController(ILogger<StatusController> logger, AudioSupervisorDbContext context)
        {
            _logger = logger;
            _context = context;
        }

        /// <summary>
        /// Get current system status
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(StatusDto), 200)]
        public async Task<ActionResult<StatusDto>> GetStatus()
        {
            var totalSources = await _context.Sources.CountAsync();
            var enabledSources = await _context.Sources.CountAsync(s => s.Enabled);
            // Active and down are derived from the Enabled flag, not from live monitoring. For
            // example, 10 sources with 7 enabled report 7 active and 3 down.
            var disabledSources = totalSources - enabledSources;

            // Count recent events (last 24 hours)
            var since = DateTime.UtcNow.AddHours(-24);
            // Both time windows compare against UtcNow, so they only line up if Timestamp is
            // stored in UTC.
            var recentEvents = await _context.Events.CountAsync(e => e.Timestamp >= since);

            // Get last event
            var lastEvent = await _context.Events
                .OrderByDescending(e => e.Timestamp)
                .FirstOrDefaultAsync();

            // Check for critical issues (errors in last 5 minutes)
            var criticalSince = DateTime.UtcNow.AddMinutes(-5);
            // Counts Error-kind and Critical-level events in the last 5 minutes. Example: 6 gives
            // DEGRADED, 1 to 5 gives WARNING, 0 gives HEALTHY.
            var criticalEvents = await _context.Events
                .CountAsync(e => e.Timestamp >= criticalSince &&
                               (e.Kind == Core.Models.EventKind.Error ||
                                e.Level == Core.Models.EventLevel.Critical));

            // Determine overall health
            string overall;
            // Zero sources takes precedence over any error count, so an empty table reads
            // NO_SOURCES even when recent errors exist.
            if (totalSources == 0)
                overall = "NO_SOURCES";
            else if (criticalEvents > 5)
                overall = "DEGRADED";
            else if (criticalEvents > 0)
                overall = "WARNING";
            else
                overall = "HEALTHY";

            // TotalEvents carries only the 24-hour count, not all events. LastEventTime stays null
            // when the Events table is empty.
            var status = new StatusDto
            {
                Overall = overall,
                Version = "1.0.0",
                StartedAt = _startTime,
                TotalSources = totalSources,
                ActiveSources = enabledSources,
                DownSources = disabledSources,
                TotalEvents = recentEvents,
                LastEventTime = lastEvent?.Timestamp
            };

            _logger.LogInformation(
                "Status requested: {Status}, {TotalSources} sources, {RecentEvents} events (24h)",
                overall, totalSources, recentEvents);

            return Ok(status);
        }

        /// <summary>
        /// Health check endpoint for monitoring systems
        /// </summary>
        [HttpGet("health")]
        [ProducesResponseType(200)]
        public IActionResult HealthCheck()
        {
            // Makes no database or service check, so it reports healthy whenever the app can
            // answer a request.
            return Ok(new { status = "healthy", timestamp = DateTime.UtcNow });
        }
    }
}
