using System.Text;
using System.Text.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace EvdeVex.Core.Comms;

/// <summary>
/// RabbitMQ AMQP client used as the bidirectional message channel to the backend.
/// It connects to the broker's <c>genesis.exchange</c>, declares a durable per-UUID queue
/// named <c>genesis.link.{uuid}</c> and binds it to the customer/branch/UUID routing keys
/// the backend publishes. It then consumes <c>notification</c>, log-pull, scheduled-task,
/// GUI-test and forced-download messages.
///
/// <para>Reconnects automatically (with jittered exponential backoff) on connection loss,
/// re-declares the queue/bindings on each fresh connection, and reports the connection
/// state to subscribers.</para>
/// </summary>
public class AmqpClient : IDisposable
{
    /// <summary>
    /// The exchange is only checked with a passive declare, never created, so this name must match
    /// an exchange that already exists on the broker.
    /// </summary>
    private const string ExchangeName = "genesis.exchange";

    private IConnection? _connection;
    private IModel? _channel;
    private List<string> _amqpUris = new();
    private string _queueName = "";
    private List<string> _bindingKeys = new();
    /// <summary>
    /// Connection-name identity (<c>EvdeVex.Tray:{uuid}</c>) announced via
    /// <c>claim-connection</c> and used as the AMQP connection's client-provided name.
    /// </summary>
    private string _connectionIdentity = "";
    private EvdeVex.Core.Api.FastApiClient? _fastApiClient;
    private CancellationTokenSource? _lifetimeCts;
    private volatile bool _disposed;
    // Interlocked.CompareExchange(ref _connecting, 1, 0) == 0 means this caller won the
    // right to run the connect loop; any other caller no-ops instead of starting a second
    // concurrent loop.
    private int _connecting;

    /// <summary>
    /// Fires when this client's connection state changes.
    /// </summary>
    public event EventHandler<AmqpConnectionState>? ConnectionStateChanged;
    /// <summary>
    /// Fires for every <c>notification</c>-kind message received on this client's queue.
    /// </summary>
    public event EventHandler<NotificationMessageDto>? NotificationReceived;
    /// <summary>
    /// Fires for every <c>log_pull_request</c>-kind message received on this client's
    /// queue, bundled with its reply-to / correlation-id routing properties so the
    /// subscriber can answer through <see cref="Reply"/>.
    /// </summary>
    public event Func<LogPullRequestEnvelope, Task>? LogPullRequestReceived;
    /// <summary>
    /// Fires for every <c>scheduled_task_run</c>-kind message received on this client's
    /// queue.
    /// </summary>
    public event Func<ScheduledTaskRunMessageDto, Task>? ScheduledTaskRunReceived;
    /// <summary>
    /// Fires for every <c>gui_test_run</c>-kind message received on this client's queue.
    /// </summary>
    public event Func<GuiTestRunMessageDto, Task>? GuiTestRunReceived;
    /// <summary>
    /// Fires for every <c>force_fresh_download</c>-kind message received on this
    /// client's queue.
    /// </summary>
    public event Func<ForceFreshDownloadMessageDto, Task>? ForceFreshDownloadReceived;

    /// <summary>
    /// Builds the set of AMQP binding-key patterns this client's queue should receive:
    /// global broadcasts and this client's UUID directly, then (when known) everything in
    /// this customer, this branch, and this user within the branch. <c>#</c> is the
    /// topic-exchange multi-word wildcard.
    /// </summary>
    public static List<string> BuildBindingKeys(string genesisCustomerId, string co, string branch, string genesisUuid)
    {
        // The global and direct keys are always bound, even when nothing else about this client is
        // known.
        var patterns = new List<string>
        {
            "genesis.all.#",
            $"genesis.link.direct.{genesisUuid}",
        };
        // Without a customer id, co and branch are ignored and only the two base keys are bound.
        if (string.IsNullOrEmpty(genesisCustomerId))
            return patterns;
        patterns.Add($"genesis.customer.{genesisCustomerId}.#");
        // Branch and user keys need both co and branch; if either is missing, neither key is
        // added.
        if (!string.IsNullOrEmpty(co) && !string.IsNullOrEmpty(branch))
        {
            // For example, customer "c1", co "01", branch "b2" and uuid "u" give
            // "genesis.customer.c1.branch.01.b2.#" and "genesis.customer.c1.branch.01.b2.user.u".
            patterns.Add($"genesis.customer.{genesisCustomerId}.branch.{co}.{branch}.#");
            patterns.Add($"genesis.customer.{genesisCustomerId}.branch.{co}.{branch}.user.{genesisUuid}");
        }
        return patterns;
    }

    /// <summary>
    /// Begins connecting to the broker (and reconnecting automatically from here on) and
    /// consuming this client's queue for the lifetime of this instance. There's no
    /// disconnect API; <see cref="Dispose"/> stops it.
    /// </summary>
    /// <param name="amqpUris">
    /// One or more candidate AMQP broker URIs (any mix of <c>amqp://</c> and
    /// <c>amqps://</c>), tried in order. An empty list throws.
    /// </param>
    /// <param name="fastApiClient">
    /// Optional - when provided, the client announces its connection-name identity to the
    /// backend's <c>claim-connection</c> endpoint before each connection attempt.
    /// Best-effort: a failed claim call doesn't block the connection.
    /// </param>
    public void Connect(IEnumerable<string> amqpUris, string genesisCustomerId, string co, string branch, string genesisUuid, EvdeVex.Core.Api.FastApiClient? fastApiClient = null)
    {
        // Blank entries are dropped before the count check, so a list of only blanks also throws.
        // Malformed URIs are not rejected here; they fail and are logged per attempt in the
        // connect loop.
        _amqpUris = amqpUris.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (_amqpUris.Count == 0)
            throw new ArgumentException("At least one AMQP URI is required.", nameof(amqpUris));
        _queueName = $"genesis.link.{genesisUuid}";
        _connectionIdentity = $"EvdeVex.Tray:{genesisUuid}";
        _fastApiClient = fastApiClient;
        _bindingKeys = BuildBindingKeys(genesisCustomerId, co, branch, genesisUuid);
        _lifetimeCts = new CancellationTokenSource();
        // Returns before any connection exists; progress is reported only through
        // ConnectionStateChanged.
        _ = ConnectLoopAsync(_lifetimeCts.Token);
    }

    private static ConnectionFactory BuildFactory(Uri uri)
    {
        var factory = new ConnectionFactory { Uri = uri };
        if (uri.Scheme.Equals("amqps", StringComparison.OrdinalIgnoreCase))
        {
            factory.Ssl.Enabled = true;
            // The certificate's host name is checked against the host from the URI.
            factory.Ssl.ServerName = uri.Host;
            // The broker's TLS certificate must validate without any policy errors.
            factory.Ssl.AcceptablePolicyErrors = System.Net.Security.SslPolicyErrors.None;
        }
        return factory;
    }

    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        // One connect loop per AmqpClient at a time - see _connecting's comment. Both the
        // ConnectionShutdown handler and this method can trigger a reconnect; without this
        // latch, concurrent loops would each open their own connection and consumer, and
        // every message would be processed once per extra loop.
        if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
        {
            FileLogger.Log("AmqpClient: connect loop already in progress, ignoring duplicate trigger.");
            return;
        }

        try {
        // Base delay doubles after every failed pass over all candidates: 2, 4, 8, 16, 32, then 60
        // s for good. It restarts at 2 each time a new loop starts.
        int delaySeconds = 2;
        while (!ct.IsCancellationRequested && !_disposed)
        {
            // Raised once per pass over the candidate list, not once per URI.
            ConnectionStateChanged?.Invoke(this, AmqpConnectionState.Connecting);
            foreach (var candidate in _amqpUris)
            {
                // Returning here still runs the finally block, which releases the loop latch.
                if (ct.IsCancellationRequested || _disposed) return;
                try
                {
                    var uri = new Uri(candidate);
                    var factory = BuildFactory(uri);
                    // Tear down any stale connection from a previous attempt before opening
                    // a new one, so failed attempts don't leak broker connections.
                    CloseCurrentConnection();
                    // Awaited before the connection is opened so the identity is announced first;
                    // it never throws, so a failed claim doesn't stop the attempt.
                    await ClaimConnectionIdentityAsync(ct);
                    _connection = factory.CreateConnection(_connectionIdentity);
                    // If a later setup step throws, this connection stays open until the next
                    // attempt's CloseCurrentConnection.
                    _connection.ConnectionShutdown += OnConnectionShutdown;
                    _channel = _connection.CreateModel();
                    // The exchange is managed outside this client, so only check that it
                    // exists (throws if it doesn't) instead of redeclaring it.
                    _channel.ExchangeDeclarePassive(ExchangeName);
                    // Durable, non-exclusive and not auto-deleted, so the queue and its pending
                    // messages outlive this connection and wait while the client is offline.
                    // Re-declaring with different settings than the existing queue makes the
                    // broker reject it.
                    _channel.QueueDeclare(queue: _queueName, durable: true, exclusive: false, autoDelete: false);
                    // Binding is additive: existing bindings are kept, and keys bound by earlier
                    // runs but no longer in the list are never removed here.
                    foreach (var pattern in _bindingKeys)
                        _channel.QueueBind(queue: _queueName, exchange: ExchangeName, routingKey: pattern);

                    var consumer = new EventingBasicConsumer(_channel);
                    consumer.Received += OnMessageReceived;
                    // With autoAck off, every message is acked or nacked in OnMessageReceived;
                    // unacked messages are redelivered if the connection drops first.
                    _channel.BasicConsume(queue: _queueName, autoAck: false, consumer: consumer);
                    // Dispose can run while setup is in progress; checking only after BasicConsume
                    // catches that case.
                    if (_disposed)
                    {
                        // Disposed while this attempt was in flight: close what it opened.
                        CloseCurrentConnection();
                        return;
                    }

                    FileLogger.Log($"AmqpClient: connected via {Describe(uri)}, queue={_queueName}, bindings=[{string.Join(", ", _bindingKeys)}]");
                    ConnectionStateChanged?.Invoke(this, AmqpConnectionState.Connected);
                    // After a successful connect the loop ends; later reconnects come from
                    // OnConnectionShutdown.
                    return;
                }
                catch (Exception ex)
                {
                    FileLogger.Log($"AmqpClient: connect failed ({DescribeSafe(candidate)}): {ex.Message}");
                }
            }
            // Reported only after every candidate has failed, just before the wait.
            ConnectionStateChanged?.Invoke(this, AmqpConnectionState.Disconnected);
            // Jittered (+/- 25%) so many clients that lost the broker at the same instant
            // don't all reconnect in lockstep.
            var jittered = delaySeconds * (0.75 + Random.Shared.NextDouble() * 0.5);
            // Cancellation from Dispose ends the loop quietly instead of throwing.
            try { await Task.Delay(TimeSpan.FromSeconds(jittered), ct); } catch (TaskCanceledException) { return; }
            delaySeconds = Math.Min(delaySeconds * 2, 60);
        }
        } finally {
            // Cleared on every exit path so a later shutdown can start a new loop.
            Interlocked.Exchange(ref _connecting, 0);
        }
    }

    /// <summary>
    /// Tears down the current <see cref="_connection"/>/<see cref="_channel"/> pair (if
    /// any), detaching the shutdown handler first so closing it doesn't trigger a reconnect.
    /// </summary>
    private void CloseCurrentConnection()
    {
        if (_connection != null)
            _connection.ConnectionShutdown -= OnConnectionShutdown;
        // Close can throw on an already broken channel or connection; teardown must still reach
        // the null assignments.
        try { _channel?.Close(); } catch { }
        try { _connection?.Close(); } catch { }
        _channel = null;
        _connection = null;
    }

    /// <summary>
    /// Announces <see cref="_connectionIdentity"/> to the backend's <c>claim-connection</c>
    /// endpoint if a backend client is wired up - best-effort, a failure is only logged.
    /// </summary>
    private async Task ClaimConnectionIdentityAsync(CancellationToken ct)
    {
        if (_fastApiClient == null || string.IsNullOrEmpty(_connectionIdentity))
            return;
        try
        {
            await _fastApiClient.ClaimAmqpConnectionAsync(_connectionIdentity, ct);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"AmqpClient: claim-connection best-effort call failed, continuing anyway: {ex.Message}");
        }
    }

    /// <summary>
    /// Only scheme, host and port are logged, so any user-info credentials in the URI never reach
    /// the log.
    /// </summary>
    private static string Describe(Uri uri) => $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    /// <summary>
    /// Used inside a catch block, so it must not throw even for an unparsable URI.
    /// </summary>
    private static string DescribeSafe(string candidate)
    {
        try { return Describe(new Uri(candidate)); }
        catch { return "malformed broker URI"; }
    }

    private void OnConnectionShutdown(object? sender, ShutdownEventArgs e)
    {
        // After Dispose, a shutdown must not start a new connect loop.
        if (_disposed) return;
        FileLogger.Log($"AmqpClient: connection shutdown ({e.ReplyText}), reconnecting.");
        ConnectionStateChanged?.Invoke(this, AmqpConnectionState.Disconnected);
        // Restart the connect loop; if one is already running, it ignores this trigger.
        if (_lifetimeCts is { IsCancellationRequested: false } cts)
            _ = ConnectLoopAsync(cts.Token);
    }

    /// <summary>
    /// async void: nothing awaits this, so the body is wrapped in try/catch and no exception can
    /// escape.
    /// </summary>
    private async void OnMessageReceived(object? sender, BasicDeliverEventArgs e)
    {
        // Delivery tags belong to the channel that delivered them, so ack or nack on that channel
        // rather than on a newer one opened after a reconnect.
        var channel = (sender as EventingBasicConsumer)?.Model ?? _channel;
        try
        {
            var json = Encoding.UTF8.GetString(e.Body.ToArray());
            // Parsed once only to read Kind, then the same JSON is parsed again into the specific
            // DTO.
            var envelope = JsonSerializer.Deserialize<MessageEnvelope>(json);
            switch (envelope?.Kind)
            {
                case "notification":
                    var notification = JsonSerializer.Deserialize<NotificationMessageDto>(json);
                    if (notification is not null)
                        NotificationReceived?.Invoke(this, notification);
                    break;
                case "log_pull_request":
                    var logPull = JsonSerializer.Deserialize<LogPullRequestMessageDto>(json);
                    // With no subscriber the message is still acked and so dropped.
                    if (logPull is not null && LogPullRequestReceived is { } logPullHandler)
                        await logPullHandler(new LogPullRequestEnvelope
                        {
                            Message = logPull,
                            ReplyTo = e.BasicProperties.ReplyTo,
                            CorrelationId = e.BasicProperties.CorrelationId,
                        });
                    break;
                case "scheduled_task_run":
                    var scheduled = JsonSerializer.Deserialize<ScheduledTaskRunMessageDto>(json);
                    if (scheduled is not null && ScheduledTaskRunReceived is { } scheduledHandler)
                        await scheduledHandler(scheduled);
                    break;
                case "gui_test_run":
                    var guiTest = JsonSerializer.Deserialize<GuiTestRunMessageDto>(json);
                    if (guiTest is not null && GuiTestRunReceived is { } guiTestHandler)
                        await guiTestHandler(guiTest);
                    break;
                case "force_fresh_download":
                    var forceFresh = JsonSerializer.Deserialize<ForceFreshDownloadMessageDto>(json);
                    if (forceFresh is not null && ForceFreshDownloadReceived is { } forceFreshHandler)
                        await forceFreshHandler(forceFresh);
                    break;
                default:
                    // Unknown or missing kinds, including a body that parses to null, are acked so
                    // they aren't redelivered.
                    FileLogger.Log($"AmqpClient: unknown message kind '{envelope?.Kind}', dropping.");
                    break;
            }
            // Acked only after the handler's task completes, so the broker keeps the message until
            // it has been handled.
            channel?.BasicAck(e.DeliveryTag, multiple: false);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"AmqpClient: failed to process message, dropping: {ex.Message}");
            // requeue: false so a message that always fails isn't redelivered forever. Nacking can
            // itself fail once the channel has closed.
            try { channel?.BasicNack(e.DeliveryTag, multiple: false, requeue: false); }
            catch (Exception nackEx) { FileLogger.Log($"AmqpClient: BasicNack also failed: {nackEx.Message}"); }
        }
    }

    /// <summary>
    /// Sends a direct RPC-style reply to the given reply-to queue via the default
    /// exchange (empty exchange name), tagged with the request's correlation id.
    /// Fire-and-forget: if the channel isn't open, the reply is dropped and logged.
    /// </summary>
    public void Reply(string replyTo, string correlationId, object payload)
    {
        try
        {
            // Copied to a local because a reconnect can replace or null _channel at any time.
            var channel = _channel;
            if (channel is null || !channel.IsOpen)
            {
                FileLogger.Log($"AmqpClient.Reply: dropped reply to '{replyTo}' -- channel is {(channel is null ? "null" : "closed")}.");
                return;
            }
            var properties = channel.CreateBasicProperties();
            properties.CorrelationId = correlationId;
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            // The default exchange routes by queue name, so replyTo must be the name of the target
            // queue.
            channel.BasicPublish(exchange: "", routingKey: replyTo, basicProperties: properties, body: body);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"AmqpClient.Reply: failed to publish reply to '{replyTo}': {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Set before teardown so the connect loop and the shutdown handler both see it and stop.
        _disposed = true;
        _lifetimeCts?.Cancel();
        CloseCurrentConnection();
    }
}
