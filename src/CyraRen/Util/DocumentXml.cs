/*
 * Cleans the active document's XML before it goes to the panel. Sanitize first strips
 * selection-highlight elements with a regular expression over the raw text. It then parses the
 * result and removes the tracked-change wrappers that point at pending deletions. Both steps
 * return null or empty input unchanged. The deletion step also returns its input unchanged when
 * nothing matches or parsing fails, so the output is never worse than the input.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zaldalia.Flare.Util
{
    public static class DocumentXml
    {
        // SelectionMarker — Flare's own highlight element.
        //
        // The host's Select() serializes its translucent highlight into the document
        // model as
        //   <SelectionMarker markerid="…" markeroffset="…" markerstate="DisabledSelected" />
        // which is not part of the topic's content.
        private static readonly Regex SelectionMarkerPattern = new Regex(
            @"<SelectionMarker[^>]*/>|</?SelectionMarker[^>]*>",
            RegexOptions.IgnoreCase);

        /// <summary>Everything the panel receives: selection markers removed, tracked deletions removed.</summary>
        public static string Sanitize(string xml)
        {
            return StripTrackedDeletions(StripSelectionMarkers(xml));
        }

        /// <summary>
        /// Markup-only removal of Flare's SelectionMarker highlight element.
        /// </summary>
        public static string StripSelectionMarkers(string xml)
        {
            // The pattern's first alternative removes self-closing elements; the second removes
            // opening and closing tags separately, so any content between a pair is kept.
            return string.IsNullOrEmpty(xml) ? xml : SelectionMarkerPattern.Replace(xml, "");
        }

        /// <summary>
        /// With "Track changes" on, Flare records pending deletions as RemoveChange entries
        /// in a changeData list, referenced by id from the change elements that wrap the
        /// affected markup. Every change element that references such an entry is removed
        /// here, so the panel does not check text that is being deleted.
        /// </summary>
        public static string StripTrackedDeletions(string xml)
        {
            // A plain substring test skips parsing for documents that have no pending deletions.
            if (string.IsNullOrEmpty(xml) || xml.IndexOf("RemoveChange", StringComparison.Ordinal) < 0)
                return xml;
            try
            {
                // PreserveWhitespace keeps whitespace text as it was, so reserializing does not
                // collapse or reindent the content.
                var document = new XmlDocument { PreserveWhitespace = true };
                document.LoadXml(xml);
                var removedIds = new HashSet<string>();
                // Matching on local-name() ignores namespace prefixes, so these elements are found
                // whatever prefix the document binds.
                foreach (XmlNode removal in document.SelectNodes(
                    "//*[local-name()='changeData']/*[local-name()='RemoveChange']"))
                {
                    var id = MadCapAttribute(removal, "id");
                    if (!string.IsNullOrEmpty(id)) removedIds.Add(id);
                }
                if (removedIds.Count == 0) return xml;
                var dropped = new List<XmlNode>();
                foreach (XmlNode change in document.SelectNodes("//*[local-name()='change']"))
                {
                    var changes = MadCapAttribute(change, "changes");
                    if (changes == null) continue;
                    // A change element may list several ids and is dropped as soon as one of them
                    // names a removal; for example, changes="3 7" with a removal id of 7 drops the
                    // element.
                    foreach (var id in changes.Split(new[] { ' ', ',', ';' },
                                                     StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!removedIds.Contains(id)) continue;
                        dropped.Add(change);
                        break;
                    }
                }
                if (dropped.Count == 0) return xml;
                // Nodes are collected first and removed afterwards, so the tree does not change
                // while SelectNodes results are still being enumerated.
                foreach (var change in dropped)
                    change.ParentNode?.RemoveChild(change);
                // Removing a change element also removes everything it wraps; the changeData
                // entries themselves stay in the output.
                return document.OuterXml;
            }
            catch (Exception)
            {
                // Sanitizing is best-effort presentation; never fail the panel over it.
                return xml;
            }
        }

        /// <summary>
        /// Matches on the local name only, so a prefixed and an unprefixed attribute of that name
        /// are treated alike, and the first one found wins.
        /// </summary>
        private static string MadCapAttribute(XmlNode node, string localName)
        {
            if (node.Attributes == null) return null;
            foreach (XmlAttribute attribute in node.Attributes)
                if (attribute.LocalName == localName) return attribute.Value;
            return null;
        }

    }
}
