/*
 * Extends a comms console's right-click menu with one option per pending cargo on the pawn's map,
 * placed after the game's own options. Choosing an option queues that cargo against the pawn in
 * the map component and orders the Manito_RequestDrop job at the console. The drop itself waits
 * for ExecuteQueuedDrop. Each label shows a partly hidden version of the parcel message, generated
 * in the same way each time for the same parcel id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace Manito
{
    /// <summary>
    /// Injects a "Request Drop" float menu option into the Comms Console right-click menu
    /// for each pending Manito cargo registered on the current map.
    /// </summary>
    [HarmonyPatch(typeof(Building_CommsConsole), nameof(Building_CommsConsole.GetFloatMenuOptions))]
    public static class Patch_CommsConsole_GetFloatMenuOptions
    {
        public static IEnumerable<FloatMenuOption> Postfix(
            IEnumerable<FloatMenuOption> __result,
            Building_CommsConsole __instance,
            Pawn myPawn)
        {
            // Yield the base game options first so nothing disappears.
            foreach (FloatMenuOption option in __result)
            {
                yield return option;
            }

            if (myPawn?.Map == null)
            {
                yield break;
            }

            ManitoMapComponent mapComp = myPawn.Map.GetComponent<ManitoMapComponent>();
            if (mapComp == null)
            {
                yield break;
            }

            if (mapComp.PendingCargos.Count == 0)
            {
                yield break;
            }

            // ToArray takes a snapshot, so changes to the pending list while this lazy iterator
            // runs do not break the loop.
            foreach (PendingCargo cargo in mapComp.PendingCargos.ToArray())
            {
                string hint = BuildGarbledHint(cargo.Parcel?.Message, cargo.Parcel?.Id);
                yield return new FloatMenuOption(
                    "Manito_CommsRequestDrop".Translate(hint),
                    delegate
                    {
                        mapComp.QueueDropRequest(myPawn, cargo);
                        Job job = JobMaker.MakeJob(
                            DefDatabase<JobDef>.GetNamed("Manito_RequestDrop"),
                            __instance);
                        myPawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                    });
            }
        }

        private static string BuildGarbledHint(string msg, string seed)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                return "...";
            }

            string[] words = msg.Split(' ');
            // Seeding from the parcel id makes the hidden words repeat each time the menu opens
            // for that parcel, and a missing id uses seed 0.
            System.Random rng = new System.Random(string.IsNullOrEmpty(seed) ? 0 : seed.GetHashCode());
            StringBuilder sb = new StringBuilder();
            foreach (string w in words)
            {
                if (w.Length == 0)
                {
                    continue;
                }

                // Each word is kept in parentheses with even odds and is otherwise replaced by
                // "...", so "hello there friend" might become "(hello) ... (friend)".
                sb.Append(rng.Next(100) < 50 ? "(" + w + ")" : "...").Append(' ');
            }
            string result = sb.ToString().Trim();
            return result.Length == 0 ? "..." : result;
        }
    }
}
