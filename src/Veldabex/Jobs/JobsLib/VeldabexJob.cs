using System;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    /// <summary>
    /// Base of a job: Run initializes the job once and then runs its logic.
    /// </summary>
    public abstract class VeldabexJob
    {
        /// <summary>
        /// An empty connection string stands for the one of the program's config.
        /// </summary>
        public void Run(string connectionString, int processId, string[] parameters)
        {
            Initialize(processId, String.IsNullOrEmpty(connectionString) ? Database.SqlConnString : connectionString);
            Run();
        }

        protected abstract void Initialize(int processId, string connectionString);

        protected abstract void Run();
    }
}
