/*
 * Owns the agent's single RabbitMQ connection and channel. The constructor connects and declares
 * the durable fanout exchange and this pool's durable queue. ConsumeStart attaches a manually
 * acknowledged consumer that takes one message at a time, and BlockConnection and
 * UnBlockConnection stop and restart that consumer around each job. The channel is exposed through
 * Chanel so that jobs can ack or nack deliveries on the same channel that received them.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using SendDataAgent.Models;
using System;

namespace SendDataAgent.Rabbit
{
    public class RabbitConnection
    {
        private readonly IModel _Channel;
        private QueuSystemConfiguration _QueueConfig;
        private readonly AgentConfiguration _Config;
        private readonly IConnection _Connection;

        //Controla se existe alguma tarefa em execução ou não, assim pode impedir que o consumidor continue consumindo a mesma tarefa
        private bool _BlockedConsumption = false;
        /// <summary>
        /// Read by RabbitListener's handler to skip deliveries that arrive while a job is running.
        /// </summary>
        public bool BlockedConsumption
        {
            get
            {
                return _BlockedConsumption;
            }
        }

        public IModel Chanel
        {
            get
            {
                return _Channel;
            }
        }



        //Evento a ser consumido quando a mensagem chega
        public EventHandler<BasicDeliverEventArgs> ConsumeEvent;

        //Objeto consumidor
        private EventingBasicConsumer _Consumer;

        public RabbitConnection(AgentConfiguration Config, QueuSystemConfiguration QueueConfig)
        {
            _Config = Config;
            _QueueConfig = QueueConfig;

            _Connection = CreateConnection();

            _Channel = _Connection.CreateModel();

            try
            {
                // A pool id of 7 gives the queue name pool#7. Agents configured with the same pool
                // id share one queue and compete for its messages.
                var queue = $"pool#{_Config.AgentPoolId}";

                _Channel.ExchangeDeclare("SendDataAgent", ExchangeType.Fanout, durable: true);

                _Channel.QueueDeclare(
                    queue: queue,
                    durable: true,
                    exclusive: false,
                    autoDelete: false,
                    arguments: null);

                // Fanout exchanges ignore the routing key, so every message published to
                // SendDataAgent reaches every bound pool queue.
                _Channel.QueueBind(queue: queue, "SendDataAgent", "");

            }catch(Exception ex)
            {
                Log.Error(ex, "Não foi possivel criar os canais de comunicação com o servidor de mensagens");
                throw;
            }
        }

        public void ConsumeStart()
        {
            if(ConsumeEvent == null)
                throw new ArgumentNullException("ConsumeEvent não pode ser nulo");

            var queue = $"pool#{_Config.AgentPoolId}";

            // A new consumer is created on every call. UnBlockConnection relies on this after
            // BlockConnection has cancelled the previous consumer.
            _Consumer = new EventingBasicConsumer(_Channel);
            _Consumer.Received += ConsumeEvent;

            // Set the max number of unacknowledged messages to 1 using prefetchCount
            _Channel.BasicQos(prefetchSize: 0U, prefetchCount: 1, global: false);

            // With autoAck set to false, each delivery stays pending until ProcessAgentJob or
            // RabbitListener acks or nacks it.
            _Channel.BasicConsume(queue: queue,
                                    autoAck: false,
                                    consumer: _Consumer);
        }

        /// <summary>
        /// Automatic recovery retries every 5 seconds after a network failure, and a 5-second
        /// heartbeat is requested to detect dead connections.
        /// </summary>
        private IConnection CreateConnection()
        {
            var factory = new ConnectionFactory()
            {
                HostName = _QueueConfig.RabbitLocation,
                UserName = _QueueConfig.RabbitUser,
                Password = _QueueConfig.RabbitPass,
                VirtualHost = _QueueConfig.VirtualHost,
                AutomaticRecoveryEnabled = true,
                UseBackgroundThreadsForIO = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(5),
                RequestedHeartbeat = 5
            };

            var conn = factory.CreateConnection();

            conn.ConnectionShutdown += HandleConnectionError;

            return conn;
        }

        private void HandleConnectionError(object sender, ShutdownEventArgs e)
        {

        }

        public void BlockConnection()
        {
            // Requires ConsumeStart to have run first, since the consumer tag comes from
            // _Consumer.
            _Channel.BasicCancel(_Consumer.ConsumerTag);
            _BlockedConsumption = true;
        }

        public void UnBlockConnection()
        {
            _BlockedConsumption = false;
            ConsumeStart();
        }
    }
}
