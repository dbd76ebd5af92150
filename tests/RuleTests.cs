/*
 * The rules, branches and error paths the jobs rest on, grouped by the job they guard.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using RimWorld;
using Verse;
using Xunit;
using static Manito.Tests.Harness;

namespace Manito.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DebugButtonsReportNoParcelsAndNoGame()
        {
            NewGame();
            Prefs.DevMode = true;
            Find.WindowStack.Add(new Dialog_ModSettings(LoadedModManager.GetMod<ManitoMod>()));
            Press("Manito_DebugDetectButton");
            Assert.True(Shown("Manito_DebugNoParcels".Translate()));
            Assert.Empty(MapComp.PendingCargos);
            Current.Game = null;
            Press("Manito_DebugReceiveButton");
            Assert.True(Shown("Manito_DebugNoGame".Translate()));
        }

        [Fact]
        public void SendIsDisabledWithoutAFullTankOrAFuelPortAndAbsentOnShuttles()
        {
            NewGame();
            Load(0, "Steel", 30);
            Pods[0].GetComp<CompRefuelable>().ConsumeFuel(1f);
            Command_Action send = Command(Pods[0], "Manito_SendLabel");
            Assert.True(send.disabled);
            Assert.Equal("Manito_NeedFullFuel".Translate("149", "150"), send.disabledReason);

            ThingDef noFuelPort = new ThingDef { defName = "PodWithoutFuelPort" };
            noFuelPort.comps.Add(new CompProperties { compClass = typeof(CompTransporter) });
            noFuelPort.comps.Add(new CompProperties { compClass = typeof(CompLaunchable) });
            ThingWithComps pod = (ThingWithComps)ThingMaker.MakeThing(noFuelPort);
            pod.GetComp<CompTransporter>().innerContainer.TryAdd(Make("Steel", 30));
            Assert.Equal("Manito_NoFuelPort".Translate(), Command(pod, "Manito_SendLabel").disabledReason);

            Shuttle.GetComp<CompTransporter>().innerContainer.TryAdd(Make("Steel", 30));
            Assert.Null(Command(Shuttle, "Manito_SendLabel"));
        }

        [Fact]
        public void LaunchIsRefusedForEmptyOverfullAndOverpricedPods()
        {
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
                Thread.Sleep(200);
                Assert.Equal(JTokenType.Null, Db("parcels").Type);
            }

            Refused(() => Pods[0].GetComp<CompTransporter>().innerContainer.ClearAndDestroyContents(), 5000f, "[Manito] Transport pods are empty.");
            Refused(() => Load(1, "Steel", 75 * 10), 5000f, "Manito_TooManyItems".Translate(11, 10));
            Refused(() => { }, 50f, "Manito_TooExpensive".Translate("57", "50"), "[red] Items: 1 / 10, value: 57 / 50");
        }

        [Fact]
        public void IncidentLeavesOwnParcelsUnlessForcedInDevModeAndSkipsStaleOnes()
        {
            NewGame();
            IncidentDef incident = DefDatabase<IncidentDef>.GetNamed("Manito_GiftDelivery");
            PutDb("parcels/stale", "{\"senderId\":\"other\",\"recipientId\":\"\",\"timestampTicks\":" + (DateTime.UtcNow.Ticks - TimeSpan.FromHours(25).Ticks) + "}");
            Upload(Parcel(Comp.UserId, "", Make("Steel", 30)));
            Assert.False(incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap }));
            Assert.Equal(JTokenType.Null, Db("parcels/stale").Type);
            Assert.Single((JObject)Db("parcels"));

            Prefs.DevMode = true;
            Assert.True(incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap, forced = true }));
            Assert.Equal("debug_incident", MapComp.PendingCargos.Single().Source);
        }

        [Fact]
        public void ConsoleHintRepeatsAndAnUnpoweredConsoleDeliversNothing()
        {
            NewGame();
            MapComp.RegisterIncomingCargo(Parcel("other-console", "", Make("Steel", 30)));
            Assert.Equal(CommsConsole.GetFloatMenuOptions(Colonist).Single().Label, CommsConsole.GetFloatMenuOptions(Colonist).Single().Label);

            CommsConsole.powerOn = false;
            FloatMenuOption request = CommsConsole.GetFloatMenuOptions(Colonist).Last();
            request.action();
            Tick(60);
            Assert.Null(Colonist.CurJob);
            Assert.Single(MapComp.PendingCargos);
            Assert.DoesNotContain(Find.AnyPlayerHomeMap.AllThings, t => t.def.defName == "Steel");
        }

        [Fact]
        public void ParcelWithNothingDeliverableSendsOnlyTheLostLetter()
        {
            NewGame();
            ManitoReceiver.Deliver(Parcel("sender-lost", "", Make("Corpse_Human", 1)));
            Letter letter = Letters.Single();
            Assert.Equal("Parcel lost", letter.label);
            Assert.Contains("Manito_AllItemsLost".Translate(), letter.text);
            Assert.DoesNotContain(Find.AnyPlayerHomeMap.AllThings, t => t is Corpse);
            Thread.Sleep(200);
            Assert.Equal(JTokenType.Null, Db("deliveries/sender-lost").Type);
        }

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
