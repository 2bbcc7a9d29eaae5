using System;
using System.Runtime.Serialization;

namespace GalteLix.Core
{
    /// <summary>One point-in-time reading of the system this app can affect.</summary>
    [DataContract]
    public sealed class Snapshot
    {
        /// <summary>
        /// DataMember lets DataContractJsonSerializer persist each reading, so a reading survives
        /// restarts as the baseline.
        /// </summary>
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public int Processes { get; set; }
        [DataMember] public int Svchost { get; set; }
        [DataMember] public int Services { get; set; }
        [DataMember] public double RamUsedGb { get; set; }
        /// <summary>% of CPU doing nothing right now — the cleanest "is it idling?" signal.</summary>
        [DataMember] public double IdleCpu { get; set; }
        /// <summary>System timer resolution in ms. Lower = smoother wakeups, the main desktop-latency lever.</summary>
        [DataMember] public double TimerMs { get; set; }
        /// <summary>Boot duration from the Diagnostics-Performance event, if the OS recorded one.</summary>
        [DataMember] public double BootSeconds { get; set; }
        [DataMember] public int StartupApps { get; set; }
    }

    /// <summary>Baseline vs latest, what the user actually sees in the "Your system" cards.</summary>
    [DataContract]
    internal sealed class SnapshotFile
    {
        /// <summary>
        /// The baseline is the reference point and is compared against Latest.
        /// </summary>
        [DataMember] public Snapshot Baseline { get; set; }
        [DataMember] public Snapshot Latest { get; set; }
    }
}
