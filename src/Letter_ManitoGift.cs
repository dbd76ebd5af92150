/*
 * A letter that offers only a close option, cannot be dismissed with a right-click, and saves the
 * gift sender's ID under "giftSenderId".
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace Manito
{
    public class Letter_ManitoGift : ChoiceLetter
    {

        public string GiftSenderId;

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                yield return Option_Close;
            }
        }

        public override bool CanDismissWithRightClick => false;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref GiftSenderId, "giftSenderId");
        }

    }
}
