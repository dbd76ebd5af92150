/*
 * Converts a single Thing to and from an XML string by running RimWorld's Scribe saver or loader
 * against a temp file with a unique name. Serialize writes the thing under a "thing" node and
 * reads the file back, and Deserialize writes the string out and loads the same node. Failures are
 * logged and return null, and the finally block deletes the temp file.
 */
using System;
using System.IO;
using Verse;

namespace Manito
{
    public static class ManitoScribe
    {
        public static string Serialize(Thing thing)
        {
            // The GUID in the name keeps repeated or overlapping calls from sharing a file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"manito_{Guid.NewGuid():N}.xml");
            try
            {
                Scribe.saver.InitSaving(tempPath, "manitoItem");
                Scribe_Deep.Look(ref thing, "thing");
                Scribe.saver.FinalizeSaving();
                return File.ReadAllText(tempPath);
            }
            catch (Exception ex)
            {
                Scribe.saver.ForceStop();
                Log.Error("[Manito] Serialize failed: " + ex);
                return null;
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        public static Thing Deserialize(string xml)
        {
            // Null or empty input returns null without touching the disk, and ManitoReceiver
            // counts that as a lost item.
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            string tempPath = Path.Combine(Path.GetTempPath(), $"manito_{Guid.NewGuid():N}.xml");
            try
            {
                File.WriteAllText(tempPath, xml);
                Scribe.loader.InitLoading(tempPath);
                Thing thing = null;
                Scribe_Deep.Look(ref thing, "thing");
                Scribe.loader.FinalizeLoading();
                return thing;
            }
            catch (Exception ex)
            {
                Scribe.loader.ForceStop();
                Log.Warning("[Manito] Deserialize failed: " + ex.Message);
                return null;
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }
}
