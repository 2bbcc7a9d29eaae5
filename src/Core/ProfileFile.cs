using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GalteLix.Core
{
    /// <summary>A setup profile as it is written to and read from JSON (see Profiles).</summary>
    [DataContract]
    public sealed class ProfileFile
    {
        /// <summary>
        /// The serializer does not run initializers on read, so a file without these fields keeps
        /// them empty and Profiles.Read refuses it.
        /// </summary>
        [DataMember(Order = 0)] public string Format { get; set; } = "galtelix-profile";
        [DataMember(Order = 1)] public int Version { get; set; } = 1;
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string Created { get; set; }
        [DataMember(Order = 4)] public List<string> Tweaks { get; set; }
        [DataMember(Order = 5)] public Dictionary<string, bool> Boost { get; set; }
    }
}
