using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteLix.Core
{
    /// <summary>
    /// A toggleable tweak with English and Arabic text, built fluently with Rec, Moderate, Restart
    /// and so on. Turning it on or off runs its ops through TweakEngine.
    /// </summary>
    public sealed class Tweak : Observable, ILocalized
    {
        readonly string _titleEn, _titleAr, _descEn, _descAr;
        bool _expanded, _isOn, _busy, _suppress;

        public string Id { get; }
        public Category Category { get; }
        public List<TweakOp> Ops { get; }

        public OsTarget Os { get; private set; } = OsTarget.All;
        public Tweak(string id, Category category, string titleEn, string titleAr,
            string descEn, string descAr, TweakOp[] ops)
        {
            Id = id;
            Category = category;
            _titleEn = titleEn; _titleAr = titleAr;
            _descEn = descEn; _descAr = descAr;
            Ops = ops.ToList();
            // Registers so titles and labels re-raise when the UI language changes.
            Loc.I.Subscribe(this);
        }

        public void OnLanguageChanged()
        {
            Raise("Title");
            Raise("Description");
            Raise("RiskText");
            Raise("RebootText");
        }

        public Risk Risk { get; private set; } = Risk.Safe;

        /// <summary>Sensible default-on.</summary>
        public bool Recommended { get; private set; }

        /// <summary>What must happen to the machine for the toggle state to take effect.</summary>
        public Reboot Reboot { get; private set; }

        /// <summary>Extra work to run after the ops.</summary>
        public Action AfterChange { get; private set; }

        /// <summary>How a retired tweak is treated.</summary>
        public LegacyMode Legacy { get; private set; }

        public Tweak Rec(bool on = true) { Recommended = on; return this; }
        public Tweak Moderate() { Risk = Risk.Moderate; return this; }
        public Tweak Advanced() { Risk = Risk.Advanced; return this; }
        public Tweak Only(OsTarget os) { Os = os; return this; }
        public Tweak Restart() { Reboot = Reboot.Restart; return this; }
        public Tweak SignOut() { Reboot = Reboot.SignOut; return this; }
        public Tweak Then(Action a) { AfterChange = a; return this; }
        /// <summary>
        /// Retiring a tweak also clears Recommended, so a retired tweak is never on by default
        /// whatever the call order.
        /// </summary>
        public Tweak Retired(LegacyMode mode) { Legacy = mode; Recommended = false; return this; }

        public string Title => Loc.Pick(_titleEn, _titleAr);
        public string TitleEn => _titleEn;
        public string TitleAr => _titleAr;
        public string Description => Loc.Pick(_descEn, _descAr);
        /// <summary>Both languages at once, so search matches either script regardless of UI language.</summary>
        public string SearchText => _titleEn + " " + _titleAr + " " + _descEn + " " + _descAr;

        public string RiskText => Loc.Get(Risk == Risk.Safe ? "Tw.Safe" : Risk == Risk.Moderate ? "Tw.Moderate" : "Tw.Advanced");
        public string RebootText => Reboot == Reboot.Restart ? Loc.Get("Tw.Restart")
            : Reboot == Reboot.SignOut ? Loc.Get("Tw.SignOut") : null;
        public bool HasReboot => Reboot != Reboot.None;

        public bool IsWin11Only => Os == OsTarget.Win11;
        public bool IsWin10Only => Os == OsTarget.Win10;

        public bool IsLegacy => Legacy != LegacyMode.None;

        /// <summary>
        /// Retired tweaks are shown only when a backup exists or, for ShowWhenOn, while on.
        /// </summary>
        public bool ShouldShow(bool hasBackup)
            => Legacy == LegacyMode.None || hasBackup || (Legacy == LegacyMode.ShowWhenOn && IsOn);

        /// <summary>
        /// The bitwise test lets an OsTarget combine several systems. At least one op must also
        /// apply without throwing.
        /// </summary>
        public bool IsApplicable => (Os & OsInfo.Target) != 0 && Ops.Any(SafeApplicable);

        /// <summary>Probes can fail on unusual systems; one broken op must not crash the page.</summary>
        static bool SafeApplicable(TweakOp o)
        {
            try { return o.IsApplicable; }
            catch { return false; }
        }

        /// <summary>What this tweak actually does, op by op.</summary>
        public string Details => string.Join("\n", Ops.Where(SafeApplicable)
            .Select(o => { try { return "• " + o.Describe(); } catch { return null; } })
            .Where(l => l != null));

        public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }

        public bool IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                Raise();
                // A change from the UI applies the tweak. SetState suppresses this so reading the
                // live state does not reapply it.
                if (!_suppress) TweakEngine.Toggle(this, value);
            }
        }

        public bool IsBusy { get => _busy; set => Set(ref _busy, value); }

        public bool ReadState()
        {
            try
            {
                var live = Ops.Where(SafeApplicable).ToList();
                // Only applicable ops count. A tweak with none reads as off, and any probe that
                // throws also makes it read off.
                return live.Count > 0 && live.All(o => o.IsApplied());
            }
            catch { return false; }
        }

        public void SetState(bool on)
        {
            _suppress = true;
            IsOn = on;
            _suppress = false;
            // Raised again even when the value is unchanged, so a switch that the UI moved ahead
            // of a failed apply snaps back.
            Raise("IsOn");
        }
    }
}
