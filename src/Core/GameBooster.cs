using System;
using System.ServiceProcess;
using System.Windows;
using Microsoft.Win32;

namespace GalteLix.Core
{
    public sealed class BoostAction : Observable, ILocalized
    {
        readonly string _en, _ar, _den, _dar;
        public string Id { get; }
        public BoostAction(string id, string en, string ar, string den, string dar, bool defaultOn)
        {
            Id = id; _en = en; _ar = ar; _den = den; _dar = dar;
            // The stored choice takes precedence; defaultOn applies only when nothing has been
            // saved for this id.
            _checked = GameBooster.ReadChoice(id, defaultOn);
            Loc.I.Subscribe(this);
        }
        public void OnLanguageChanged() { Raise(nameof(Title)); Raise(nameof(Description)); }
        public string Title => Loc.Pick(_en, _ar);
        public string Description => Loc.Pick(_den, _dar);

        bool _checked;
        public bool IsChecked
        {
            get => _checked;
            set
            {
                // Saved only when the value actually changes, so raising the same value does not
                // write again.
                if (Set(ref _checked, value)) GameBooster.SaveChoice(Id, value);
            }
        }
    }

    public sealed class BoostServiceOption : Observable, ILocalized
    {
        readonly string _en, _ar, _den, _dar, _choiceId;
        public string Name { get; }
        public BoostServiceOption(string name, string choiceId, string en, string ar, string den, string dar)
        {
            Name = name; _choiceId = choiceId; _en = en; _ar = ar; _den = den; _dar = dar;
            // Service options default to selected when no choice has been stored under choiceId.
            _selected = GameBooster.ReadChoice(choiceId, true);
            Loc.I.Subscribe(this);
        }
        public string Title => Loc.Pick(_en, _ar);
        public string Description => Loc.Pick(_den, _dar);

        bool _selected;
        public bool IsSelected
        {
            get => _selected;
            set
            {
                // Choices persist under choiceId, not the service name, so several options could
                // share one stored choice.
                if (Set(ref _selected, value)) GameBooster.SaveChoice(_choiceId, value);
            }
        }

        public void OnLanguageChanged() { Raise(nameof(Title)); Raise(nameof(Description)); }
    }
}
