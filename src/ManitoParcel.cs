/*
 * Data types for a parcel, in which each item is held as an XML string and the parcel carries
 * sender, recipient, message and items. The same classes are saved through RimWorld's Scribe
 * system and through XmlSerializer via the outbox wrapper.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Verse;

namespace Manito
{
    public class ItemEntry : IExposable
    {
        public string Xml;
        public void ExposeData() => Scribe_Values.Look(ref Xml, "xml");
    }

    public class ManitoParcel : IExposable
    {
        public string Id;
        public string SenderId;
        public string RecipientId;
        public long TimestampTicks;
        public string Message;
        [XmlArray("Items")][XmlArrayItem("Item")] public List<ItemEntry> Items = new List<ItemEntry>();
        public long? DeliveredAtTicks;
        public string ReplyText;

        /// <summary>
        /// DeliveredAtTicks and ReplyText are not written to game saves.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref Id, "id");
            Scribe_Values.Look(ref SenderId, "senderId");
            Scribe_Values.Look(ref RecipientId, "recipientId");
            Scribe_Values.Look(ref TimestampTicks, "timestampTicks");
            Scribe_Values.Look(ref Message, "message");
            Scribe_Collections.Look(ref Items, "items", LookMode.Deep);
            // Items is reset to an empty list when a save has no items node, so Deliver can always
            // enumerate it.
            if (Items == null) Items = new List<ItemEntry>();
        }
    }

    [XmlRoot("ManitoOutbox")]
    public class ManitoOutboxData
    {
        [XmlArray("Parcels")][XmlArrayItem("Parcel")] public List<ManitoParcel> Parcels = new List<ManitoParcel>();
    }
}
