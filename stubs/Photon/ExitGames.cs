// Stand-in for Photon's client library types (ExitGames.Client.Photon): EventData, SendOptions, Hashtable.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>An event received from the server.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }

        /// <summary>Actor number of the sender.</summary>
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability;
    }

    public class Hashtable : Dictionary<object, object>
    {
    }
}
