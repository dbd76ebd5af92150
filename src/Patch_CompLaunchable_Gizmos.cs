/*
 * Adds send and reply commands to loaded transport launchers, skipping shuttles and transporters
 * with empty contents. Both commands open Dialog_ManitoSend on the launcher and differ only in the
 * isReply flag. Each command is disabled with a reason when there is no refuelable comp or the
 * tank is not full. The reply command appears only when the game component says a reply is allowed
 * now.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Manito
{
    [HarmonyLib.HarmonyPatch(typeof(CompLaunchable), nameof(CompLaunchable.CompGetGizmosExtra))]
    public static class Patch_CompLaunchable_Gizmos
    {
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, CompLaunchable __instance)
        {
            foreach (Gizmo gizmo in __result)
            {
                yield return gizmo;
            }

            // Shuttles get no Manito commands at all.
            if (__instance.parent.GetComp<CompShuttle>() != null)
            {
                yield break;
            }

            CompTransporter transporter = __instance.parent.GetComp<CompTransporter>();
            if (transporter == null)
            {
                yield break;
            }

            // The type pattern also rejects a null container.
            if (transporter.innerContainer is ThingOwner thingOwner)
            {
                if (thingOwner.Count == 0)
                {
                    yield break;
                }

                CompRefuelable fuel = __instance.Refuelable;
                // The 0.01 tolerance absorbs float rounding, so with a capacity of 150, a level of
                // 149.995 counts as full and 149.98 does not.
                bool fuelFull = fuel != null && fuel.Fuel >= fuel.Props.fuelCapacity - 0.01f;

                Command_Action sendCmd = new Command_Action
                {
                    defaultLabel = "Manito_SendLabel".Translate(),
                    defaultDesc = "Manito_SendDesc".Translate(),
                    icon = ContentFinder<Texture2D>.Get("UI/Commands/LaunchShip", false) ?? BaseContent.BadTex,
                    action = delegate
                    {
                        Find.WindowStack.Add(new Dialog_ManitoSend(__instance, isReply: false));
                    }
                };

                // Disabled commands are still shown, so the player can see the reason.
                if (fuel == null)
                {
                    sendCmd.Disable("Manito_NoFuelPort".Translate());
                }
                else if (!fuelFull)
                {
                    // The reason text shows current fuel and capacity without decimals.
                    sendCmd.Disable("Manito_NeedFullFuel".Translate(fuel.Fuel.ToString("F0"), fuel.Props.fuelCapacity.ToString("F0")));
                }

                yield return sendCmd;

                ManitoGameComponent comp = ManitoGameComponent.Get();
                // A missing game component hides the reply command instead of disabling it.
                if (comp != null && comp.CanReplyNow())
                {
                    Command_Action replyCmd = new Command_Action
                    {
                        defaultLabel = "Manito_ReplyLabel".Translate(),
                        defaultDesc = "Manito_ReplyDesc".Translate(),
                        icon = ContentFinder<Texture2D>.Get("UI/Commands/LaunchShip", false) ?? BaseContent.BadTex,
                        action = delegate
                        {
                            Find.WindowStack.Add(new Dialog_ManitoSend(__instance, isReply: true));
                        }
                    };

                    if (fuel == null)
                    {
                        replyCmd.Disable("Manito_NoFuelPort".Translate());
                    }
                    else if (!fuelFull)
                    {
                        replyCmd.Disable("Manito_NeedFullFuel".Translate(fuel.Fuel.ToString("F0"), fuel.Props.fuelCapacity.ToString("F0")));
                    }

                    yield return replyCmd;
                }
            }
        }
    }
}
