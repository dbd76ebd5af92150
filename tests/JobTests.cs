/*
 * One short test per job, each started the way a player starts it in the start program: the
 * settings window, the launcher commands and the send dialog, the incident, the comms console
 * menu, game ticks and saving.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using RimWorld;
using Verse;
using Xunit;
using static Manito.Tests.Harness;

namespace Manito.Tests
{
    /// <summary>
    /// Each test except J1 calls NewGame first, because the harness state is shared. J1 checks only
    /// what the static constructor captured at load.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void J1_ModLoadReadsSettingsPatchesTheGameAndLogs()
        {
            Assert.Contains("Log: [Manito] Mod loaded successfully.", LoadLog);
            Assert.Equal(4321f, CapAtLoad);
            // Both game methods must carry a postfix whose owner is the mod's Harmony ID.
            foreach (var method in new[] { AccessTools.Method(typeof(Building_CommsConsole), "GetFloatMenuOptions"), AccessTools.Method(typeof(CompLaunchable), "CompGetGizmosExtra") })
            {
                Assert.Contains(Harmony.GetPatchInfo(method).Postfixes, p => p.owner == "calrevo.manito");
            }
        }

        [Fact]
        public void J2_SettingsWindowShowsClampsAndWritesTheCap()
        {
            NewGame();
            OpenSettings();
            // NewGame set the cap to 5000.
            Assert.Contains("Parcel value cap: 5000", Draw());
            // 250000 is above the range, so after one frame the value is held at 100000. It is
            // also already written to the settings file, with no separate save step.
            Find.WindowStack.TypedText = "250000";
            Draw();
            Assert.Equal(100000f, Settings.maxParcelValue);
            Assert.Contains("<maxParcelValue>100000</maxParcelValue>", File.ReadAllText(SettingsFile));
            // A cap of 0 is drawn as ∞, meaning no limit.
            Settings.maxParcelValue = 0f;
            Assert.Contains("Parcel value cap: ∞", Draw());
        }

        [Fact]
        public void J3_DebugReceiveDeliversOwnParcelAndOpensReply()
        {
            NewGame();
            Prefs.DevMode = true;
            // The parcel's sender is this game's own UserId, yet debug receive still delivers it.
            Upload(Parcel(Comp.UserId, "", Make("Steel", 30)));
            OpenSettings();
            Press("Manito_DebugReceiveButton");
            Assert.Contains(Find.AnyPlayerHomeMap.AllThings, t => t.def.defName == "Steel" && t.stackCount == 30);
            Assert.True(Shown("Manito_DebugReceived".Translate()));
            Assert.True(Comp.CanReplyNow());
            // Receiving takes the parcel off the server, so the parcels node is left empty.
            Assert.Equal(JTokenType.Null, Db("parcels").Type);
        }

        [Fact]
        public void J4_DebugDetectRegistersPendingCargo()
        {
            NewGame();
            Prefs.DevMode = true;
            Upload(Parcel("other-j4", "", Make("Steel", 30)));
            OpenSettings();
            // Detecting does not drop the items. It registers a pending cargo tagged
            // "debug_detect" and sends the cargo letter.
            Press("Manito_DebugDetectButton");
            Assert.Equal("debug_detect", MapComp.PendingCargos.Single().Source);
            Assert.Equal("Manito_CargoDetectedLabel".Translate(), Letters.Last().label);
            Assert.True(Shown("Manito_DebugDetected".Translate()));
        }

        [Fact]
        public void J5_LoadedPodOffersSendAndReplyOnlyWhileTheReplyWindowIsOpen()
        {
            NewGame();
            // An empty pod offers no send command. The reply command appears only after
            // OnParcelReceived opens the reply window.
            Assert.Null(Command(Pods[0], "Manito_SendLabel"));
            Load(0, "Steel", 30);
            Assert.False(Command(Pods[0], "Manito_SendLabel").disabled);
            Assert.Null(Command(Pods[0], "Manito_ReplyLabel"));
            Comp.OnParcelReceived(Parcel("other-j5"));
            Assert.False(Command(Pods[0], "Manito_ReplyLabel").disabled);
        }

        [Fact]
        public void J6_LaunchUploadsTheParcelAndSendsThePodsAway()
        {
            NewGame();
            var pods = Pods;
            Load(0, "Steel", 30);
            Load(1, "Silver", 100);
            Thing steel = pods[0].GetComp<CompTransporter>().innerContainer.First();
            Command(pods[0], "Manito_SendLabel").action();
            // Two stacks are loaded across the two grouped pods. The 5000 after the value is the
            // cap set by NewGame.
            Assert.Contains("[gray] Items: 2 / 10, value: 157 / 5000", Draw());
            Find.WindowStack.TypedText = "  hi there  ";
            Draw();
            Press("Manito_LaunchButton");

            // The launch uploads in the background, so the test waits for the send log entry
            // before reading the server.
            WaitFor(() => Db("logs/sends").HasValues);
            var parcel = ((JObject)Db("parcels")).Properties().Single().Value;
            Assert.Equal(Comp.UserId, (string)parcel["senderId"]);
            Assert.Equal("hi there", (string)parcel["message"]);
            Assert.Equal(2, ((JArray)parcel["items"]).Count);
            Assert.Equal("user_send", (string)((JObject)Db("logs/sends")).Properties().Single().Value["source"]);
            // Every pod in the group is destroyed with its fuel at 0, along with the items it
            // carried.
            Assert.All(pods, p => Assert.True(p.Destroyed && p.GetComp<CompRefuelable>().Fuel == 0f));
            Assert.True(steel.Destroyed);
            var leaving = Find.AnyPlayerHomeMap.AllThings.OfType<Skyfaller>().ToList();
            Assert.Equal(2, leaving.Count);
            // The two leaving skyfallers share one group ID, which differs from the pods' own
            // group ID.
            Assert.Single(leaving.Select(s => s.groupID).Distinct());
            Assert.NotEqual(pods[0].GetComp<CompTransporter>().groupID, leaving[0].groupID);
            Assert.True(Shown("Manito_Launched".Translate()));
            Assert.Null(Find.WindowStack.Top);
        }

        [Fact]
        public void J7_ReplyGoesToTheLastSenderAndClosesTheReplyWindow()
        {
            NewGame();
            Comp.OnParcelReceived(Parcel("sender-j7"));
            Load(0, "Steel", 30);
            // Replying addresses the parcel to the last sender.
            Command(Pods[0], "Manito_ReplyLabel").action();
            Press("Manito_LaunchButton");

            WaitFor(() => Db("logs/sends").HasValues);
            Assert.Equal("sender-j7", (string)((JObject)Db("parcels")).Properties().Single().Value["recipientId"]);
            // Sending the reply clears the last sender and closes the reply window.
            Assert.Null(Comp.LastReceivedSenderId);
            Assert.False(Comp.CanReplyNow());
            Assert.True(Shown("Manito_ReplySent".Translate()));
            // An open parcel from another sender is added to the server. TakeParcelFor still
            // returns the reply, because the reply is addressed to sender-j7.
            Upload(Parcel("someone-else"));
            Assert.Equal(Comp.UserId, ManitoBackend.TakeParcelForAsync("sender-j7").Result.SenderId);
        }

        [Fact]
        public void J8_IncidentTakesAParcelAndRegistersPendingCargo()
        {
            NewGame();
            Upload(Parcel("other-j8", "", Make("Steel", 30)));
            IncidentDef incident = DefDatabase<IncidentDef>.GetNamed("Manito_GiftDelivery");
            // The incident takes the parcel off the server and registers it as cargo tagged
            // "incident". With the server now empty, a second run returns false.
            Assert.True(incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap }));
            Assert.Equal("incident", MapComp.PendingCargos.Single().Source);
            Assert.Equal("other-j8", MapComp.PendingCargos.Single().Parcel.SenderId);
            Assert.Equal(JTokenType.Null, Db("parcels").Type);
            Assert.Equal("Manito_CargoDetectedLabel".Translate(), Letters.Last().label);
            Assert.False(incident.Worker.TryExecute(new IncidentParms { target = Find.AnyPlayerHomeMap }));
        }

        [Fact]
        public void J9_ConsoleRequestSendsTheColonistAndDeliversOnArrival()
        {
            NewGame();
            MapComp.RegisterIncomingCargo(Parcel("other-j9", "", Make("Steel", 30)));
            // With one cargo pending, the console offers exactly one option to the colonist.
            FloatMenuOption option = CommsConsole.GetFloatMenuOptions(Colonist).Single();
            Assert.StartsWith("Request parcel drop: ", option.Label);
            option.action();
            Assert.Equal("Manito_RequestDrop", Colonist.CurJob.def.defName);
            // 60 ticks are enough for the job to finish. The cargo is then dropped, the reply
            // window opens, and a delivery ack is written under the sender's ID.
            Tick(60);
            Assert.Empty(MapComp.PendingCargos);
            Assert.Contains(Find.AnyPlayerHomeMap.AllThings, t => t.def.defName == "Steel");
            Assert.True(Comp.CanReplyNow());
            WaitFor(() => Db("deliveries/other-j9").HasValues);
        }

        [Fact]
        public void J10_DeliveryDropsWhatLoadsAndTellsOfWhatWasLost()
        {
            NewGame();
            // The parcel holds three items: good steel, a thing whose def is unknown, and a pod
            // holding steel made of unknown stuff. The two unknown items make up the loss count of
            // 2 in the notice.
            Thing lost = ThingMaker.MakeThing(new ThingDef { defName = "RemovedModThing" });
            Thing partial = Make("TransportPod", 1);
            ((ThingWithComps)partial).GetComp<CompTransporter>().innerContainer.TryAdd(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Steel"), new ThingDef { defName = "RemovedModStuff" }));
            ManitoParcel parcel = Parcel("sender-j10", "", Make("Steel", 30), lost, partial);
            Upload(parcel);
            Prefs.DevMode = true;
            OpenSettings();
            Press("Manito_DebugReceiveButton");

            Letter_ManitoGift letter = Letters.OfType<Letter_ManitoGift>().Single();
            Assert.Equal("Parcel arrived", letter.label);
            Assert.Contains("hello there friend", letter.text);
            Assert.Contains("Manito_PartialLossNotice".Translate(2), letter.text);
            Assert.Equal("sender-j10", letter.GiftSenderId);
            // The delivered pod joins the two from NewGame. It arrives empty because its content
            // could not be loaded.
            Assert.Equal(3, Pods.Count);
            Assert.Empty(Pods.Last().GetComp<CompTransporter>().innerContainer);
            // The ack is written under both the sender and the parcel ID.
            WaitFor(() => Db("deliveries/sender-j10/" + parcel.Id).HasValues);
            WaitFor(() => Db("logs/receives").HasValues);
            Assert.Equal("debug_receive", (string)((JObject)Db("logs/receives")).Properties().Single().Value["source"]);
        }

        [Fact]
        public void J11_DeliveryAcksBecomeMessagesAndAreCleared()
        {
            NewGame();
            long now = DateTime.UtcNow.Ticks;
            // Two acks are stored for this game's user ID. The mod picks them up on game ticks,
            // which is why the wait condition ticks.
            PutDb("deliveries/" + Comp.UserId, "{\"p1\":{\"deliveredAtTicks\":" + now + "},\"p2\":{\"deliveredAtTicks\":" + now + "}}");
            WaitFor(() =>
            {
                Tick(1);
                lock (Messages.Shown)
                {
                    return Messages.Shown.Count(m => m == "Manito_DeliveredNotice".Translate()) == 2;
                }
            });
            // After the acks are shown as messages, the whole acks node for this user is deleted.
            Assert.Equal(JTokenType.Null, Db("deliveries/" + Comp.UserId).Type);
        }

        [Fact]
        public void J12_UnrequestedCargoExpiresBackToTheServer()
        {
            NewGame();
            ManitoParcel parcel = Parcel("other-j12", "", Make("Steel", 30));
            MapComp.RegisterIncomingCargo(parcel);
            // The cargo is still pending after 59990 ticks and gone after 60010, so it expires
            // between those two points.
            Tick(59990);
            Assert.Single(MapComp.PendingCargos);
            Tick(20);
            Assert.Empty(MapComp.PendingCargos);
            Assert.True(Shown("Manito_CargoExpired".Translate()));
            // An expired cargo is put back on the server under the parcel's own ID.
            WaitFor(() => Db("parcels/" + parcel.Id).HasValues);
        }

        [Fact]
        public void J13_SweepDeletesOldParcelsAndAcks()
        {
            NewGame();
            long now = DateTime.UtcNow.Ticks;
            // One parcel is 25 hours old and one is new. One ack is 8 days old and one is 1 day
            // old. One tick starts the sweep, which removes only the old entries.
            PutDb("parcels", "{\"old\":{\"timestampTicks\":" + (now - TimeSpan.FromHours(25).Ticks) + "},\"new\":{\"timestampTicks\":" + now + "}}");
            PutDb("deliveries/u", "{\"old\":{\"deliveredAtTicks\":" + (now - TimeSpan.FromDays(8).Ticks) + "},\"new\":{\"deliveredAtTicks\":" + (now - TimeSpan.FromDays(1).Ticks) + "}}");
            Tick(1);
            WaitFor(() => Db("parcels/old").Type == JTokenType.Null && Db("deliveries/u/old").Type == JTokenType.Null);
            Assert.True(Db("parcels/new").HasValues);
            Assert.True(Db("deliveries/u/new").HasValues);
        }

        [Fact]
        public void J14_SaveAndLoadKeepTheModsState()
        {
            NewGame();
            Prefs.DevMode = true;
            Upload(Parcel("sender-j14", "", Make("Steel", 30)));
            OpenSettings();
            Press("Manito_DebugReceiveButton");
            // This cargo is registered with an explicit source, so the test can check that the
            // source survives the save.
            MapComp.RegisterIncomingCargo(Parcel("other-j14", "", Make("Silver", 10)), "debug_incident");
            string userId = Comp.UserId;
            int replyUntil = Comp.ReplyWindowExpiresAtTick;
            PendingCargo cargo = MapComp.PendingCargos.Single();

            // The game is cleared before loading, so every value checked afterwards must come from
            // the save file.
            GameDataSaveLoader.SaveGame("j14");
            Current.Game = null;
            GameDataSaveLoader.LoadGame("j14");

            Assert.Equal(userId, Comp.UserId);
            Assert.Equal("sender-j14", Comp.LastReceivedSenderId);
            Assert.Equal(replyUntil, Comp.ReplyWindowExpiresAtTick);
            PendingCargo loaded = MapComp.PendingCargos.Single();
            // The tuple compares the cargo's ID, expiry tick, source and first item's XML in a
            // single assertion.
            Assert.Equal((cargo.Parcel.Id, cargo.ExpiresAtTick, "debug_incident", cargo.Parcel.Items[0].Xml), (loaded.Parcel.Id, loaded.ExpiresAtTick, loaded.Source, loaded.Parcel.Items[0].Xml));
            Assert.Equal("sender-j14", Letters.OfType<Letter_ManitoGift>().Single().GiftSenderId);
        }

        [Fact]
        public void J15_FiltersHideLaunchAndLoadNoise()
        {
            NewGame();
            Load(0, "Steel", 30);
            Command(Pods[0], "Manito_SendLabel").action();
            Press("Manito_LaunchButton");
            // After 70 ticks the leaving pods are gone and no "left the map" line was logged.
            Tick(70);
            Assert.Empty(Find.AnyPlayerHomeMap.AllThings.OfType<Skyfaller>());
            Assert.False(Logged("Drop pod left the map"));

            Thing pod = Make("TransportPod", 1);
            ((ThingWithComps)pod).GetComp<CompTransporter>().innerContainer.TryAdd(ThingMaker.MakeThing(new ThingDef { defName = "RemovedModThing" }));
            // Delivering a pod with unloadable content logs no null-def error. The same text
            // logged directly afterwards is kept, so the filter covers only the delivery.
            ManitoReceiver.Deliver(Parcel("sender-j15", "", pod));
            Assert.False(Logged("had null def after loading"));
            Log.Error("Thing X had null def after loading.");
            Assert.True(Logged("had null def after loading"));
        }

        [Fact]
        public void J16_LocalOutboxPrefersParcelsAddressedToMe()
        {
            NewGame();
            string file = Path.Combine(GenFilePaths.ConfigFolderPath, "ManitoOutbox.xml");
            // The outbox file is deleted first, so the store starts empty. The first AddParcel
            // then creates the file.
            File.Delete(file);
            ManitoLocalStore.AddParcel(Parcel("other-j16"));
            ManitoLocalStore.AddParcel(Parcel("me"));
            ManitoLocalStore.AddParcel(Parcel("third-j16", "me"));
            Assert.True(File.Exists(file));
            Assert.Equal(3, ManitoLocalStore.Load().Parcels.Count);
            // A parcel addressed to "me" is handed out first, then an open parcel from another
            // sender. The parcel sent by "me" is never handed to "me", so the third call returns
            // null.
            Assert.Equal("third-j16", ManitoLocalStore.TakeParcelFor("me").SenderId);
            Assert.Equal("other-j16", ManitoLocalStore.TakeParcelFor("me").SenderId);
            Assert.Null(ManitoLocalStore.TakeParcelFor("me"));
        }
    }
}
