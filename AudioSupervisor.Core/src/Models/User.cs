using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace AudioSupervisor.Core.Models;

/// <summary>
/// Represents a local user of the system
/// </summary>
public class User
{
    /// <summary>
    /// Username is unique across users because of the index defined in the context.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Unique username (login)
    /// </summary>
    [Required]
    [StringLength(256)]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// BCrypt hashed password
    /// </summary>
    [Required]
    [StringLength(512)]
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>
    /// User role
    /// </summary>
    [StringLength(128)]
    public string Role { get; set; } = "admin";

    /// <summary>
    /// Whether to require password change on next login
    /// </summary>
    public bool RequirePasswordChange { get; set; } = true;

    /// <summary>
    /// Timestamp when this user was created
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp of last login for security audit
    /// </summary>
    public DateTime? LastLogin { get; set; }

    /// <summary>
    /// Whether this user account is enabled
    /// </summary>
    public bool Enabled { get; set; } = true;
}
