/*
 * Keeps parcels in a single XML file in the game's config folder, serving as a local outbox. Every
 * operation loads the whole file, changes the list in memory and writes the whole file back, so
 * the file is the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Verse;

namespace Manito
{
    public static class ManitoLocalStore
    {
        private static readonly XmlSerializer Serializer =
            new XmlSerializer(typeof(ManitoOutboxData));

        private static string FilePath =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "ManitoOutbox.xml");

        /// <summary>
        /// A missing or unreadable file yields an empty outbox instead of an exception.
        /// </summary>
        public static ManitoOutboxData Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new ManitoOutboxData();
                using (var fs = File.OpenRead(FilePath))
                    return (ManitoOutboxData)Serializer.Deserialize(fs) ?? new ManitoOutboxData();
            }
            catch (Exception e)
            {
                Log.Warning("[Manito] Failed to load outbox, starting fresh: " + e.Message);
                return new ManitoOutboxData();
            }
        }

        public static void Save(ManitoOutboxData data)
        {
            try
            {
                // File.Create truncates any existing file before writing. A failure is logged and
                // not rethrown.
                using (var fs = File.Create(FilePath))
                    Serializer.Serialize(fs, data);
            }
            catch (Exception e)
            {
                Log.Error("[Manito] Failed to save outbox: " + e.Message);
            }
        }

        public static void AddParcel(ManitoParcel parcel)
        {
            var data = Load();
            data.Parcels.Add(parcel);
            Save(data);
            Log.Message($"[Manito] Parcel queued (id={parcel.Id}, items={parcel.Items.Count}, reply={parcel.RecipientId != null}).");
        }

        /// <summary>
        /// Returns a parcel: prefers one addressed specifically to this user;
        /// otherwise grabs a random anonymous parcel that isn't the player's own.
        /// </summary>
        public static ManitoParcel TakeParcelFor(string myUserId)
        {
            // Unlike the server pick, this has no allowSelf option and no expiry. The chosen
            // parcel is removed and the file saved before the parcel is returned.
            var data = Load();
            var mine = data.Parcels.FirstOrDefault(p => p.RecipientId == myUserId);
            if (mine != null)
            {
                data.Parcels.Remove(mine);
                Save(data);
                return mine;
            }
            var candidates = data.Parcels
                .Where(p => p.SenderId != myUserId && string.IsNullOrEmpty(p.RecipientId))
                .ToList();
            if (candidates.Count == 0) return null;
            var pick = candidates[Rand.Range(0, candidates.Count)];
            data.Parcels.Remove(pick);
            Save(data);
            return pick;
        }
    }
}
