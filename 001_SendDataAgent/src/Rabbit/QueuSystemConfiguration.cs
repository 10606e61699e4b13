namespace SendDataAgent.Rabbit
{
    public class QueuSystemConfiguration
    {

        public string RabbitLocation { get; private set; } = "rabbit.messaging.example";
        public string RabbitUser { get; private set; } = "<RABBIT_USER>";
        public string RabbitPass { get; private set; } = "<RABBIT_PASSWORD>";
        public string VirtualHost { get; private set; } = "/";
    }
}
