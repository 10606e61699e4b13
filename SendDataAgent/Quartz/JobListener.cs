/*
 * Hooks into Quartz job completion to resume the RabbitMQ consumption that RabbitListener paused
 * when it scheduled a job.
 */
using Quartz;
using SendDataAgent.Rabbit;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Quartz
{
    public class JobListener : IJobListener
    {
        public string Name { get; } = "NorteRelJobListener";
        private readonly RabbitConnection _Connection;

        public JobListener(RabbitConnection Connection)
        {
            _Connection = Connection;
        }

        public async Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {

        }

        public async Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {

        }

        /// <summary>
        /// Quartz calls this after every execution of any job, whether it returned or threw (in
        /// which case jobException is set). So consumption resumes after both success and failure,
        /// and UnBlockConnection clears the flag and starts a fresh consumer.
        /// </summary>
        public async Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            _Connection.UnBlockConnection();
        }
    }
}
