/*
 * Checks a parcel item's XML against the defs loaded in the current game and removes the parts
 * that refer to defs it does not know. Scrub parses the document and rejects it outright when the
 * named root thing def is unknown. It then runs passes over thing, stuff, weapon, trait, inventory
 * stock group and hediff references, and each pass returns how many nodes it removed. The cleaned
 * text and the summed count come back in a Result. Empty input, or any exception during parsing or
 * scrubbing, yields FullyLost instead.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RimWorld;
using Verse;

namespace Manito
{
    /// <summary>
    /// Strips references to mods that are no longer installed from a parcel's
    /// inner XML, so RimWorld's loader doesn't crash trying to reconstruct a Thing
    /// that references e.g. a deleted mod's def, hediff, or trait.
    /// Marks the result as fully lost if the XML is unrecoverable (e.g. its root def is gone).
    /// </summary>
    public static class ManitoCompatibilityScrubber
    {
        /// <summary>
        /// A FullyLost result leaves Xml null and DroppedSubnodes at 0, so callers must check
        /// FullyLost before using Xml.
        /// </summary>
        public struct Result
        {
            public string Xml;
            public bool FullyLost;
            /// <summary>
            /// The sum of removals across all passes. One unknown inventory stock key adds 2,
            /// because both its key and its value are removed.
            /// </summary>
            public int DroppedSubnodes;
        }

        public static Result Scrub(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return new Result { FullyLost = true };

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);

                // If root ThingDef is missing entirely, nothing salvageable.
                var rootDef = doc.SelectSingleNode("/manitoItem/thing/def");
                // Only a named but unknown root def makes the item lost. When
                // /manitoItem/thing/def is absent or blank, scrubbing continues.
                if (rootDef != null)
                {
                    var defName = rootDef.InnerText?.Trim();
                    if (!string.IsNullOrEmpty(defName) && DefDatabase<ThingDef>.GetNamedSilentFail(defName) == null)
                        return new Result { FullyLost = true };
                }

                int dropped = 0;

                // ThingDef refs
                dropped += PurgeUnknownDefRefs<ThingDef>(doc, new[] { "thingDef", "stuff", "weapon" });
                // Trait refs
                dropped += PurgeTraits(doc);
                // Inventory stock keys
                dropped += PurgeInventoryStock(doc);
                // Hediff refs
                dropped += PurgeUnknownDefRefs<HediffDef>(doc, new[] { "hediffDef" });

                return new Result
                {
                    Xml = doc.OuterXml,
                    FullyLost = false,
                    DroppedSubnodes = dropped
                };
            }
            catch (Exception e)
            {
                Log.Warning("[Manito] Scrub parse failed: " + e.Message);
                return new Result { FullyLost = true };
            }
        }

        private static int PurgeUnknownDefRefs<T>(XmlDocument doc, string[] elementNames) where T : Def, new()
        {
            int count = 0;
            foreach (var name in elementNames)
            {
                // GetElementsByTagName matches at any depth and returns a live list, so matches
                // are collected first and removed in a second loop.
                var nodes = doc.GetElementsByTagName(name);
                var toRemove = new List<XmlNode>();
                foreach (XmlNode node in nodes)
                {
                    var defName = node.InnerText?.Trim();
                    if (string.IsNullOrEmpty(defName)) continue;
                    if (GenDefDatabase.GetDefSilentFail(typeof(T), defName, false) == null)
                        toRemove.Add(node);
                }
                foreach (var node in toRemove)
                {
                    // Removing the nearest li ancestor drops the whole list entry, for example an
                    // li that holds an unknown thingDef together with its count. With no li above
                    // it, only the element itself is removed.
                    var target = FindAncestorLi(node) ?? node;
                    target.ParentNode?.RemoveChild(target);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Removes each traits/li whose def child names an unknown TraitDef. Entries with no def
        /// child or a blank name are kept.
        /// </summary>
        private static int PurgeTraits(XmlDocument doc)
        {
            int count = 0;
            // traits/li/def → TraitDef
            var nodes = doc.SelectNodes("//traits/li");
            if (nodes == null) return 0;
            var toRemove = new List<XmlNode>();
            foreach (XmlNode li in nodes)
            {
                var defNode = li.SelectSingleNode("def");
                if (defNode == null) continue;
                var defName = defNode.InnerText?.Trim();
                if (string.IsNullOrEmpty(defName)) continue;
                if (DefDatabase<TraitDef>.GetNamedSilentFail(defName) == null)
                    toRemove.Add(li);
            }
            foreach (var li in toRemove)
            {
                li.ParentNode?.RemoveChild(li);
                count++;
            }
            return count;
        }

        private static int PurgeInventoryStock(XmlDocument doc)
        {
            int count = 0;
            // stockEntries is a DefMap<InventoryStockGroupDef, int> inside inventoryStock.
            var keyNodes = doc.SelectNodes("//stockEntries/keys/li");
            if (keyNodes == null) return 0;
            var toRemoveIndices = new List<int>();
            int idx = 0;
            // Records positions rather than nodes, because the matching value sits at the same
            // index in the sibling values list. For example, keys A, B, C with B unknown gives
            // index 1, and children[1] is then removed from both keys and values.
            foreach (XmlNode key in keyNodes)
            {
                var defName = key.InnerText?.Trim();
                if (!string.IsNullOrEmpty(defName) &&
                    DefDatabase<InventoryStockGroupDef>.GetNamedSilentFail(defName) == null)
                {
                    toRemoveIndices.Add(idx);
                }
                idx++;
            }
            if (toRemoveIndices.Count == 0) return 0;

            foreach (var subName in new[] { "//stockEntries/keys", "//stockEntries/values" })
            {
                var listNode = doc.SelectSingleNode(subName);
                if (listNode == null) continue;
                // Collect children into a stable list first — the live ChildNodes
                // collection shifts when we call RemoveChild, which trips an
                // InvalidOperationException.
                var children = new List<XmlNode>();
                foreach (XmlNode child in listNode.ChildNodes) children.Add(child);
                foreach (var i in toRemoveIndices)
                {
                    // An index beyond the end of a list is skipped.
                    if (i >= children.Count) continue;
                    listNode.RemoveChild(children[i]);
                    count++;
                }
            }
            return count;
        }

        private static XmlNode FindAncestorLi(XmlNode n)
        {
            // Starts at the parent, so a node that is itself an li is not returned as its own
            // ancestor.
            for (var cur = n.ParentNode; cur != null; cur = cur.ParentNode)
            {
                if (cur.Name == "li") return cur;
            }
            return null;
        }
    }
}
