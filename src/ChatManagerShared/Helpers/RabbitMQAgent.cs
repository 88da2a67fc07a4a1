using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Websocket.Client;

namespace ChatManagerShared.Helpers
{
    /// <summary>
    /// Publishes to the CRM queue through the manager link: the agent has no broker connection of
    /// its own, so each publish is a "rabbitMQBasicPublish" message that the manager carries out
    /// and answers with isError / errorMsg.
    /// </summary>
    public class RabbitMQAgent
    {
        private readonly WebsocketClient clientAgent;
        private readonly Account account;
        private readonly string queue;
        private readonly bool durable;
        private readonly bool exclusive;
        private readonly bool autoDelete;
        private readonly IDictionary<string, object> arguments;

        public RabbitMQAgent(WebsocketClient clientAgent, Account account, string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
        {
            this.clientAgent = clientAgent;
            this.account = account;
            this.queue = queue;
            this.durable = durable;
            this.exclusive = exclusive;
            this.autoDelete = autoDelete;
            this.arguments = arguments;
        }

        public void BasicPublish(string exchange, string routingKey, IReadOnlyBasicProperties props, string body)
        {
            MessageAgent msg = new MessageAgent();
            msg.accountId = account.Id;
            msg.cmd = "rabbitMQBasicPublish";
            msg.data = new Dictionary<string, object>
            {
                { "queue", queue },
                { "durable", durable },
                { "exclusive", exclusive },
                { "autoDelete", autoDelete },
                { "arguments", arguments },
                { "exchange", exchange },
                { "routingKey", routingKey },
                { "props", props },
                { "body", body }
            };
            clientAgent.Send(JsonConvert.SerializeObject(msg));
        }
    }
}
