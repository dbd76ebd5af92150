/*
 * A saveable record of one parcel waiting on a map, holding the game tick at which it expires and
 * a source tag that is passed on to the receive log.
 */
using Verse;

namespace Manito
{
    public class PendingCargo : IExposable
    {
        public ManitoParcel Parcel;
        public int ExpiresAtTick;
        /// <summary>
        /// Where this cargo came from. "incident" by default, an explicit value
        /// for anything triggered manually (e.g. dev debug).
        /// Passed on to the receive log on delivery.
        /// </summary>
        public string Source = "incident";

        public void ExposeData()
        {
            Scribe_Deep.Look(ref Parcel, "parcel");
            Scribe_Values.Look(ref ExpiresAtTick, "expiresAtTick");
            // Loading a save that has no source node falls back to "incident".
            Scribe_Values.Look(ref Source, "source", "incident");
        }
    }
}
