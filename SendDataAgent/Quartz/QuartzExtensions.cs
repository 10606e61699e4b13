/*
 * Registers a Quartz scheduler in the container. Once the provider is built, it attaches the job
 * listener and the container-backed job factory and then starts the scheduler.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using System;

namespace SendDataAgent.Quartz
{
    public static class QuartzExtensions
    {
        public static void UseQuartz(this IServiceProvider provider)
        {
            var Scheduler = provider.GetService<IScheduler>();
            // AnyGroup attaches the listener to every job, not only to ProcessJobKey.
            Scheduler.ListenerManager.AddJobListener(provider.GetService<JobListener>(), global::Quartz.Impl.Matchers.GroupMatcher<JobKey>.AnyGroup());
            
            Scheduler.JobFactory = new IoCJobFactory(provider);

            Scheduler.Start();
        }

        public async static void AddQuartz(this IServiceCollection services)
        {
            //Configuring BackgroudJobs with Scheduler and Jobs
            var schedFact = new StdSchedulerFactory();

            // Blocks on the default StdSchedulerFactory scheduler. The scheduler is registered as
            // a singleton IScheduler but is not started until UseQuartz runs.
            var sched = schedFact.GetScheduler().Result;

            //on schedulerStart we attached instance of it in IoC Container
            services.AddSingleton(sched);
        }
    }
}
