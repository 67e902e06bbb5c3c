/*
 * Sets the licence, builds configuration, registers it with a service locator and loads
 * extensions. After that it either runs one pass of the task groups in the console or hands
 * control to the Windows service host. A console pass runs frequent and infrequent tasks, then
 * daily tasks only if they have not yet run today.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Cybevex.Common;
using Cybevex.Controller;
using Cybevex.ExtensionService;
using Cybevex.License;
using Cybevex.QAWizard;
using Microsoft.Extensions.Configuration;
using CommonServiceLocator;

namespace ValviFen
{
    static class Program
    {
        static void Main(string[] args)
        {
            LicenseOptions.SetLicense();

            ServiceModule module = new ServiceModule();
            var config = new ConfigurationBuilder();
            config.SetBasePath(AppDomain.CurrentDomain.BaseDirectory);
            // This source is added before the JSON file and environment variables. Later sources
            // win in ConfigurationBuilder, so a DefaultConnection key in either of them overrides
            // this value.
            var connStringObj = System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"];
            if (connStringObj != null)
            {
                config.AddInMemoryCollection(new System.Collections.Generic.Dictionary<string, string>
                {
                    { "ConnectionStrings:DefaultConnection", Functions.GetProviderlessConnectionString(connStringObj.ConnectionString) }
                });
            }
            // Because optional is false, Build throws if appSettings.json is missing from the base
            // directory. reloadOnChange picks up edits while the process runs.
            config.AddJsonFile("appSettings.json", false, true);
            config.AddEnvironmentVariables();
            var configRoot = config.Build();
            // Binding the built root as a singleton gives every resolve of IConfigurationRoot
            // through the locator this same instance.
            module.BindSingleton(typeof(IConfigurationRoot), configRoot);

            var locator = new BasicIocLocator(module);
            ServiceLocator.SetLocatorProvider(() => locator);

            ExtensionService.LoadExtensions();

            // Only a first argument of "-console", in any letter case, runs a single pass and
            // exits. No arguments, or any other first argument, start the service.
            if (args != null
                && args.Length > 0
                && args[0].Equals("-console", StringComparison.OrdinalIgnoreCase))
            {
                RunImmediate().Wait();
            }
            else
            {
                ServiceBase.Run(new Scheduler());
            }
        }

        static async Task RunImmediate()
        {
            ILogging logger = new TraceLogging();
            logger.LogStart();
            await TaskRunner.ExecuteFrequentTasksAsync(logger);
            TaskRunner.ExecuteInfrequentTasks(logger);

            // Uses the same stored last-run date as the service's hourly check, so a console pass
            // and the service never both run daily tasks on one date. The date is saved before the
            // tasks run, so a failing run is not retried that day.
            if (GlobalOptionsController.GetDailyScheduleLastRun(false) < DateTime.Today)
            {
                GlobalOptionsController.UpdateDailyScheduleLastRun(DateTime.Today);
                TaskRunner.ExecuteDailyTasks(logger);
            }
            logger.LogCompleted();
        }
    }
}
