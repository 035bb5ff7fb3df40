using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace AudioSupervisor.Core.Models;

/// <summary>
/// System configuration key-value pairs
/// </summary>
public class Setting
{
    /// <summary>
    /// The key string itself is the primary key, so each setting name exists once.
    /// </summary>
    [Key]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Setting value (may be JSON for complex values)
    /// </summary>
    [StringLength(4096)]
    public string? Value { get; set; }

    /// <summary>
    /// Timestamp of last update
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
