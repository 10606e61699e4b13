/*
 * Wraps the Quartz scheduler around a single durable job identified by ProcessJobKey. Each
 * incoming RabbitMQ message fires that job once through a new trigger. The trigger carries the
 * message JSON, the execution attempt id and the delivery tag, which ProcessAgentJob reads back
 * from its merged data map.
 */
using Newtonsoft.Json;
using Quartz;
using RabbitMQ.Client;
using Serilog;
using SendDataAgent.Database;
using SendDataAgent.Models;
using SendDataAgent.Portal;
using SendDataAgent.Rabbit;
using SendDataAgent.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Timers;

namespace SendDataAgent.Quartz
{
    public class AgentScheduler:IDisposable
    {
        private IScheduler _sched;

        public JobKey ProcessJobKey = new JobKey("ProcessAgentJob", "ProcessAgentJob");

        public AgentScheduler(IScheduler Scheduler)
        {
            _sched = Scheduler;

            // The job is stored durably so Quartz keeps it while it has no triggers. replace: true
            // overwrites any job already stored under the same key.
            var job = JobBuilder.Create<ProcessAgentJob>()
                .WithIdentity(ProcessJobKey)
                .StoreDurably()
                .Build();

            _sched.AddJob(job, replace: true);
        }

        public void Stop()
        {
            _sched.Shutdown().Wait();
        }

        public void TriggerProcessJob(string JobExecutionJson, int JobExectutionAttempt, ulong DeliveryTag)
        {
            ITrigger trigger = TriggerBuilder.Create()
                .ForJob(ProcessJobKey)
                .UsingJobData("JobExecution", JobExecutionJson)
                .UsingJobData("JobExectutionAttempt", JobExectutionAttempt)
                .UsingJobData("DeliveryTag",(double) DeliveryTag)
                .StartNow()
                .Build();

            _sched.ScheduleJob(trigger);
        }

        public void InterruptProcessJob()
        {
            _sched.Interrupt(ProcessJobKey).Wait();
        }

        public void Dispose()
        {
            _sched.Clear();
        }
    }
}
