/*
 * Mails every workflow reminder that is due now and schedules its next one. All due rows are first
 * read into NotifyTask objects, and the reader is disposed before any mail goes out. If that read
 * fails, the error is logged and nothing is sent this run. Each reminder is then sent in its own
 * try block, so one failure does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cybevex.Common;
using Cybevex.Controller;

namespace ValviFen
{
    internal partial class TaskRunner
    {
        private static async Task SendWorkflowRemindersAsync(ILogging log)
        {
            var reminders = new List<NotifyTask>();

            try
            {
                // Everything is read into the list first, so a slow or failing send never runs
                // while this reader is open.
                using (DbDataReader dr = await WorkflowController.GetDueRemindersAsync(DateTime.UtcNow))
                {
                    while (dr.Read())
                    {
                        reminders.Add(new NotifyTask
                        {
                            BusinessUnitGuid = dr["BusinessUnitGuid"] as Guid? ?? Guid.Empty,
                            EmailTo = dr["EmailTo"] as string,
                            StateName = dr["StateName"] as string,
                            ProjectName = dr["ProjectName"] as string,
                            TaskStateGuid = dr["TaskStateGuid"] as Guid? ?? Guid.Empty,
                            EmailSubject = dr["EmailSubject"] as string,
                            EmailBody = dr["EmailBody"] as string,
                            RecurrenceId = dr["RecurrenceId"] as Guid? ?? Guid.Empty,
                            EscalationId = dr["EscalationId"] as Guid? ?? Guid.Empty,
                            SendToAssignee = dr["SendToAssignee"] as bool? ?? false,
                            EmailCC = dr["EmailCC"] as string,
                            ProjectGuid = dr["ProjectGuid"] as Guid? ?? Guid.Empty
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows already read before the failure are dropped with the rest and will be read
                // again on the next run.
                log.LogError(ex.ToString());
                return;
            }

            foreach (var task in reminders)
            {
                try
                {
                    // SplitAddresses builds a new list on every call, so the assignee can be
                    // appended without touching any other list.
                    var to = SplitAddresses(task.EmailTo);
                    if (task.SendToAssignee)
                    {
                        to.Add(WorkflowController.GetAssigneeEmail(task.TaskStateGuid));
                    }

                    var fromAddress = GlobalOptionsController.GetFromEmailAddress(task.BusinessUnitGuid, false);
                    EmailHelper.SendEmail("Workflow Reminder", task.BusinessUnitGuid, task.EmailSubject, to, SplitAddresses(task.EmailCC), null, fromAddress, null, task.EmailBody, null, null, null, task.ProjectGuid, task.TaskStateGuid);

                    // As for job definitions, the next reminder is the earliest next date of the
                    // recurrence's patterns; a reminder with no recurrence is not sent again.
                    var nextReminder = DateTime.MinValue;
                    if (task.RecurrenceId != Guid.Empty)
                    {
                        var patterns = RecurrencePatternController.GetRecurrencePatterns(task.RecurrenceId);
                        if (patterns.Count > 0)
                        {
                            // A pattern started 90 minutes ago with a 60-minute interval gives a
                            // start plus 120 minutes, which is 30 minutes from now. A pattern
                            // starting in three days gives its start, and the smaller of the two
                            // wins.
                            nextReminder = patterns.Min(r => RecurrencePatternController.GetNextDate(r));
                        }
                    }

                    WorkflowController.UpdateNextReminder(task.EscalationId, nextReminder);
                }
                catch (Exception ex)
                {
                    // The next reminder is left as it was, so a failed send stays due and is
                    // tried again on the next run.
                    log.LogError("Workflow reminder for project " + task.ProjectName + ", state " + task.StateName + " could not be sent: " + ex);
                }
            }
        }

        private static List<string> SplitAddresses(string addresses)
        {
            // A null value gives an empty list. Empty entries such as those in "a;;b" are dropped,
            // but spaces are kept, so "c@x, d@x" gives "c@x" and " d@x".
            return (addresses ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
