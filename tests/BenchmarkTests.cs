/*
 * Checks the rows that Benchmark.Compare builds from two snapshots, keyed by their localized
 * labels. Trend is 1 when a value gets better, -1 when it gets worse and 0 when it stays the same,
 * and fewer is better. A boot time of 0 in the earlier snapshot counts as unknown.
 */
using System.Linq;
using GalteLix.Core;
using Xunit;

namespace GalteLix.Tests
{
    public class BenchmarkTests
    {
        [Fact]
        public void FewerIsBetterAndUnknownBootTimeHasNoTrend()
        {
            var before = new Snapshot { Processes = 120, Services = 90, RamUsedGb = 4.0, IdleCpu = 3.0, BootSeconds = 0 };
            var now = new Snapshot { Processes = 100, Services = 90, RamUsedGb = 4.5, IdleCpu = 3.0, BootSeconds = 18.2 };
            var rows = Benchmark.Compare(before, now).ToDictionary(r => r.Label);

            Assert.Equal(1, rows[Loc.Get("Me.Processes")].Trend);
            // The count goes from 120 to 100, which gives "−20" written with a true minus sign,
            // not a hyphen.
            Assert.Equal("−20", rows[Loc.Get("Me.Processes")].Change);
            // RAM goes from 4.0 to 4.5 GB, which is worse.
            Assert.Equal(-1, rows[Loc.Get("Me.Ram")].Trend);
            Assert.Equal(0, rows[Loc.Get("Me.Services")].Trend);
            // A value that doesn't change shows a dash instead of a zero.
            Assert.Equal("—", rows[Loc.Get("Me.Services")].Change);

            var boot = rows[Loc.Get("Me.Boot")];
            // Because the earlier boot time is 0, both the before column and the change show a
            // dash.
            Assert.Equal("—", boot.Before);
            Assert.Equal("—", boot.Change);
            Assert.Equal(0, boot.Trend);
        }
    }
}
