using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;

namespace BetterPlayerDistance
{
    /// <summary>
    /// Synchronizes the local player's downed death timer to the other clients.
    ///
    /// While the local character is downed, the owner sends its timer together with
    /// a rate snapped onto one of three known gears. It sends periodically, and at
    /// once (reliably) when a countdown window starts or the local rate bucket
    /// changes. Receiving clients keep the latest sample per sender. They extrapolate
    /// it forward for a short time and ignore samples that have gone stale.
    /// </summary>
    public static class DeathTimerSync
    {
        // Custom Photon event code used only by this sync.
        private const byte EventCode = 173;
        // Interval between regular (unreliable) sends while downed.
        private const float SendInterval = 0.4f;
        // Interval after a forced or bucket-change send.
        private const float ResyncInterval = 0.15f;
        // A sample window shorter than this gives no usable rate.
        private const float MinSampleWindow = 0.05f;
        // Cap extrapolation past the last sample.
        private const float MaxExtrapolate = 0.5f;
        // Samples older than this are ignored.
        private const float StaleAfter = 2f;
        // A backward step smaller than this on a fresh sample is ignored.
        private const float ResetDrop = 0.2f;
        // Relative tolerance when snapping a measured rate onto a gear.
        private const float GearTolerance = 0.25f;

        /// <summary>Subscribes to the timer-sync event.</summary>
        public static void Register()
        {
            // Repeat calls are no-ops, so the listener is never added twice.
            if (_registered) return;
            PhotonNetwork.AddCallbackTarget(_listener);
            _registered = true;
        }

        /// <summary>Unsubscribes and drops all remote samples (mod teardown).</summary>
        public static void Unregister()
        {
            if (!_registered) return;
            PhotonNetwork.RemoveCallbackTarget(_listener);
            _registered = false;
            // Samples from the old session must not survive a later Register.
            _remote.Clear();
        }

        /// <summary>
        /// Latest timer fraction for a character: the locally known value when there
        /// is no fresh sample from its owner, otherwise the owner's synced timer
        /// extrapolated forward by its rate.
        /// </summary>
        public static float GetTimer(Character character, float localValue)
        {
            Entry entry;
            if (!TryGetFresh(character, out entry)) return localValue;
            // Extrapolation stops 0.5 s past the sample. For example, Timer 0.60 at rate 0.1 read
            // 2 s later gives 0.60 + 0.1 × 0.5 = 0.65.
            float elapsed = Mathf.Min(Time.unscaledTime - entry.ReceivedAt, MaxExtrapolate);
            return Mathf.Clamp01(entry.Timer + entry.Rate * elapsed);
        }

        /// <summary>Synced rate of a character's timer, or 0 without a fresh sample.</summary>
        public static float GetRate(Character character)
        {
            Entry entry;
            if (!TryGetFresh(character, out entry)) return 0f;
            return entry.Rate;
        }

        // Resolves the character's owner to its latest sample, rejecting
        // samples older than StaleAfter.
        private static bool TryGetFresh(Character character, out Entry entry)
        {
            entry = default(Entry);
            if (character == null) return false;
            PhotonView view = character.photonView;
            if (view == null || view.Owner == null) return false;
            // The key is the owner's actor number, which matches photonEvent.Sender on the
            // receiving side.
            if (!_remote.TryGetValue(view.Owner.ActorNumber, out entry)) return false;
            // A sample older than 2 s counts as absent, so callers fall back to the local value or
            // a zero rate.
            return Time.unscaledTime - entry.ReceivedAt <= StaleAfter;
        }

        /// <summary>Per-frame send step for the local character.</summary>
        public static void Tick()
        {
            Character local = Character.localCharacter;
            // Clearing this means the next downed frame after rejoining forces a fresh reliable
            // send.
            if (local == null || local.data == null || !PhotonNetwork.InRoom)
            {
                _wasDowned = false;
                return;
            }

            // Only a living, fully passed-out character sends, so sending stops on death.
            bool downed = local.data.fullyPassedOut && !local.data.dead;
            float now = Time.unscaledTime;
            float sendTimer = Mathf.Clamp01(local.data.deathTimer);

            if (!downed)
            {
                _wasDowned = false;
                return;
            }

            if (!_wasDowned)
            {
                // First frame of this countdown window: force an immediate send.
                _wasDowned = true;
                _lastTimer = sendTimer;
                _lastSampleTime = now;
                // The bucket is seeded here, so the first send comes from _forceSend and not from
                // a bucket change.
                _lastBucket = ComputeBucket(local);
                _nextSend = 0f;
                _forceSend = true;
            }

            int bucket = ComputeBucket(local);
            bool bucketChanged = bucket != _lastBucket;
            _lastBucket = bucket;
            // A bucket change skips the wait, so receivers learn about a rate switch at once.
            if (!bucketChanged && !_forceSend && now < _nextSend) return;

            float elapsed = now - _lastSampleTime;
            float rate;
            if (bucketChanged || _forceSend)
            {
                // No rate on a restart or bucket change.
                rate = 0f;
                _nextSend = now + ResyncInterval;
            }
            else
            {
                // For example, a timer going from 0.40 to 0.44 over 0.4 s gives 0.1/s. A window of
                // 0.05 s or less gives 0.
                rate = elapsed > MinSampleWindow ? (sendTimer - _lastTimer) / elapsed : 0f;
                _nextSend = now + SendInterval;
            }

            // The window restarts at every send, so each rate covers only the time since the
            // previous send.
            _lastTimer = sendTimer;
            _lastSampleTime = now;

            _payload[0] = sendTimer;
            // A falling timer is sent as rate 0.
            _payload[1] = SnapRate(Mathf.Max(0f, rate));
            PhotonNetwork.RaiseEvent(EventCode, _payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                bucketChanged || _forceSend ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            _forceSend = false;
        }

        // 2 while interact is held, 1 while carried (unless about to zombify), otherwise 0.
        private static int ComputeBucket(Character local)
        {
            if (local.input != null && local.input.interactIsPressed) return 2;
            bool willZombify = local.refs != null && local.refs.afflictions != null && local.refs.afflictions.willZombify;
            if (local.data.carrier != null && !willZombify) return 1;
            return 0;
        }

        // The known effective timer rates.
        private static readonly float[] RateGears =
        {
            1f / 60f,
            0.1f,
            0.33f
        };

        // Snaps a measured rate onto the nearest gear (within tolerance); rates
        // below every gear become zero, rates beyond every gear pass through.
        private static float SnapRate(float raw)
        {
            if (raw <= 0f) return 0f;
            for (int i = 0; i < RateGears.Length; i++)
            {
                float gear = RateGears[i];
                // With 25% tolerance, gear 0.1 takes 0.075 to 0.125, and gear 1/60 takes about
                // 0.0125 to 0.0208.
                if (raw >= gear * (1f - GearTolerance) && raw <= gear * (1f + GearTolerance)) return gear;
            }
            // Rates below about 0.0125 become 0. Gaps between gears, such as 0.05, and rates above
            // about 0.41 are kept unchanged.
            return raw < RateGears[0] * (1f - GearTolerance) ? 0f : raw;
        }

        // Latest sample received from one sender.
        private struct Entry
        {
            public float Timer;
            public float Rate;
            public float ReceivedAt;
        }
        // Remote listener; stores the sender's sample unless it is a small backward step from a fresh one.
        private sealed class Listener : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                if (photonEvent.Code != EventCode) return;
                float[] payload = photonEvent.CustomData as float[];
                // Anything other than a float array of two or more entries is dropped.
                if (payload == null || payload.Length < 2) return;
                float timer = Mathf.Clamp01(payload[0]);
                float now = Time.unscaledTime;
                Entry old;
                // Against a fresh sample, a drop under 0.2 is ignored. For example, going from
                // 0.50 to 0.40 is ignored, while 0.50 to 0.25 is stored as a reset. A stale sample
                // is always replaced.
                if (_remote.TryGetValue(photonEvent.Sender, out old)
                    && now - old.ReceivedAt <= StaleAfter
                    && timer < old.Timer && old.Timer - timer < ResetDrop) return;
                // The rate is clamped and snapped again on receipt, so values from any sender land
                // on the same gears.
                _remote[photonEvent.Sender] = new Entry { Timer = timer, Rate = SnapRate(Mathf.Max(0f, payload[1])), ReceivedAt = now };
            }
        }

        // Reused per send to avoid allocating a new array.
        private static readonly float[] _payload = new float[2];
        private static readonly Dictionary<int, Entry> _remote = new Dictionary<int, Entry>();
        private static readonly Listener _listener = new Listener();
        private static bool _registered;
        private static float _nextSend;
        private static float _lastTimer;
        private static float _lastSampleTime;
        private static bool _wasDowned;
        private static int _lastBucket;
        private static bool _forceSend;
    }
}
