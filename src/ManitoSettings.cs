/*
 * Stores the parcel value cap, with a default of 5000, and a mass cap, with a default of 0.
 * Missing save entries fall back to those defaults.
 */
using Verse;

namespace Manito
{
    public class ManitoSettings : ModSettings
    {
        public float maxParcelValue = 5000f;
        public float maxParcelMass = 0f;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref maxParcelValue, "maxParcelValue", 5000f);
            Scribe_Values.Look(ref maxParcelMass, "maxParcelMass", 0f);
        }
    }
}
