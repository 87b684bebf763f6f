// Stand-in for Photon PUN's network front (Photon.Pun): PhotonNetwork, PhotonView and a record of sent events.
// There is no server: RaiseEvent only records the event in Outbox, and Deliver hands an incoming event
// to the registered callback targets, as the client's event dispatch would.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<object> _callbackTargets = new List<object>();

        public static bool InRoom { get; set; }

        /// <summary>Stand-in extra: every event raised since the last Reset (the host clears it as it reads).</summary>
        public static List<SentEvent> Outbox { get; } = new List<SentEvent>();

        /// <summary>Stand-in extra: the registered callback targets, in registration order.</summary>
        public static IReadOnlyList<object> CallbackTargets => _callbackTargets;

        public static void AddCallbackTarget(object target)
        {
            // Photon keeps each target once.
            if (target != null && !_callbackTargets.Contains(target))
            {
                _callbackTargets.Add(target);
            }
        }

        public static void RemoveCallbackTarget(object target)
        {
            _callbackTargets.Remove(target);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Photon refuses to send outside a room.
            if (!InRoom)
            {
                return false;
            }

            // A sender may reuse its payload array, so the outbox keeps what was on the wire then.
            object content = eventContent is float[] floats ? floats.Clone() : eventContent;
            Outbox.Add(new SentEvent(eventCode, content, raiseEventOptions, sendOptions));
            return true;
        }

        /// <summary>Stand-in extra: an event arriving from the server, given to every IOnEventCallback target.</summary>
        public static void Deliver(EventData photonEvent)
        {
            // A copy, so a target may remove itself while handling the event.
            foreach (object target in _callbackTargets.ToArray())
            {
                if (target is IOnEventCallback callback)
                {
                    callback.OnEvent(photonEvent);
                }
            }
        }

        /// <summary>Stand-in extra: out of the room, no targets, empty outbox.</summary>
        public static void Reset()
        {
            InRoom = false;
            Outbox.Clear();
            _callbackTargets.Clear();
        }
    }

    /// <summary>Stand-in extra: one RaiseEvent call as the server would have received it.</summary>
    public sealed class SentEvent
    {
        public SentEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            Code = code;
            Content = content;
            Options = options;
            SendOptions = sendOptions;
        }

        public byte Code { get; }
        public object Content { get; }
        public RaiseEventOptions Options { get; }
        public SendOptions SendOptions { get; }
    }

    /// <summary>Ties a networked object to the player who owns it.</summary>
    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }
    }
}
