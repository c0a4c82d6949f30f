// Stand-in for MQTTnet 2.8, written for this project (no MQTTnet version served here loads on net48).
// Only the members ValtaVex calls: the factory, application messages and their builder.
using System;
using MQTTnet.Protocol;

namespace MQTTnet
{
    public class MqttFactory
    {
        public MQTTnet.Server.MqttServer CreateMqttServer()
        {
            return new MQTTnet.Server.MqttServer();
        }

        public MQTTnet.Client.MqttClient CreateMqttClient()
        {
            return new MQTTnet.Client.MqttClient();
        }
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
        public bool Retain { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        readonly MqttApplicationMessage message = new MqttApplicationMessage { Payload = new byte[0] };

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(byte[] payload)
        {
            message.Payload = payload ?? new byte[0];
            return this;
        }

        public MqttApplicationMessageBuilder WithAtMostOnceQoS()
        {
            message.QualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce;
            return this;
        }

        public MqttApplicationMessageBuilder WithRetainFlag(bool retain)
        {
            message.Retain = retain;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            return new MqttApplicationMessage
            {
                Topic = message.Topic,
                Payload = message.Payload,
                QualityOfServiceLevel = message.QualityOfServiceLevel,
                Retain = message.Retain
            };
        }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(string clientId, MqttApplicationMessage applicationMessage)
        {
            ClientId = clientId;
            ApplicationMessage = applicationMessage;
        }

        public string ClientId { get; private set; }
        public MqttApplicationMessage ApplicationMessage { get; private set; }
    }
}

namespace MQTTnet.Protocol
{
    // Values are the CONNACK return codes of MQTT 3.1 / 3.1.1.
    public enum MqttConnectReturnCode
    {
        ConnectionAccepted,
        ConnectionRefusedUnacceptableProtocolVersion,
        ConnectionRefusedIdentifierRejected,
        ConnectionRefusedServerUnavailable,
        /// <summary>
        /// The list stops at code 4, while MQTTnet's enum also has ConnectionRefusedNotAuthorized
        /// for code 5. A CONNACK of 5 therefore prints as the bare number in the client's error
        /// text.
        /// </summary>
        ConnectionRefusedBadUserNameOrPassword
    }

    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce,
        AtLeastOnce,
        ExactlyOnce
    }
}

namespace MQTTnet.Serializer
{
    // Values are the protocol levels sent in CONNECT.
    public enum MqttProtocolVersion
    {
        V310 = 3,
        V311 = 4
    }
}
