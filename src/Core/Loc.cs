using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalteLix.Core
{
    /// <summary>
    /// English and Arabic text for every key the program asks for, and the current language.
    /// Switching the language saves it, tells every subscribed row and raises LanguageChanged.
    /// </summary>
    public sealed class Loc
    {
        /// <summary>
        /// The one instance; the private constructor keeps any other from being made, so the flag
        /// and the subscriber list are shared program-wide.
        /// </summary>
        public static Loc I { get; } = new Loc();

        /// <summary>
        /// Guards _subscribers and _pruneAt; the language flag is not under this lock.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>Weak, so a subscribed tweak or row can still be collected once nothing else holds it.</summary>
        readonly List<WeakReference<ILocalized>> _subscribers = new List<WeakReference<ILocalized>>();
        /// <summary>
        /// The list size that triggers the next sweep of dead entries. It never drops below 64 and
        /// is reset to twice the survivors after each sweep, so a list full of live rows is not
        /// swept on every add.
        /// </summary>
        int _pruneAt = 64;
        /// <summary>
        /// Volatile because Get and Pick read it from any thread without the lock, while
        /// SetLanguage writes it without one.
        /// </summary>
        volatile bool _arabic;

        private Loc() { }

        /// <summary>
        /// Raised after every subscriber has been told, only on a real change and only when
        /// applyFont is true.
        /// </summary>
        public event EventHandler LanguageChanged;

        /// <summary>
        /// Reading returns the flag without locking; writing goes through SetLanguage, which also
        /// stores the value in Settings.
        /// </summary>
        public bool IsArabic
        {
            get => _arabic;
            // Setting the property always takes the full path, including LanguageChanged.
            set => SetLanguage(value, true);
        }

        /// <summary>
        /// Switches the language and saves it. applyFont false (start-up) tells the subscribed rows
        /// but does not raise LanguageChanged, whose handlers restyle the window and its fonts.
        /// </summary>
        public void SetLanguage(bool arabic, bool applyFont)
        {
            // Compared before the write so the change test sees the old value.
            bool changed = _arabic != arabic;
            _arabic = arabic;
            // The choice is stored even when it is unchanged. A failure to store it is swallowed,
            // and the switch still goes ahead.
            try { Settings.Language = arabic ? "ar" : "en"; } catch { }
            // Setting the same language again stops here, so no row is refreshed and no event
            // fires.
            if (!changed) return;
            // Rows are told on the caller's thread, in subscription order, before LanguageChanged.
            // Working on the snapshot from Alive means a row can subscribe further items while it
            // is being told without changing the list being walked, and the lock stays released
            // during the callbacks.
            foreach (ILocalized item in Alive()) item.OnLanguageChanged();
            // An exception from a row's OnLanguageChanged leaves the loop, so later rows are not
            // told and the event is not raised; the new flag and setting are already in place by
            // then.
            if (applyFont) LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Registers a row to be told of language switches. Nothing checks for duplicates, so an
        /// item subscribed twice is told twice; a null item is ignored.
        /// </summary>
        public void Subscribe(ILocalized item)
        {
            if (item == null) return;
            // The lock makes sweep and add one step, so two threads subscribing at once cannot
            // both sweep or lose an add.
            lock (_gate)
            {
                // Dead entries are dropped whenever the list has doubled since the last sweep.
                if (_subscribers.Count >= _pruneAt)
                {
                    // Only collected targets are removed. With _pruneAt at 64 and 64 entries of
                    // which 40 are alive, adding one sweeps to 40, sets _pruneAt to 80 and stores
                    // the new item as the 41st; with 10 alive the threshold stays at 64.
                    _subscribers.RemoveAll(w => !w.TryGetTarget(out _));
                    _pruneAt = Math.Max(64, _subscribers.Count * 2);
                }
                // Only a weak reference is stored, so the caller must keep the item alive for as
                // long as it should be told.
                _subscribers.Add(new WeakReference<ILocalized>(item));
            }
        }

        /// <summary>
        /// Copies the live targets under the lock and returns the copy. Dead entries are skipped
        /// but left in the list for the next sweep in Subscribe.
        /// </summary>
        List<ILocalized> Alive()
        {
            List<ILocalized> list = new List<ILocalized>();
            lock (_gate)
                foreach (WeakReference<ILocalized> w in _subscribers)
                    if (w.TryGetTarget(out ILocalized item)) list.Add(item);
            return list;
        }

        /// <summary>The text for the current language; an unknown key comes back as itself.</summary>
        public static string Get(string key)
        {
            // Keys compare ordinally, so case and spelling must match exactly. Index 0 holds the
            // English text and index 1 the Arabic.
            if (key != null && Texts.TryGetValue(key, out string[] pair)) return I._arabic ? pair[1] : pair[0];
            // A missing key, or null, comes back unchanged, so a misspelled key shows up as the
            // raw key on screen rather than as an error.
            return key;
        }

        /// <summary>
        /// Uses the current language's text as a composite format filled with args under the
        /// current culture. Format("Tw.Active", 3, 10) gives "3 of 10 active" in English.
        /// Format("Dash.ConfirmBody", 12, "Windows 11") gives "This applies the recommended tweaks
        /// for Windows 11 (12 in total).", since that text uses {1} before {0}.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            // string.Format throws FormatException when the text names a placeholder index beyond
            // args, so callers must pass as many arguments as the highest index in either language
            // needs.
            return string.Format(CultureInfo.CurrentCulture, Get(key), args);
        }

        /// <summary>One of two texts given by the caller; English when the Arabic one is missing.</summary>
        public static string Pick(string en, string ar)
        {
            // Reads the same flag as Get, so Pick and Get switch together. An empty Arabic text
            // falls back to English just as a null one does.
            return I._arabic && !string.IsNullOrEmpty(ar) ? ar : en;
        }

        /// <summary>
        /// A dictionary with an ordinal key comparer and a three-argument Add, so the table below
        /// can be written as triples of key, English and Arabic.
        /// </summary>
        sealed class Table : Dictionary<string, string[]>
        {
            /// <summary>
            /// Ordinal comparison means no culture-sensitive matching, so lookups behave the same
            /// whatever the current culture is.
            /// </summary>
            public Table() : base(StringComparer.Ordinal) { }
            /// <summary>
            /// Stores the pair as a two-element array, English first, which is the layout Get
            /// indexes. Dictionary's Add throws on a repeated key.
            /// </summary>
            public void Add(string key, string en, string ar) { Add(key, new[] { en, ar }); }
        }

        /// <summary>
        /// Built once when the class is first used. Every key must be unique: a repeat throws
        /// during static initialisation and leaves Loc unusable. Both texts of an entry must carry
        /// the same placeholders, since Format passes the same args to whichever one is current.
        /// Keys are grouped by a prefix for each page, as the section comments show.
        /// </summary>
        static readonly Table Texts = new Table
        {
            // ---- Common ----
            { "Common.Admin", "Administrator", "مسؤول" },
            { "Common.Limited", "Limited mode", "وضع محدود" },
            { "Common.LimitedHint", "Run GalteLix as administrator to make changes.", "شغّل GalteLix كمسؤول لإجراء التغييرات." },
            { "Common.BackupUnsafe", "The backup file can't be trusted right now, so nothing was changed. Check the data folder.", "لا يمكن الوثوق بملف النسخ الاحتياطي حالياً، لذلك لم يتم تغيير أي شيء. تحقق من مجلد البيانات." },
            { "Common.CollapseNav", "Collapse sidebar", "طي الشريط الجانبي" },
            { "Common.ExpandNav", "Expand sidebar", "توسيع الشريط الجانبي" },
            { "Common.Continue", "Continue", "متابعة" },
            { "Common.Ok", "OK", "موافق" },
            { "Common.RestartNeeded", "Restart to finish.", "أعد تشغيل الجهاز لإكمال التغيير." },
            { "Common.Working", "Working…", "جارٍ التنفيذ…" },
            // ---- Navigation (Nav. + page key or Category, Cat. + Category) ----
            { "Nav.Overview", "Overview", "نظرة عامة" },
            { "Nav.Booster", "Game Booster", "معزز الألعاب" },
            { "Nav.Cleaner", "Cleaner", "المنظّف" },
            { "Nav.Startup", "Startup", "بدء التشغيل" },
            { "Nav.Tools", "Tools", "الأدوات" },
            { "Nav.Restore", "Restore", "الاستعادة" },
            { "Nav.Health", "Health", "صحة النظام" },
            { "Nav.Settings", "Settings", "الإعدادات" },
            { "Nav.Performance", "Performance", "الأداء" },
            { "Nav.Gaming", "Gaming", "الألعاب" },
            { "Nav.Privacy", "Privacy", "الخصوصية" },
            { "Nav.Services", "Services", "الخدمات" },
            { "Nav.Network", "Network", "الشبكة" },
            { "Nav.Interface", "Visuals", "المظهر" },
            { "Nav.Power", "System", "النظام" },
            { "Cat.Performance", "Faster response and fewer background tasks using CPU and memory.", "استجابة أسرع ومهام خلفية أقل تستهلك المعالج والذاكرة." },
            { "Cat.Gaming", "Lower input lag and steadier frame rates in games.", "تأخير أقل في الاستجابة ومعدل إطارات أكثر ثباتاً في الألعاب." },
            { "Cat.Privacy", "Less telemetry, fewer ads and less activity tracking.", "تقليل القياس عن بُعد والإعلانات وتتبع النشاط." },
            { "Cat.Services", "Background services you can set to manual or turn off.", "خدمات تعمل في الخلفية يمكن جعلها يدوية أو إيقافها." },
            { "Cat.Network", "Lower latency and a steadier connection for games and downloads.", "تأخير أقل واتصال أكثر ثباتاً للألعاب والتنزيلات." },
            { "Cat.Interface", "Widgets, News and interests, Start menu suggestions and file extensions.", "الأدوات والأخبار والاهتمامات واقتراحات قائمة ابدأ وامتدادات الملفات." },
            { "Cat.Power", "Power plan and power saving for the processor and devices.", "خطة الطاقة وتوفير الطاقة للمعالج والأجهزة." },
            // ---- Tweaks (Tw.) and preview (Preview.) ----
            { "Tw.Active", "{0} of {1} active", "{0} من {1} مفعّل" },
            { "Tw.Safe", "Safe", "آمن" },
            { "Tw.Moderate", "Moderate", "متوسط" },
            { "Tw.Advanced", "Advanced", "متقدم" },
            { "Tw.Restart", "Restart required", "يتطلب إعادة التشغيل" },
            { "Tw.SignOut", "Sign-out required", "يتطلب تسجيل الخروج" },
            { "Tw.Applied", "Applied: {0}", "تم التطبيق: {0}" },
            { "Tw.Reverted", "Reverted: {0}", "تم التراجع عن: {0}" },
            { "Tw.Failed", "“{0}” failed: {1}", "تعذّر تنفيذ «{0}»: {1}" },
            { "Tw.ApplyRecommended", "Apply recommended", "تطبيق الموصى به" },
            { "Tw.RevertAll", "Revert all", "التراجع عن الكل" },
            { "Tw.BatchDone", "Tweaks applied: {0}.", "التعديلات المطبّقة: {0}." },
            { "Tw.BatchReverted", "Tweaks reverted: {0}.", "التعديلات التي تم التراجع عنها: {0}." },
            { "Tw.ConfirmAdvancedTitle", "Advanced tweak", "تعديل متقدم" },
            { "Tw.ConfirmAdvanced", "“{0}” is an advanced tweak. It can affect stability or features you use. Apply it anyway?", "«{0}» تعديل متقدم وقد يؤثر على استقرار النظام أو على ميزات تستخدمها. هل تريد تطبيقه رغم ذلك؟" },
            { "Tw.Results", "Results: {0}", "النتائج: {0}" },
            { "Preview.CleanIntro", "The selected items will be deleted for good. This can't be undone.", "سيتم حذف العناصر المحددة نهائياً، ولا يمكن التراجع عن ذلك." },
            { "Preview.CleanTotal", "Categories: {0} · size: {1} · items: {2}", "الفئات: {0} · الحجم: {1} · العناصر: {2}" },
            // ---- Game Booster (Bo.) ----
            { "Bo.Start", "Start boost", "بدء التعزيز" },
            { "Bo.Stop", "Stop boost", "إيقاف التعزيز" },
            { "Bo.Starting", "Starting boost…", "جارٍ بدء التعزيز…" },
            { "Bo.Started", "Game boost started.", "بدأ تعزيز الألعاب." },
            { "Bo.Stopped", "Game boost stopped.", "تم إيقاف تعزيز الألعاب." },
            { "Bo.Active", "Boost active · {0}", "التعزيز نشط · {0}" },
            { "Bo.Idle", "Boost is off", "التعزيز متوقف" },
            { "Bo.ServiceOptions", "Service options", "خيارات الخدمات" },
            { "Bo.ServiceOptionsClose", "Hide service options", "إخفاء خيارات الخدمات" },
            { "Bo.Pack", "Gaming tweak pack", "حزمة تعديلات الألعاب" },
            { "Bo.PackConfirmTitle", "Apply the gaming pack?", "تطبيق حزمة الألعاب؟" },
            { "Bo.PackConfirm", "Tweaks to apply from the gaming pack: {0}.", "عدد التعديلات التي ستُطبّق من حزمة الألعاب: {0}." },
            { "Bo.PickTitle", "Choose a game", "اختر لعبة" },
            { "Bo.Custom", "Added manually", "مضافة يدوياً" },
            // ---- Cleaner (Cl.) and Startup (St.) ----
            { "Cl.Scanning", "Scanning…", "جارٍ الفحص…" },
            { "Cl.NotScanned", "Not scanned", "لم يتم الفحص" },
            { "Cl.Clean", "Clean", "تنظيف" },
            { "Cl.Cleaning", "Cleaning…", "جارٍ التنظيف…" },
            { "Cl.Freed", "{0} freed.", "تم تحرير {0}." },
            { "St.Count", "{0} of {1} enabled", "{0} من {1} مفعّل" },
            { "St.User", "Current user", "المستخدم الحالي" },
            { "St.Machine", "All users", "جميع المستخدمين" },
            { "St.Folder", "Startup folder", "مجلد بدء التشغيل" },
            // ---- Tools (To.) and firmware (Fw.) ----
            { "To.Dns", "Flush DNS cache", "مسح ذاكرة DNS المؤقتة" },
            { "To.DnsSub", "Clears saved DNS lookups. Helps when some sites won't load.", "يحذف عناوين DNS المحفوظة. يفيد عندما لا تفتح بعض المواقع." },
            { "To.Explorer", "Restart Explorer", "إعادة تشغيل مستكشف الملفات" },
            { "To.ExplorerSub", "Reloads the taskbar, Start menu and desktop when they stop responding.", "يعيد تحميل شريط المهام وقائمة ابدأ وسطح المكتب عندما تتوقف عن الاستجابة." },
            { "To.Net", "Reset network", "إعادة ضبط الشبكة" },
            { "To.NetSub", "Resets Winsock and TCP/IP and flushes DNS. Needs a restart.", "يعيد ضبط Winsock و TCP/IP ويمسح ذاكرة DNS. يتطلب إعادة التشغيل." },
            { "To.Trim", "Optimize drives", "تحسين الأقراص" },
            { "To.TrimSub", "Runs TRIM on SSDs and optimizes the other drives.", "يشغّل TRIM على أقراص SSD ويحسّن بقية الأقراص." },
            { "To.Sfc", "System File Checker", "فحص ملفات النظام" },
            { "To.SfcSub", "Scans Windows system files and repairs damaged ones.", "يفحص ملفات نظام ويندوز ويصلح التالف منها." },
            { "To.Dism", "Repair Windows image", "إصلاح صورة ويندوز" },
            { "To.DismSub", "Repairs the Windows component store with DISM. It can take a while.", "يصلح مخزن مكونات ويندوز باستخدام DISM. قد يستغرق بعض الوقت." },
            { "To.Done", "Done.", "تم." },
            { "To.Launched", "Started in a console window.", "بدأ التشغيل في نافذة الأوامر." },
            { "Fw.Loading", "Loading…", "جارٍ التحميل…" },
            { "Fw.Uefi", "UEFI", "UEFI" },
            { "Fw.Legacy", "Legacy BIOS", "BIOS تقليدي" },
            { "Fw.Unknown", "Unknown", "غير معروف" },
            { "Fw.Enabled", "Enabled", "مفعّل" },
            { "Fw.Disabled", "Disabled", "معطّل" },
            { "Fw.NotReported", "Not reported", "غير متوفر" },
            // ---- Overview (Dash.) and measurements (Me.) ----
            { "Dash.AllDone", "All done. Nothing left to apply.", "كل شيء مطبّق بالفعل، لا يوجد ما يُطبّق." },
            { "Dash.Optimize", "Optimize", "تحسين" },
            { "Dash.ConfirmTitle", "Optimize this PC?", "تحسين هذا الجهاز؟" },
            { "Dash.ConfirmBody", "This applies the recommended tweaks for {1} ({0} in total).", "سيتم تطبيق التعديلات الموصى بها لـ {1} (المجموع: {0})." },
            { "Dash.LevelSub", "{0} of {1} recommended tweaks applied", "تم تطبيق {0} من {1} من التعديلات الموصى بها" },
            { "Dash.LastPoint", "Last restore point: {0}", "آخر نقطة استعادة: {0}" },
            { "Dash.NoPoint", "No restore point yet", "لا توجد نقطة استعادة بعد" },
            { "Dash.Os", "Operating system", "نظام التشغيل" },
            { "Dash.Build", "Build", "رقم البناء" },
            { "Dash.Processor", "Processor", "المعالج" },
            { "Dash.Threads", "{0} threads", "عدد المسارات: {0}" },
            { "Dash.Graphics", "Graphics", "كرت الشاشة" },
            { "Dash.Ram", "Memory", "الذاكرة" },
            { "Dash.MemUsed", "{0} GB of {1} GB in use", "{0} GB مستخدمة من {1} GB" },
            { "Dash.Drive", "System drive", "قرص النظام" },
            { "Dash.DriveFree", "{0} GB free of {1} GB", "{0} GB متاحة من {1} GB" },
            { "Dash.Type", "Device type", "نوع الجهاز" },
            { "Dash.Laptop", "Laptop", "لابتوب" },
            { "Dash.Desktop", "Desktop", "كمبيوتر مكتبي" },
            { "Dash.Services", "Services running: {0}", "الخدمات العاملة: {0}" },
            { "Me.Measure", "Measure", "قياس" },
            { "Me.Measuring", "Measuring…", "جارٍ القياس…" },
            { "Me.Wait", "Measuring. This takes a few seconds…", "جارٍ القياس، يستغرق ذلك بضع ثوانٍ…" },
            { "Me.None", "No measurement yet. Measure now, then again after optimizing to compare.", "لا يوجد قياس بعد. قِس الآن ثم مرة أخرى بعد التحسين للمقارنة." },
            { "Me.Times", "Baseline {0} · latest {1}", "خط الأساس {0} · آخر قياس {1}" },
            { "Me.ResetDone", "The latest measurement is now the baseline.", "أصبح آخر قياس هو خط الأساس." },
            { "Me.Processes", "Processes", "العمليات" },
            { "Me.Svchost", "Service host processes", "عمليات مضيف الخدمات" },
            { "Me.Services", "Running services", "الخدمات العاملة" },
            { "Me.IdleCpu", "CPU use at idle", "استهلاك المعالج أثناء الخمول" },
            { "Me.Ram", "Memory in use", "الذاكرة المستخدمة" },
            { "Me.Startup", "Startup apps", "برامج بدء التشغيل" },
            { "Me.Boot", "Boot time", "مدة الإقلاع" },
            // ---- Restore points (Rp.), history (Hi., History.) and health (Health.) ----
            { "Rp.Points", "Restore points", "نقاط الاستعادة" },
            { "Rp.DefaultName", "GalteLix restore point", "نقطة استعادة GalteLix" },
            { "Rp.Creating", "Creating a restore point…", "جارٍ إنشاء نقطة استعادة…" },
            { "Rp.CreatingSub", "This can take a minute.", "قد يستغرق ذلك دقيقة." },
            { "Rp.Created", "Restore point created.", "تم إنشاء نقطة الاستعادة." },
            { "Rp.Failed", "Couldn't create a restore point: {0}", "تعذّر إنشاء نقطة استعادة: {0}" },
            { "Rp.FailedContinue", "A restore point couldn't be created: {0}\n\nContinue without one?", "تعذّر إنشاء نقطة استعادة: {0}\n\nهل تريد المتابعة بدونها؟" },
            { "Rp.Saved", "Original values saved: {0}", "القيم الأصلية المحفوظة: {0}" },
            { "Rp.RevertAll", "Revert all", "التراجع عن الكل" },
            { "Rp.RevertConfirmTitle", "Revert all changes?", "التراجع عن كل التغييرات؟" },
            { "Rp.RevertConfirm", "Every setting GalteLix changed goes back to its original value.", "ستعود كل الإعدادات التي غيّرها GalteLix إلى قيمها الأصلية." },
            { "Rp.Orphans", "Leftover settings from older versions that will also be restored: {0}.", "إعدادات متبقية من إصدارات سابقة ستُعاد أيضاً: {0}." },
            { "Rp.Reverting", "Reverting…", "جارٍ التراجع…" },
            { "Hi.Applied", "Applied", "تطبيق" },
            { "Hi.Reverted", "Reverted", "تراجع" },
            { "Hi.Cleaned", "Cleaned", "تنظيف" },
            { "Hi.Boost", "Game boost", "تعزيز الألعاب" },
            { "Hi.Profile", "Profile", "ملف إعدادات" },
            { "History.Undo", "Undo", "تراجع" },
            { "History.UndoTitle", "Undo this change?", "التراجع عن هذا التغيير؟" },
            { "History.UndoBody", "The setting goes back to the value it had before.", "سيعود الإعداد إلى قيمته السابقة." },
            { "History.UndoFailed", "Couldn't undo this change.", "تعذّر التراجع عن هذا التغيير." },
            { "Health.SummaryGood", "All {1} checks passed", "تم اجتياز جميع الفحوصات ({1})" },
            { "Health.SummaryWarn", "{0} of {1} checks need attention", "فحوصات تحتاج إلى انتباه: {0} من {1}" },
            // ---- Settings (Se.), profiles (Pr.), updates (Up.) and tray (Tray.) ----
            { "Se.Version", "Version", "الإصدار" },
            { "Se.Detected", "Detected system", "النظام المكتشف" },
            { "Se.TweaksFor", "Tweaks for this system", "التعديلات المتاحة لهذا النظام" },
            { "Se.Data", "Data folder", "مجلد البيانات" },
            { "Pr.Apply", "Apply", "تطبيق" },
            { "Pr.ConfirmTitle", "Apply “{0}”?", "تطبيق «{0}»؟" },
            { "Pr.Confirm", "Tweaks to apply from this profile: {0}.", "عدد التعديلات التي ستُطبّق من هذا الملف: {0}." },
            { "Pr.Export", "Export profile", "تصدير ملف الإعدادات" },
            { "Pr.Exported", "Profile exported. Tweaks saved: {0}.", "تم تصدير ملف الإعدادات. التعديلات المحفوظة: {0}." },
            { "Pr.Import", "Import profile", "استيراد ملف إعدادات" },
            { "Pr.ImportConfirm", "Tweaks to apply from this file: {0}. Its game boost choices are applied too.", "عدد التعديلات التي ستُطبّق من هذا الملف: {0}. وستُطبّق أيضاً خيارات تعزيز الألعاب الموجودة فيه." },
            { "Pr.Missing", "Tweaks in this file that this version doesn't know and will skip: {0}.", "تعديلات في الملف لا يعرفها هذا الإصدار وسيتم تخطيها: {0}." },
            { "Pr.Invalid", "This file is not a valid GalteLix profile.", "هذا الملف ليس ملف إعدادات GalteLix صالحاً." },
            { "Up.Current", "Version {0}", "الإصدار {0}" },
            { "Up.Last", "Version {0} · last checked {1}", "الإصدار {0} · آخر تحقق {1}" },
            { "Up.Available", "Version {0} is available.", "الإصدار {0} متاح." },
            { "Up.Latest", "You have the latest version.", "لديك أحدث إصدار." },
            { "Up.Download", "Download", "تنزيل" },
            { "Up.Failed", "Couldn't check for updates: {0}", "تعذّر التحقق من التحديثات: {0}" },
            { "Tray.Open", "Open GalteLix", "فتح GalteLix" },
            { "Tray.Exit", "Exit", "خروج" },
            { "Tray.Boosting", "Boosting", "التعزيز نشط" },
            { "Tray.Hint", "GalteLix keeps running in the tray. Right-click its icon to exit.", "يبقى GalteLix يعمل في منطقة الإشعارات. انقر بزر الماوس الأيمن على أيقونته للخروج." },
        };
    }
}
