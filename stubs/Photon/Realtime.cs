// Stand-in for Photon Realtime's room types (Photon.Realtime): Player, event options and the event callback.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>A client in the room.</summary>
    public class Player
    {
        public int ActorNumber { get; set; }
        public string NickName { get; set; }
        public bool IsMasterClient { get; set; }

        /// <summary>Properties the client published, e.g. "UserID".</summary>
        public Hashtable CustomProperties { get; set; } = new Hashtable();
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
