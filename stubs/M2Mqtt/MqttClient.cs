// Stand-in for the M2Mqtt client library, which is not served here: only the members that
// Beaver.Mqtt.MqttClientService calls, handing the work on to the MQTTnet client.
using System;
using System.Buffers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        None,
        TLSv1_2
    }

    public class MqttClient
    {
        readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
        readonly string brokerHostName;
        readonly int brokerPort;
        readonly bool secure;
        readonly MqttSslProtocols sslProtocol;
        volatile bool closedByClient;

        /// <summary>
        /// Raised when the connection ends other than through Disconnect, for one when the broker
        /// closes it.
        /// </summary>
        public event EventHandler ConnectionClosed;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        /// <summary>
        /// This stub ignores caCert and clientCert, unlike M2Mqtt, which uses them for the TLS
        /// connection.
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
            this.secure = secure;
            this.sslProtocol = sslProtocol;
            client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += e =>
            {
                // MQTTnet raises this after Disconnect may have returned, so Disconnect leaves a
                // flag that this end is its own.
                if (e.ClientWasConnected && !closedByClient)
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
                closedByClient = false;
                return Task.CompletedTask;
            };
        }

        public bool IsConnected => client.IsConnected;

        /// <summary>
        /// This stub returns nothing, whereas M2Mqtt returns the broker's CONNACK return code.
        /// </summary>
        public void Connect(string clientId, string username, string password, bool cleanSession, ushort keepAlivePeriod)
        {
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(brokerHostName, brokerPort)
                .WithClientId(clientId)
                .WithCredentials(username, password)
                .WithCleanSession(cleanSession)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(keepAlivePeriod));
            if (secure)
                options.WithTlsOptions(tls => tls.UseTls().WithSslProtocols(sslProtocol == MqttSslProtocols.TLSv1_2 ? SslProtocols.Tls12 : SslProtocols.None));
            client.ConnectAsync(options.Build()).GetAwaiter().GetResult();
        }

        public void Disconnect()
        {
            closedByClient = true;
            client.DisconnectAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// M2Mqtt returns the message id here; this stub returns nothing.
        /// </summary>
        public void Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            client.PublishBinaryAsync(topic, message, (MqttQualityOfServiceLevel)qosLevel, retain).GetAwaiter().GetResult();
        }

        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; ++i)
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
        }
    }
}
