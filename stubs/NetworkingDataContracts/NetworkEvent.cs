// Replacement for the host application's NetworkingDataContracts: the messages that its remote
// service and its clients exchange, written from what this project's files call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetworkingDataContracts
{
    public class NetworkEvent
    {
        public string EventKey { get; set; }
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();

        public static NetworkEvent Create(string eventKey) => new NetworkEvent { EventKey = eventKey };

        public T GetData<T>(string key) => Data.TryGetValue(key, out var value) ? (T)value : default(T);

        public override string ToString() => EventKey + string.Concat(Data.Select(d => $" {d.Key}={d.Value}"));
    }

    public static class NetworkEventExtensions
    {
        // Generic, so that a derived event stays of its own type for the send that follows.
        public static T WithData<T>(this T networkEvent, string key, object value) where T : NetworkEvent
        {
            networkEvent.Data[key] = value;
            return networkEvent;
        }
    }

    public class NetworkConnect : NetworkEvent
    {
        public string ClientName { get; set; }
        public int RemoteApiVersion { get; set; }
        public string ContractName { get; set; }
        public Version ContractVersion { get; set; }
    }

    public class NetworkConnectResponse
    {
        public RemoteServiceResult Result { get; set; }
        public string RemoteVersion { get; set; }
    }

    public enum RemoteServiceResult
    {
        CONNECTION_OK,
        CONNECTION_VERSION_MISMATCH
    }

    public static class ContractConstants
    {
        public const int RemoteApiVersion = 1;
    }
}
