// Stand-in for the product's document engine (Worker): it generates no documents. It takes the
// files out of a definition's watch folder, queueing one job of that definition for each, and
// marks the job it was handed complete.
using System;
using System.IO;
using System.Threading.Tasks;
using Cybevex.Controller;
using Cybevex.Data.Service;
using Cybevex.Model;

namespace Cybevex.Worker
{
    public class Worker
    {
        public Task ProcessQueuedJobAsync(Guid jobId, JobDefinition definition)
        {
            if (!string.IsNullOrEmpty(definition?.WatchFolder) && Directory.Exists(definition.WatchFolder))
            {
                foreach (var file in Directory.GetFiles(definition.WatchFolder))
                {
                    JobController.Queue(definition.JobDefinitionId, definition.OwnerGuid, JobStatus.Scheduled);
                    File.Delete(file);
                }
            }

            DataService.Execute("UPDATE job SET status = @p1 WHERE job_id = @p0", jobId, (int)JobStatus.Complete);
            return Task.CompletedTask;
        }
    }
}
