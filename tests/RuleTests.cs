/*
 * The rules, branches and error paths the jobs rest on, grouped by the job they guard.
 */
using System;
using System.Linq;
using System.Threading;
using ManitoStubs;
using Newtonsoft.Json.Linq;
using RimWorld;
using Verse;
using Xunit;
using static Manito.Tests.Harness;

namespace Manito.Tests
{
    /// <summary>
    /// Each fact builds a fresh game through the static Harness helpers (NewGame, Press, Shown, Db
    /// and the rest), so no fact depends on state left by another.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The detect button, run with nothing queued, must report that no parcels exist and leave
        /// PendingCargos empty.
        /// </summary>
        [Fact]
        public void DebugButtonsReportNoParcelsAndNoGame()
        {
            NewGame();
            Prefs.DevMode = true;
            OpenSettings();
            Press("Manito_DebugDetectButton");
            Assert.True(Shown("Manito_DebugNoParcels".Translate()));
            Assert.Empty(MapComp.PendingCargos);
            // Current.Game is cleared while the settings window stays open, so the receive button
            // has to find the missing game itself and report it rather than fail.
            Current.Game = null;
            Press("Manito_DebugReceiveButton");
            Assert.True(Shown("Manito_DebugNoGame".Translate()));
        }

        /// <summary>
        /// The send gizmo checks three cases: a tank one unit short of full, a pod def with no
        /// refuelable comp, and a shuttle.
        /// </summary>
        [Fact]
        public void SendIsDisabledWithoutAFullTankOrAFuelPortAndAbsentOnShuttles()
        {
            NewGame();
            Load(0, "Steel", 30);
            // Burning 1 fuel from a full tank gives the expected "149" of "150" in the disabled
            // reason, so any shortfall, however small, disables sending.
            Pods[0].GetComp<CompRefuelable>().ConsumeFuel(1f);
            Command_Action send = Command(Pods[0], "Manito_SendLabel");
            Assert.True(send.disabled);
            Assert.Equal("Manito_NeedFullFuel".Translate("149", "150"), send.disabledReason);

            // This def carries a transporter and a launchable comp but no CompRefuelable, which
            // must give the fuel-port reason instead of the fuel-level one.
            ThingDef noFuelPort = new ThingDef { defName = "PodWithoutFuelPort" };
            noFuelPort.comps.Add(new CompProperties { compClass = typeof(CompTransporter) });
            noFuelPort.comps.Add(new CompProperties { compClass = typeof(CompLaunchable) });
            ThingWithComps pod = (ThingWithComps)ThingMaker.MakeThing(noFuelPort);
            pod.GetComp<CompTransporter>().innerContainer.TryAdd(Make("Steel", 30));
            Assert.Equal("Manito_NoFuelPort".Translate(), Command(pod, "Manito_SendLabel").disabledReason);

            // Even loaded, a shuttle gets no send command at all, so Command returns null.
            Shuttle.GetComp<CompTransporter>().innerContainer.TryAdd(Make("Steel", 30));
            Assert.Null(Command(Shuttle, "Manito_SendLabel"));
        }

        /// <summary>
        /// Every refused launch must leave both pods in place, keep the dialog open and write
        /// nothing to the database. A cap of zero must show as unlimited and let the launch
        /// through.
        /// </summary>
        [Fact]
        public void LaunchIsRefusedForEmptyOverfullAndOverpricedPodsAndCapZeroIsNoLimit()
        {
            // Starts a game with the given value cap, loads 30 Steel into pod 0, opens the send
            // dialog, applies fill, optionally checks the drawn summary and presses launch, then
            // expects the given message.
            void Refused(Action fill, float cap, string message, string summary = null)
            {
                NewGame(cap);
                Load(0, "Steel", 30);
                Command(Pods[0], "Manito_SendLabel").action();
                fill();
                if (summary != null)
                {
                    Assert.Contains(summary, Draw());
                }
                Press("Manito_LaunchButton");
                Assert.True(Shown(message));
                Assert.Equal(2, Pods.Count);
                Assert.IsType<Dialog_ManitoSend>(Find.WindowStack.Top);
                // The pause gives any background upload time to land, so the empty "parcels" node
                // proves nothing was sent rather than not yet sent.
                Thread.Sleep(200);
                Assert.Equal(JTokenType.Null, Db("parcels").Type);
            }

            Refused(() => Pods[0].GetComp<CompTransporter>().innerContainer.ClearAndDestroyContents(), 5000f, "[Manito] Transport pods are empty.");
            // The expected 11 against a limit of 10 matches the one stack in pod 0 plus 750 Steel
            // counted as ten stacks of 75 in pod 1.
            Refused(() => Load(1, "Steel", 75 * 10), 5000f, "Manito_TooManyItems".Translate(11, 10));
            // With a cap of 50, the 30 Steel already loaded is worth 57, so the summary turns red
            // and the launch is refused on value alone.
            Refused(() => { }, 50f, "Manito_TooExpensive".Translate("57", "50"), "[red] Items: 1 / 10, value: 57 / 50");

            NewGame();
            Load(0, "Steel", 30);
            Command(Pods[0], "Manito_SendLabel").action();
            // The port is saved so the server can come back on the same address. The finally block
            // restarts it even if the press throws, which keeps the harness usable for later
            // facts.
            int port = new Uri(Server.Url).Port;
            Server.Dispose();
            try
            {
                Press("Manito_LaunchButton");
            }
            finally
            {
                Server = DatabaseServer.Start(port);
            }
            Assert.True(Shown("[Manito] Failed to send the parcel."));
            Assert.IsType<Dialog_ManitoSend>(Find.WindowStack.Top);
            // A failed upload must leave the cargo in the pod untouched, here the single stack of
            // 30.
            Assert.Equal(30, Pods[0].GetComp<CompTransporter>().innerContainer.Single().stackCount);

            // A cap of 0 is shown as the unlimited label in gray and does not block a launch.
            NewGame(0f);
            Load(0, "Steel", 30);
            Command(Pods[0], "Manito_SendLabel").action();
            Assert.Contains("[gray] Items: 1 / 10, value: 57 / " + "Manito_Unlimited".Translate(), Draw());
            Press("Manito_LaunchButton");
            Assert.True(Shown("Manito_Launched".Translate()));
            // The upload completes in the background, so the check polls until "parcels" has
            // content.
            WaitFor(() => Db("parcels").HasValues);
        }

        /// <summary>
        /// A stale record, the player's own parcel and a parcel addressed to someone else give the
        /// incident nothing to deliver. Dev mode with forced set overrides this.
        /// </summary>
        [Fact]
        public void IncidentLeavesOwnParcelsUnlessForcedInDevModeAndSkipsStaleOnes()
        {
            NewGame();
            IncidentDef incident = DefDatabase<IncidentDef>.GetNamed("Manito_GiftDelivery");
            // The timestamp is 25 hours before now in DateTime ticks. The incident must delete
            // this record even though it fails.
            PutDb("parcels/stale", "{\"senderId\":\"other\",\"recipientId\":\"\",\"timestampTicks\":" + (DateTime.UtcNow.Ticks - TimeSpan.FromHours(25).Ticks) + "}");
            Upload(Parcel(Comp.UserId, "", Make("Steel", 30)));
            Upload(Parcel("other", "someone-else", Make("Steel", 30)));
            Assert.False(incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap }));
            Assert.Equal(JTokenType.Null, Db("parcels/stale").Type);
            // The own parcel and the one for "someone-else" both survive the failed incident,
            // leaving exactly two records.
            Assert.Equal(2, ((JObject)Db("parcels")).Count);

            Prefs.DevMode = true;
            // Only a forced run in dev mode delivers, and the queued cargo is tagged
            // "debug_incident".
            Assert.True(incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap, forced = true }));
            Assert.Equal("debug_incident", MapComp.PendingCargos.Single().Source);
        }

        /// <summary>
        /// Reading the console's float menu twice must give the same label, so building the menu
        /// does not use up the hint.
        /// </summary>
        [Fact]
        public void ConsoleHintRepeatsAndAnUnpoweredConsoleDeliversNothing()
        {
            NewGame();
            MapComp.RegisterIncomingCargo(Parcel("other-console", "", Make("Steel", 30)));
            Assert.Equal(CommsConsole.GetFloatMenuOptions(Colonist).Single().Label, CommsConsole.GetFloatMenuOptions(Colonist).Single().Label);

            // With power off, the request option starts no job within 60 ticks, the cargo stays
            // pending and no Steel appears on the map.
            CommsConsole.powerOn = false;
            FloatMenuOption request = CommsConsole.GetFloatMenuOptions(Colonist).Last();
            request.action();
            Tick(60);
            Assert.Null(Colonist.CurJob);
            Assert.Single(MapComp.PendingCargos);
            Assert.DoesNotContain(Find.AnyPlayerHomeMap.AllThings, t => t.def.defName == "Steel");
        }

        /// <summary>
        /// Choosing the first and then the last cargo, and then asking twice for the second, must
        /// deliver only the Silver, once, and leave the Steel cargo pending.
        /// </summary>
        [Fact]
        public void ASecondRequestReplacesTheFirstAndCargoIsDeliveredOnce()
        {
            NewGame();
            MapComp.RegisterIncomingCargo(Parcel("first-cargo", "", Make("Steel", 30)));
            MapComp.RegisterIncomingCargo(Parcel("second-cargo", "", Make("Silver", 10)));
            PendingCargo second = MapComp.PendingCargos[1];
            CommsConsole.GetFloatMenuOptions(Colonist).First().action();
            CommsConsole.GetFloatMenuOptions(Colonist).Last().action();
            MapComp.RequestDrop(second);
            MapComp.RequestDrop(second);
            Tick(60);
            Assert.Equal("first-cargo", MapComp.PendingCargos.Single().Parcel.SenderId);
            Assert.Single(Find.AnyPlayerHomeMap.AllThings, t => t.def.defName == "Silver");
            Assert.DoesNotContain(Find.AnyPlayerHomeMap.AllThings, t => t.def.defName == "Steel");
        }

        /// <summary>
        /// The reply window is exactly 60000 ticks, one in-game day: still open at 59999 and closed
        /// at 60000.
        /// </summary>
        [Fact]
        public void ReplyWindowClosesAfterADay()
        {
            NewGame();
            Comp.OnParcelReceived(Parcel("sender-late"));
            Tick(59999);
            Assert.True(Comp.CanReplyNow());
            Tick(1);
            Assert.False(Comp.CanReplyNow());
        }

        /// <summary>
        /// In the pawn, five subnodes are expected to be dropped among the equipment, trait, stock
        /// and hediff entries, while the apparel entry naming Steel survives.
        /// </summary>
        [Fact]
        public void ScrubDropsUnknownReferencesAndLosesUnknownOrBrokenThings()
        {
            NewGame();
            var result = ManitoCompatibilityScrubber.Scrub("<manitoItem><thing Class=\"Verse.Pawn\"><def>Human</def>"
                + "<equipment><li><weapon>RemovedGun</weapon></li></equipment><apparel><li><thingDef>Steel</thingDef></li></apparel>"
                + "<traits><li><def>RemovedTrait</def></li></traits><stockEntries><keys><li>RemovedGroup</li></keys><values><li>3</li></values></stockEntries>"
                + "<hediffs><li><hediffDef>RemovedHediff</hediffDef></li></hediffs></thing></manitoItem>");
            Assert.False(result.FullyLost);
            Assert.Equal(5, result.DroppedSubnodes);
            Assert.Contains("<thingDef>Steel</thingDef>", result.Xml);
            Assert.DoesNotContain("Removed", result.Xml);
            // An unknown stuff is stripped but the thing itself is kept.
            result = ManitoCompatibilityScrubber.Scrub("<manitoItem><thing><def>Steel</def><stuff>RemovedStuff</stuff></thing></manitoItem>");
            Assert.False(result.FullyLost);
            Assert.Contains("<def>Steel</def>", result.Xml);
            Assert.DoesNotContain("Removed", result.Xml);
            // An unknown thing def and XML cut off mid-element both count as fully lost.
            Assert.True(ManitoCompatibilityScrubber.Scrub("<manitoItem><thing><def>RemovedThing</def></thing></manitoItem>").FullyLost);
            Assert.True(ManitoCompatibilityScrubber.Scrub("<manitoItem><thing>").FullyLost);
        }

        [Fact]
        public void ParcelWithNothingDeliverableSendsOnlyTheLostLetter()
        {
            NewGame();
            ManitoParcel parcel = Parcel("sender-lost", "", Make("Corpse_Human", 1), Make("Steel", 30));
            // Replacing the stack count with "abc" makes the second item fail to load, so along
            // with the corpse nothing in the parcel can be delivered.
            parcel.Items[1].Xml = parcel.Items[1].Xml.Replace("<stackCount>30</stackCount>", "<stackCount>abc</stackCount>");
            ManitoReceiver.Deliver(parcel);
            // Scribe must return to Inactive after the failed load, or later loading and saving in
            // the game would run in the wrong mode.
            Assert.Equal(LoadSaveMode.Inactive, Scribe.mode);
            Letter letter = Letters.Single();
            Assert.Equal("Parcel lost", letter.label);
            Assert.Contains("Manito_AllItemsLost".Translate(), letter.text);
            Assert.DoesNotContain(Find.AnyPlayerHomeMap.AllThings, t => t is Corpse);
            Thread.Sleep(200);
            // A fully lost parcel must write no delivery record under its sender.
            Assert.Equal(JTokenType.Null, Db("deliveries/sender-lost").Type);
        }

        /// <summary>
        /// Only the message posted inside the using block is hidden. Once the suppressor is
        /// disposed, messages show again.
        /// </summary>
        [Fact]
        public void MessagesAreHiddenOnlyWhileASuppressorIsActive()
        {
            NewGame();
            using (new ManitoMessageSuppressor())
            {
                Messages.Message("hidden", MessageTypeDefOf.NeutralEvent, false);
            }
            Messages.Message("shown", MessageTypeDefOf.NeutralEvent, false);
            Assert.False(Shown("hidden"));
            Assert.True(Shown("shown"));
        }
    }
}
