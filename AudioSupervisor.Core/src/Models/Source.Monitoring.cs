/*
 * Adds capture and monitoring settings to the partial Source entity. These cover a device or URL
 * input, a codec hint, silence-detection parameters, a priority and an update timestamp, each with
 * a default for new instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AudioSupervisor.Core.Models
{
    public partial class Source
    {
        [MaxLength(500)]
        public string? DeviceId { get; set; }

        [MaxLength(1000)]
        public string? Url { get; set; }

        [MaxLength(50)]
        public string? CodecHint { get; set; }

        public double SilenceThresholdDbfs { get; set; } = -50.0;

        public int SilenceWindowMs { get; set; } = 200;

        public int SilenceMinDurationMs { get; set; } = 10000;

        public double HysteresisDb { get; set; } = 5.0;

        public int Priority { get; set; } = 2;

        /// <summary>
        /// Defaults to the UTC time at which the instance is constructed.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
