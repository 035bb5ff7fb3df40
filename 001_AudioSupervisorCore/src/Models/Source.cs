using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AudioSupervisor.Core.Models
{
    public class Source
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(200)]
        public string Name { get; set; } = string.Empty;

        public SourceType Type { get; set; }

        [MaxLength(500)]
        public string? DeviceId { get; set; }

        [MaxLength(1000)]
        public string? Url { get; set; }

        [MaxLength(50)]
        public string? CodecHint { get; set; }

        public bool Enabled { get; set; } = true;

        public double SilenceThresholdDbfs { get; set; } = -50.0;

        public int SilenceWindowMs { get; set; } = 200;

        public int SilenceMinDurationMs { get; set; } = 10000;

        public double HysteresisDb { get; set; } = 5.0;

        public int Priority { get; set; } = 2;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        public ICollection<Event> Events { get; set; } = new List<Event>();
    }
}
