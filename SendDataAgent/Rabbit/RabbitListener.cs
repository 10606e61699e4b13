/*
 * Turns each RabbitMQ delivery into one scheduled ProcessAgentJob. It opens an execution attempt
 * at the endpoint, reports status 0, schedules the job with the raw message, and pauses
 * consumption until JobListener resumes it after the job finishes.
 */
using Newtonsoft.Json;
using Quartz;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using SendDataAgent.Models;
using SendDataAgent.Portal;
using SendDataAgent.Quartz;
using System;
using System.Text;

namespace SendDataAgent.Rabbit
{
    public class RabbitListener
    {
        private readonly AgentConfiguration _Config;
        private readonly AgentScheduler _sched;
        private readonly EndPointOperations _Operations;
        private readonly RabbitConnection _Connection;

        public RabbitListener(AgentConfiguration Config,
            AgentScheduler Sched,
            RabbitConnection Connection,
            EndPointOperations Operations)
        {

            _Config = Config;
            _Operations = Operations;
            _sched = Sched;
            _Connection = Connection;
        }

        public void BindToRabbit()
        {
            // bind no evento recebido
            _Connection.ConsumeEvent = (model, ea) => {

                // While consumption is blocked, the delivery is neither acked nor nacked, so it
                // stays unacknowledged on the channel.
                if (_Connection.BlockedConsumption)
                {
                    Log.Logger.Information("consumo bloqueado devido a ja existir uma tarefa de processamento rodando");
                    return;
                }

                var body = ea.Body;
                // The body is UTF-8 JSON. The same string is passed to the trigger and
                // deserialized again by the job.
                var message = Encoding.UTF8.GetString(body);

                var mess = JsonConvert.DeserializeObject<JobExecutionRequest>(message);


                //Iniciar Sessao e obter o codigo da execução
                int JobExectutionAttempt;

                try
                {
                    JobExectutionAttempt = _Operations.BeginSendAgentProcess(mess.JobExecution, _Config.Name);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex, "Não foi possivel marcar essa tentativa de execução");
                    // With requeue set to false, the broker does not put this delivery back on the
                    // queue.
                    _Connection.Chanel.BasicNack(ea.DeliveryTag, false, false);
                    throw new JobExecutionException(ex);
                }

                //Enviar Primeiro evento de sinal para informar que chegou a tarefa
                //Assim se alguma outra maquina estiver vendo as tarefas ele já bloqueia em seguida
                _Operations.SendStatusToEndPoint(JobExectutionAttempt, $"Nova tarefa {mess.JobId} recebida pelo agente, iniciando processamento", 0);

                //Executar Tarefa Agendada no agent
                _sched.TriggerProcessJob(message, JobExectutionAttempt, ea.DeliveryTag);

                // Pausing after scheduling cancels the consumer, so no further message is taken
                // while this job runs.
                _Connection.BlockConnection();
            };

            //consumir
            _Connection.ConsumeStart();

        }


    }
}
