/*
 * Holds one record of the history log and turns it into display text: a title in the current
 * language, a time stamp, a kind label, a glyph and whether the entry can be undone. The raw Kind
 * string drives the label, the glyph and the undo check, and unknown kinds fall back to defaults.
 */
using System;
using System.Globalization;

namespace GalteLix.Core
{
    public sealed class HistoryEntry
    {
        public DateTime Time { get; set; }
        public string Kind { get; set; }       // apply | revert | clean | boost | profile
        public bool Ok { get; set; }
        public string TitleEn { get; set; }
        public string TitleAr { get; set; }
        public string Detail { get; set; }
        public string OperationId { get; set; }
        public string EntryId { get; set; }

        /// <summary>
        /// Only "apply" entries that have both ids can be undone. They also need a tweak found by
        /// OperationId, must be the latest apply in History, and need a backup in TweakEngine. Any
        /// exception during these checks counts as not undoable.
        /// </summary>
        public bool CanUndo
        {
            get
            {
                if (Kind != "apply" || string.IsNullOrWhiteSpace(OperationId) || string.IsNullOrWhiteSpace(EntryId))
                    return false;
                try
                {
                    Tweak tweak = TweakEngine.Find(OperationId);
                    return tweak != null && History.IsLatestApply(this) && TweakEngine.HasBackup(tweak);
                }
                catch { return false; }
            }
        }

        public string Title { get { return Loc.Pick(TitleEn, TitleAr); } }
        /// <summary>
        /// Invariant culture keeps the digits and layout fixed whatever the current UI culture is.
        /// </summary>
        public string TimeText { get { return Time.ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture); } }
        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case "apply": return Loc.Get("Hi.Applied");
                    case "revert": return Loc.Get("Hi.Reverted");
                    case "clean": return Loc.Get("Hi.Cleaned");
                    case "boost": return Loc.Get("Hi.Boost");
                    case "profile": return Loc.Get("Hi.Profile");
                    // Unknown kinds are shown as their raw string rather than as a localized
                    // label.
                    default: return Kind;
                }
            }
        }
        public string Glyph
        {
            get
            {
                if (Kind == "revert") return "\uE7A7";
                if (Kind == "clean") return "\uE74D";
                if (Kind == "boost") return "\uE945";
                if (Kind == "profile") return "\uE8F1";
                // "apply" and any unknown kind share this last glyph.
                return "\uE73E";
            }
        }
    }
}
