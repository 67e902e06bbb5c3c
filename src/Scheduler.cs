/*
 * Runs as a Windows service that drives the task runner from three timers. Frequent tasks run
 * every 10 seconds, infrequent tasks every 30 minutes, and an hourly check starts daily tasks at
 * most once per calendar date. Each handler turns its own timer off while it works and back on
 * afterward, so a slow pass pushes the next tick back instead of overlapping it. OnStart disposes
 * any timers left from an earlier start before creating new ones.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using Cybevex.Controller;

namespace ValviFen
{
    public partial class Scheduler : ServiceBase
    {
        private System.Timers.Timer m_ShortTimer;
        private System.Timers.Timer m_LongTimer;
        private System.Timers.Timer m_DailyTimer;
        private ILogging m_Logger = new WindowsEventLogging();

        public Scheduler()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            if (m_ShortTimer != null)
            {
                m_ShortTimer.Dispose();
            }

            if (m_LongTimer != null)
            {
                m_LongTimer.Dispose();
            }

            if (m_DailyTimer != null)
            {
                m_DailyTimer.Dispose();
            }

            // Intervals are in milliseconds: 10 * 1000 = 10 s, 1000 * 60 * 30 = 1,800,000 = 30
            // min, and 1000 * 60 * 60 = 3,600,000 = 1 h.
            m_ShortTimer = new System.Timers.Timer(10 * 1000);
            m_LongTimer = new System.Timers.Timer(1000 * 60 * 30);
            m_DailyTimer = new System.Timers.Timer(1000 * 60 * 60);

            m_ShortTimer.Elapsed += new ElapsedEventHandler(m_ShortTimer_Elapsed);
            m_LongTimer.Elapsed += new ElapsedEventHandler(m_LongTimer_Elapsed);
            m_DailyTimer.Elapsed += new ElapsedEventHandler(m_DailyTimer_Elapsed);

            m_ShortTimer.Start();
            m_LongTimer.Start();
            m_DailyTimer.Start();
        }

        protected override void OnStop()
        {
            m_ShortTimer.Enabled = false;
            m_LongTimer.Enabled = false;
            m_DailyTimer.Enabled = false;
            m_ShortTimer.Dispose();
            m_LongTimer.Dispose();
            m_DailyTimer.Dispose();
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread. Turning Enabled off before the await keeps
        /// further ticks from starting a second frequent pass while this one is still running.
        /// </summary>
        private async void m_ShortTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_ShortTimer.Enabled = false;
            await TaskRunner.ExecuteFrequentTasksAsync(m_Logger);
            m_ShortTimer.Enabled = true;
        }

        private void m_LongTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_LongTimer.Enabled = false;
            TaskRunner.ExecuteInfrequentTasks(m_Logger);
            m_LongTimer.Enabled = true;
        }

        /// <summary>
        /// Ticks once an hour but acts only when the stored date is before today. With yesterday's
        /// date stored, the first tick after midnight runs the daily tasks and later ticks skip
        /// them.
        /// </summary>
        private void m_DailyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_DailyTimer.Enabled = false;
            try
            {
                if (GlobalOptionsController.GetDailyScheduleLastRun(false) < DateTime.Today)
                {
                    GlobalOptionsController.UpdateDailyScheduleLastRun(DateTime.Today);
                    TaskRunner.ExecuteDailyTasks(m_Logger);
                }
            }
            finally
            {
                // The finally block keeps the hourly check alive even if the daily tasks throw.
                m_DailyTimer.Enabled = true;
            }
        }
    }
}
