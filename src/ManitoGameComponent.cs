using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using RimWorld;
using UnityEngine;
using Verse;

namespace Manito
{
    public class ManitoGameComponent : GameComponent
    {
        public string UserId;

        /// <summary>SenderId of the last player parcel received — used for the Reply UI.</summary>
        public string LastReceivedSenderId;
        /// <summary>Game tick at which the Reply button expires (received tick + 60 000).</summary>
        public int ReplyWindowExpiresAtTick;

        private int _nextDeliveryPollTick;
        private int _nextSweepTick;
        private readonly ConcurrentQueue<string> _pendingDeliveryAcks = new ConcurrentQueue<string>();

        public ManitoGameComponent(Game game)
        {
            if (string.IsNullOrEmpty(UserId))
                UserId = Guid.NewGuid().ToString("N");
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref UserId, "userId");
            Scribe_Values.Look(ref LastReceivedSenderId, "lastReceivedSenderId");
            Scribe_Values.Look(ref ReplyWindowExpiresAtTick, "replyWindowExpiresAtTick", 0);
            if (Scribe.mode == LoadSaveMode.PostLoadInit && string.IsNullOrEmpty(UserId))
                UserId = Guid.NewGuid().ToString("N");
        }

        public override void GameComponentTick()
        {
            // Drain pending delivery acks from background thread.
            while (_pendingDeliveryAcks.TryDequeue(out _))
                Messages.Message("Manito_DeliveredNotice".Translate(), MessageTypeDefOf.NeutralEvent, historical: false);

            // Poll every 5000 ticks for incoming delivery notifications.
            if (Find.TickManager.TicksGame >= _nextDeliveryPollTick && !string.IsNullOrEmpty(UserId))
            {
                _nextDeliveryPollTick = Find.TickManager.TicksGame + 5000;
                PollDeliveriesAsync();
            }

            // Every 15000 ticks: sweep expired parcels and delivery acks from the server.
            if (Find.TickManager.TicksGame >= _nextSweepTick && !string.IsNullOrEmpty(UserId))
            {
                _nextSweepTick = Find.TickManager.TicksGame + 15000;
                ManitoBackend.SweepExpiredAsync();
            }
        }

        private async Task PollDeliveriesAsync()
        {
            var ids = await ManitoBackend.FetchAndClearDeliveriesAsync(UserId);
            foreach (var _ in ids)
                _pendingDeliveryAcks.Enqueue("ack");
        }

        /// <summary>Called after a player parcel is received.</summary>
        public void OnParcelReceived(ManitoParcel parcel)
        {
            LastReceivedSenderId = parcel.SenderId;
            ReplyWindowExpiresAtTick = Find.TickManager.TicksGame + 60000;
        }

        /// <summary>True if the reply window is still open.</summary>
        public bool CanReplyNow()
            => !string.IsNullOrEmpty(LastReceivedSenderId)
            && Find.TickManager.TicksGame < ReplyWindowExpiresAtTick;

        public static ManitoGameComponent Get()
            => Current.Game?.GetComponent<ManitoGameComponent>();
    }
}
