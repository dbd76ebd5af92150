/*
 * The mod entry point loads the settings, applies the assembly's attribute-marked Harmony patches,
 * and draws the settings window. The window edits the parcel value cap. In dev mode it also offers
 * two debug buttons that each fetch a parcel from the backend synchronously. The first delivers
 * the parcel at once by drop pod. The second registers it as pending cargo on a home map with a
 * detection letter, so it can be requested at a comms console or left to expire.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using System.Xml.Serialization;

namespace Manito
{
    public class ManitoMod : Mod
    {
        private ManitoSettings settings;
        private string maxValueBuffer;

        public ManitoMod(ModContentPack content) : base(content)
        {
            this.settings = GetSettings<ManitoSettings>();
            var harmony = new Harmony("calrevo.manito");
            // PatchAll picks up classes marked with HarmonyPatch, such as the comms console and
            // launcher patches, while the log and message suppressors patch themselves on first
            // use.
            harmony.PatchAll();
            Log.Message("[Manito] Mod loaded successfully.");
        }

        public override string SettingsCategory() => "Manito";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            // A value of 0 or less is shown as ∞, and the field below accepts values from 0 to
            // 100000.
            listing.Label(
                "Manito_SettingsMaxValue".Translate() + ": " + (settings.maxParcelValue <= 0f ? "∞" : settings.maxParcelValue.ToString("F0")));
            // The edit buffer is kept between draws, so a cleared or half-typed field stays as typed.
            listing.TextFieldNumeric(ref settings.maxParcelValue, ref maxValueBuffer, 0f, 100000f);

            listing.Gap(8f);
            if (Prefs.DevMode)
            {
                listing.Label("Manito_DebugSectionLabel".Translate());
                if (listing.ButtonText("Manito_DebugReceiveButton".Translate()))
                {
                    var comp = ManitoGameComponent.Get();
                    if (comp == null)
                    {
                        Messages.Message("Manito_DebugNoGame".Translate(), MessageTypeDefOf.RejectInput, historical: false);
                    }
                    else
                    {
                        // GetResult blocks the UI thread until the backend call finishes, and a
                        // null result means no parcel was available.
                        ManitoParcel parcel = ManitoBackend.TakeParcelForAsync(comp.UserId, true).GetAwaiter().GetResult();
                        if (parcel == null)
                        {
                            Messages.Message("Manito_DebugNoParcels".Translate(), MessageTypeDefOf.NeutralEvent, historical: false);
                        }
                        else
                        {
                            // No map is passed, so Deliver falls back to any player home map.
                            ManitoReceiver.Deliver(parcel, "debug_receive");
                            comp.OnParcelReceived(parcel);
                            Messages.Message("Manito_DebugReceived".Translate(), MessageTypeDefOf.PositiveEvent, historical: false);
                        }
                    }
                }

                listing.Gap(4f);
                if (listing.ButtonText("Manito_DebugDetectButton".Translate()))
                {
                    var comp = ManitoGameComponent.Get();
                    if (comp == null)
                    {
                        Messages.Message("Manito_DebugNoGame".Translate(), MessageTypeDefOf.RejectInput, historical: false);
                    }
                    else
                    {
                        // Without a home map there is nowhere to register cargo, so the same
                        // no-game message is shown.
                        Map map = Find.AnyPlayerHomeMap;
                        if (map == null)
                        {
                            Messages.Message("Manito_DebugNoGame".Translate(), MessageTypeDefOf.RejectInput, historical: false);
                        }
                        else
                        {
                            ManitoParcel parcel = ManitoBackend.TakeParcelForAsync(comp.UserId, true).GetAwaiter().GetResult();
                            if (parcel == null)
                            {
                                Messages.Message("Manito_DebugNoParcels".Translate(), MessageTypeDefOf.NeutralEvent, historical: false);
                            }
                            else
                            {
                                // Cargo registered here expires 60000 ticks later unless a pawn
                                // requests it at a comms console.
                                map.GetComponent<ManitoMapComponent>().RegisterIncomingCargo(parcel, source: "debug_detect");
                                Find.LetterStack.ReceiveLetter("Manito_CargoDetectedLabel".Translate(), "Manito_CargoDetectedBody".Translate(), LetterDefOf.NeutralEvent);
                                Messages.Message("Manito_DebugDetected".Translate(), MessageTypeDefOf.PositiveEvent, historical: false);
                            }
                        }
                    }
                }
            }

            listing.End();
            // The settings are written on every draw of the window, not only when it closes.
            settings.Write();
        }
    }
}
