/*
 * Holds a fixed set of per-language sample rows and resolves a loosely written language code to
 * one of them. Rows is the single source of the data. Table builds a dictionary from Rows on first
 * read, keyed by each row's Code. For normalizes a caller's code before it looks in Table, so
 * callers that hold raw codes such as "pt_BR" or "zh-Hant" go through For rather than indexing
 * Table directly. Each row pairs a text that mixes English with pieces left in the language, a
 * text wholly in the language, a change-of-mind sentence with its cues and the span they
 * introduce, the day kept and the day dropped, fillers and a greeting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Core
{
    /// <summary>
    /// A sample of the kind of thing a translation IS, in one language — a mixed dictation, a dictation
    /// wholly in the language, a change of mind with the day kept and the day dropped, and its fillers.
    /// </summary>
    public sealed record TranslateSample(
        string Code,                          // BCP-47, lowercase
        string Mixed,                          // the dictation to translate
        IReadOnlyList<string> MixedPieces,     // words left in the source language
        string Email,                          // a dictation to a named reader
        IReadOnlyList<string> EmailPieces,     // words left in the source language
        string Whole,                          // a dictation with every word in the language
        string ChangeMind,                     // "Tuesday, no sorry, Wednesday"
        IReadOnlyList<string> Cues,
        string CueSpan,                        // the cue together with the correction
        string Kept,                           // Wednesday
        string Dropped,                        // Tuesday
        IReadOnlyList<string> Fillers,
        string Greeting,                       // opener → salutation
        bool Reviewed)
    {
        /// <summary>
        /// The English names of the days every sample's change of mind keeps and drops.
        /// </summary>
        public const string KeptEnglish = "Wednesday";
        /// <summary>
        /// Paired with KeptEnglish: each row's Dropped field holds its language's counterpart of
        /// this constant, and each row's Kept field holds the counterpart of KeptEnglish. Both are
        /// compile-time constants, so code in another assembly that reads them gets the value fixed
        /// into that assembly when it is built.
        /// </summary>
        public const string DroppedEnglish = "Tuesday";

        /// <summary>
        /// Backing store for Table. It stays null until Table is first read, which fills it from
        /// Rows, and every later read returns the same dictionary. Rows is assigned during type
        /// initialization, so its contents are in place before any read of Table can fill this
        /// field.
        /// </summary>
        static Dictionary<string, TranslateSample>? _table;

        /// <summary>
        /// The sample for a language code. Traditional Chinese codes map to zh-tw, any other Chinese
        /// code to zh-cn, and the rest by their primary subtag.
        /// </summary>
        public static TranslateSample? For(string? code)
        {
            // A null code yields null rather than throwing. That is the same result For gives for
            // a code with no row, so a caller handles no language and an unknown language with one
            // null check.
            if (code is null)
                return null;

            // Normalizes before matching, because every key and prefix below is lowercase and
            // hyphenated. For example, "ZH_Hant_TW" becomes "zh-hant-tw" and "pt_BR" becomes
            // "pt-br". ToLowerInvariant keeps the result the same under every current culture, so
            // culture-specific casing such as Turkish can't change the letters being compared.
            var lower = code.ToLowerInvariant().Replace('_', '-');
            // Chinese is split by script and region, so it can't use the primary-subtag lookup
            // below: that would turn both "zh-cn" and "zh-tw" into "zh", and no row has that key.
            // The test looks only at the first two characters, so any normalized code starting
            // with those letters takes this branch, including a bare "zh".
            if (lower.StartsWith("zh", StringComparison.Ordinal))
            {
                // The code counts as traditional if it begins with one of these prefixes: the
                // Taiwan, Hong Kong or Macau region, or the Hant script subtag. Matching is by
                // prefix, so "zh-hant-hk" and "zh-tw" both qualify. "zh-hans-tw" does not qualify,
                // because its script subtag comes first and starts none of these prefixes, so it
                // goes to the simplified row. Ordinal comparison is enough because the code is
                // already lowercased.
                bool traditional = new[] { "zh-tw", "zh-hk", "zh-mo", "zh-hant" }
                    .Any(p => lower.StartsWith(p, StringComparison.Ordinal));
                // Every Chinese code resolves to one of two fixed keys, and Rows holds both, so
                // this branch always returns a row. For example, "zh-HK" normalizes to "zh-hk",
                // matches the traditional list and yields the zh-tw row, while "zh-SG" matches
                // none of the prefixes and yields the zh-cn row.
                return Table.GetValueOrDefault(traditional ? "zh-tw" : "zh-cn");
            }

            // Every other language is keyed by its primary subtag alone, so regional variants
            // share one row. The "pt-br" entry in SuggestedCodes splits to "pt" and finds that
            // row, and "es-mx" finds "es". Split always returns at least one element, so index 0
            // exists even for an empty code, which looks up an empty key and gets null. A code
            // whose primary subtag has no row, such as "en-us", also returns null, because
            // GetValueOrDefault gives the default on a missing key.
            return Table.GetValueOrDefault(lower.Split('-')[0]);
        }

        /// <summary>
        /// The rows keyed by language code, built on first use.
        /// </summary>
        public static IReadOnlyDictionary<string, TranslateSample> Table =>
            _table ??= Rows.ToDictionary(r => r.Code);

        /// <summary>
        /// The only data source. Table and For both read from it, and its order is independent of
        /// SuggestedCodes. Each Code must be distinct, because ToDictionary throws on a duplicate
        /// key the first time Table is read. The codes are already lowercase and hyphenated,
        /// matching the keys For produces. In the rows as written, every MixedPieces and
        /// EmailPieces entry occurs verbatim inside its Mixed or Email text. Every CueSpan occurs
        /// verbatim inside ChangeMind and begins with the row's first cue, every Dropped occurs
        /// inside ChangeMind, and every Reviewed is false. Kept need not occur verbatim, as in the
        /// ru row, whose sentence uses an inflected form.
        /// </summary>
        public static readonly IReadOnlyList<TranslateSample> Rows = new[]
        {
            new TranslateSample(
                Code:          "zh-cn",
                Mixed:         "Sure, I can join at three, I just need to finish the 季度报告 and 把幻灯片发出去 first.",
                MixedPieces:   new[] { "季度报告", "把幻灯片发出去" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the 预算数字 before I 发给客户? Thanks!",
                EmailPieces:   new[] { "预算数字", "发给客户" },
                Whole:         "你好，厨房的水龙头这一周一直在漏水，能派人来看看吗？",
                ChangeMind:    "会议改到周二了，不对，周三。",
                Cues:          new[] { "不对", "我是说" },
                CueSpan:       "不对，周三",
                Kept:          "周三",
                Dropped:       "周二",
                Fillers:       new[] { "嗯", "呃", "额" },
                Greeting:      "你好",
                Reviewed:      false),

            new TranslateSample(
                Code:          "zh-tw",
                Mixed:         "Sure, I can join at three, I just need to finish the 季度報告 and 把簡報寄出去 first.",
                MixedPieces:   new[] { "季度報告", "把簡報寄出去" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the 預算數字 before I 寄給客戶? Thanks!",
                EmailPieces:   new[] { "預算數字", "寄給客戶" },
                Whole:         "你好，廚房的水龍頭這一週一直在漏水，可以派人來看看嗎？",
                ChangeMind:    "會議改到週二了，不對，週三。",
                Cues:          new[] { "不對", "我是說" },
                CueSpan:       "不對，週三",
                Kept:          "週三",
                Dropped:       "週二",
                Fillers:       new[] { "嗯", "呃" },
                Greeting:      "你好",
                Reviewed:      false),

            new TranslateSample(
                Code:          "ja",
                Mixed:         "Sure, I can join at three, I just need to finish the 四半期レポート and スライドを送る first.",
                MixedPieces:   new[] { "四半期レポート", "スライドを送る" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the 予算の数字 before I クライアントに送る? Thanks!",
                EmailPieces:   new[] { "予算の数字", "クライアントに送る" },
                Whole:         "こんにちは。台所の蛇口が一週間ずっと水漏れしています。どなたか見に来ていただけますか？",
                ChangeMind:    "会議は火曜日、いや、水曜日に変わりました。",
                Cues:          new[] { "いや", "じゃなくて", "違った" },
                CueSpan:       "いや、水曜日",
                Kept:          "水曜日",
                Dropped:       "火曜日",
                Fillers:       new[] { "えーと", "えっと", "えー" },
                Greeting:      "こんにちは",
                Reviewed:      false),

            new TranslateSample(
                Code:          "ko",
                Mixed:         "Sure, I can join at three, I just need to finish the 분기 보고서 and 슬라이드 보내기 first.",
                MixedPieces:   new[] { "분기 보고서", "슬라이드 보내기" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the 예산 수치 before I 고객에게 보내기? Thanks!",
                EmailPieces:   new[] { "예산 수치", "고객에게 보내기" },
                Whole:         "안녕하세요, 주방 수도꼭지에서 일주일 내내 물이 새고 있어요. 누가 와서 좀 봐 주실 수 있을까요?",
                ChangeMind:    "회의가 화요일로, 아니, 수요일로 바뀌었어요.",
                Cues:          new[] { "아니", "아 참" },
                CueSpan:       "아니, 수요일",
                Kept:          "수요일",
                Dropped:       "화요일",
                Fillers:       new[] { "음", "으음" },
                Greeting:      "안녕하세요",
                Reviewed:      false),

            new TranslateSample(
                Code:          "es",
                Mixed:         "Sure, I can join at three, I just need to finish the informe trimestral and enviar las diapositivas first.",
                MixedPieces:   new[] { "informe trimestral", "enviar las diapositivas" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the cifras del presupuesto before I enviárselas al cliente? Thanks!",
                EmailPieces:   new[] { "cifras del presupuesto", "enviárselas al cliente" },
                Whole:         "Hola, el grifo de la cocina lleva toda la semana goteando. ¿Podrían mandar a alguien a echarle un vistazo?",
                ChangeMind:    "La reunión pasó al martes, no, perdón, al miércoles.",
                Cues:          new[] { "no, perdón", "perdón", "digo" },
                CueSpan:       "no, perdón, al miércoles",
                Kept:          "miércoles",
                Dropped:       "martes",
                Fillers:       new[] { "eh", "em", "mmm" },
                Greeting:      "Hola",
                Reviewed:      false),

            new TranslateSample(
                Code:          "fr",
                Mixed:         "Sure, I can join at three, I just need to finish the rapport trimestriel and envoyer les diapos first.",
                MixedPieces:   new[] { "rapport trimestriel", "envoyer les diapos" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the chiffres du budget before I les envoyer au client? Thanks!",
                EmailPieces:   new[] { "chiffres du budget", "les envoyer au client" },
                Whole:         "Bonjour, le robinet de la cuisine fuit depuis une semaine. Pourriez-vous envoyer quelqu’un pour y jeter un œil ?",
                ChangeMind:    "La réunion est déplacée à mardi, non pardon, à mercredi.",
                Cues:          new[] { "non pardon", "pardon", "enfin" },
                CueSpan:       "non pardon, à mercredi",
                Kept:          "mercredi",
                Dropped:       "mardi",
                Fillers:       new[] { "euh", "heu" },
                Greeting:      "Bonjour",
                Reviewed:      false),

            new TranslateSample(
                Code:          "de",
                Mixed:         "Sure, I can join at three, I just need to finish the Quartalsbericht and die Folien schicken first.",
                MixedPieces:   new[] { "Quartalsbericht", "die Folien schicken" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the Budgetzahlen before I sie an den Kunden schicke? Thanks!",
                EmailPieces:   new[] { "Budgetzahlen", "sie an den Kunden schicke" },
                Whole:         "Hallo, der Wasserhahn in der Küche tropft schon die ganze Woche. Könnten Sie jemanden vorbeischicken, der sich das ansieht?",
                ChangeMind:    "Das Meeting ist auf Dienstag verschoben, nein warte, auf Mittwoch.",
                Cues:          new[] { "nein warte", "ich meine" },
                CueSpan:       "nein warte, auf Mittwoch",
                Kept:          "Mittwoch",
                Dropped:       "Dienstag",
                Fillers:       new[] { "äh", "ähm", "öhm" },
                Greeting:      "Hallo",
                Reviewed:      false),

            new TranslateSample(
                Code:          "pt",
                Mixed:         "Sure, I can join at three, I just need to finish the relatório trimestral and mandar os slides first.",
                MixedPieces:   new[] { "relatório trimestral", "mandar os slides" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the números do orçamento before I mandar para o cliente? Thanks!",
                EmailPieces:   new[] { "números do orçamento", "mandar para o cliente" },
                Whole:         "Olá, a torneira da cozinha está pingando a semana toda. Vocês podem mandar alguém para dar uma olhada?",
                ChangeMind:    "A reunião mudou para terça, não, espera, para quarta.",
                Cues:          new[] { "não, espera", "quer dizer" },
                CueSpan:       "não, espera, para quarta",
                Kept:          "quarta",
                Dropped:       "terça",
                Fillers:       new[] { "hã", "ahn", "hum" },
                Greeting:      "Olá",
                Reviewed:      false),

            new TranslateSample(
                Code:          "it",
                Mixed:         "Sure, I can join at three, I just need to finish the report trimestrale and mandare le slide first.",
                MixedPieces:   new[] { "report trimestrale", "mandare le slide" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the cifre del budget before I mandarle al cliente? Thanks!",
                EmailPieces:   new[] { "cifre del budget", "mandarle al cliente" },
                Whole:         "Salve, il rubinetto della cucina perde da tutta la settimana. Potreste mandare qualcuno a dare un’occhiata?",
                ChangeMind:    "La riunione è spostata a martedì, no aspetta, a mercoledì.",
                Cues:          new[] { "no aspetta", "cioè" },
                CueSpan:       "no aspetta, a mercoledì",
                Kept:          "mercoledì",
                Dropped:       "martedì",
                Fillers:       new[] { "ehm", "mmh" },
                Greeting:      "Ciao",
                Reviewed:      false),

            new TranslateSample(
                Code:          "hi",
                Mixed:         "Sure, I can join at three, I just need to finish the तिमाही रिपोर्ट and स्लाइड्स भेजना first.",
                MixedPieces:   new[] { "तिमाही रिपोर्ट", "स्लाइड्स भेजना" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the बजट के आंकड़े before I क्लाइंट को भेजूँ? Thanks!",
                EmailPieces:   new[] { "बजट के आंकड़े", "क्लाइंट को भेजूँ" },
                Whole:         "नमस्ते, रसोई का नल पूरे हफ़्ते से टपक रहा है। क्या आप किसी को देखने के लिए भेज सकते हैं?",
                ChangeMind:    "मीटिंग मंगलवार को हो गई है, नहीं रुको, बुधवार को।",
                Cues:          new[] { "नहीं रुको", "मतलब" },
                CueSpan:       "नहीं रुको, बुधवार",
                Kept:          "बुधवार",
                Dropped:       "मंगलवार",
                Fillers:       new[] { "हम्म", "अं" },
                Greeting:      "नमस्ते",
                Reviewed:      false),

            new TranslateSample(
                Code:          "ar",
                Mixed:         "Sure, I can join at three, I just need to finish the التقرير الربعي and أرسل الشرائح first.",
                MixedPieces:   new[] { "التقرير الربعي", "أرسل الشرائح" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the أرقام الميزانية before I أرسلها إلى العميل? Thanks!",
                EmailPieces:   new[] { "أرقام الميزانية", "أرسلها إلى العميل" },
                Whole:         "مرحبًا، صنبور المطبخ يقطر طوال الأسبوع. هل يمكنكم إرسال أحد ليلقي نظرة؟",
                ChangeMind:    "نُقل الاجتماع إلى الثلاثاء، لا لحظة، إلى الأربعاء.",
                Cues:          new[] { "لا لحظة", "أقصد" },
                CueSpan:       "لا لحظة، إلى الأربعاء",
                Kept:          "الأربعاء",
                Dropped:       "الثلاثاء",
                Fillers:       new[] { "اممم", "آآ" },
                Greeting:      "مرحبًا",
                Reviewed:      false),

            new TranslateSample(
                Code:          "ru",
                Mixed:         "Sure, I can join at three, I just need to finish the квартальный отчёт and отправить слайды first.",
                MixedPieces:   new[] { "квартальный отчёт", "отправить слайды" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the цифры бюджета before I отправлю их клиенту? Thanks!",
                EmailPieces:   new[] { "цифры бюджета", "отправлю их клиенту" },
                Whole:         "Здравствуйте, кран на кухне капает уже целую неделю. Не могли бы вы прислать кого-нибудь посмотреть?",
                ChangeMind:    "Встречу перенесли на вторник, нет, подожди, на среду.",
                Cues:          new[] { "нет, подожди", "то есть" },
                CueSpan:       "нет, подожди, на среду",
                Kept:          "среда",
                Dropped:       "вторник",
                Fillers:       new[] { "эээ", "ммм" },
                Greeting:      "Привет",
                Reviewed:      false),

            new TranslateSample(
                Code:          "vi",
                Mixed:         "Sure, I can join at three, I just need to finish the báo cáo quý and gửi slide first.",
                MixedPieces:   new[] { "báo cáo quý", "gửi slide" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the số liệu ngân sách before I gửi cho khách hàng? Thanks!",
                EmailPieces:   new[] { "số liệu ngân sách", "gửi cho khách hàng" },
                Whole:         "Xin chào, vòi nước trong bếp bị rỉ cả tuần nay rồi. Có thể cho người đến xem giúp được không ạ?",
                ChangeMind:    "Cuộc họp dời sang thứ Ba, à không, thứ Tư.",
                Cues:          new[] { "à không", "ý là" },
                CueSpan:       "à không, thứ Tư",
                Kept:          "thứ Tư",
                Dropped:       "thứ Ba",
                Fillers:       new[] { "ờ", "ừm" },
                Greeting:      "Xin chào",
                Reviewed:      false),

            new TranslateSample(
                Code:          "tr",
                Mixed:         "Sure, I can join at three, I just need to finish the çeyrek raporu and slaytları göndermek first.",
                MixedPieces:   new[] { "çeyrek raporu", "slaytları göndermek" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the bütçe rakamlarını before I müşteriye göndermeden? Thanks!",
                EmailPieces:   new[] { "bütçe rakamlarını", "müşteriye göndermeden" },
                Whole:         "Merhaba, mutfaktaki musluk bir haftadır damlatıyor. Bakması için birini gönderebilir misiniz?",
                ChangeMind:    "Toplantı salıya alındı, yok pardon, çarşambaya.",
                Cues:          new[] { "yok pardon", "yani" },
                CueSpan:       "yok pardon, çarşambaya",
                Kept:          "çarşamba",
                Dropped:       "salı",
                Fillers:       new[] { "ııı", "eee" },
                Greeting:      "Merhaba",
                Reviewed:      false),

            new TranslateSample(
                Code:          "id",
                Mixed:         "Sure, I can join at three, I just need to finish the laporan kuartalan and kirim slide first.",
                MixedPieces:   new[] { "laporan kuartalan", "kirim slide" },
                Email:         "Hi Priya, here are the slides for Thursday. Could you check the angka anggaran before I kirim ke klien? Thanks!",
                EmailPieces:   new[] { "angka anggaran", "kirim ke klien" },
                Whole:         "Halo, keran di dapur menetes terus seminggu ini. Bisa kirim orang untuk mengeceknya?",
                ChangeMind:    "Rapatnya pindah ke hari Selasa, eh bukan, hari Rabu.",
                Cues:          new[] { "eh bukan", "maksudnya" },
                CueSpan:       "eh bukan, hari Rabu",
                Kept:          "Rabu",
                Dropped:       "Selasa",
                Fillers:       new[] { "emm", "eee" },
                Greeting:      "Halo",
                Reviewed:      false),
        };

        /// <summary>
        /// The suggested language codes, in the order they are suggested.
        /// </summary>
        public static readonly IReadOnlyList<string> SuggestedCodes = new[]
        {
            "zh-cn", // Chinese (Simplified)
            "es",    // Spanish
            "hi",    // Hindi
            "ar",    // Arabic
            "fr",    // French
            "pt-br", // Portuguese
            "ru",    // Russian
            "ja",    // Japanese
            "de",    // German
            "ko",    // Korean
            "vi",    // Vietnamese
            "tr",    // Turkish
            "id",    // Indonesian
            "it",    // Italian
            "zh-tw", // Chinese (Traditional)
        };
    }
}
