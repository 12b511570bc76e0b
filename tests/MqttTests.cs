/*
 * Integration tests of MqttClientService against a live broker. Each client connects with a unique
 * id, and received messages are queued in a blocking collection that is read with a ten-second
 * limit. The tests check in-order delivery of arbitrary text, that connecting does not reach the
 * plain port 1883, and that Disconnect stops sending without running HandleConnectionClosed. They
 * also check that losing the connection to a duplicate id does run it, and that Publish and
 * Subscribe before Connect do not throw.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Beaver.Mqtt;
using Xunit;

// Runs against the broker that MQTT_BROKER_HOST names (.ci/run starts one on this machine).
public class MqttTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Unique topics and ids keep tests and parallel runs from receiving each other's messages or
    /// taking over each other's connections.
    /// </summary>
    static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("N");

    static MqttClientService Connected(BlockingCollection<(string Topic, string Text)> received, string clientId = null)
    {
        var service = new MqttClientService();
        // With a null collection, incoming messages are dropped.
        service.HandleReceivedMessage = (topic, text) => received?.Add((topic, text));
        service.Connect(clientId ?? Unique("client"), "beaver", "secret");
        return service;
    }

    static (string Topic, string Text) Next(BlockingCollection<(string Topic, string Text)> received)
    {
        // Failing after Wait keeps a lost message from hanging the test.
        Assert.True(received.TryTake(out var message, Wait), "no message arrived in time");
        return message;
    }

    [Fact]
    public void SubscriberReceivesWhatAnotherClientPublishes()
    {
        var received = new BlockingCollection<(string Topic, string Text)>();
        string topic = Unique("beaver/points");
        var subscriber = Connected(received);
        subscriber.Subscribe(topic);
        var publisher = Connected(null);

        // Number-like and non-ASCII texts check that the text survives the byte round trip
        // unchanged.
        string[] texts = { "first", "(1.5, -2, 3e-4)", "grüße ✓" };
        foreach (var text in texts)
            publisher.Publish(topic, text);

        // The messages are expected in publish order.
        foreach (var text in texts)
            Assert.Equal((topic, text), Next(received));

        publisher.Disconnect();
        subscriber.Disconnect();
    }

    [Fact]
    public void ConnectSendsNothingToThePlainPort()
    {
        // Start throws if something already listens on 1883 on loopback, so the broker must use
        // another port. A plain connection here would leave Pending true.
        var plain = new TcpListener(IPAddress.Loopback, 1883);
        plain.Start();
        try
        {
            Connected(null).Disconnect();
            Assert.False(plain.Pending(), "the client connected without TLS");
        }
        finally
        {
            plain.Stop();
        }
    }

    [Fact]
    public void DisconnectEndsTheConnection()
    {
        var received = new BlockingCollection<(string Topic, string Text)>();
        string topic = Unique("beaver/disconnect");
        var listener = Connected(received);
        listener.Subscribe(topic);
        var service = Connected(null);
        int closedRuns = 0;
        service.HandleConnectionClosed = () => closedRuns++;

        service.Disconnect();
        // After Disconnect this message must not reach the broker.
        service.Publish(topic, "after disconnect");
        listener.Publish(topic, "marker");

        // The marker comes back only after the broker has dealt with whatever was sent before it.
        Assert.Equal((topic, "marker"), Next(received));
        // Checked only after the marker arrived, which gives a late disconnect notification time
        // to run.
        Assert.Equal(0, closedRuns);
        listener.Disconnect();
    }

    [Fact]
    public async Task HandleConnectionClosedRunsWhenTheBrokerClosesTheConnection()
    {
        string clientId = Unique("twin");
        var closed = new TaskCompletionSource();
        var first = Connected(null, clientId);
        first.HandleConnectionClosed = () => closed.TrySetResult();

        // The broker drops the older connection that has the same client id, which should run
        // first's handler.
        var second = Connected(null, clientId);

        // WaitAsync throws a TimeoutException if the handler has not run within Wait.
        await closed.Task.WaitAsync(Wait);
        second.Disconnect();
    }

    [Fact]
    public void PublishAndSubscribeBeforeConnectDoNothing()
    {
        var service = new MqttClientService();
        // Record.Exception returns null when the action throws nothing.
        Assert.Null(Record.Exception(() => service.Publish("beaver/none", "nothing")));
        Assert.Null(Record.Exception(() => service.Subscribe("beaver/none")));
    }
}
