using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AudioSupervisor.Core.Models
{
    public class Alert
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int EventId { get; set; }

        [ForeignKey(nameof(EventId))]
        public Event Event { get; set; } = null!;

        [Required]
        public int AlertChannelId { get; set; }

        [ForeignKey(nameof(AlertChannelId))]
        public AlertChannel AlertChannel { get; set; } = null!;

        public AlertStatus Status { get; set; }

        [MaxLength(1000)]
        public string? ErrorMessage { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
