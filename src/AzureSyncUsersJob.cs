/*
 * Runs a console job that syncs users per mandator: Main creates a SyncUsersJob and starts it
 * through the inherited three-argument Run. Initialize collects active mandator ids, and the
 * parameterless Run walks them, syncing only mandators with an app id configured. That Run depends
 * on Initialize having filled the list first.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using Veldabex.Jobs.JobsLib;
using WELRODOR.Utils;

namespace AzureSyncUsersJob
{
    internal class Program
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        static void Main(string[] args)
        {
            log.Info("Job AzureSyncUsersJob started");

            //Read the connection string of the database
            var connString = Database.SqlConnString;

            // Any exception escaping the job is logged as fatal here, so Main still reaches the
            // finished log line.
            try
            {
                var job = new SyncUsersJob();

                //Run the job logic
                job.Run("", 1, null);
            }
            catch (Exception e)
            {
                //We just log the exception with a fatal error meaning that the application exits
                log.Fatal("Job AzureSyncUsersJob terminated because of an exception; please fix the issue and restart the application!", e);
            }

            log.Info("Job AzureSyncUsersJob finished");
        }
    }

    public class SyncUsersJob : VeldabexJob
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Active mandator ids; null until Initialize runs.
        /// </summary>
        private List<Guid> _mandators;

        protected override void Initialize(int processId, string connectionString)
        {
            // Each active-mandator row contributes its id column read as a Guid.
            _mandators = BOMandator.GetActiveMandators().AsEnumerable()
                .Select(row => DbUtil.GetColumnValue<Guid>(row, "id"))
                .ToList();
        }

        protected override void Run()
        {
            log.Info("Start AzureUsersSyncJob.");

            try
            {
                foreach (var mandatorId in _mandators)
                {
                    var appId = BOConfiguration.Instance.GetConfiguration("AzureSyncAppId", mandatorId);
                    // Mandators with a null or empty AzureSyncAppId are skipped silently.
                    if (!String.IsNullOrEmpty(appId))
                    {
                        AzureManager.SyncUsers(mandatorId, appId);
                    }
                }
            }
            catch (Exception exception)
            {
                // One mandator's failure ends the loop, so later mandators go unsynced this run;
                // the error is logged, not rethrown.
                log.Error("Caught exception while running AzureUsersSyncJob.", exception);
            }

            log.Info("Finished AzureUsersSyncJob.");
        }
    }
}
