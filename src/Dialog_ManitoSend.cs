/*
 * Collects the contents of a linked group of transport pods into a parcel, sends it to the server,
 * and then makes the pods leave the map. DoWindowContents redraws every frame and shows a live
 * item count and market value from GetLoadSummary, checked against the ten-item cap and the
 * configured value cap. The launch button calls TryLaunch, which repeats those checks on the
 * serialized items before it builds the parcel. In reply mode the parcel goes to the sender stored
 * on the game component, and that sender and the reply deadline are cleared after sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Manito
{

    /// <summary>
    /// Dialog for player to pack transports with items and send
    /// them to the server.
    /// </summary>
    public class Dialog_ManitoSend : Window
    {

        public override Vector2 InitialSize => new Vector2(540f, 340f);

        readonly CompLaunchable launchable;
        /// <summary>
        /// When true, the dialog shows the reply title, description and success text, and TryLaunch
        /// addresses the parcel to the last recorded sender.
        /// </summary>
        readonly bool replyMode;
        /// <summary>
        /// Text typed by the player; it is trimmed when the parcel is built.
        /// </summary>
        private string message = "";

        /// <summary>
        /// Caps item entries, not units: each Thing counts once whatever its stack size, so a stack
        /// of 75 counts as one item.
        /// </summary>
        private const int ManitoMaxParcelItems = 10;

        public Dialog_ManitoSend(CompLaunchable launchable, bool isReply)
        {
            this.launchable = launchable;
            this.replyMode = isReply;
            this.doCloseX = true;
            // The game pauses and clicks outside the window are blocked while the dialog is open.
            this.forcePause = true;
            this.absorbInputAroundWindow = true;
        }

        /// <summary>
        /// Draws the dialog and launches when the launch button is pressed.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            // The pod can be destroyed while the window is open; closing here stops the rest of
            // the method from reading a missing or dead parent.
            if (launchable?.parent == null || launchable.parent.Destroyed)
            {
                Close();
                return;
            }

            var listing = new Listing_Standard();
            listing.Begin(inRect);

            Text.Font = GameFont.Medium;
            listing.Label(replyMode ? "Manito_DialogReplyTitle".Translate() : "Manito_DialogSendTitle".Translate());
            Text.Font = GameFont.Small;
            listing.Gap(6f);
            listing.Label(replyMode ? "Manito_DialogReplyDesc".Translate() : "Manito_DialogSendDesc".Translate());
            listing.Gap(6f);

            // Recomputed every frame, so the summary follows any change in what the pods hold.
            var (itemCount, totalValue) = GetLoadSummary();
            var settings = LoadedModManager.GetMod<ManitoMod>()?.GetSettings<ManitoSettings>();
            bool itemOverLimit = itemCount > ManitoMaxParcelItems;
            // A cap of zero or less, or missing settings, means no value limit; for example, a cap
            // of 1000 with contents worth 1250 turns the summary red.
            bool valueOverLimit = settings != null && settings.maxParcelValue > 0f && totalValue > settings.maxParcelValue;
            GUI.color = (itemOverLimit || valueOverLimit) ? Color.red : Color.gray;
            string maxStr = (settings == null || settings.maxParcelValue <= 0f)
                ? "Manito_Unlimited".Translate()
                : settings.maxParcelValue.ToString("F0");
            listing.Label("Manito_LoadSummary".Translate(
                itemCount, totalValue.ToString("F0"), ManitoMaxParcelItems, maxStr));
            GUI.color = Color.white;
            listing.Gap(10f);

            listing.Label("Manito_MessageLabel".Translate());
            // The null guard keeps TextEntry from getting null, and the returned string replaces
            // the field every frame.
            message = listing.TextEntry(message ?? "", maxLines: 4);
            listing.Gap(14f);

            Rect buttons = listing.GetRect(36f);
            // Splits the row into two buttons with a 12-pixel gap: on a 500-wide row each button
            // is 244 wide and the launch button starts at x + 256.
            float half = (buttons.width / 2f) - 6f;
            if (Widgets.ButtonText(new Rect(buttons.x, buttons.y, half, buttons.height), "Manito_CancelButton".Translate()))
            {
                Close();
            }
            // TryLaunch closes the window only after a successful launch, so a rejected launch
            // leaves the dialog open for changes.
            if (Widgets.ButtonText(new Rect(buttons.x + half + 12f, buttons.y, half, buttons.height), "Manito_LaunchButton".Translate()))
            {
                TryLaunch();
            }

            listing.End();
        }

        /// <summary>
        /// Returns total item count and value inside the linked pods
        /// to inform the player of the shipment size.
        /// </summary>
        (int itemCount, float totalValue) GetLoadSummary()
        {
            // Counts one per Thing in each pod of the group, with value as unit market value times
            // stack count: 3 stacks of 10 units worth 1.9 each give 3 items worth 57. A missing
            // component, map or group gives an empty summary instead of an exception.
            var transporter = launchable?.parent?.GetComp<CompTransporter>();
            if (transporter == null)
            {
                return (0, 0f);
            }

            var map = launchable.parent.Map;
            if (map == null)
            {
                return (0, 0f);
            }

            var group = transporter.TransportersInGroup(map);
            if (group == null)
            {
                return (0, 0f);
            }

            int itemCount = 0;
            float totalValue = 0f;
            foreach (var comp in group)
            {
                if (comp.innerContainer == null)
                {
                    continue;
                }
                foreach (var thing in comp.innerContainer)
                {
                    itemCount += 1;
                    totalValue += thing.MarketValue * thing.stackCount;
                }
            }
            return (itemCount, totalValue);
        }

        /// <summary>
        /// Attempts to launch non-empty transporters and enforces item/value limits.
        /// </summary>
        private void TryLaunch()
        {
            // Each early check reports a rejection message and returns with the dialog still open.
            var gameComponent = ManitoGameComponent.Get();
            if (gameComponent == null)
            {
                Messages.Message("[Manito] No active game.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            var map = launchable.parent?.Map;
            if (map == null)
            {
                Messages.Message("[Manito] Pod has no map.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            var startingTransporter = launchable.parent.GetComp<CompTransporter>();
            if (startingTransporter == null)
            {
                Messages.Message("[Manito] No transporter component.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            var group = startingTransporter.TransportersInGroup(map);
            if (group == null || group.Count == 0)
            {
                Messages.Message("[Manito] No linked transporters.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            var items = new List<ItemEntry>();
            float totalParcelValue = 0f;
            // A copy of the group list, so both loops below walk the same set of transporters even
            // though the second one destroys the pods.
            var transporters = new List<CompTransporter>(group);

            try
            {
                using (new ManitoLogSuppressor())
                {
                    foreach (var tcomp in transporters)
                    {
                        if (tcomp.innerContainer == null)
                        {
                            continue;
                        }

                        // Value is added before serialization, so a Thing whose serialization
                        // returns null still counts toward the value cap but not toward the item
                        // cap.
                        foreach (var thing in tcomp.innerContainer.ToList())
                        {
                            totalParcelValue += thing.MarketValue * thing.stackCount;
                            var xml = ManitoScribe.Serialize(thing);
                            if (xml != null)
                            {
                                items.Add(new ItemEntry { Xml = xml });
                            }
                        }
                    }
                }

                // These checks run on the serialized list, not on the dialog summary; with 11
                // items the launch is refused, and nothing is uploaded or destroyed.
                if (items.Count == 0)
                {
                    Messages.Message("[Manito] Transport pods are empty.", MessageTypeDefOf.RejectInput, false);
                    return;
                }
                if (items.Count > ManitoMaxParcelItems)
                {
                    Messages.Message(
                        "Manito_TooManyItems".Translate(items.Count, ManitoMaxParcelItems),
                        MessageTypeDefOf.RejectInput,
                        false);
                    return;
                }

                var settings = LoadedModManager.GetMod<ManitoMod>()?.GetSettings<ManitoSettings>();
                // Same value rule as the dialog summary: the cap applies only when settings exist
                // and the cap is above zero.
                if (settings != null && settings.maxParcelValue > 0f && totalParcelValue > settings.maxParcelValue)
                {
                    Messages.Message(
                        "Manito_TooExpensive".Translate(totalParcelValue.ToString("F0"), settings.maxParcelValue.ToString("F0")),
                        MessageTypeDefOf.RejectInput,
                        false);
                    return;
                }

                // The ID is a new GUID written as 32 hex digits with no dashes; the timestamp is
                // UTC ticks from the system clock, not game ticks.
                var parcel = new ManitoParcel
                {
                    Id = Guid.NewGuid().ToString("N"),
                    SenderId = gameComponent.UserId,
                    TimestampTicks = DateTime.UtcNow.Ticks,
                    Message = message?.Trim(),
                    Items = items
                };
                if (replyMode)
                {
                    // Outside reply mode, RecipientId is not assigned here.
                    parcel.RecipientId = gameComponent.LastReceivedSenderId;
                }

                // The upload is waited for before any pod is changed, so a rejection above or a
                // failed upload leaves the pods and their contents in place.
                if (!ManitoBackend.AddParcelAsync(parcel).GetAwaiter().GetResult())
                {
                    throw new InvalidOperationException("The parcel upload failed.");
                }

                // One new group ID is shared by every leaving skyfaller from this launch.
                int groupId = Find.UniqueIDsManager.GetNextTransporterGroupID();
                using (new ManitoLogSuppressor())
                using (new ManitoMessageSuppressor())
                {
                    foreach (var tcomp in transporters)
                    {
                        var pod = tcomp.parent;
                        if (pod == null || pod.Destroyed)
                        {
                            continue;
                        }

                        var podMap = pod.Map;
                        var center = pod.Position;
                        var podLaunchable = pod.GetComp<CompLaunchable>();
                        // Each pod with a refuelable component has all of its remaining fuel
                        // consumed.
                        var fuel = podLaunchable?.Refuelable;
                        if (fuel != null)
                        {
                            fuel.ConsumeFuel(fuel.Fuel);
                        }

                        // Contents vanish from the map; from here on they exist only as the
                        // serialized XML in the parcel.
                        tcomp.innerContainer?.ClearAndDestroyContents(DestroyMode.Vanish);

                        var skyfaller = SkyfallerMaker.MakeSkyfaller(ThingDefOf.DropPodLeaving);
                        // groupID is set by reflection; if the field is not found, the skyfaller
                        // spawns without it.
                        var groupIdField = AccessTools.Field(skyfaller.GetType(), "groupID");
                        if (groupIdField != null)
                        {
                            groupIdField.SetValue(skyfaller, groupId);
                        }

                        // The leaving skyfaller spawns at the pod's cell before the pod itself is
                        // vanished.
                        GenSpawn.Spawn(skyfaller, center, podMap, WipeMode.Vanish);
                        pod.Destroy(DestroyMode.Vanish);
                    }
                }

                Messages.Message(
                    replyMode ? "Manito_ReplySent".Translate() : "Manito_Launched".Translate(),
                    MessageTypeDefOf.PositiveEvent,
                    false);

                if (replyMode)
                {
                    // Ends the reply window by zeroing the expiry tick and forgetting the sender
                    // once the reply has gone out.
                    gameComponent.ReplyWindowExpiresAtTick = 0;
                    gameComponent.LastReceivedSenderId = null;
                }

                this.Close();
            }
            catch (Exception e)
            {
                // An exception from serialization, a failed upload or pod removal is logged and
                // reported, and the dialog stays open.
                Log.Error($"[Manito] Failed to prepare the parcel: {e}");
                Messages.Message("[Manito] Failed to send the parcel.", MessageTypeDefOf.RejectInput, false);
            }
        }

    }

}
