/*
 * Turns a parcel into things on a map. Each item's XML is scrubbed for compatibility,
 * deserialized, and dropped by pod near a trade drop spot, followed by a letter carrying the
 * sender's message. Items that fail scrubbing or loading, or that load as corpses, count as lost,
 * and scrubbed items with dropped subnodes count as partial. When nothing survives, only a
 * lost-items letter is sent and the backend is not called. Otherwise the sender is acknowledged
 * and the receipt is logged with its source.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Manito
{
    public static class ManitoReceiver
    {
        public static void Deliver(ManitoParcel parcel, string source = "incident", Map map = null)
        {
            Map targetMap = map ?? Find.AnyPlayerHomeMap;

            if (targetMap == null)
            {
                Log.Warning("[Manito] No player home map, cannot deliver parcel.");
                return;
            }

            List<Thing> things = new List<Thing>();
            int lostCount = 0;
            int partialCount = 0;
            // Scribe warnings about references and load state raised while loading items from
            // another game are hidden for this block.
            using (new ManitoLogSuppressor())
            {
                foreach (ItemEntry entry in parcel.Items)
                {
                    ManitoCompatibilityScrubber.Result scrub = ManitoCompatibilityScrubber.Scrub(entry.Xml);
                    if (scrub.FullyLost)
                    {
                        lostCount++;
                        continue;
                    }
                    if (scrub.DroppedSubnodes > 0)
                    {
                        partialCount++;
                    }

                    // Partial items still reach this point, so one item can be counted as partial
                    // and also be delivered.
                    Thing thing = ManitoScribe.Deserialize(scrub.Xml);
                    if (thing == null || thing is Corpse)
                    {
                        lostCount++;
                        continue;
                    }
                    things.Add(thing);
                }
            }

            string baseMessage = string.IsNullOrEmpty(parcel.Message)
                ? "Manito_LetterBody".Translate()
                : "Manito_LetterBodyWithMessage".Translate(parcel.Message);

            if (things.Count == 0)
            {
                // The loss note is added when any item was lost or partial, and a parcel with no
                // items at all gets the plain message.
                string body = (lostCount + partialCount) > 0
                    ? baseMessage + "\n\n" + (string)"Manito_AllItemsLost".Translate()
                    : baseMessage;

                Letter_ManitoGift lostLetter = (Letter_ManitoGift)LetterMaker.MakeLetter(
                    "Manito_LetterLabelLost".Translate(),
                    body,
                    DefDatabase<LetterDef>.GetNamed("Manito_GiftArrival")
                );

                lostLetter.GiftSenderId = parcel.SenderId;

                Find.LetterStack.ReceiveLetter(lostLetter);
                Log.Message($"[Manito] Parcel {parcel.Id} had no deliverable items ({lostCount} lost, {partialCount} partial).");
                return;
            }

            IntVec3 spot = DropCellFinder.TradeDropSpot(targetMap);
            using (new ManitoLogSuppressor())
            {
                // Log output raised during the drop is filtered as well.
                DropPodUtility.DropThingsNear(spot, targetMap, things, 110, canInstaDropDuringInit: false, leaveSlag: false, canRoofPunch: true, forbid: false, allowFogged: false);
            }

            // The notice count adds lost and partial items, so 2 lost and 1 partial gives a count
            // of 3.
            int lostOrPartialCount = lostCount + partialCount;
            string finalMessage = lostOrPartialCount > 0
                ? (string)(baseMessage + "\n\n" + ("Manito_PartialLossNotice".Translate(lostOrPartialCount)))
                : baseMessage;

            Letter_ManitoGift letter = (Letter_ManitoGift)LetterMaker.MakeLetter(
                "Manito_LetterLabel".Translate(),
                finalMessage,
                DefDatabase<LetterDef>.GetNamed("Manito_GiftArrival"),
                new LookTargets(spot, targetMap)
            );

            letter.GiftSenderId = parcel.SenderId;

            Find.LetterStack.ReceiveLetter(letter);

            // Tell the sender the parcel arrived.
            if (!string.IsNullOrEmpty(parcel.SenderId))
            {
                // The acknowledgement is sent only when the sender id is present.
                ManitoBackend.PostDeliveryAckAsync(parcel.SenderId, parcel.Id);
            }

            // Record what came in.
            ManitoBackend.LogReceiveAsync(parcel, source);

            Log.Message($"[Manito] Delivered parcel {parcel.Id} from {parcel.SenderId} ({things.Count} items, {lostCount} lost, {partialCount} partial).");
        }
    }
}
