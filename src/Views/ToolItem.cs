/*
 * A tool card holding a glyph and an async action, with its title and description read from
 * localization keys built from one key, such as To.X and To.XSub for key X.
 */
using System;
using GalteLix.Core;

namespace GalteLix.Views
{
    /// <summary>a tool card — same glyph treatment as the tweak cards</summary>
    public sealed class ToolItem : Observable, ILocalized
    {
        private readonly string _key;
        public string Glyph { get; }
        public Func<System.Threading.Tasks.Task> Run { get; }

        public ToolItem(string key, string glyph, Func<System.Threading.Tasks.Task> run)
        {
            _key = key;
            Glyph = glyph;
            Run = run;
            // registered so that language changes raise change notices for both texts.
            Loc.I.Subscribe(this);
        }

        public void OnLanguageChanged() { Raise(nameof(Title)); Raise(nameof(Description)); }

        public string Title => Loc.Get("To." + _key);
        public string Description => Loc.Get("To." + _key + "Sub");
    }
}
