// Stand-ins for the product's controller library: its jobs, recurrences, options, business units,
// transaction logs, routing types, database maintenance and workflow reminders, kept in the
// PostgreSQL tables of stubs/schema.sql.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using Cybevex.Data.Service;
using Cybevex.Model;

namespace Cybevex.Controller
{
    public static class JobController
    {
        private const string DefinitionColumns = "SELECT job_definition_id, owner_guid, is_enabled, watch_folder, next_run_utc, last_run_utc, date_created_utc, delete_after_days FROM job_definition";

        private static JobDefinition ReadDefinition(DbDataReader r)
        {
            return new JobDefinition
            {
                JobDefinitionId = r.GetGuid(0),
                OwnerGuid = r.GetGuid(1),
                IsEnabled = r.GetBoolean(2),
                WatchFolder = r[3] as string,
                NextRunDateUtc = DataService.Date(r[4]),
                LastRunDateUtc = DataService.Date(r[5]),
                DateCreatedUtc = DataService.Date(r[6]),
                DeleteAfterDays = r.GetInt32(7)
            };
        }

        /// <summary>
        /// Definitions with no next run are never due.
        /// </summary>
        public static List<JobDefinition> GetJobsDue(DateTime utc)
        {
            return DataService.Query(ReadDefinition, DefinitionColumns + " WHERE next_run_utc <= @p0", utc);
        }

        public static List<JobDefinition> GetJobDefinitions()
        {
            return DataService.Query(ReadDefinition, DefinitionColumns);
        }

        public static JobDefinition GetJobDefinition(Guid definitionId)
        {
            return DataService.Query(ReadDefinition, DefinitionColumns + " WHERE job_definition_id = @p0", definitionId)[0];
        }

        public static void Queue(Guid definitionId, Guid ownerGuid, JobStatus status)
        {
            DataService.Execute("INSERT INTO job (job_definition_guid, owner_guid, status) VALUES (@p0, @p1, @p2)", definitionId, ownerGuid, (int)status);
        }

        public static void UpdateNextRun(Guid definitionId, DateTime lastRunUtc, DateTime nextRunUtc)
        {
            DataService.Execute("UPDATE job_definition SET last_run_utc = @p1, next_run_utc = @p2 WHERE job_definition_id = @p0", definitionId, lastRunUtc, nextRunUtc);
        }

        /// <summary>
        /// Jobs not yet processed, oldest first.
        /// </summary>
        public static List<Job> GetQueuedToProcess()
        {
            return DataService.Query(r => new Job { JobId = r.GetGuid(0), JobDefinitionGuid = r[1] as Guid? ?? Guid.Empty },
                "SELECT job_id, job_definition_guid FROM job WHERE status = @p0 ORDER BY queued_utc", (int)JobStatus.Scheduled);
        }

        public static void Delete(Guid definitionId)
        {
            DataService.Execute("DELETE FROM recurrence_pattern WHERE owner_id = @p0; DELETE FROM job_definition WHERE job_definition_id = @p0", definitionId);
        }
    }

    public static class RecurrencePatternController
    {
        public static List<RecurrencePattern> GetRecurrencePatterns(Guid ownerId)
        {
            return DataService.Query(r => new RecurrencePattern { StartUtc = r.GetDateTime(0), IntervalMinutes = r.GetInt32(1) },
                "SELECT start_utc, interval_minutes FROM recurrence_pattern WHERE owner_id = @p0", ownerId);
        }

        /// <summary>
        /// The first occurrence later than now, or DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime GetNextDate(RecurrencePattern pattern)
        {
            var now = DateTime.UtcNow;
            if (pattern.StartUtc > now)
            {
                return pattern.StartUtc;
            }

            if (pattern.IntervalMinutes <= 0)
            {
                return DateTime.MinValue;
            }

            long intervals = (long)Math.Floor((now - pattern.StartUtc).TotalMinutes / pattern.IntervalMinutes) + 1;
            return pattern.StartUtc.AddMinutes(intervals * pattern.IntervalMinutes);
        }
    }

    /// <summary>
    /// Options are rows of one table, instance-wide under Guid.Empty or per business unit. There
    /// is no cache, so the bool that asks for a fresh read is ignored.
    /// </summary>
    public static class GlobalOptionsController
    {
        private static string Get(Guid businessUnitGuid, string name)
        {
            return DataService.Scalar("SELECT value FROM global_option WHERE business_unit_guid = @p0 AND name = @p1", businessUnitGuid, name) as string;
        }

        private static DateTime GetDate(string name)
        {
            var value = Get(Guid.Empty, name);
            return string.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static void SetDate(string name, DateTime value)
        {
            DataService.Execute("INSERT INTO global_option (business_unit_guid, name, value) VALUES (@p0, @p1, @p2) ON CONFLICT (business_unit_guid, name) DO UPDATE SET value = excluded.value",
                Guid.Empty, name, value.ToString("o", CultureInfo.InvariantCulture));
        }

        public static DateTime GetDailyScheduleLastRun(bool refresh) => GetDate("DailyScheduleLastRun");

        public static void UpdateDailyScheduleLastRun(DateTime date) => SetDate("DailyScheduleLastRun", date);

        public static DateTime GetLastLogEmailDate(bool refresh) => GetDate("LastLogEmailDate");

        public static void UpdateLastLogEmailDate(DateTime date) => SetDate("LastLogEmailDate", date);

        public static string GetFromEmailAddress(Guid businessUnitGuid, bool refresh) => Get(businessUnitGuid, "FromEmailAddress");

        public static string GetLicenseHolder(Guid businessUnitGuid, bool refresh) => Get(businessUnitGuid, "LicenseHolder");

        public static string GetInstanceName(bool refresh) => Get(Guid.Empty, "InstanceName");

        public static string GetInstanceFromAddress(bool refresh) => Get(Guid.Empty, "InstanceFromAddress");

        public static string GetTransactionEmail(bool refresh) => Get(Guid.Empty, "TransactionEmail");
    }

    public static class BusinessUnitController
    {
        public static List<BusinessUnit> GetBusinessUnits()
        {
            return DataService.Query(r => new BusinessUnit { BusinessUnitGuid = r.GetGuid(0), Name = r.GetString(1), Disabled = r.GetBoolean(2), TenantKey = r[3] as string },
                "SELECT business_unit_guid, name, disabled, tenant_key FROM business_unit ORDER BY name");
        }
    }

    /// <summary>
    /// Each tenant's encrypted transaction log, and the product's activity since a given time.
    /// </summary>
    public static class TransactionLogController
    {
        public static byte[] GetTransactionLog(Guid businessUnitGuid)
        {
            return DataService.Scalar("SELECT log FROM transaction_log WHERE business_unit_guid = @p0", businessUnitGuid) as byte[];
        }

        public static void SaveTransactionLog(Guid businessUnitGuid, byte[] log)
        {
            DataService.Execute("INSERT INTO transaction_log (business_unit_guid, log) VALUES (@p0, @p1) ON CONFLICT (business_unit_guid) DO UPDATE SET log = excluded.log", businessUnitGuid, log);
        }

        private static DbDataReader After(string table, string dateColumn, DateTime after, Guid businessUnitGuid)
        {
            return DataService.Reader($"SELECT * FROM {table} WHERE business_unit_guid = @p0 AND \"{dateColumn}\" > @p1 ORDER BY \"{dateColumn}\"", businessUnitGuid, after);
        }

        public static DbDataReader GetSubmissionLog(DateTime after, Guid businessUnitGuid) => After("submission_log", "DateTime_Finish", after, businessUnitGuid);

        public static DbDataReader GetActionLog(DateTime after, Guid businessUnitGuid) => After("action_log", "DateTimeUTC", after, businessUnitGuid);

        public static DbDataReader GetDocumentLog(DateTime after, Guid businessUnitGuid) => After("document_log", "DateCreated", after, businessUnitGuid);

        public static DbDataReader GetEscalationLog(DateTime after, Guid businessUnitGuid) => After("escalation_log", "DateTimeUTC", after, businessUnitGuid);

        public static DbDataReader GetEmailLog(DateTime after, Guid businessUnitGuid) => After("email_log", "DateTimeUTC", after, businessUnitGuid);
    }

    public static class RoutingTypeController
    {
        public static RoutingType GetRoutingTypeDetails(Guid routingTypeId)
        {
            var description = DataService.Scalar("SELECT description FROM routing_type WHERE routing_type_id = @p0", routingTypeId) as string;
            return description == null ? null : new RoutingType { Description = description };
        }
    }

    public static class DatabaseController
    {
        /// <summary>
        /// The product's database maintenance; the stand-in deletes completed jobs.
        /// </summary>
        public static void CleanUp()
        {
            DataService.Execute("DELETE FROM job WHERE status = @p0", (int)JobStatus.Complete);
        }
    }

    /// <summary>
    /// Workflow reminders (escalations) whose columns are named as ValviFen's NotifyTask reads them.
    /// </summary>
    public static class WorkflowController
    {
        public static Task<DbDataReader> GetDueRemindersAsync(DateTime utc)
        {
            return DataService.ReaderAsync("SELECT * FROM workflow_reminder WHERE next_reminder_utc <= @p0", utc);
        }

        public static string GetAssigneeEmail(Guid taskStateGuid)
        {
            return DataService.Scalar("SELECT assignee_email FROM task_state WHERE task_state_guid = @p0", taskStateGuid) as string;
        }

        public static void UpdateNextReminder(Guid escalationId, DateTime nextReminderUtc)
        {
            DataService.Execute("UPDATE workflow_reminder SET next_reminder_utc = @p1 WHERE \"EscalationId\" = @p0", escalationId, nextReminderUtc);
        }
    }
}
