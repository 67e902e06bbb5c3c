// Stand-in for the product's model library: the rows that the stand-in controllers read.
using System;

namespace Cybevex.Model
{
    public enum JobStatus
    {
        Scheduled = 0,
        Complete = 1
    }

    public class JobDefinition
    {
        public Guid JobDefinitionId { get; set; }
        public Guid OwnerGuid { get; set; }
        public bool IsEnabled { get; set; }
        public string WatchFolder { get; set; }
        public DateTime NextRunDateUtc { get; set; }
        public DateTime LastRunDateUtc { get; set; }
        public DateTime DateCreatedUtc { get; set; }
        public int DeleteAfterDays { get; set; }
    }

    public class Job
    {
        public Guid JobId { get; set; }
        public Guid JobDefinitionGuid { get; set; }
    }

    /// <summary>
    /// Recurs every IntervalMinutes from StartUtc; with no interval it occurs once, at StartUtc.
    /// </summary>
    public class RecurrencePattern
    {
        public DateTime StartUtc { get; set; }
        public int IntervalMinutes { get; set; }
    }

    public class BusinessUnit
    {
        public Guid BusinessUnitGuid { get; set; }
        public string Name { get; set; }
        public bool Disabled { get; set; }
        public string TenantKey { get; set; }
    }

    public class RoutingType
    {
        public string Description { get; set; }
    }
}
