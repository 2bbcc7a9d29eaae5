namespace GalteLix.Core
{
    /// <summary>A curated starting point: a named list of tweak ids (see Profiles.Presets).</summary>
    public sealed class Preset
    {
        public Preset(string id, string glyph, string titleEn, string titleAr, string descEn, string descAr, string[] ids)
        {
            TitleEn = titleEn; TitleAr = titleAr;
            Ids = ids;
        }

        public string TitleEn { get; }
        public string TitleAr { get; }
        public string[] Ids { get; }

        /// <summary>Read again when the list is rebound after a language switch.</summary>
        public string Title => Loc.Pick(TitleEn, TitleAr);
    }
}
