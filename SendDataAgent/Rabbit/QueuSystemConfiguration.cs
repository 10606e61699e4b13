/*
 * Reads the RabbitMQ connection settings from appSettings when constructed. A key that is absent
 * from the file falls back to a built-in default, while a key present with an empty value keeps
 * that empty value.
 */
using System.Configuration;

namespace SendDataAgent.Rabbit
{
    public class QueuSystemConfiguration
    {

        public string RabbitLocation { get; private set; } = ConfigurationManager.AppSettings["RabbitLocation"] ?? "rabbit.messaging.example";
        public string RabbitUser { get; private set; } = ConfigurationManager.AppSettings["RabbitUser"] ?? "<RABBIT_USER>";
        public string RabbitPass { get; private set; } = ConfigurationManager.AppSettings["RabbitPass"] ?? "<RABBIT_PASSWORD>";
        public string VirtualHost { get; private set; } = ConfigurationManager.AppSettings["VirtualHost"] ?? "/";
    }
}
