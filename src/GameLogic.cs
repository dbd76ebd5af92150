/*
 * Handles two steps of parcel delivery: an incident takes a waiting parcel for this player from
 * the server and queues it on a map, and a job sends a pawn to a comms console to carry out the
 * queued drop. The incident registers the parcel with the map component and posts a letter. The
 * drop itself only happens later, when a pawn reaches the console.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace Manito
{
    // ----- Comms Console (Job Driver) -----

    public class JobDriver_ManitoRequestDrop : JobDriver
    {

        /// <summary>
        /// Target A must be a comms console, or the cast throws.
        /// </summary>
        private Building_CommsConsole Console => (Building_CommsConsole)job.targetA.Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(Console, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);
            this.FailOnForbidden(TargetIndex.A);
            // The job fails if the console can no longer be used for comms.
            this.FailOn(() => !Console.CanUseCommsNow);

            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);

            // An instant toil: on arrival it hands the pawn to the map component's queued drop
            // once, and then the job completes.
            Toil use = ToilMaker.MakeToil("ManitoRequestDrop_Use");
            use.initAction = () =>
            {
                pawn.Map?.GetComponent<ManitoMapComponent>()?.ExecuteQueuedDrop(pawn);
            };
            use.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return use;
        }

    }

    // ----- Incidents -----

    public class IncidentWorker_ManitoGift : IncidentWorker
    {

        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            var gameComponent = ManitoGameComponent.Get();
            if (gameComponent == null)
            {
                return false;
            }

            // With no map target, falls back to any player home map.
            var map = parms.target as Map ?? Find.AnyPlayerHomeMap;
            if (map == null)
            {
                return false;
            }

            // Waits synchronously for the server's answer; a null result means nothing is waiting
            // for this user, and the incident does not fire.
            var parcel = ManitoBackend.TakeParcelForAsync(gameComponent.UserId, Prefs.DevMode).GetAwaiter().GetResult();
            if (parcel == null)
            {
                if (Prefs.DevMode)
                {
                    Log.Message("[Manito] GiftDelivery: no receivable parcel on server.");
                }
                return false;
            }

            // The source tag tells forced (debug) incidents apart from natural ones.
            map.GetComponent<ManitoMapComponent>()?.RegisterIncomingCargo(parcel, parms.forced ? "debug_incident" : "incident");
            Find.LetterStack.ReceiveLetter(
                "Manito_CargoDetectedLabel".Translate(),
                "Manito_CargoDetectedBody".Translate(),
                LetterDefOf.NeutralEvent);
            return true;
        }

    }

}
