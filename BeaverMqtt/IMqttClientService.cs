/*
 * Contract for connecting to, publishing on and leaving an MQTT broker.
 */
namespace Beaver.Mqtt
{
    public interface IMqttClientService
    {
        void Connect(string clientId, string username, string password);

        void Publish(string topic, string payload);

        void Disconnect();
    }
}
