/*
 * Lets Quartz build jobs from the dependency-injection container, so a job's constructor
 * dependencies are resolved on each firing. A job type that is not registered in the container
 * resolves to null.
 */
using Quartz;
using Quartz.Spi;
using System;

namespace SendDataAgent.Quartz
{
    public class IoCJobFactory : IJobFactory
    {
        private readonly IServiceProvider _factory;

        public IoCJobFactory(IServiceProvider factory)
        {
            _factory = factory;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return _factory.GetService(bundle.JobDetail.JobType) as IJob;
        }

        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }
}
