/*
 * Holds a fixed readme text in Azerbaijani, Russian, Turkish, English and Uzbek, explaining the
 * encrypted backup files, the password and the restore steps. Ensure writes that text into a given
 * folder as UTF-8 with a byte-order mark. It leaves a byte-identical file alone, overwrites one
 * that differs, and silently gives up on I/O or permission errors. Callers can therefore call
 * Ensure on every backup run without checking first. Any change to the text makes the next call
 * rewrite every existing readme it reaches.
 */
using System.Text;

namespace Norvalix.Api.Maintenance;

/// <summary>«OXUYUN.txt» faylı - nüsxə qovluğunun sənədləri.</summary>
public static class BackupReadme
{
    /// <summary>
    /// Fixed name, so Ensure finds and replaces its own earlier copy instead of adding a second
    /// file.
    /// </summary>
    public const string FileName = "OXUYUN.txt";

    /// <summary>
    /// Joined with CRLF so Windows editors show the line breaks. The trailing empty element makes
    /// the file end with a line break. The text is built once per process, as a static readonly
    /// field.
    /// </summary>
    public static readonly string Text = string.Join("\r\n",
        "WolkPos — EHTİYAT NÜSXƏLƏR",
        "==========================",
        "Bu qovluqda WolkPos proqramının ehtiyat nüsxələri saxlanılır (wolkpos-İİİİAAGG-SSDDss.wolkbak).",
        "Nüsxələr şifrəlidir: onları yalnız WolkPos açır, bunun üçün nüsxə parolu lazımdır.",
        "Parolu unutsanız, nüsxəni yalnız WolkPos dəstəyinin icazəsi ilə açmaq olar.",
        "",
        "Necə bərpa edilir:",
        "  1. Yeni kompüterdə WolkPos-u quraşdırın.",
        "  2. İlk açılışda «Nüsxədən bərpa et» seçin: proqram bu qovluğu özü tapacaq",
        "     (tapmasa, «Qovluq seç» və ya «Fayl yüklə» ilə göstərin).",
        "  3. Nüsxə parolunu daxil edin və yeni nüsxə parolu təyin edin.",
        "  İşləyən proqramda: Ayarlar → Ehtiyat nüsxə → nüsxələr siyahısı → «Bərpa et».",
        "",
        "Faylları silməyin, adlarını dəyişməyin və açmağa çalışmayın. Köhnə nüsxələri proqram özü silir.",
        "",
        "",
        "WolkPos — РЕЗЕРВНЫЕ КОПИИ",
        "=========================",
        "В этой папке хранятся резервные копии программы WolkPos (wolkpos-ГГГГММДД-ЧЧММСС.wolkbak).",
        "Копии зашифрованы: их открывает только WolkPos, для этого нужен пароль резервных копий.",
        "Если вы забудете пароль, копию можно будет открыть только с разрешения поддержки WolkPos.",
        "",
        "Как восстановить данные:",
        "  1. Установите WolkPos на новый компьютер.",
        "  2. При первом запуске выберите «Восстановить из копии»: программа сама найдёт эту папку",
        "     (если не найдёт, укажите её кнопкой «Выбрать папку» или «Загрузить файл»).",
        "  3. Введите пароль резервных копий и задайте новый пароль.",
        "  В работающей программе: Настройки → Резервные копии → список копий → «Восстановить».",
        "",
        "Не удаляйте и не переименовывайте файлы и не пытайтесь их открыть. Старые копии программа удаляет сама.",
        "",
        "",
        "WolkPos — YEDEKLER",
        "==================",
        "Bu klasörde WolkPos programının yedekleri saklanır (wolkpos-YYYYAAGG-SSDDss.wolkbak).",
        "Yedekler şifrelidir: yalnızca WolkPos açabilir, bunun için yedek şifresi gerekir.",
        "Şifreyi unutursanız yedek yalnızca WolkPos destek ekibinin izniyle açılabilir.",
        "",
        "Nasıl geri yüklenir:",
        "  1. WolkPos'u yeni bilgisayara kurun.",
        "  2. İlk açılışta “Yedekten geri yükle”yi seçin: program bu klasörü kendisi bulur",
        "     (bulamazsa “Klasör seç” veya “Dosya yükle” ile gösterin).",
        "  3. Yedek şifresini girin ve yeni bir yedek şifresi belirleyin.",
        "  Çalışan programda: Ayarlar → Yedekleme → yedek listesi → “Geri yükle”.",
        "",
        "Dosyaları silmeyin, adlarını değiştirmeyin ve açmaya çalışmayın. Eski yedekleri program kendisi siler.",
        "",
        "",
        "WolkPos — BACKUPS",
        "=================",
        "This folder contains backups of the WolkPos program (wolkpos-YYYYMMDD-HHMMSS.wolkbak).",
        "The backups are encrypted: only WolkPos can open them, and the backup password is required.",
        "If you forget the password, a backup can only be opened with permission from WolkPos support.",
        "",
        "How to restore:",
        "  1. Install WolkPos on the new computer.",
        "  2. On first start choose “Restore from backup”: the program finds this folder by itself",
        "     (if not, point to it with “Choose folder” or “Upload file”).",
        "  3. Enter the backup password and set a new backup password.",
        "  In a running program: Settings → Backup → list of backups → “Restore”.",
        "",
        "Do not delete, rename or try to open the files. The program deletes old backups by itself.",
        "",
        "",
        "WolkPos — ZAXIRA NUSXALAR",
        "=========================",
        "Bu jildda WolkPos dasturining zaxira nusxalari saqlanadi (wolkpos-YYYYOOKK-SSDDss.wolkbak).",
        "Nusxalar shifrlangan: ularni faqat WolkPos ochadi, buning uchun zaxira nusxa paroli kerak.",
        "Parolni unutsangiz, nusxani faqat WolkPos qoʻllab-quvvatlash xizmatining ruxsati bilan ochish mumkin.",
        "",
        "Qanday tiklanadi:",
        "  1. Yangi kompyuterga WolkPosni oʻrnating.",
        "  2. Birinchi ishga tushirishda “Nusxadan tiklash”ni tanlang: dastur bu jildni oʻzi topadi",
        "     (topmasa, “Jildni tanlash” yoki “Faylni yuklash” orqali koʻrsating).",
        "  3. Zaxira nusxa parolini kiriting va yangi parol belgilang.",
        "  Ishlayotgan dasturda: Sozlamalar → Zaxira nusxa → nusxalar roʻyxati → “Tiklash”.",
        "",
        "Fayllarni oʻchirmang, nomini oʻzgartirmang va ochishga urinmang. Eski nusxalarni dastur oʻzi oʻchiradi.",
        "");

    /// <summary>fayl yoxdursa və ya UTF-8 BOM ilə məzmunu düz deyilsə yenisini yaz; yazıla bilməzsə susur.</summary>
    public static void Ensure(string directory)
    {
        // Only I/O and access errors are swallowed. A missing folder raises
        // DirectoryNotFoundException, an IOException, and is ignored; other exceptions, such as
        // from a null directory, still propagate to the caller.
        try
        {
            var path = Path.Combine(directory, FileName);
            // The BOM lets text editors detect UTF-8 for the Cyrillic and accented letters. It is
            // part of the bytes compared, so an otherwise equal file saved without a BOM is
            // rewritten.
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Text)).ToArray();
            // Whole-file byte comparison, so any edit, re-encoding or line-ending change by a user
            // counts as a mismatch and gets replaced.
            if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
            // Overwrites in place; a failure here is swallowed by the catch below.
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
