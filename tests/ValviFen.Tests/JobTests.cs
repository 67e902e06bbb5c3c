/*
 * Integration tests that run the built ValviFen.exe under mono, either once with -console or as a
 * mono-service daemon, against a PostgreSQL database. Each test inserts its own rows through Sql,
 * runs the program, and then checks tables, console output or mail files in MAIL_DIR/new. Rows are
 * not deleted between tests, so each assertion filters on fresh Guids or unique subjects. The
 * constructor closes the daily gate by setting DailyScheduleLastRun to today. Only
 * RunConsole(daily: true) reopens it, by moving that date back one day.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Npgsql;
using Xunit;

// The jobs share one database and one daily gate, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValviFen.Tests
{
    /// <summary>
    /// Each job runs through the built ValviFen.exe, on rows the test inserts into the database
    /// that stubs/setup.sh prepares.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The test output folder serves as the processes' working directory, so ValviFen.exe and
        /// the service lock file are expected there.
        /// </summary>
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string MailFolder = Path.Combine(Environment.GetEnvironmentVariable("MAIL_DIR") ?? "/tmp/valvifen-mail", "new");

        /// <summary>
        /// Returns the first column of the first row, or null when there is none. Unlike
        /// DataService, only null values are bound as NULL, and DateTime.MinValue is sent as
        /// itself.
        /// </summary>
        private static object Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection("Host=localhost;Username=valvifen;Password=valvifen;Database=valvifen"))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                }

                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// count(*) comes back as a boxed bigint, which Convert turns into a long.
        /// </summary>
        private static long Count(string sql, params object[] values) => Convert.ToInt64(Sql(sql, values));

        private static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = OutputFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }

        /// <summary>
        /// The daily tasks run when the last daily run is before today.
        /// </summary>
        private static string RunConsole(bool daily = false)
        {
            if (daily)
            {
                SetDailyLastRun(DateTime.Today.AddDays(-1));
            }

            // The run counts only if the process exits with code 0. Stdout and stderr are joined
            // so that log lines written to either can be asserted.
            using (var process = Start("mono", "ValviFen.exe -console"))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static void SetDailyLastRun(DateTime date)
        {
            // The INSERT has no column list, so it relies on global_option's columns being
            // business_unit_guid, name, value in that order.
            Sql("INSERT INTO global_option VALUES (@p0, 'DailyScheduleLastRun', @p1) ON CONFLICT (business_unit_guid, name) DO UPDATE SET value = excluded.value", Guid.Empty, date.ToString("o"));
        }

        /// <summary>
        /// A null nextRunUtc gives a definition that is never due, and every column not listed
        /// keeps its database default.
        /// </summary>
        private static Guid Definition(DateTime? nextRunUtc, bool enabled = true, string watchFolder = null)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO job_definition (job_definition_id, is_enabled, watch_folder, next_run_utc) VALUES (@p0, @p1, @p2, @p3)", id, enabled, watchFolder, nextRunUtc);
            return id;
        }

        private static Guid BusinessUnit(string fromAddress = null)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO business_unit (business_unit_guid, name) VALUES (@p0, @p1)", id, "Unit " + id);
            // The FromEmailAddress row is always written, with a NULL value when no address is
            // given.
            Sql("INSERT INTO global_option VALUES (@p0, 'FromEmailAddress', @p1)", id, fromAddress);
            return id;
        }

        private static DateTime? NextRun(Guid definitionId) => Sql("SELECT next_run_utc FROM job_definition WHERE job_definition_id = @p0", definitionId) as DateTime?;

        /// <summary>
        /// Mails are matched by their Subject header. Older mails stay in the folder, so tests give
        /// each subject a fresh Guid.
        /// </summary>
        private static string[] Mails(string subject) => Directory.GetFiles(MailFolder).Select(File.ReadAllText).Where(m => m.Contains("Subject: " + subject)).ToArray();

        /// <summary>
        /// Polls up to 40 times, 500 ms apart, which gives the condition about 20 seconds to become
        /// true.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 40; i++)
            {
                if (condition())
                {
                    return true;
                }

                Thread.Sleep(500);
            }

            return false;
        }

        public JobTests()
        {
            // xUnit creates a new instance for each test, so every test starts with the daily
            // tasks already done for today.
            SetDailyLastRun(DateTime.Today);
        }

        [Fact]
        public void ConsoleRunPrintsStartAndCompletion()
        {
            var output = RunConsole();

            Assert.Contains("scheduler starting", output);
            Assert.Contains("scheduler completed", output);
        }

        [Fact]
        public void ServiceProcessesADueDefinitionOnTheFirstShortTickAndStops()
        {
            var definition = Definition(DateTime.UtcNow.AddMinutes(-1));
            var lockFile = Path.Combine(OutputFolder, "service.lock");

            // The launcher process exits once the daemon is started, so waiting on it does not
            // wait for the service itself.
            using (var service = Start("mono-service", $"-d:{OutputFolder} -l:{lockFile} ValviFen.exe"))
            {
                service.WaitForExit();
            }

            // Status 1 is JobStatus.Complete, so the due definition's job was both queued and
            // processed.
            Assert.True(Eventually(() => Count("SELECT count(*) FROM job WHERE job_definition_guid = @p0 AND status = 1", definition) == 1));

            // The lock file holds the daemon's process id. The service is stopped with SIGTERM,
            // and the test passes once /proc no longer lists it.
            var pid = File.ReadAllText(lockFile).Trim();
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            Assert.True(Eventually(() => !Directory.Exists("/proc/" + pid)));
        }

        [Fact]
        public void DueDefinitionsAreQueuedWhenEnabledAndMoveToTheirEarliestNextRun()
        {
            var enabled = Definition(DateTime.UtcNow.AddMinutes(-1));
            var disabled = Definition(DateTime.UtcNow.AddMinutes(-1), enabled: false);
            var notDue = Definition(DateTime.UtcNow.AddDays(1));
            var start = DateTime.UtcNow.AddHours(-1).AddMinutes(-30);
            // Worked example: start is now minus 90 minutes with a 60-minute interval, so the next
            // date is start plus 2 hours, 30 minutes from now. The zero-interval pattern starting
            // in 3 days is later and loses.
            Sql("INSERT INTO recurrence_pattern VALUES (@p0, @p1, 60), (@p0, @p2, 0)", enabled, start, DateTime.UtcNow.AddDays(3));
            Sql("INSERT INTO recurrence_pattern VALUES (@p0, @p1, 60)", disabled, start);

            RunConsole();

            Assert.Equal(1, Count("SELECT count(*) FROM job WHERE job_definition_guid = @p0", enabled));
            Assert.Equal(start.AddHours(2), NextRun(enabled).Value, TimeSpan.FromMilliseconds(1));
            Assert.Equal(0, Count("SELECT count(*) FROM job WHERE job_definition_guid IN (@p0, @p1)", disabled, notDue));
            // The disabled definition is not queued, but its next run still moves forward.
            Assert.Equal(start.AddHours(2), NextRun(disabled).Value, TimeSpan.FromMilliseconds(1));
        }

        [Fact]
        public void QueuedJobsAreProcessedWithASecondPassForWatchFolderFiles()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "1.txt"), "one");
            File.WriteAllText(Path.Combine(folder, "2.txt"), "two");
            var definition = Definition(DateTime.UtcNow.AddMinutes(-1), watchFolder: folder);
            var adHoc = (Guid)Sql("INSERT INTO job (status) VALUES (0) RETURNING job_id");

            RunConsole();

            Assert.Empty(Directory.GetFiles(folder));
            Assert.Equal(3, Count("SELECT count(*) FROM job WHERE job_definition_guid = @p0 AND status = 1", definition));
            Assert.Equal(1, Count("SELECT count(*) FROM job WHERE job_id = @p0 AND status = 1", adHoc));
            // With no recurrence patterns the next run becomes DateTime.MinValue, which is stored
            // as NULL, so the definition is never due again.
            Assert.Null(NextRun(definition));
        }

        [Fact]
        public void OldDefinitionsWithNoNextRunAreDeletedAfterTheirDays()
        {
            string insert = "INSERT INTO job_definition (job_definition_id, delete_after_days, next_run_utc, last_run_utc, date_created_utc) VALUES (@p0, 30, @p1, @p2, @p3)";
            Guid ranLongAgo = Guid.NewGuid(), neverRan = Guid.NewGuid(), ranRecently = Guid.NewGuid(), scheduled = Guid.NewGuid();
            // delete_after_days is 30. Definitions last run, or never run and created, 31 days ago
            // are deleted; one that ran 29 days ago or still has a next run is kept.
            var old = DateTime.UtcNow.AddDays(-31);
            Sql(insert, ranLongAgo, null, old, old);
            Sql(insert, neverRan, null, null, old);
            Sql(insert, ranRecently, null, DateTime.UtcNow.AddDays(-29), old);
            Sql(insert, scheduled, DateTime.UtcNow.AddDays(1), old, old);

            RunConsole();

            Assert.Equal(2, Count("SELECT count(*) FROM job_definition WHERE job_definition_id IN (@p0, @p1, @p2, @p3)", ranLongAgo, neverRan, ranRecently, scheduled));
            Assert.Equal(0, Count("SELECT count(*) FROM job_definition WHERE job_definition_id IN (@p0, @p1)", ranLongAgo, neverRan));
        }

        [Fact]
        public void TransactionLogSkipsEveryTenantWithoutATransactionalLicence()
        {
            Sql("DELETE FROM global_option WHERE name = 'LastLogEmailDate'");
            var unit = BusinessUnit("noreply@example.com");

            RunConsole();

            Assert.Equal(0, Count("SELECT count(*) FROM transaction_log WHERE business_unit_guid = @p0", unit));
            Assert.Equal(0, Count("SELECT count(*) FROM global_option WHERE name = 'LastLogEmailDate'"));
            Assert.Empty(Mails("Transaction Log"));
        }

        [Fact]
        public void DailyCleanUpDeletesCompletedJobs()
        {
            // Status 1 is JobStatus.Complete, the status that the daily clean-up deletes.
            var completed = (Guid)Sql("INSERT INTO job (status) VALUES (1) RETURNING job_id");

            RunConsole(daily: true);

            Assert.Equal(0, Count("SELECT count(*) FROM job WHERE job_id = @p0", completed));
        }

        [Fact]
        public void DailyDirectorySyncStartsForEachBusinessUnit()
        {
            Guid first = BusinessUnit(), second = BusinessUnit();

            RunConsole(daily: true);

            Assert.Equal(2, Count("SELECT count(*) FROM directory_sync WHERE business_unit_guid IN (@p0, @p1)", first, second));
        }

        [Fact]
        public void DailyTasksRunOnceADay()
        {
            // This run reopens the gate and the daily tasks record today. The unit is created
            // after that, so the plain second run must skip the sync and leave it with no row.
            RunConsole(daily: true);
            var unit = BusinessUnit();

            RunConsole();

            Assert.Equal(DateTime.Today, DateTime.Parse((string)Sql("SELECT value FROM global_option WHERE name = 'DailyScheduleLastRun'")));
            Assert.Equal(0, Count("SELECT count(*) FROM directory_sync WHERE business_unit_guid = @p0", unit));
        }

        [Fact]
        public void DueWorkflowRemindersAreMailedAndMoveToTheirNextReminder()
        {
            var unit = BusinessUnit("workflow@example.com");
            Guid taskState = Guid.NewGuid(), recurrence = Guid.NewGuid(), recurring = Guid.NewGuid(), oneOff = Guid.NewGuid(), notDue = Guid.NewGuid();
            Sql("INSERT INTO task_state VALUES (@p0, 'assignee@example.com')", taskState);
            var start = DateTime.UtcNow.AddMinutes(-90);
            Sql("INSERT INTO recurrence_pattern VALUES (@p0, @p1, 60)", recurrence, start);
            string insert = "INSERT INTO workflow_reminder (\"EscalationId\", \"BusinessUnitGuid\", \"TaskStateGuid\", \"EmailTo\", \"EmailCC\", \"SendToAssignee\", \"EmailSubject\", \"EmailBody\", \"RecurrenceId\", next_reminder_utc) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, '<p>Please act</p>', @p7, @p8)";
            // The recurring reminder has To split on ';' and Cc split on ',', and SendToAssignee
            // adds the task state's assignee.
            Sql(insert, recurring, unit, taskState, "a@example.com;b@example.com", "c@example.com, d@example.com", true, "Recurring " + recurring, recurrence, DateTime.UtcNow.AddMinutes(-1));
            Sql(insert, oneOff, unit, taskState, "a@example.com", null, false, "One-off " + oneOff, null, DateTime.UtcNow.AddMinutes(-1));
            Sql(insert, notDue, unit, taskState, "a@example.com", null, false, "Not due " + notDue, null, DateTime.UtcNow.AddDays(1));

            RunConsole();
            // The second run checks that nothing is sent twice: the recurring reminder has moved
            // 30 minutes ahead, and the one-off's next reminder was stored as NULL.
            RunConsole();

            var mail = Assert.Single(Mails("Recurring " + recurring));
            // The assignee comes after the EmailTo addresses, because it is appended to the split
            // list.
            Assert.Contains("To: a@example.com, b@example.com, assignee@example.com", mail);
            Assert.Contains("Cc: c@example.com, d@example.com", mail);
            Assert.Contains("From: workflow@example.com", mail);
            Assert.Contains("Content-Type: text/html", mail);
            Assert.Contains("<p>Please act</p>", mail);
            Assert.Equal(start.AddHours(2), (DateTime)Sql("SELECT next_reminder_utc FROM workflow_reminder WHERE \"EscalationId\" = @p0", recurring), TimeSpan.FromMilliseconds(1));
            Assert.Single(Mails("One-off " + oneOff));
            Assert.Empty(Mails("Not due " + notDue));
        }

        [Fact]
        public void AFailedReminderIsLoggedWithItsProjectAndStateAndStaysDue()
        {
            var unit = BusinessUnit();
            var escalation = Guid.NewGuid();
            var due = DateTime.UtcNow.AddMinutes(-1);
            // BusinessUnit() stores a NULL FromEmailAddress, so building the sender's MailAddress
            // throws, and the reminder goes to the catch block.
            Sql("INSERT INTO workflow_reminder (\"EscalationId\", \"BusinessUnitGuid\", \"ProjectName\", \"StateName\", \"EmailTo\", \"EmailSubject\", next_reminder_utc) VALUES (@p0, @p1, 'Project ' || @p0, 'Approval', 'a@example.com', @p2, @p3)", escalation, unit, "Failing " + escalation, due);

            var output = RunConsole();

            Assert.Contains($"Workflow reminder for project Project {escalation}, state Approval could not be sent", output);
            Assert.Equal(due, (DateTime)Sql("SELECT next_reminder_utc FROM workflow_reminder WHERE \"EscalationId\" = @p0", escalation), TimeSpan.FromMilliseconds(1));
            // The row is deleted so that it does not fail again and log the same error in later
            // tests' runs.
            Sql("DELETE FROM workflow_reminder WHERE \"EscalationId\" = @p0", escalation);
        }
    }
}
