using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalteLix.Core;

/// <summary>
/// The confirmation text shown before a batch: what will be applied or reverted, with the restart
/// or sign-out each change needs. Callers append their own lines after it.
/// </summary>
public static class PreviewBuilder
{
    public static string Build(IEnumerable<Tweak> tweaks, bool applying = false)
    {
        var list = tweaks.ToList();
        var sb = new StringBuilder(applying
            ? Loc.Pick($"Changes to apply ({list.Count}):", $"التغييرات التي ستُطبَّق ({list.Count}):")
            : Loc.Pick($"Changes to revert ({list.Count}):", $"التغييرات التي ستُعاد إلى وضعها الأصلي ({list.Count}):"));
        foreach (var t in list)
        {
            sb.Append("\n• ").Append(t.Title);
            if (t.HasReboot) sb.Append(" (").Append(t.RebootText).Append(')');
        }
        // TweakEngine makes one restore point per session, so the line allows for one made earlier.
        if (applying && Settings.AutoRestorePoint)
            sb.Append("\n\n").Append(Loc.Pick(
                "A system restore point is made first, unless one was already made this session.",
                "تُنشأ نقطة استعادة للنظام أولاً، ما لم تكن قد أُنشئت واحدة في هذه الجلسة."));
        return sb.ToString();
    }
}
