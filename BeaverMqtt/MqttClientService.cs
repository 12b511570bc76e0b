/*
 * Wraps an M2Mqtt client that talks TLS 1.2 on port 8883 to connect, publish and subscribe at
 * exactly-once QoS. Incoming messages and connection loss are passed to caller-supplied callbacks.
 * Connect must come first, because Publish and Subscribe silently do nothing while disconnected.
 * Event handlers are attached on Connect and detached on Disconnect or when the connection closes.
 */
using System;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace Beaver.Mqtt
{
    public class MqttClientService : IMqttClientService
    {
        readonly MqttClient mqttClient;

        public Action<string, string> HandleReceivedMessage { get; set; }

        public Action HandleConnectionClosed { get; set; }

        public MqttClientService()
        {
            if (mqttClient == null)
            {
                // The host comes from the MQTT_BROKER_HOST environment variable, with a fixed
                // fallback; nothing connects yet.
                mqttClient = new MqttClient(Environment.GetEnvironmentVariable("MQTT_BROKER_HOST") ?? "mqtt.broker.example", 8883, true,null, null, MqttSslProtocols.TLSv1_2);
            }
        }
        public virtual void Connect(string clientId, string username, string password)
        {
            if (!mqttClient.IsConnected)
            {
                // Starts a clean session with a 120-second keep-alive.
                mqttClient.Connect(clientId, username, password, true, 120); 
                mqttClient.ConnectionClosed += MqttClient_ConnectionClosed;
                mqttClient.MqttMsgPublishReceived += MqttClient_MqttMsgPublishReceived;
            }
        }

        public virtual void Disconnect()
        {
            if (mqttClient.IsConnected)
            {
                mqttClient.Disconnect();
                mqttClient.ConnectionClosed -= MqttClient_ConnectionClosed;
                mqttClient.MqttMsgPublishReceived -= MqttClient_MqttMsgPublishReceived;
            }
        }

        void MqttClient_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // Payload bytes are decoded as UTF-8 before the topic and text reach the callback.
            var text = Encoding.UTF8.GetString(e.Message);

            if (HandleReceivedMessage != null) { HandleReceivedMessage(e.Topic, text); } 
        }

        void MqttClient_ConnectionClosed(object sender, EventArgs e)
        {
            // Detaching here means a later Connect attaches each handler once instead of stacking
            // duplicates.
            mqttClient.ConnectionClosed -= MqttClient_ConnectionClosed;
            mqttClient.MqttMsgPublishReceived -= MqttClient_MqttMsgPublishReceived;

            if (HandleConnectionClosed != null) { HandleConnectionClosed(); }
        }

        public virtual void Publish(string topic, string payload)
        {
            if (mqttClient != null && mqttClient.IsConnected)
            {
                // Sent with retain off, so the broker keeps no copy for later subscribers.
                mqttClient.Publish(topic, Encoding.UTF8.GetBytes(payload), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
            }
        }

        public virtual void Subscribe(string topic)
        {
            if (mqttClient != null && mqttClient.IsConnected)
            {
                string[] topics = { topic };
                // One QoS entry per topic; the arrays are matched by position.
                byte[] qos = { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE };
                mqttClient.Subscribe(topics, qos);
            }
        }
    }
}
