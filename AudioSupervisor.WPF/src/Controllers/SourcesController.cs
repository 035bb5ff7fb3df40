/*
 * Exposes a JSON API under api/Sources for reading, creating, updating and deleting Source rows
 * through the injected EF Core context, and for sending start and stop commands to the static
 * SourceMonitoringService. Reads are open to any caller. Every write or command action first reads
 * the sessionId cookie and asks AuthService.IsAdmin. When that check fails, the action returns a
 * forbid result before any database or monitoring work. Creation also consults the LicenseManager
 * singleton with the current row count, so the source cap is enforced at the API boundary. Each
 * action saves its own changes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AudioSupervisor.Core.Data;
using AudioSupervisor.Core.Models;
using AudioSupervisor.Core.Services;
using AudioSupervisor.WPF.Services;

namespace AudioSupervisor.WPF.Controllers
{
    /// <summary>
    /// The [controller] token resolves to Sources, so every action below hangs off api/Sources.
    /// ApiController binds complex parameters such as Source from the JSON body.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Produces("application/json")]
    public class SourcesController : ControllerBase
    {
        private readonly AudioSupervisorDbContext _context;
        private readonly ILogger<SourcesController> _logger;

        public SourcesController(AudioSupervisorDbContext context, ILogger<SourcesController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Get all sources
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(IEnumerable<Source>), 200)]
        public async Task<ActionResult<IEnumerable<Source>>> GetSources()
        {
            // Loads every row with no filter or paging, so the response grows with the table. An
            // empty table yields 200 with an empty array.
            var sources = await _context.Sources.ToListAsync();
            _logger.LogInformation("Retrieved {Count} sources", sources.Count);
            return Ok(sources);
        }

        /// <summary>
        /// Get a specific source by ID
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(Source), 200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<Source>> GetSource(int id)
        {
            // FindAsync returns an entity already tracked by this context if there is one, and
            // otherwise queries by primary key. A null result means no row has that id.
            var source = await _context.Sources.FindAsync(id);

            if (source == null)
            {
                _logger.LogWarning("Source {Id} not found", id);
                return NotFound();
            }

            return Ok(source);
        }

        /// <summary>
        /// Create a new source (Admin only)
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(Source), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        public async Task<ActionResult<Source>> CreateSource(Source source)
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            // A missing cookie passes null to IsAdmin. A false result stops the request before the
            // license check, so callers who are not admins never see license figures.
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to create source");
                return Forbid();
            }

            // Check license limits
            var licenseManager = LicenseManager.Instance;
            // The cap is checked against the total row count, enabled or not. For example, with 5
            // rows CanAddSource receives 5, and its answer alone decides whether this insert
            // proceeds.
            var currentSourceCount = await _context.Sources.CountAsync();

            if (!licenseManager.CanAddSource(currentSourceCount))
            {
                // MaxStreams is both logged and returned as the limit, so it is the figure the
                // client sees next to the current count.
                _logger.LogWarning("License limit reached: cannot add more sources (current: {Count}, max: {Max})",
                    currentSourceCount, licenseManager.CurrentLicense.MaxStreams);
                // The structured body lets clients branch on the LICENSE_LIMIT_REACHED code
                // instead of parsing the message text.
                return BadRequest(new
                {
                    error = "LICENSE_LIMIT_REACHED",
                    message = licenseManager.GetSourceLimitMessage(),
                    current = currentSourceCount,
                    max = licenseManager.CurrentLicense.MaxStreams
                });
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Add only marks the source as new. Nothing is written until SaveChangesAsync, which
            // also fills in any key value the database generates.
            _context.Sources.Add(source);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created source {Name} (ID: {Id})", source.Name, source.Id);
            // Returns 201 with a Location header built from GetSource's route and the saved Id,
            // and puts the entity in the body.
            return CreatedAtAction(nameof(GetSource), new { id = source.Id }, source);
        }

        /// <summary>
        /// Update an existing source (Admin only)
        /// </summary>
        [HttpPut("{id}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> UpdateSource(int id, Source source)
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to update source {Id}", id);
                return Forbid();
            }

            // The route id and body Id must agree, so a request cannot aim the URL at one row
            // while the body updates another.
            if (id != source.Id)
            {
                return BadRequest("ID mismatch");
            }

            // Marking the entity Modified writes every mapped column from the request body without
            // loading the row first. Fields the client omits therefore overwrite stored values
            // with their defaults.
            _context.Entry(source).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
                _logger.LogInformation("Updated source {Name} (ID: {Id})", source.Name, source.Id);
            }
            catch (DbUpdateConcurrencyException)
            {
                // EF raises this exception when the UPDATE affects no rows. Re-querying separates
                // a missing row, which returns 404, from a genuine conflict, which is rethrown.
                if (!await _context.Sources.AnyAsync(s => s.Id == id))
                {
                    return NotFound();
                }
                throw;
            }

            return NoContent();
        }

        /// <summary>
        /// Delete a source (Admin only)
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(404)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> DeleteSource(int id)
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to delete source {Id}", id);
                return Forbid();
            }

            // Loading the row first lets a missing id return 404, and it supplies the Name that is
            // logged after removal.
            var source = await _context.Sources.FindAsync(id);
            if (source == null)
            {
                return NotFound();
            }

            // Remove only marks the tracked entity. The DELETE runs inside SaveChangesAsync.
            _context.Sources.Remove(source);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Deleted source {Name} (ID: {Id})", source.Name, id);
            return NoContent();
        }

        /// <summary>
        /// Start monitoring a specific source (Admin only)
        /// </summary>
        [HttpPost("{id}/start")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> StartSource(int id)
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to start source {Id}", id);
                return Forbid();
            }

            // Existence is checked in the database only. The 200 response says just that the
            // command was sent, not whether the monitoring service acted on it.
            var source = await _context.Sources.FindAsync(id);
            if (source == null)
            {
                return NotFound();
            }

            SourceMonitoringService.StartSource(id);
            _logger.LogInformation("Start command sent for source {Name} (ID: {Id})", source.Name, id);

            return Ok(new { message = $"Commande de démarrage envoyée pour '{source.Name}'" });
        }

        /// <summary>
        /// Stop monitoring a specific source (Admin only)
        /// </summary>
        [HttpPost("{id}/stop")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> StopSource(int id)
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to stop source {Id}", id);
                return Forbid();
            }

            var source = await _context.Sources.FindAsync(id);
            if (source == null)
            {
                return NotFound();
            }

            // Follows the same pattern as StartSource: an unknown id returns 404, and otherwise
            // the stop command is issued and 200 returns a French confirmation naming the source.
            SourceMonitoringService.StopSource(id);
            _logger.LogInformation("Stop command sent for source {Name} (ID: {Id})", source.Name, id);

            return Ok(new { message = $"Commande d'arrêt envoyée pour '{source.Name}'" });
        }

        /// <summary>
        /// Start monitoring for all sources (Admin only)
        /// </summary>
        [HttpPost("start-all")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> StartAllSources()
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to start all sources");
                return Forbid();
            }

            // The count covers every row, including disabled ones, and is read before StartAll
            // runs. It is used only in the log and the message and is not passed to the service,
            // so it need not match what was actually started.
            var count = await _context.Sources.CountAsync();
            SourceMonitoringService.StartAll();
            _logger.LogInformation("Start-all command sent for {Count} sources", count);

            return Ok(new { message = $"Commande de démarrage envoyée pour {count} source(s)" });
        }

        /// <summary>
        /// Stop monitoring for all sources (Admin only)
        /// </summary>
        [HttpPost("stop-all")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> StopAllSources()
        {
            // Check admin authorization
            var token = Request.Cookies["sessionId"];
            if (!AuthService.IsAdmin(token))
            {
                _logger.LogWarning("Unauthorized attempt to stop all sources");
                return Forbid();
            }

            // As in StartAllSources, the reported count is the full table size, not the number of
            // sources actually stopped.
            var count = await _context.Sources.CountAsync();
            SourceMonitoringService.StopAll();
            _logger.LogInformation("Stop-all command sent for {Count} sources", count);

            return Ok(new { message = $"Commande d'arrêt envoyée pour {count} source(s)" });
        }
    }
}
