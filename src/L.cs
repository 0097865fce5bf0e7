/*
 * Holds every user-facing string as an Arabic/English pair under a short key, and picks one half
 * of each pair from the shared Arabic flag. Text built in code goes through T, or through F when
 * it has {0}-style placeholders. Apply copies the whole table into a resource dictionary under
 * "S_"-prefixed keys. T, F and Apply all read the flag when they are called, so after a language
 * switch, text must be fetched again and Apply rerun on each resource dictionary. UiPrefs.Load
 * sets the flag from the saved choice.
 */
using System.Collections.Generic;
using System.Windows;

namespace NitroMethod
{
    /// <summary>
    /// All user-visible text, in both languages. Arabic is the default and English is the option.
    /// Call T()/F() for any text you produce yourself — static XAML text is swapped through
    /// the "S_*" keys, handled by Apply().
    /// </summary>
    internal static class L
    {
        /// <summary>True while Arabic is showing (the default).</summary>
        public static bool Arabic = true;

        /// <summary>
        /// Mirrors Arabic and has no state of its own, so it is right-to-left exactly when Arabic
        /// text is showing. Changing Arabic is the only way to change it, and the two can never
        /// disagree.
        /// </summary>
        public static bool IsRtl
        {
            get { return Arabic; }
        }

        /// <summary>
        /// Looks the key up in Strings and returns slot 0 (Arabic) or slot 1 (English) of its pair.
        /// In English mode, for example, T("start") gives "Start processing". Keys are matched with
        /// the dictionary's default ordinal, case-sensitive comparison, so "Start" is not found. A
        /// null key makes TryGetValue throw ArgumentNullException rather than fall back.
        /// </summary>
        public static string T(string key)
        {
            string[] pair;
            // An unknown key comes back unchanged, so T("misspelt") shows "misspelt" on screen
            // instead of throwing. A missing entry is visible in the UI but does not stop the
            // program.
            if (!Strings.TryGetValue(key, out pair)) return key;
            // Reads Arabic at every call, so a string already handed out does not change when the
            // flag flips. The caller has to ask for it again.
            return Arabic ? pair[0] : pair[1];
        }

        /// <summary>
        /// Formats the current-language text for the key with string.Format, which uses the current
        /// culture for the arguments. In English, F("doneInfo", "Nitro", 12) yields "Processed with
        /// Nitro in 12 s.". The caller must pass at least as many arguments as the highest
        /// placeholder index plus one. For example, "trialOfferLeft" needs two, or string.Format
        /// throws FormatException. Because the format comes from T, an unknown key is itself used
        /// as the format string.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }

        /// <summary>Updates the S_* entries in the window's resources for the current language.</summary>
        public static void Apply(ResourceDictionary resources)
        {
            // Writes every entry, including those that are only used through T or F, so the
            // resource keys are exactly the table keys with "S_" in front. The indexer adds a
            // missing key or overwrites an existing one, so repeated calls replace values instead
            // of duplicating them. In English, resources["S_cancel"] becomes "Cancel". Only the
            // dictionary passed in is updated, so each resource dictionary that shows S_ text
            // needs its own call after a language change.
            foreach (var pair in Strings)
                resources["S_" + pair.Key] = Arabic ? pair.Value[0] : pair.Value[1];
        }

        /// <summary>
        /// Each value is a two-element array, Arabic first and English second. T and Apply index
        /// [0] and [1] directly, so a shorter array would throw IndexOutOfRangeException when that
        /// key is used. The collection initializer calls Add, so a duplicate key throws while the
        /// static field is initialised, and the first use of L then fails with
        /// TypeInitializationException. Both halves of a pair must use the same placeholders,
        /// because F passes one argument list to whichever half is chosen. The "langTip" and
        /// "langBtn" pairs hold the opposite language's label, so in Arabic mode they show English
        /// text.
        /// </summary>
        private static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>
        {
            // -- main screen ----------------------------------------------
            { "video",              new[] { "١  الفيديو",              "1  Video" } },
            { "dropTitle",          new[] { "اسحب ملف MP4 وأفلته هنا", "Drag and drop an MP4 file here" } },
            { "or",                 new[] { "أو ",                         "or " } },
            { "clickChoose",        new[] { "انقر لاختيار ملف",            "click to choose a file" } },
            { "change",             new[] { "تغيير",                       "Change" } },
            { "method",             new[] { "٢  طريقة المعالجة",        "2  Method" } },
            { "output",             new[] { "٣  مكان الحفظ",            "3  Save to" } },
            { "changeDots",         new[] { "تغيير…",                      "Change…" } },
            { "chooseVideoFirst",   new[] { "اختر فيديو أولاً",             "Choose a video first" } },
            { "start",              new[] { "ابدأ المعالجة",           "Start processing" } },
            { "cancel",             new[] { "إلغاء",                       "Cancel" } },
            { "ready",              new[] { "الفيديو جاهز",          "Your video is ready" } },
            { "original",           new[] { "الأصلي",                      "Original" } },
            { "processed",          new[] { "بعد المعالجة",  "Processed" } },
            { "showInFolder",       new[] { "عرض الملف في المجلد",      "Show in folder" } },
            { "again",              new[] { "معالجة فيديو آخر",    "Process another video" } },
            { "themeTip",           new[] { "الوضع الليلي / النهاري",      "Dark / light mode" } },
            { "langTip",            new[] { "English",                     "العربية" } },
            { "langBtn",            new[] { "EN",                          "ع" } },

            // -- video inspection -----------------------------------------
            { "inspecting",         new[] { "جارٍ فحص الملف…",             "Checking the file…" } },
            { "clean",              new[] { "لم يُعالَج من قبل",        "Not processed before" } },
            { "patchedNitro",       new[] { "معالَج مسبقاً بطريقة Nitro",          "Already processed with Nitro" } },
            { "patchedNova",        new[] { "معالَج مسبقاً بطريقة Nova",          "Already processed with Nova" } },
            { "patchedBoth",        new[] { "معالَج مسبقاً بطريقتي Nitro و Nova", "Already processed with Nitro and Nova" } },
            { "inspectFail",        new[] { "تعذّر فحص الملف",       "Could not check the file" } },
            { "bothMethods",        new[] { "Nitro و Nova",               "Nitro and Nova" } },

            // -- dialogs --------------------------------------------------
            { "openTitle",          new[] { "اختر فيديو MP4",               "Choose an MP4 video" } },
            { "mp4Filter",          new[] { "فيديو MP4 (*.mp4)|*.mp4", "MP4 video (*.mp4)|*.mp4" } },
            { "saveTitle",          new[] { "حفظ الفيديو المعالَج باسم",       "Save the processed video as" } },
            { "sameFile",           new[] { "لا يمكن الحفظ فوق الملف الأصلي. اختر اسماً آخر.", "You can't save over the original file. Choose another name." } },
            { "needMp4",            new[] { "اختر ملف فيديو بصيغة MP4.",            "Choose an MP4 video file." } },
            { "incomplete",         new[] { "البرنامج غير مكتمل. أعد تثبيته.", "The program is incomplete. Reinstall it." } },
            { "reprocess",          new[] { "هذا الفيديو معالَج مسبقاً بطريقة {0}.\nهل تريد معالجته مرة أخرى؟", "This video was already processed with {0}.\nProcess it again?" } },
            { "inputGone",          new[] { "لم يعد الملف الأصلي موجوداً في مكانه.",          "The original file is no longer where it was." } },

            // -- processing -----------------------------------------------
            { "processingWith",     new[] { "جارٍ المعالجة بطريقة {0}…", "Processing with {0}…" } },
            { "preparing",          new[] { "جارٍ التحضير…",             "Preparing…" } },
            { "startFail",          new[] { "تعذّر بدء المعالجة. أعد تثبيت البرنامج.", "Could not start processing. Reinstall the program." } },
            { "sameSize",           new[] { "  ·  الحجم نفسه", "  ·  same size" } },
            { "doneInfo",           new[] { "تمت المعالجة بطريقة {0} خلال {1} ثانية.", "Processed with {0} in {1} s." } },
            { "patchFail",          new[] { "تعذّرت معالجة هذا الفيديو. جرّب الطريقة الأخرى أو فيديو آخر.", "This video couldn't be processed. Try the other method or another video." } },
            { "cancelling",         new[] { "جارٍ الإلغاء…",                                 "Cancelling…" } },
            { "quitBusy",           new[] { "المعالجة ما زالت جارية. هل تريد إيقافها والخروج؟", "Processing is still running. Stop it and quit?" } },
            { "saving",             new[] { "جارٍ حفظ الملف…",                             "Saving the file…" } },
            { "audio",              new[] { "جارٍ تجهيز الصوت…",                              "Preparing audio…" } },
            { "processing",         new[] { "جارٍ المعالجة…",                                 "Processing…" } },
            { "secShort",           new[] { "{0} ث",                                        "{0} s" } },

            // -- startup --------------------------------------------------
            { "appStartFail",       new[] { "تعذّر تشغيل البرنامج.", "Nitro Method could not start." } },

            // -- activation window ----------------------------------------
            { "activateTitle",      new[] { "تفعيل البرنامج",                  "Activate Nitro Method" } },
            { "retry",              new[] { "إعادة المحاولة",                        "Try again" } },
            { "email",              new[] { "بريدك الإلكتروني",                        "Your email" } },
            { "nameOpt",            new[] { "اسمك (اختياري)",                       "Your name (optional)" } },
            { "sendCode",           new[] { "إرسال رمز التأكيد",                     "Send confirmation code" } },
            { "code",               new[] { "رمز التأكيد",                       "Confirmation code" } },
            { "verify",             new[] { "تأكيد وإرسال الطلب",         "Confirm and send request" } },
            { "resend",             new[] { "إعادة الإرسال",              "Resend code" } },
            { "changeEmail",        new[] { "تغيير البريد",                 "Change email" } },
            { "checkNow",           new[] { "تحقّق الآن",              "Check now" } },
            { "newRequest",         new[] { "طلب جديد",      "New request" } },
            { "buy",                new[] { "لا تملك ترخيصاً؟ اشترِ البرنامج", "No license yet? Buy Nitro Method" } },

            // -- free trial -------------------------------------------------
            { "trialOffer",         new[] { "أو جرّب البرنامج مجاناً: {0} فيديوهات يومياً بدون تفعيل.", "Or try it free: {0} videos a day without activating." } },
            { "trialOfferLeft",     new[] { "أو جرّب البرنامج مجاناً: تبقّى لك اليوم {0} من {1} فيديوهات.", "Or try it free: {0} of {1} videos left today." } },
            { "trialUsedUp",        new[] { "استهلكت فيديوهات التجربة المجانية لهذا اليوم. عُد غداً أو فعّل البرنامج.", "You've used today's free videos. Come back tomorrow or activate the program." } },
            { "trialBtn",           new[] { "جرّب مجاناً",              "Try for free" } },
            { "trialBanner",        new[] { "نسخة تجريبية: {0} فيديوهات مجانية يومياً", "Free trial: {0} free videos a day" } },
            { "trialBannerLeft",    new[] { "نسخة تجريبية: تبقّى {0} من {1} فيديوهات اليوم", "Free trial: {0} of {1} videos left today" } },
            { "trialBannerDone",    new[] { "نسخة تجريبية: انتهت فيديوهات اليوم المجانية", "Free trial: today's free videos are used up" } },
            { "trialActivate",      new[] { "فعّل البرنامج",           "Activate" } },
            { "trialBuy",           new[] { "اشترِ الآن",                "Buy now" } },
            { "purchaseHint",       new[] { "اشتريت من موقعنا؟ اكتب البريد نفسه الذي اشتريت به، فيُفعَّل البرنامج فوراً.", "Bought on our website? Use the same email you bought with, and the program activates right away." } },
            { "trialLimit",         new[] { "انتهت فيديوهات التجربة المجانية لهذا اليوم. فعّل البرنامج للمعالجة بلا حدود، أو عُد غداً.", "You've used today's free videos. Activate the program for unlimited processing, or come back tomorrow." } },
            { "trialNetwork",       new[] { "التجربة المجانية تحتاج اتصالاً بالإنترنت. تحقّق من اتصالك ثم أعد المحاولة.", "The free trial needs an internet connection. Check your connection and try again." } },
            { "trialBusy",          new[] { "طلبات كثيرة من هذا الاتصال. أعد المحاولة لاحقاً.", "Too many requests from this connection. Try again later." } },
            { "trialFail",          new[] { "تعذّر بدء التجربة المجانية. أعد المحاولة بعد قليل.", "Could not start the free trial. Try again in a moment." } },
            { "checking",           new[] { "جارٍ التحقق من الترخيص…",                  "Checking your license…" } },
            { "engineMissing",      new[] { "تعذّر التحقق من الترخيص. قد يكون البرنامج غير مكتمل؛ أعد تثبيته.", "Could not check the license. The program may be incomplete; reinstall it." } },
            { "reasonWrongMachine", new[] { "الترخيص المثبّت صادر لجهاز آخر. فعّل البرنامج على هذا الجهاز ببريدك الإلكتروني.", "The installed license belongs to another device. Activate this device with your email." } },
            { "reasonExpired",      new[] { "انتهت صلاحية ترخيصك. أرسل طلب تجديد ببريدك الإلكتروني.",              "Your license has expired. Send a renewal request with your email." } },
            { "reasonInvalid",      new[] { "الترخيص المثبّت غير صالح. فعّل البرنامج ببريدك الإلكتروني.", "The installed license is not valid. Activate the program with your email." } },
            { "reasonMissing",      new[] { "فعّل البرنامج ببريدك الإلكتروني: يصلك رمز تأكيد، ثم يُراجَع طلبك ويُفعَّل البرنامج تلقائياً.", "Activate with your email: you'll get a confirmation code, then your request is reviewed and the program activates automatically." } },
            { "badEmail",           new[] { "أدخل بريداً إلكترونياً صحيحاً.",             "Enter a valid email address." } },
            { "noDevice",           new[] { "تعذّر قراءة رمز الجهاز. أعد تشغيل البرنامج.", "Could not read this device's code. Restart the program." } },
            { "codeSent",           new[] { "أرسلنا رمزاً من 6 أرقام إلى {0}\nإذا لم تجده فتحقّق من مجلد الرسائل غير المرغوب فيها.", "We sent a 6-digit code to {0}\nIf you can't find it, check your spam folder." } },
            { "newCodeSent",        new[] { "أُرسل رمز جديد.",                      "A new code was sent." } },
            { "enterCode",          new[] { "أدخل الرمز المكوّن من 6 أرقام كما وصلك.",      "Enter the 6-digit code from the email." } },
            { "requestGone",        new[] { "لم يعد طلبك موجوداً. أرسل طلباً جديداً.",            "Your request no longer exists. Send a new one." } },
            { "notReviewed",        new[] { "لم تتم مراجعة طلبك بعد.",                "Your request hasn't been reviewed yet." } },
            { "approvedTitle",      new[] { "تمت الموافقة على طلبك",                     "Your request was approved" } },
            { "activating",         new[] { "جارٍ تفعيل البرنامج…",            "Activating…" } },
            { "rejectedTitle",      new[] { "لم تتم الموافقة على طلبك",              "Your request was not approved" } },
            { "rejectedReason",     new[] { "السبب: {0}\nيمكنك التواصل معنا عبر الروابط في الأسفل.", "Reason: {0}\nYou can contact us using the links below." } },
            { "contactUs",          new[] { "يمكنك التواصل معنا عبر الروابط في الأسفل.", "You can contact us using the links below." } },
            { "pendingTitle",       new[] { "طلبك قيد المراجعة",                       "Your request is under review" } },
            { "pendingText",        new[] { "سيُفعَّل البرنامج تلقائياً فور الموافقة على طلبك. يمكنك إغلاق البرنامج والعودة لاحقاً.", "The program activates automatically as soon as your request is approved. You can close it and come back later." } },
            { "installFailTitle",   new[] { "تعذّر تفعيل الترخيص",                "Could not activate the license" } },
            { "installFail",        new[] { "الترخيص المستلم لا يعمل على هذا الجهاز. تواصل معنا.", "The received license doesn't work on this device. Please contact us." } },
            { "clock",              new[] { "تاريخ ووقت الجهاز غير صحيحين. صحّحهما من إعدادات Windows ثم أعد المحاولة.", "This computer's date and time are wrong. Correct them in Windows settings, then try again." } },
            { "needInternet",       new[] { "يحتاج البرنامج اتصالاً بالإنترنت للتحقق من الترخيص.\nتحقّق من اتصالك ثم أعد المحاولة.", "Nitro Method needs an internet connection to check your license.\nCheck your connection, then try again." } },
            { "revoked",            new[] { "تم إلغاء ترخيص هذا الجهاز. للاستفسار تواصل معنا عبر الروابط في الأسفل.", "The license on this device was revoked. Contact us using the links below." } },
            { "verifyFail",         new[] { "تعذّر التحقق من الترخيص. أعد المحاولة، وإن تكرر ذلك فتواصل معنا.", "Could not verify the license. Try again, and contact us if it keeps happening." } },

            // -- server error messages --------------------------------------
            { "errNetwork",         new[] { "تعذّر الاتصال بخادم التفعيل. تحقّق من اتصالك بالإنترنت ثم أعد المحاولة.", "Could not reach the activation server. Check your internet connection and try again." } },
            { "errInvalidEmail",    new[] { "البريد الإلكتروني غير صحيح.",       "The email address is not valid." } },
            { "errRateLimited",     new[] { "طلبات كثيرة. انتظر {0} ثم أعد المحاولة.",  "Too many attempts. Wait {0}, then try again." } },
            { "errMail",            new[] { "تعذّر إرسال رسالة التأكيد. أعد المحاولة بعد قليل.", "Could not send the confirmation email. Try again in a moment." } },
            { "errInvalidCode",     new[] { "رمز التأكيد غير صحيح.",                     "The confirmation code is not correct." } },
            { "errCodeExpired",     new[] { "انتهت صلاحية الرمز. اضغط «إعادة الإرسال» للحصول على رمز جديد.", "The code has expired. Press \"Resend code\" to get a new one." } },
            { "errAttempts",        new[] { "محاولات خاطئة كثيرة. اضغط «إعادة الإرسال» للحصول على رمز جديد.", "Too many wrong attempts. Press \"Resend code\" to get a new one." } },
            { "errDevices",         new[] { "وصل هذا البريد إلى الحد الأقصى من الأجهزة. تواصل معنا.", "This email has reached its device limit. Please contact us." } },
            { "errUnknown",         new[] { "حدث خطأ غير متوقع. أعد المحاولة بعد قليل.",  "Something went wrong. Try again in a moment." } },
            { "waitAWhile",         new[] { "قليلاً",                           "a moment" } },
            { "waitSeconds",        new[] { "{0} ثانية",                        "{0} seconds" } },
            { "waitMinutes",        new[] { "{0} دقيقة",                         "{0} minutes" } },
        };
    }
}
