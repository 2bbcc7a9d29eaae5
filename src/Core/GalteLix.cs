/*
 * Turns the current tweak and game-boost selections into a profile that can be written to and read
 * back from a JSON file, and provides fixed preset tweak lists. Capture takes a snapshot from
 * TweakEngine and GameBooster, and Save writes it as indented JSON. Read loads a file under a hard
 * byte cap and rejects any profile whose header, counts, lengths or characters fall outside fixed
 * limits. ApplyBoostChoices then copies a loaded profile's boost flags back onto the live actions.
 * RestorePointInfo is a plain holder with a display string for its creation time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace GalteLix.Core
{
    public sealed class RestorePointInfo
    {
        public string Description { get; set; }
        public DateTime Created { get; set; }
        public uint Sequence { get; set; }
        /// <summary>
        /// Formats as year-month-day, then two spaces, then 24-hour time, unlike the single space
        /// Capture uses for profile timestamps.
        /// </summary>
        public string CreatedText { get { return Created.ToString("yyyy-MM-dd  HH:mm"); } }
    }

    /// <summary>Setup profiles: share exactly which tweaks are on, or reproduce someone else's setup.</summary>
    public static class Profiles
    {
        // Profiles are small; cap the payload too so a hostile JSON can't bloat memory before DataContract
        // even starts reading.
        static DataContractJsonSerializer Serializer {
            // Builds a new serializer on each access. The simple dictionary format writes Boost as
            // a plain JSON object keyed by action id. The item cap stops deserialization once the
            // object graph exceeds 2048 entries.
            get { return new DataContractJsonSerializer(typeof(ProfileFile), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true, MaxItemsInObjectGraph = 2048 }); }
        }
        const int MaxProfileBytes = 1048576;
        /// <summary>
        /// Records only tweaks that are on and not legacy, by id, and stores every boost action's
        /// checked state, including unchecked ones. Created uses local time.
        /// </summary>
        public static ProfileFile Capture(string name)
        {
            return new ProfileFile
            {
                Name = name,
                Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Tweaks = TweakEngine.All.Where(t => t.IsOn && !t.IsLegacy).Select(t => t.Id).ToList(),
                Boost = GameBooster.Actions.ToDictionary(a => a.Id, a => a.IsChecked)
            };
        }
        /// <summary>
        /// File.Create overwrites any existing file. The writer does not own the stream, so the
        /// outer using closes the file after the writer is disposed.
        /// </summary>
        public static void Save(ProfileFile p, string path)
        {
            using (FileStream fs = File.Create(path))
            using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(fs, Encoding.UTF8, false, true, "  "))
                Serializer.WriteObject(w, p);
        }
        public static ProfileFile Read(string path)
        {
            ProfileFile p;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    // Rejects files whose reported length is over the cap before any buffer is
                    // allocated.
                    if (fs.Length > MaxProfileBytes) throw new InvalidDataException("Profile files must be 1 MB or smaller.");
                    byte[] bytes = new byte[MaxProfileBytes + 1];
                    int used = 0;
                    // Fills a buffer one byte larger than the cap. A file that grows after the
                    // length check can then be detected instead of silently truncated.
                    while (used < bytes.Length) { int n = fs.Read(bytes, used, bytes.Length - used); if (n == 0) break; used += n; }
                    // A file that grew to 1,048,577 bytes fills the buffer, so used exceeds the
                    // cap. A longer one also leaves a byte for ReadByte. Either case is rejected.
                    if (used > MaxProfileBytes || fs.ReadByte() != -1) throw new InvalidDataException("Profile files must be 1 MB or smaller.");
                    // This message and any I/O or parse error are caught below and rewrapped, so
                    // callers only ever see the localized invalid-profile error, with the cause
                    // kept as the inner exception.
                    using (MemoryStream ms = new MemoryStream(bytes, 0, used)) p = (ProfileFile)Serializer.ReadObject(ms);
                }
            }
            catch (Exception ex) { throw new InvalidDataException(Loc.Get("Pr.Invalid"), ex); }
            // Profiles (JSON) can come from anywhere — validate before any id hits the registry actions. Size caps
            // keep a hostile profile from slowing/bloating the UI.
            if (p == null || p.Format != "galtelix-profile" || p.Version != 1
                || p.Tweaks == null || p.Tweaks.Count > 512 || (p.Boost == null ? 0 : p.Boost.Count) > 64
                || (p.Name != null && (p.Name.Length > 128 || Regex.IsMatch(p.Name, @"[\x00-\x1f\x7f]")))
                || p.Tweaks.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 128 || Regex.IsMatch(id, @"[\x00-\x1f\x7f]"))
                || (p.Boost != null && p.Boost.Keys.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 64 || Regex.IsMatch(id, @"[\x00-\x1f\x7f]"))))
                throw new InvalidDataException(Loc.Get("Pr.Invalid"));
            return p;
        }
        /// <summary>
        /// Only actions whose id appears in the profile change. Missing ids and a null Boost leave
        /// the current checked states as they are.
        /// </summary>
        public static void ApplyBoostChoices(ProfileFile p)
        {
            if (p.Boost == null) return;
            foreach (BoostAction a in GameBooster.Actions) { bool b; if (p.Boost.TryGetValue(a.Id, out b)) a.IsChecked = b; }
        }

        // Presets — curated starting points. Each is just a list of tweak ids.
        static readonly string[] Light = { "perf.svchost", "perf.edge", "perf.startupdelay", "perf.bgapps", "game.dvr",
            "priv.telemetry", "priv.diagtrack", "priv.tasks", "priv.suggestions", "priv.wer", "priv.copilot",
            "svc.maps", "svc.retail", "svc.fax", "svc.wmp", "svc.updaters", "svc.trkwks", "svc.cdp", "ui.widgets", "ui.news", "ui.start" };
        /// <summary>
        /// Light must be declared above this initializer, because static initializers run in
        /// textual order and Light would otherwise still be null here. Gaming and laptop extend
        /// Light with Concat, while privacy is a standalone list.
        /// </summary>
        public static List<Preset> Presets { get; } = new List<Preset>
        {
            new Preset("light", "\uE9D9", "Light & quiet", "خفيف وهادئ",
                "Fewer processes and less background CPU: groups service hosts, stops Edge, Widgets, telemetry and unused services running in the background.",
                "عمليات أقل واستهلاك معالج أقل في الخلفية: يجمع عمليات الخدمات ويوقف Edge والأدوات والقياس والخدمات غير المستخدمة في الخلفية.",
                Light),
            new Preset("gaming", "\uE7FC", "Gaming", "ألعاب",
                "Everything in 'Light & quiet' plus the competitive setup: GPU scheduling, Game Mode, raw mouse, unparked cores, low-latency network. Best for desktops.",
                "كل ما في 'خفيف وهادئ' مع الإعداد التنافسي: جدولة كرت الشاشة، وضع الألعاب، ماوس خام، كل الأنوية، شبكة منخفضة التأخير. الأفضل للكمبيوتر المكتبي.",
                Light.Concat(new[] { "game.mode", "game.windowed", "game.hags", "game.coreparking", "game.memcompress", "game.mouse", "game.keyboard", "game.sticky",
                    "perf.priority", "perf.responsiveness", "pwr.plan", "pwr.pcie", "pwr.usb", "net.throttle", "net.qos", "net.adapter", "net.p2p" }).ToArray()),
            new Preset("laptop", "\uE83F", "Laptop & battery", "لابتوب وبطارية",
                "The quiet background changes without anything that keeps the CPU awake — longer battery life and a cooler laptop.",
                "تغييرات الخلفية الهادئة بدون أي شيء يبقي المعالج مستيقظاً — عمر بطارية أطول ولابتوب أبرد.",
                Light.Concat(new[] { "game.mode", "game.windowed", "game.sticky", "ui.ext" }).ToArray()),
            new Preset("privacy", "\uE72E", "Privacy", "الخصوصية",
                "Turns off telemetry, advertising ID, activity history, typing data, Bing in Start, Copilot and Recall.",
                "يوقف القياس عن بُعد ومعرّف الإعلانات وسجل النشاط وبيانات الكتابة وBing في قائمة ابدأ وCopilot وRecall.",
                new[] { "priv.telemetry", "priv.diagtrack", "priv.tasks", "priv.adid", "priv.activity", "priv.suggestions", "priv.tailored", "priv.inking", "priv.feedback", "priv.bing", "priv.copilot", "priv.recall", "priv.wer", "net.p2p" }),
        };
    }
}
