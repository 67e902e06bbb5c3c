/*
 * Runs scheduled background work in three tiers, and most steps catch and log their own failures
 * through the supplied ILogging so one bad item does not stop the rest. The frequent tier sends
 * workflow reminders, queues due job definitions and refreshes their next run, then drains the job
 * queue through Worker. The infrequent tier deletes job definitions that have no next run and are
 * past their retention, then maintains a per-tenant encrypted XML transaction log. In that log,
 * new rows are appended behind per-section watermarks, and once a month the older entries are
 * tallied into an HTML summary and a CSV attached to one email. Only when that email is sent does
 * CleanupTransactionLogs prune the reported entries, so unsent data stays for the next attempt;
 * the daily tier runs database cleanup and directory sync.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Infiniti.Encryption;
using Cybevex.Common;
using Cybevex.Controller;
using Cybevex.ExtensionService;
using Cybevex.Extension.IdentityExtension;
using Cybevex.Model;
using Cybevex.Worker;
using Microsoft.VisualBasic;

namespace ValviFen
{
    internal partial class TaskRunner
    {
        /// <summary>
        /// Works in three stages in order: reminders, scheduling of due definitions, then
        /// processing of the queue. A definition found due in this call is queued before the queue
        /// is read, so it can be processed in the same call.
        /// </summary>
        public static async Task ExecuteFrequentTasksAsync(ILogging log)
        {
            var scheduledJobs = new List<JobDefinition>();

            // The time is captured once, before reminders run, so the due-job check uses that
            // single instant.
            var timerElapsedDate = DateTime.UtcNow;

            // Reminders are awaited outside any try here, so an exception from them leaves this
            // method before any job is scheduled or processed.
            await SendWorkflowRemindersAsync(log);

            try
            {
                scheduledJobs = JobController.GetJobsDue(timerElapsedDate);
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
                // If the due list cannot be read, nothing is queued or processed in this call, not
                // even jobs that were already queued.
                return;
            }

            foreach (var definition in scheduledJobs)
            {
                // Each definition has its own try, so a failure on one is logged and the loop
                // moves on to the next.
                try
                {
                    // Disabled definitions are not queued, but their next run is still
                    // recalculated below, so they keep advancing on schedule rather than staying
                    // due.
                    if (definition.IsEnabled)
                    {
                        JobController.Queue(definition.JobDefinitionId, definition.OwnerGuid, JobStatus.Scheduled);
                    }

                    // A definition with an empty id gets no next-run update.
                    if (definition.JobDefinitionId != Guid.Empty)
                    {
                        // MinValue is kept when the definition has no recurrence patterns;
                        // ExecuteInfrequentTasks treats a MinValue next run as no further runs
                        // when deciding whether to delete.
                        var nextRun = DateTime.MinValue;

                        var patterns = RecurrencePatternController.GetRecurrencePatterns(definition.JobDefinitionId);
                        if (patterns.Count > 0)
                        {
                            // With several patterns the earliest next date wins, e.g. patterns
                            // next due in 3 and 7 days give a next run 3 days out.
                            nextRun = patterns.Min(r => RecurrencePatternController.GetNextDate(r));
                        }

                        // Stores the current time alongside the new next run; a MinValue next run
                        // written here is what ExecuteInfrequentTasks later checks.
                        JobController.UpdateNextRun(definition.JobDefinitionId, DateTime.UtcNow, nextRun);
                    }

                }
                catch (Exception ex)
                {
                    log.LogError(ex.ToString());
                }
            }

            // process jobs
            try
            {
                // The queue is read once into queued, so jobs queued while this loop runs are not
                // seen until the second pass below or the next call.
                var queued = JobController.GetQueuedToProcess();
                var hasWatchFolderJob = false;
                foreach (var job in queued)
                {
                    try
                    {
                        // A fresh Worker is created for each job.
                        var worker = new Worker();
                        JobDefinition jobDefinition = null;

                        // Jobs with an empty definition id are processed with a null definition.
                        if (job.JobDefinitionGuid != Guid.Empty)
                        {
                            jobDefinition = JobController.GetJobDefinition(job.JobDefinitionGuid);
                            // Only whether any processed job's definition has a watch folder is
                            // tracked; that flag decides the single extra pass below.
                            if (!hasWatchFolderJob && !string.IsNullOrEmpty(jobDefinition.WatchFolder))
                            {
                                hasWatchFolderJob = true;
                            }
                        }

                        await worker.ProcessQueuedJobAsync(job.JobId, jobDefinition);
                    }
                    catch (Exception ex)
                    {
                        log.LogError(ex.ToString());
                    }
                }

                // The second pass re-reads the queue once and processes whatever is queued at that
                // moment; it runs at most once per call and does not itself trigger another pass.
                if (hasWatchFolderJob)
                {
                    queued = JobController.GetQueuedToProcess();
                    foreach (var job in queued)
                    {
                        try
                        {
                            var worker = new Worker();
                            JobDefinition jobDefinition = null;

                            if (job.JobDefinitionGuid != Guid.Empty)
                            {
                                jobDefinition = JobController.GetJobDefinition(job.JobDefinitionGuid);
                            }

                            await worker.ProcessQueuedJobAsync(job.JobId, jobDefinition);
                        }
                        catch (Exception ex)
                        {
                            log.LogError(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Deletes expired job definitions first, then updates the transaction logs, and prunes
        /// them only if UpdateTransactionLog reports that the monthly email went out.
        /// </summary>
        public static void ExecuteInfrequentTasks(ILogging log)
        {
            var jobDefinitions = new List<JobDefinition>();

            try
            {
                jobDefinitions = JobController.GetJobDefinitions();
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
                // Without the definition list the transaction log work is skipped as well.
                return;
            }

            foreach (var definition in jobDefinitions)
            {
                try
                {
                    // Only definitions with no upcoming run (MinValue, as set when a definition
                    // has no recurrence patterns) and a positive retention are candidates; a
                    // DeleteAfterDays of zero or less keeps them indefinitely.
                    if (definition.NextRunDateUtc == DateTime.MinValue && definition.DeleteAfterDays > 0)
                    {
                        var lastRun = definition.LastRunDateUtc;

                        // A definition that never ran ages from its creation date instead.
                        if (lastRun == DateTime.MinValue)
                        {
                            lastRun = definition.DateCreatedUtc;
                        }

                        // Deletes once the day difference reaches the retention: with
                        // DeleteAfterDays 30 and a last run 30 days ago the definition is deleted,
                        // while at 29 days it stays.
                        if (DateAndTime.DateDiff(DateInterval.Day, lastRun, DateTime.UtcNow) >= definition.DeleteAfterDays)
                        {
                            JobController.Delete(definition.JobDefinitionId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogError(ex.ToString());
                }
            }

            // Stays null if UpdateTransactionLog throws or sends no email, which skips cleanup.
            DateTime? emailTime = null;
            try
            {
                emailTime = UpdateTransactionLog(log);
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }

            if (emailTime != null)
            {
                try
                {
                    // Entries dated before emailTime are removed only after they were included in
                    // a sent email, so a failed send leaves them for the next report.
                    CleanupTransactionLogs(log, emailTime.Value);
                }
                catch (Exception ex)
                {
                    log.LogError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Runs database cleanup and directory sync in separate try blocks, so a failure in the
        /// first does not stop the second.
        /// </summary>
        public static void ExecuteDailyTasks(ILogging log)
        {
            // DatabaseController clean up
            try
            {
                DatabaseController.CleanUp();
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }

            // Sync Security
            try
            {
                // Sync runs only when the active identity extension implements IDirectorySync. It
                // is started for each business unit in turn, and one exception ends the loop for
                // the remaining units.
                if (ExtensionService.ActiveIdentityExtension() is IDirectorySync syncer)
                {
                    foreach (var bu in BusinessUnitController.GetBusinessUnits())
                    {
                        syncer.Start(bu.BusinessUnitGuid);
                    }
                }
            }
            catch (ProviderException ex)
            {
                // Provider errors whose message contains the text LocalSqlServer are dropped
                // without logging; all other provider errors are logged.
                if (ex.Message.IndexOf("LocalSqlServer", StringComparison.Ordinal) == -1)
                {
                    log.LogError(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// For each enabled tenant with a transactional license, appends new database rows to the
        /// tenant's encrypted XML log and saves it back. When no log email has been sent since the
        /// start of the current month, it also tallies and exports entries dated before that month
        /// start, then sends one email covering all tenants after the loop. Returns the month start
        /// only when that email was sent, otherwise null.
        /// </summary>
        private static DateTime? UpdateTransactionLog(ILogging log)
        {
            bool sendLog = false;
            bool logUploaded = false;
            DateTime now = DateTime.UtcNow;
            int logMonth = 0;
            int logYear = 0;
            string summary = "";

            // These totals span all tenants and feed the TOTALS block of the email; each tenant
            // also gets its own LogMonth dictionaries for its part of the summary.
            Dictionary<Guid, int> routingCount = new Dictionary<Guid, int>();
            Dictionary<string, int> valueCount = new Dictionary<string, int>();
            Dictionary<int, int> submissionCount = new Dictionary<int, int>();
            Dictionary<Guid, int> escalationCount = new Dictionary<Guid, int>();
            Dictionary<string, int> emailCount = new Dictionary<string, int>();

            // Keys 2 and 3 are seeded so SubmissionCounts can read both even when a count is zero;
            // a completion state with any other value has no key, and the increment below then
            // throws.
            submissionCount.Add(2, 0);
            submissionCount.Add(3, 0);
            // CSV header; every row below has six columns in this order, with text columns quoted
            // and embedded quotes doubled.
            string csv = "Licence Holder, Type, Description, DateTimeUTC, Guid, Project Guid" + Constants.vbCrLf;
            // The first licensed tenant's name and sender address are fallbacks for when no
            // instance-wide name or address is configured.
            string firstTenantName = "";
            string fromAddress = "";

            Dictionary<Guid, string> routingTypes = new Dictionary<Guid, string>();

            // monthStart is midnight UTC on the first day of the current month; entries before it
            // are the ones reported and later pruned.
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            // If the last email date is before this month's start, no email was sent yet this
            // month, so a report is due. UpdateLastLogEmailDate(monthStart) after a successful
            // send makes this false for the rest of the month.
            if (GlobalOptionsController.GetLastLogEmailDate(false) < monthStart)
            {
                sendLog = true;
                // The reported month is the previous calendar month: in month 5 it is month 4 of
                // the same year, and in month 1 it wraps to 12.
                logMonth = now.Month - 1;
                if (logMonth == 0)
                {
                    logMonth = 12;
                }

                logYear = now.Year;
                // logMonth is 12 only after the wrap from month 1, so only then does the year go
                // back by one.
                if (logMonth == 12)
                {
                    logYear -= 1;
                }
            }

            foreach (var bu in BusinessUnitController.GetBusinessUnits())
            {
                if (bu.Disabled)
                {
                    continue;
                }

                if (!LicenseController.HasTransactionalLicense(bu.BusinessUnitGuid))
                {
                    continue;
                }

                // Marks that at least one licensed tenant was processed; without one, no email is
                // sent.
                logUploaded = true;

                if (string.IsNullOrEmpty(firstTenantName))
                {
                    firstTenantName = bu.Name;
                }

                if (string.IsNullOrEmpty(fromAddress))
                {
                    fromAddress = GlobalOptionsController.GetFromEmailAddress(bu.BusinessUnitGuid, false);
                }

                XDocument doc;
                byte[] tLog = TransactionLogController.GetTransactionLog(bu.BusinessUnitGuid);

                // An existing log is decrypted with the tenant key, which is itself decrypted by
                // Security.AppDecrypt; the same pair re-encrypts the log on save.
                if (tLog != null)
                {
                    doc = XDocument.Parse(Security.Decrypt(tLog, Security.AppDecrypt(bu.TenantKey)));
                }
                else
                {
                    // A missing log starts empty with every section watermark set to a fixed early
                    // date, so the first run pulls the tenant's history from that date on.
                    doc = CreateNewTransactionLog(new DateTime(2015, 12, 01, 0, 0, 0, DateTimeKind.Utc));
                }

                DateTime lastEntry;

                var transactionNode = doc.Element("TransactionLog");

                // Each of the five sections follows the same pattern: read its LastUpdateUTC
                // watermark, fetch rows using it, append one element per row, move the watermark
                // to the newest date seen, and write it back.
                XElement submissionNode = GetTransactionNode(transactionNode, "Submissions");
                XAttribute lastUpdateAtt = submissionNode.Attribute("LastUpdateUTC");
                lastEntry = Convert.ToDateTime(lastUpdateAtt.Value);

                // Each reader is disposed by its using block before the next section is queried.
                using (DbDataReader dr = TransactionLogController.GetSubmissionLog(lastEntry, bu.BusinessUnitGuid))
                {
                    while (dr.Read())
                    {
                        var item = new XElement("Submission");
                        item.Add(new XAttribute("Log_Guid", dr["Log_Guid"].ToString()));

                        var completeDate = Convert.ToDateTime(dr["DateTime_Finish"]);
                        item.Add(new XAttribute("DateTimeUTC", completeDate));

                        item.Add(new XAttribute("CompletionState", dr["CompletionState"].ToString()));

                        item.Add(new XAttribute("ProjectGuid", dr["Template_Guid"].ToString()));

                        submissionNode.Add(item);

                        // The watermark only moves forward, e.g. rows finishing at 10:00 and 09:00
                        // leave it at 10:00; with no rows it is rewritten unchanged.
                        if (lastEntry < completeDate)
                        {
                            lastEntry = completeDate;
                        }
                    }
                }

                // Writing the watermark into the document means it is persisted together with the
                // new entries when the log is saved below.
                lastUpdateAtt.SetValue(lastEntry);

                XElement actionNode = GetTransactionNode(transactionNode, "Actions");
                lastUpdateAtt = actionNode.Attribute("LastUpdateUTC");
                lastEntry = Convert.ToDateTime(lastUpdateAtt.Value);

                using (DbDataReader dr = TransactionLogController.GetActionLog(lastEntry, bu.BusinessUnitGuid))
                {
                    while (dr.Read())
                    {
                        var item = new XElement("Action");
                        item.Add(new XAttribute("ActionGuid", dr["ActionGuid"].ToString()));
                        item.Add(new XAttribute("Log_Guid", dr["Log_Guid"].ToString()));

                        var actionDate = Convert.ToDateTime(dr["DateTimeUTC"]);
                        item.Add(new XAttribute("DateTimeUTC", actionDate));

                        item.Add(new XAttribute("ProjectGuid", dr["Template_Guid"].ToString()));

                        actionNode.Add(item);

                        if (lastEntry < actionDate)
                        {
                            lastEntry = actionDate;
                        }
                    }
                }

                lastUpdateAtt.SetValue(lastEntry);

                XElement docNode = GetTransactionNode(transactionNode, "Documents");
                lastUpdateAtt = docNode.Attribute("LastUpdateUTC");
                lastEntry = Convert.ToDateTime(lastUpdateAtt.Value);

                using (DbDataReader dr = TransactionLogController.GetDocumentLog(lastEntry, bu.BusinessUnitGuid))
                {
                    while (dr.Read())
                    {
                        var item = new XElement("Document");
                        item.Add(new XAttribute("DocumentId", dr["DocumentId"].ToString()));
                        item.Add(new XAttribute("Extension", dr["Extension"].ToString()));

                        var dateCreated = Convert.ToDateTime(dr["DateCreated"]);
                        item.Add(new XAttribute("DateTimeUTC", dateCreated));

                        item.Add(new XAttribute("ProjectGuid", dr["Template_Guid"].ToString()));

                        docNode.Add(item);

                        if (lastEntry < dateCreated)
                        {
                            lastEntry = dateCreated;
                        }
                    }
                }

                lastUpdateAtt.SetValue(lastEntry);

                XElement escNode = GetTransactionNode(transactionNode, "Escalations");
                lastUpdateAtt = escNode.Attribute("LastUpdateUTC");
                lastEntry = Convert.ToDateTime(lastUpdateAtt.Value);

                using (DbDataReader dr = TransactionLogController.GetEscalationLog(lastEntry, bu.BusinessUnitGuid))
                {
                    while (dr.Read())
                    {
                        var item = new XElement("Escalation");
                        item.Add(new XAttribute("EscalationTypeId", dr["EscalationTypeId"].ToString()));
                        item.Add(new XAttribute("CurrentStateGuid", dr["CurrentStateGuid"].ToString()));

                        var escDate = Convert.ToDateTime(dr["DateTimeUTC"]);
                        item.Add(new XAttribute("DateTimeUTC", escDate));

                        item.Add(new XAttribute("ProjectGuid", dr["ProjectGuid"].ToString()));

                        escNode.Add(item);

                        if (lastEntry < escDate)
                        {
                            lastEntry = escDate;
                        }
                    }
                }

                lastUpdateAtt.SetValue(lastEntry);

                XElement emailNode = GetTransactionNode(transactionNode, "Emails");
                lastUpdateAtt = emailNode.Attribute("LastUpdateUTC");
                lastEntry = Convert.ToDateTime(lastUpdateAtt.Value);

                using (DbDataReader dr = TransactionLogController.GetEmailLog(lastEntry, bu.BusinessUnitGuid))
                {
                    while (dr.Read())
                    {
                        var item = new XElement("Email");
                        item.Add(new XAttribute("EmailType", dr["EmailType"]));
                        item.Add(new XAttribute("Id", dr["Id"].ToString()));


                        var emailDate = Convert.ToDateTime(dr["DateTimeUTC"]);
                        item.Add(new XAttribute("DateTimeUTC", emailDate));

                        // Num holds the addressee count, which the email tally sums instead of
                        // counting elements.
                        item.Add(new XAttribute("Num", dr["NumAddressees"].ToString()));
                        item.Add(new XAttribute("ProjectGuid", dr["ProjectGuid"].ToString()));

                        emailNode.Add(item);

                        if (lastEntry < emailDate)
                        {
                            lastEntry = emailDate;
                        }
                    }
                }

                lastUpdateAtt.SetValue(lastEntry);

                // Tallying reads the whole section, including entries appended just now, but only
                // entries dated before monthStart are counted.
                if (sendLog)
                {
                    var instanceHolder = GlobalOptionsController.GetLicenseHolder(bu.BusinessUnitGuid, false);

                    // en-AU fixes the date format of the CSV timestamps regardless of the server
                    // culture.
                    var culture = CultureInfo.CreateSpecificCulture("en-AU");

                    // The summary shows the raw holder name; the doubled-quote form made on the
                    // next line is only for CSV fields, e.g. A "B" becomes A ""B"".
                    summary = summary + instanceHolder + "<br><br>";
                    instanceHolder = instanceHolder.Replace("\"", "\"\"");

                    Dictionary<int, int> submissionCountLogMonth = new Dictionary<int, int>();
                    submissionCountLogMonth.Add(2, 0);
                    submissionCountLogMonth.Add(3, 0);

                    // Entries stay in the log until a sent email lets CleanupTransactionLogs
                    // remove them, so this counts the reported month plus any earlier month whose
                    // email failed.
                    foreach (XElement item in submissionNode.Elements("Submission"))
                    {
                        var completeDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (completeDate < monthStart)
                        {
                            int itemType = Functions.FastStringToInt(item.Attribute("CompletionState").Value);

                            submissionCountLogMonth[itemType]++;

                            submissionCount[itemType]++;
                            // A row looks like "Holder",Submission,"Workflow Step",date,log
                            // guid,project guid, with each row ending in CRLF.
                            csv = csv + "\"" + instanceHolder + "\",Submission,\"" + GetCompletionStateDescription(itemType).Replace("\"", "\"\"") + "\"," + completeDate.ToString(culture) + "," + item.Attribute("Log_Guid").Value + "," + item.Attribute("ProjectGuid").Value + Constants.vbCrLf;
                        }
                    }

                    summary += SubmissionCounts(submissionCountLogMonth);

                    summary += "<br>";
                    summary += "ACTIONS<br><br>";

                    Dictionary<Guid, int> routingCountLogMonth = new Dictionary<Guid, int>();

                    foreach (XElement item in actionNode.Elements("Action"))
                    {
                        var actionDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (actionDate < monthStart)
                        {
                            // Action types are counted by guid; descriptions are cached through
                            // routingTypes, so each guid hits RoutingTypeController once per call.
                            Guid itemType = new Guid(item.Attribute("ActionGuid").Value);

                            if (routingCountLogMonth.ContainsKey(itemType))
                            {
                                routingCountLogMonth[itemType]++;
                            }
                            else
                            {
                                routingCountLogMonth.Add(itemType, 1);
                            }

                            if (routingCount.ContainsKey(itemType))
                            {
                                routingCount[itemType]++;
                            }
                            else
                            {
                                routingCount.Add(itemType, 1);
                            }

                            csv = csv + "\"" + instanceHolder + "\",Action,\"" + GetRoutingTypeDescription(itemType, routingTypes).Replace("\"", "\"\"") + "\"," + actionDate.ToString(culture) + "," + item.Attribute("Log_Guid").Value + "," + item.Attribute("ProjectGuid").Value + Constants.vbCrLf;
                        }
                    }

                    summary += RoutingTypeCounts(routingCountLogMonth, routingTypes);
                    summary += "<br><br>";
                    summary += "DOCUMENTS GENERATED<br><br>";

                    Dictionary<string, int> valueCountLogMonth = new Dictionary<string, int>();

                    foreach (XElement item in docNode.Elements("Document"))
                    {
                        var docDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (docDate < monthStart)
                        {
                            // Documents are counted per file extension, which is also written
                            // unquoted into the description column.
                            string itemType = item.Attribute("Extension").Value;

                            if (valueCountLogMonth.ContainsKey(itemType))
                            {
                                valueCountLogMonth[itemType]++;
                            }
                            else
                            {
                                valueCountLogMonth.Add(itemType, 1);
                            }

                            if (valueCount.ContainsKey(itemType))
                            {
                                valueCount[itemType]++;
                            }
                            else
                            {
                                valueCount.Add(itemType, 1);
                            }

                            csv = csv + "\"" + instanceHolder + "\",Document," + itemType + "," + docDate.ToString(culture) + "," + item.Attribute("DocumentId").Value + "," + item.Attribute("ProjectGuid").Value + Constants.vbCrLf;
                        }
                    }

                    summary += ValueCounts(valueCountLogMonth);
                    summary += "<br><br>";
                    summary += "ESCALATIONS<br><br>";

                    Dictionary<Guid, int> escalationCountLogMonth = new Dictionary<Guid, int>();

                    foreach (XElement item in escNode.Elements("Escalation"))
                    {
                        var escDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (escDate < monthStart)
                        {
                            // Escalation type ids are described through the same routing-type
                            // lookup and cache as actions; the CSV Guid column carries the current
                            // state guid here.
                            Guid itemType = new Guid(item.Attribute("EscalationTypeId").Value);

                            if (escalationCountLogMonth.ContainsKey(itemType))
                            {
                                escalationCountLogMonth[itemType]++;
                            }
                            else
                            {
                                escalationCountLogMonth.Add(itemType, 1);
                            }

                            if (escalationCount.ContainsKey(itemType))
                            {
                                escalationCount[itemType]++;
                            }
                            else
                            {
                                escalationCount.Add(itemType, 1);
                            }

                            csv = csv + "\"" + instanceHolder + "\",Escalation,\"" + GetRoutingTypeDescription(itemType, routingTypes).Replace("\"", "\"\"") + "\"," + escDate.ToString(culture) + "," + item.Attribute("CurrentStateGuid").Value + "," + item.Attribute("ProjectGuid").Value + Constants.vbCrLf;
                        }
                    }

                    summary += RoutingTypeCounts(escalationCountLogMonth, routingTypes);
                    summary += "<br><br>";
                    summary += "EMAILS<br><br>";

                    Dictionary<string, int> emailCountLogMonth = new Dictionary<string, int>();


                    foreach (XElement item in emailNode.Elements("Email"))
                    {
                        var emailDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (emailDate < monthStart)
                        {
                            string itemType = item.Attribute("EmailType").Value;
                            // Each email adds its addressee count, e.g. two emails of one type
                            // with Num 3 and 2 give 5 for that type.
                            int itemNum = Functions.FastStringToInt(item.Attribute("Num").Value);

                            if (emailCountLogMonth.ContainsKey(itemType))
                            {
                                emailCountLogMonth[itemType] += itemNum;
                            }
                            else
                            {
                                emailCountLogMonth.Add(itemType, itemNum);
                            }

                            if (emailCount.ContainsKey(itemType))
                            {
                                emailCount[itemType] += itemNum;
                            }
                            else
                            {
                                emailCount.Add(itemType, itemNum);
                            }

                            csv = csv + "\"" + instanceHolder + "\",Email," + itemType + "," + emailDate.ToString(culture) + "," + item.Attribute("Id").Value + "," + item.Attribute("ProjectGuid").Value + Constants.vbCrLf;
                        }
                    }

                    summary += ValueCounts(emailCountLogMonth);
                    summary += "<br><br>";
                }

                // Saved for every tenant, whether or not a report is due, so the advanced
                // watermarks and new entries persist even when no email goes out.
                TransactionLogController.SaveTransactionLog(bu.BusinessUnitGuid, Security.Encrypt(doc.ToString(), Security.AppDecrypt(bu.TenantKey)));
            }

            // An email is built only when a log month is due and at least one licensed tenant was
            // processed.
            if (sendLog && logUploaded)
            {
                bool sentLog = false;

                // Instance-wide settings win; the first tenant's name and address fill in when
                // they are empty.
                string instanceName = GlobalOptionsController.GetInstanceName(false);
                if (string.IsNullOrEmpty(instanceName))
                {
                    instanceName = firstTenantName;
                }

                var instanceAddress = GlobalOptionsController.GetInstanceFromAddress(false);
                if (string.IsNullOrEmpty(instanceAddress))
                {
                    instanceAddress = fromAddress;
                }

                // Subject ends with the reported month name and year, e.g. a run in month 1 names
                // December of the previous year.
                string subject = instanceName + " Transaction Log " + new CultureInfo("en-AU").DateTimeFormat.GetMonthName(logMonth) + " " + logYear;
                string toAddress = GlobalOptionsController.GetTransactionEmail(false);

                // Extra recipients come from the transaction email setting; commas and semicolons
                // both separate, so a,b;c yields three addresses.
                var cc = new string[] { };
                if (!string.IsNullOrEmpty(toAddress))
                {
                    toAddress = toAddress.Replace(',', ';');
                    cc = toAddress.Split(';');
                }

                // TOTALS repeats the per-tenant sections using the all-tenant dictionaries built
                // in the loop.
                summary += "TOTALS<br><br>";
                summary = summary + SubmissionCounts(submissionCount) + "<br>";
                summary += "ACTIONS<br>";
                summary = summary + RoutingTypeCounts(routingCount, routingTypes) + "<br>";
                summary += "DOCUMENTS GENERATED<br>";
                summary = summary + ValueCounts(valueCount) + "<br>";
                summary += "ESCALATIONS<br>";
                summary = summary + RoutingTypeCounts(escalationCount, routingTypes) + "<br>";
                summary += "EMAILS<br>";
                summary += ValueCounts(emailCount);

                List<Attachment> attachments = new List<Attachment>();
                // Two attachments carry the same CSV: one as plain UTF-8, the other encrypted by
                // Security.Encrypt with a fixed key string.
                var tLogcsv = new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(csv)), "transactionLog.csv");
                attachments.Add(tLogcsv);

                var tLog = new Attachment(new MemoryStream(Security.Encrypt(csv, "TRANSACTION_LOG_PASSWORD")), "transactionLog.log");
                attachments.Add(tLog);

                try
                {
                    EmailHelper.SendEmail("Transaction Log", Guid.Empty, subject, new string[] { "transactions@licensing.example" }, cc, null, instanceAddress, instanceName, summary, null, null, attachments, Guid.Empty, Guid.Empty);
                    // The last-email date moves to monthStart only after SendEmail returns, so a
                    // failure leaves the report due and it is retried on the next call.
                    GlobalOptionsController.UpdateLastLogEmailDate(monthStart);
                    sentLog = true;
                }
                catch (Exception ex)
                {
                    // Send failures are logged with the inner exception's message appended when
                    // present, and the method then returns null.
                    string message = "Transaction Log email could not be sent to Cybevex: " + ex.Message;
                    if (ex.InnerException != null)
                    {
                        message += ". " + ex.InnerException.Message;
                    }

                    log.LogError(message);
                }

                if (sentLog)
                {
                    // The caller uses this as the cutoff for pruning the entries that were just
                    // reported.
                    return monthStart;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes every entry dated before emailTime from the five sections of each enabled,
        /// licensed tenant's stored log, then re-encrypts and saves it. Watermarks are attributes
        /// on the section elements and are left as they are, so pruned rows are not fetched again.
        /// </summary>
        private static void CleanupTransactionLogs(ILogging log, DateTime emailTime)
        {
            foreach (var bu in BusinessUnitController.GetBusinessUnits())
            {
                if (bu.Disabled)
                {
                    continue;
                }

                if (!LicenseController.HasTransactionalLicense(bu.BusinessUnitGuid))
                {
                    continue;
                }

                var tLog = TransactionLogController.GetTransactionLog(bu.BusinessUnitGuid);

                // Tenants with no stored log are skipped; nothing is created here.
                if (tLog != null)
                {
                    var doc = XDocument.Parse(Security.Decrypt(tLog, Security.AppDecrypt(bu.TenantKey)));

                    var transactionNode = doc.Element("TransactionLog");

                    var removeItems = new List<XElement>();

                    // Sections are read with Element directly, so they must already exist;
                    // UpdateTransactionLog adds any missing section through GetTransactionNode
                    // before it saves.
                    foreach (XElement item in transactionNode.Element("Submissions").Elements("Submission"))
                    {
                        var completeDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (completeDate < emailTime)
                        {
                            removeItems.Add(item);
                        }
                    }

                    foreach (XElement item in transactionNode.Element("Actions").Elements("Action"))
                    {
                        var actionDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (actionDate < emailTime)
                        {
                            removeItems.Add(item);
                        }
                    }

                    foreach (XElement item in transactionNode.Element("Documents").Elements("Document"))
                    {
                        var dateCreated = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (dateCreated < emailTime)
                        {
                            removeItems.Add(item);
                        }
                    }

                    foreach (XElement item in transactionNode.Element("Escalations").Elements("Escalation"))
                    {
                        var escDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (escDate < emailTime)
                        {
                            removeItems.Add(item);
                        }
                    }

                    foreach (XElement item in transactionNode.Element("Emails").Elements("Email"))
                    {
                        var emailDate = Convert.ToDateTime(item.Attribute("DateTimeUTC").Value);
                        if (emailDate < emailTime)
                        {
                            removeItems.Add(item);
                        }
                    }

                    // Removal waits until all scans finish because Elements() is evaluated lazily,
                    // and removing an element during its enumeration would cut the walk short.
                    foreach (XElement item in removeItems)
                    {
                        item.Remove();
                    }

                    TransactionLogController.SaveTransactionLog(bu.BusinessUnitGuid, Security.Encrypt(doc.ToString(), Security.AppDecrypt(bu.TenantKey)));
                }
            }
        }

        /// <summary>
        /// Builds an empty log: a TransactionLog root with a DateCreatedUTC child and the five
        /// sections, each carrying the given date as its LastUpdateUTC watermark.
        /// </summary>
        private static XDocument CreateNewTransactionLog(DateTime lastUpdatedDateUTC)
        {
            var newLog = new XDocument();
            var transactionLog = new XElement("TransactionLog");
            var dateCreated = new XElement("DateCreatedUTC", DateTime.UtcNow);
            transactionLog.Add(dateCreated);
            var submissionNode = new XElement("Submissions");
            submissionNode.Add(new XAttribute("LastUpdateUTC", lastUpdatedDateUTC));
            transactionLog.Add(submissionNode);
            var actionNode = new XElement("Actions");
            actionNode.Add(new XAttribute("LastUpdateUTC", lastUpdatedDateUTC));
            transactionLog.Add(actionNode);
            var docNode = new XElement("Documents");
            docNode.Add(new XAttribute("LastUpdateUTC", lastUpdatedDateUTC));
            transactionLog.Add(docNode);
            var escNode = new XElement("Escalations");
            escNode.Add(new XAttribute("LastUpdateUTC", lastUpdatedDateUTC));
            transactionLog.Add(escNode);
            var emailNode = new XElement("Emails");
            emailNode.Add(new XAttribute("LastUpdateUTC", lastUpdatedDateUTC));
            transactionLog.Add(emailNode);
            newLog.Add(transactionLog);
            return newLog;
        }

        /// <summary>
        /// Returns the named section. If it is absent, creates and attaches it with the same fixed
        /// initial watermark a new log uses, so older logs gain a section added later and backfill
        /// its history.
        /// </summary>
        private static XElement GetTransactionNode(XElement transactionNode, string nodeName)
        {
            XElement sectionNode = transactionNode.Element(nodeName);
            if (sectionNode == null)
            {
                // Doesn't exist yet, create
                sectionNode = new XElement(nodeName);
                sectionNode.Add(new XAttribute("LastUpdateUTC", new DateTime(2015, 12, 01, 0, 0, 0, DateTimeKind.Utc)));
                transactionNode.Add(sectionNode);
            }

            return sectionNode;
        }

        /// <summary>
        /// Renders one line per type as description: count (guid)&lt;br&gt;; a type with no known
        /// description shows an empty one, e.g. : 4 (guid)&lt;br&gt;. An empty dictionary renders
        /// as an empty string.
        /// </summary>
        private static string RoutingTypeCounts(Dictionary<Guid, int> routingTypeCount, Dictionary<Guid, string> types)
        {
            string retVal = "";
            foreach (var kvp in routingTypeCount)
            {
                retVal = retVal + GetRoutingTypeDescription(kvp.Key, types) + ": " + kvp.Value + " (" + kvp.Key.ToString() + ")" + "<br>";
            }

            return retVal;
        }

        /// <summary>
        /// Reads keys 2 and 3 directly, so every dictionary passed in is seeded with both.
        /// </summary>
        private static string SubmissionCounts(Dictionary<int, int> submissionCount)
        {
            string retVal = "Workflow Steps: " + submissionCount[2] + "<br>";
            retVal = retVal + "Project Completions: " + submissionCount[3] + "<br>";
            return retVal;
        }

        /// <summary>
        /// Renders one line per key as key: count&lt;br&gt;, e.g. pdf: 3&lt;br&gt;; empty input
        /// gives an empty string.
        /// </summary>
        private static string ValueCounts(Dictionary<string, int> valueCount)
        {
            string retVal = "";
            foreach (var kvp in valueCount)
            {
                retVal = retVal + kvp.Key + ": " + kvp.Value + "<br>";
            }

            return retVal;
        }

        /// <summary>
        /// Caches descriptions in the caller's dictionary and fetches from RoutingTypeController
        /// only on the first sight of a guid. A type it cannot find is cached as an empty string,
        /// so it is not looked up again.
        /// </summary>
        private static string GetRoutingTypeDescription(Guid typeId, Dictionary<Guid, string> types)
        {
            if (!types.ContainsKey(typeId))
            {
                var routingType = RoutingTypeController.GetRoutingTypeDetails(typeId);

                string typeDescription = "";
                if (routingType != null)
                {
                    typeDescription = routingType.Description;
                }

                types.Add(typeId, typeDescription);
            }

            return types[typeId];
        }

        /// <summary>
        /// Maps state 2 to Workflow Step and every other value to Project Completion.
        /// </summary>
        private static string GetCompletionStateDescription(int completionState)
        {
            if (completionState == 2)
                return "Workflow Step";

            return "Project Completion";
        }
    }
}
