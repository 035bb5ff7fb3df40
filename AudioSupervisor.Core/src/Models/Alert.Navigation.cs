/*
 * Adds navigation properties that link each alert to its event and alert channel through the
 * EventId and AlertChannelId foreign keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AudioSupervisor.Core.Models
{
    public partial class Alert
    {
        [ForeignKey(nameof(EventId))]
        public Event Event { get; set; } = null!;

        [ForeignKey(nameof(AlertChannelId))]
        public AlertChannel AlertChannel { get; set; } = null!;
    }
}
