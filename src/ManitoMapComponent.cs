/*
 * Keeps the parcels waiting on one map and takes each out of the list in one of three ways.
 * RequestDrop delivers at once, and QueueDropRequest followed by ExecuteQueuedDrop delivers once a
 * pawn has reached a comms console. Otherwise the tick loop expires the parcel and hands it back
 * to the backend. Both delivery paths call ManitoReceiver.Deliver and then notify the game
 * component. Only the pending list is saved, while queued console requests live in memory and
 * point at entries in that list.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Manito
{
    public class ManitoMapComponent : MapComponent
    {
        private List<PendingCargo> _pending = new List<PendingCargo>();

        // Cargos queued via Comms Console, keyed by pawn. Not saved and not ticked.
        private readonly Dictionary<Pawn, PendingCargo> _queuedDrops = new Dictionary<Pawn, PendingCargo>();

        public ManitoMapComponent(Map map) : base(map) { }

        public List<PendingCargo> PendingCargos => _pending;

        public void RegisterIncomingCargo(ManitoParcel parcel, string source = "incident")
        {
            // Cargo expires 60000 ticks after it is registered, so cargo registered at tick 120000
            // expires at tick 180000.
            _pending.Add(new PendingCargo
            {
                Parcel = parcel,
                ExpiresAtTick = Find.TickManager.TicksGame + 60000,
                Source = source
            });
        }

        /// <summary>
        /// Queues a pending drop from a comms console without initiating delivery yet.
        /// The job sends a pawn to the console; the actual drop waits until the pawn arrives.
        /// </summary>
        public void QueueDropRequest(Pawn pawn, PendingCargo cargo)
        {
            // A second request by the same pawn replaces its first one.
            _queuedDrops[pawn] = cargo;
        }

        /// <summary>
        /// Delivers the cargo queued for the pawn and removes both the queue entry and the pending cargo.
        /// </summary>
        public void ExecuteQueuedDrop(Pawn pawn)
        {
            if (!_queuedDrops.TryGetValue(pawn, out PendingCargo cargo))
            {
                return;
            }

            _queuedDrops.Remove(pawn);

            // The cargo may have expired or been dropped another way while the pawn walked, in
            // which case the queue entry is cleared and nothing is delivered.
            if (!_pending.Contains(cargo))
            {
                return;
            }

            _pending.Remove(cargo);
            ManitoReceiver.Deliver(cargo.Parcel, cargo.Source, map);
            ManitoGameComponent.Get()?.OnParcelReceived(cargo.Parcel);
        }

        /// <summary>
        /// Immediately delivers a pending cargo.
        /// </summary>
        public void RequestDrop(PendingCargo cargo)
        {
            // Remove returns false when the cargo is no longer pending, so the same cargo cannot
            // be delivered twice.
            if (!_pending.Remove(cargo))
            {
                return;
            }

            ManitoReceiver.Deliver(cargo.Parcel, cargo.Source, map);
            ManitoGameComponent.Get()?.OnParcelReceived(cargo.Parcel);
        }

        public override void MapComponentTick()
        {
            if (_pending.Count == 0)
            {
                return;
            }

            int now = Find.TickManager.TicksGame;

            // Walking backwards keeps the remaining indexes valid while RemoveAt shrinks the list.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (now >= _pending[i].ExpiresAtTick)
                {
                    PendingCargo expired = _pending[i];
                    _pending.RemoveAt(i);

                    Messages.Message(
                        "Manito_CargoExpired".Translate(),
                        MessageTypeDefOf.NegativeEvent,
                        historical: false);

                    // Expired parcels are handed to the backend restore call instead of being
                    // delivered.
                    ManitoBackend.RestoreParcelAsync(expired.Parcel);
                }
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref _pending, "pendingCargos", LookMode.Deep);

            // A save without the pendingCargos node loads null, so the list is recreated to keep
            // later Count and Add calls working.
            if (_pending == null)
            {
                _pending = new List<PendingCargo>();
            }
        }
    }
}
