// Stand-in for Brain Portal / genesis-fast-api: its side of the RabbitMQ broker.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace BrainPortal;

/// <summary>
/// Declares the durable topic exchange genesis.exchange, publishes the portal's messages to it
/// (the DTO's snake_case fields with the "kind" field) and collects the agents' log-pull
/// replies from its reply queue, brainportal.&lt;port&gt;.log-pull-replies (one per stand-in, so
/// stand-ins on other ports don't take each other's replies).
/// </summary>
public class Broker : IDisposable
{
    public const string ExchangeName = "genesis.exchange";

    private readonly IConnection _connection;
    private readonly IModel _publish;
    private readonly IModel _replies;
    private readonly object _publishLock = new();

    public Broker(string amqpUri, int port)
    {
        ReplyQueue = $"brainportal.{port}.log-pull-replies";
        _connection = new ConnectionFactory { Uri = new Uri(amqpUri) }.CreateConnection("BrainPortal stand-in");
        _publish = _connection.CreateModel();
        _publish.ExchangeDeclare(ExchangeName, ExchangeType.Topic, durable: true, autoDelete: false);
        _replies = _connection.CreateModel();
        _replies.QueueDeclare(ReplyQueue, durable: true, exclusive: false, autoDelete: false);
        var consumer = new EventingBasicConsumer(_replies);
        consumer.Received += (_, e) =>
        {
            var text = Encoding.UTF8.GetString(e.Body.ToArray());
            JsonNode? payload;
            try { payload = JsonNode.Parse(text); }
            catch (JsonException) { payload = text; }
            Replies.Enqueue(new LogPullReply(e.BasicProperties.CorrelationId, DateTimeOffset.UtcNow, payload));
        };
        _replies.BasicConsume(ReplyQueue, autoAck: true, consumer);
    }

    public string ReplyQueue { get; }

    /// <summary>Log-pull replies that came back, oldest first.</summary>
    public ConcurrentQueue<LogPullReply> Replies { get; } = new();

    /// <summary>Publishes the message as JSON with "kind" first; a log pull also carries reply-to and correlation id.</summary>
    public JsonObject Publish(string routingKey, string kind, object message, string? correlationId = null)
    {
        var body = new JsonObject { ["kind"] = kind };
        foreach (var (name, value) in JsonSerializer.SerializeToNode(message)!.AsObject())
            if (name != "kind")
                body[name] = value?.DeepClone();
        lock (_publishLock)
        {
            var properties = _publish.CreateBasicProperties();
            properties.ContentType = "application/json";
            properties.Persistent = true;
            if (correlationId is not null)
            {
                properties.ReplyTo = ReplyQueue;
                properties.CorrelationId = correlationId;
            }
            _publish.BasicPublish(ExchangeName, routingKey, properties, Encoding.UTF8.GetBytes(body.ToJsonString()));
        }
        return body;
    }

    public void Dispose()
    {
        _publish.Close();
        _replies.Close();
        _connection.Close();
    }
}

public record LogPullReply(string? CorrelationId, DateTimeOffset ReceivedAt, JsonNode? Payload);
