/*
 * Shows recent maintenance actions as day cards built in code, and produces a standalone HTML
 * report of the same history. LoadHistory and the static GenerateAndOpenReport each read
 * TimelineHistory.GetEntries, keep entries newer than a midnight cut-off, and pass each entry
 * through GetLocalizedTitle, which turns a stored English or Turkish title into the active
 * language. The constructor links a language change to a relabel and a full card rebuild. The
 * report path gathers counts, shares, a cleaned-size string and registry details, fills marker
 * tokens in an HTML template, writes it to the temp folder and asks the shell to open it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TuneUP.Services;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TuneUP.Pages;

public partial class TimelineSection : UserControl
{
    /// <summary>
    /// Resolves the hosting window on every access instead of caching it. When the application's
    /// main window is not a MainWindow, the cast yields null, and the back button handler below
    /// then does nothing.
    /// </summary>
    private MainWindow? Host => Application.Current.MainWindow as MainWindow;

    /// <summary>
    /// Wires the page to language switches. The first visible text on the four header TextBlocks
    /// comes from the XAML bindings to the LocalizationManager indexer, not from this constructor.
    /// </summary>
    public TimelineSection()
    {
        // Must run before the handler below is attached, because the handler uses the named
        // TextBlocks and TimelineCardsPanel that InitializeComponent creates from the markup.
        InitializeComponent();

        // The handler runs on every PropertyChanged raised by the shared LocalizationManager
        // instance and filters by property name. Nothing in this class detaches it, so it keeps
        // running for as long as the manager raises events, whether or not the page is on screen.
        LocalizationManager.Instance.PropertyChanged += (_, args) =>
        {
            // "Item[]" is the property name WPF uses for indexer change notifications, so this is
            // the signal that every [Key] lookup may now return different text. Notifications for
            // any other property name are ignored and leave the page unchanged.
            if (args.PropertyName == "Item[]")
            {
                // Assigning Text locally replaces the XAML binding on these four TextBlocks. After
                // the first language change, these assignments alone keep the labels current. A
                // new localized label added to the markup needs a matching line here to keep
                // updating after that point.
                BackButtonText.Text = LocalizationManager.Instance["Timeline_BackButton"];
                InfographicButtonText.Text = LocalizationManager.Instance["Timeline_Infographic_Button"];
                PageTitleText.Text = LocalizationManager.Instance["Timeline_Title"];
                PageSubtitleText.Text = LocalizationManager.Instance["Timeline_Subtitle"];
                // Rebuilds all day cards, because their headers, relative times and entry titles
                // are resolved to plain strings when the cards are built and do not follow later
                // language changes on their own.
                LoadHistory();
            }
        };
    }

    /// <summary>
    /// The report button always asks for the same fixed window.
    /// </summary>
    private void InfographicButton_Click(object sender, RoutedEventArgs e)
    {
        // 30 matches the window that LoadHistory applies to the cards, so the report and the page
        // show the same set of entries. The two numbers are separate literals, so changing one
        // does not change the other.
        GenerateAndOpenReport(30);
    }

    /// <summary>
    /// Builds the report in one pass. It filters entries by the window, counts action types and
    /// derives their shares, formats the cleaned size, picks labels by language, reads the OS name,
    /// renders the log as markup, fills the template, writes the file and opens it. It is static
    /// and reads no instance state, so it can run without a page. The days value sets the cut-off
    /// and appears in the titles; with zero, only today's entries are kept.
    /// </summary>
    public static void GenerateAndOpenReport(int days)
    {
        // Every step sits inside this block, including history access, file writing and the shell
        // launch. Any exception that escapes the inner registry handlers ends in the error box at
        // the bottom, and then no file is opened.
        try
        {
            // Filter entries for the selected duration
            List<TimelineEntry> allEntries = TimelineHistory.GetEntries();
            // The cut-off is midnight of the day that lies days back, not a rolling span ending
            // now. With days = 30 and today being the 31st of a month, the limit is midnight of
            // the 1st, so entries from the 1st through the 31st are kept: thirty-one calendar
            // days.
            DateTime limitDate = DateTime.Today.AddDays(-days);
            // A null history is treated as empty. That routes the log section to the empty-state
            // markup and sets every count and share to zero. The filter keeps entries in the order
            // GetEntries returns them, which is also the order of the log below.
            List<TimelineEntry> entries = allEntries != null
                ? allEntries.Where(entry => entry.Timestamp >= limitDate).ToList()
                : new List<TimelineEntry>();

            // 1. Calculate Activity Stats
            int totalCount = entries.Count;
            // Matching ignores case, so "clean" and "CLEAN" both count here. Entries with any
            // other ActionType, or with a null one, still add to totalCount but to none of the
            // four counts. As a result the four shares can sum to less than 100.
            int cleanCount = entries.Count(entry => string.Equals(entry.ActionType, "Clean", StringComparison.OrdinalIgnoreCase));
            int optimizeCount = entries.Count(entry => string.Equals(entry.ActionType, "Optimize", StringComparison.OrdinalIgnoreCase));
            int updateCount = entries.Count(entry => string.Equals(entry.ActionType, "Update", StringComparison.OrdinalIgnoreCase));
            int scanCount = entries.Count(entry => string.Equals(entry.ActionType, "Scan", StringComparison.OrdinalIgnoreCase));

            // Percentage calculations
            int cleanPct = totalCount > 0 ? (int)Math.Round(cleanCount * 100.0 / totalCount) : 0;
            // Shares are whole percents, rounded with Math.Round's default midpoint-to-even rule.
            // With 8 entries, 1 clean entry gives 12.5, which rounds to 12, and 3 optimize entries
            // give 37.5, which rounds to 38. Each share rounds on its own, so three types with one
            // entry each show 33% apiece, 99% in all. The totalCount > 0 guard keeps an empty
            // window from dividing by zero.
            int optimizePct = totalCount > 0 ? (int)Math.Round(optimizeCount * 100.0 / totalCount) : 0;
            // Each count is at most totalCount, so every share stays between 0 and 100. That
            // matters because the value is also written into the template as a CSS width
            // percentage for its bar.
            int updatePct = totalCount > 0 ? (int)Math.Round(updateCount * 100.0 / totalCount) : 0;
            int scanPct = totalCount > 0 ? (int)Math.Round(scanCount * 100.0 / totalCount) : 0;

            // 2. Format Cleanup Size (Bytes to human readable)
            long bytesCleaned = CleanupStats.GetTotalCleanedBytes();
            // Every branch below assigns this string, so the starting text never reaches the
            // report. The byte total comes from CleanupStats without the days window, so this code
            // does not limit the size card to the report period.
            string cleanedSizeStr = "0 B";
            // Copies the total into a double so the divisions below keep their fractions. The
            // bytes branch formats the original long instead.
            double bytes = bytesCleaned;
            // Units step by 1024 and are checked from the largest down, so the first threshold
            // reached wins. For 1,610,612,736 bytes the GB test passes and the value prints as
            // "1.5 GB". For 1,536 bytes only the KB test passes and it prints as "1.5 KB".
            if (bytes >= 1024.0 * 1024.0 * 1024.0)
            {
                // "0.##" keeps at most two decimals and drops trailing zeros, and the invariant
                // culture forces a dot as the separator whatever the report language. Exactly
                // 1,073,741,824 bytes prints "1 GB", while 1,342,177,280 bytes prints "1.25 GB".
                cleanedSizeStr = string.Format(CultureInfo.InvariantCulture, "{0:0.##} GB", bytes / 1024.0 / 1024.0 / 1024.0);
            }
            else if (bytes >= 1024.0 * 1024.0)
            {
                // For example, 5,767,168 bytes divides down to 5.5 and prints as "5.5 MB".
                cleanedSizeStr = string.Format(CultureInfo.InvariantCulture, "{0:0.##} MB", bytes / 1024.0 / 1024.0);
            }
            else if (bytes >= 1024.0)
            {
                // Values from 1,024 up to 1,048,575 bytes land here. The top of that range
                // computes to about 1023.999 KB, and the two-decimal format rounds it to "1024
                // KB", not "1 MB".
                cleanedSizeStr = string.Format(CultureInfo.InvariantCulture, "{0:0.##} KB", bytes / 1024.0);
            }
            else
            {
                // Totals below 1,024 print as a raw integer with a B suffix, zero and negative
                // totals included. For example, 512 becomes "512 B" and 0 becomes "0 B".
                cleanedSizeStr = bytesCleaned.ToString() + " B";
            }

            // 3. Fetch OS Info
            string currentLang = LanguageService.CurrentCultureCode ?? "en";
            // Only the part before the first hyphen decides the language, so "pt-BR" and "pt-PT"
            // both map to "pt", and the base is lowered so case in the code does not matter. An
            // empty culture code gives an empty base, which falls to the English arm of every
            // switch below.
            string langBase = currentLang.Split('-')[0].ToLowerInvariant();
            // Used only by the empty-state text further down, which has Turkish and English
            // wording only.
            bool isTurkish = langBase == "tr";
            // Every label switch below keys on the same langBase and has the same twelve arms. A
            // code without an arm, such as one of the extra languages GetLocalizedTitle knows,
            // gets English for the whole report. The title fills two places in the template: the
            // document title and the subtitle under the header logo.
            string reportTitle = langBase switch {
                "tr" => $"TuneUP | {days} Günlük Performans ve Aktivite Raporu",
                "de" => $"TuneUP | {days}-Tage Leistungs- & Aktivitätsbericht",
                "fr" => $"TuneUP | Rapport d'activité et de performance sur {days} jours",
                "es" => $"TuneUP | Informe de rendimiento y actividad de {days} días",
                "it" => $"TuneUP | Rapporto sulle prestazioni e sull'attività di {days} giorni",
                "nl" => $"TuneUP | {days} Dagen Prestatie- & Activiteitsrapport",
                "pt" => $"TuneUP | Relatório de Atividade e Desempenho de {days} Dias",
                "pl" => $"TuneUP | {days}-dniowy raport wydajności i aktywności",
                "ru" => $"TuneUP | Отчет о производительности и активности за {days} дн.",
                "uk" => $"TuneUP | Звіт про продуктивність та активність за {days} дн.",
                "az" => $"TuneUP | {days} Günlük Performans və Fəaliyyət Hesabatı",
                _ => $"TuneUP | {days}-Day Performance & Activity Report"
            };
            // Heading of the system box at the right of the header. The four rows under it take
            // the labels chosen next.
            string sysDetailsHeader = langBase switch {
                "tr" => "SİSTEM BİLGİLERİ",
                "de" => "SYSTEMDETAILS",
                "fr" => "DÉTAILS DU SYSTÈME",
                "es" => "DETALLES DEL SISTEMA",
                "it" => "DETTAGLI DEL SISTEMA",
                "nl" => "SYSTEEMDETAILS",
                "pt" => "DETALHES DO SISTEMA",
                "pl" => "SZCZEGÓŁY SYSTEMU",
                "ru" => "СВЕДЕНИЯ О СИСТЕМЕ",
                "uk" => "ВІДОМОСТІ ПРО СИСТЕМУ",
                "az" => "SİSTEM MƏLUMATLARI",
                _ => "SYSTEM DETAILS"
            };
            // The template adds a colon after each row label, so none of the label texts here
            // carry one.
            string pcNameLabel = langBase switch {
                "tr" => "Bilgisayar Adı",
                "de" => "PC-Name",
                "fr" => "Nom du PC",
                "es" => "Nombre de PC",
                "it" => "Nome PC",
                "nl" => "PC-naam",
                "pt" => "Nome do PC",
                "pl" => "Nazwa komputera",
                "ru" => "Имя ПК",
                "uk" => "Ім'я ПК",
                "az" => "Kompüter Adı",
                _ => "PC Name"
            };
            // Label for the OS row. Its value is resolved from the registry further down, with the
            // Environment version string as the last resort.
            string osLabel = langBase switch {
                "tr" => "İşletim Sistemi",
                "de" => "Betriebssystem",
                "fr" => "Système d'exploitation",
                "es" => "Sistema operativo",
                "it" => "Sistema operativo",
                "nl" => "Besturingssysteem",
                "pt" => "Sistema operacional",
                "pl" => "System operacyjny",
                "ru" => "Операционная система",
                "uk" => "Операційна система",
                "az" => "Əməliyyat Sistemi",
                _ => "Operating System"
            };
            // Label for the user row. Its value is Environment.UserName, the account name the
            // process runs under.
            string userLabel = langBase switch {
                "tr" => "Kullanıcı",
                "de" => "Aktiver Benutzer",
                "fr" => "Utilisateur actif",
                "es" => "Usuario activo",
                "it" => "Utente attivo",
                "nl" => "Actieve gebruiker",
                "pt" => "Usuário ativo",
                "pl" => "Aktywny użytkownik",
                "ru" => "Активный пользователь",
                "uk" => "Активний користувач",
                "az" => "İstifadəçi",
                _ => "Active User"
            };
            // Label for the date row. Its value uses a fixed day.month.year hour:minute layout,
            // whatever language is chosen here.
            string dateLabel = langBase switch {
                "tr" => "Oluşturulma Tarihi",
                "de" => "Erstellungsdatum",
                "fr" => "Date de génération",
                "es" => "Fecha de generación",
                "it" => "Data di generazione",
                "nl" => "Generatiedatum",
                "pt" => "Data de geração",
                "pl" => "Data wygenerowania",
                "ru" => "Дата создания",
                "uk" => "Дата створення",
                "az" => "Yaradılma Tarixi",
                _ => "Generation Date"
            };
            // The window length is embedded in the heading, so a report built with days = 7 names
            // seven days in every language, just as the title does.
            string statsHeader = langBase switch {
                "tr" => $"{days} GÜNLÜK AKTİVİTE ÖZETİ",
                "de" => $"{days}-TAGE AKTIVITÄTSÜBERSICHT",
                "fr" => $"RÉSUMÉ D'ACTIVITÉ SUR {days} JOURS",
                "es" => $"RESUMEN DE ACTIVIDAD DE {days} DÍAS",
                "it" => $"RIEPILOGO DELL'ATTIVITÀ DI {days} GIORNI",
                "nl" => $"{days} DAGEN ACTIVITEITSOVERZICHT",
                "pt" => $"RESUMO DE ATIVIDADE DE {days} DIAS",
                "pl" => $"PODSUMOWANIE {days}-DNIOWEJ AKTYWNOŚCI",
                "ru" => $"СВОДКА АКТИВНОСТИ ЗА {days} ДН.",
                "uk" => $"ЗВІД АКТИВНОСТІ ЗА {days} ДН.",
                "az" => $"{days} GÜNLÜK FƏALİYYƏT XÜLASƏSİ",
                _ => $"{days}-DAY ACTIVITY SUMMARY"
            };
            // Fills two places in the template: the label under the size card, where the clean
            // count follows in parentheses, and the name beside the first share bar. The size
            // card's big number is the formatted byte total, not a count.
            string cleanLabel = langBase switch {
                "tr" => "Temizlik",
                "de" => "Bereinigung",
                "fr" => "Nettoyage",
                "es" => "Limpieza",
                "it" => "Pulizia",
                "nl" => "Schoonmaken",
                "pt" => "Limpeza",
                "pl" => "Czyszczenie",
                "ru" => "Очистка",
                "uk" => "Очищення",
                "az" => "Təmizlik",
                _ => "Clean"
            };
            // The optimize, update and scan labels each fill two places: under their count card
            // and beside their share bar.
            string optimizeLabel = langBase switch {
                "tr" => "Optimizasyon",
                "de" => "Optimierung",
                "fr" => "Optimisation",
                "es" => "Optimización",
                "it" => "Ottimizzazione",
                "nl" => "Optimalisatie",
                "pt" => "Otimização",
                "pl" => "Optymalizacja",
                "ru" => "Оптимизация",
                "uk" => "Оптимізація",
                "az" => "Optimallaşdırma",
                _ => "Optimize"
            };
            // Same twelve arms as the other labels. Some languages use the English word here on
            // purpose, because their arm returns it as written.
            string updateLabel = langBase switch {
                "tr" => "Güncelleme",
                "de" => "Aktualisierung",
                "fr" => "Mise à jour",
                "es" => "Actualización",
                "it" => "Aggiornamento",
                "nl" => "Update",
                "pt" => "Atualização",
                "pl" => "Aktualizacja",
                "ru" => "Обновление",
                "uk" => "Оновлення",
                "az" => "Yeniləmə",
                _ => "Update"
            };
            string scanLabel = langBase switch {
                "tr" => "Tarama",
                "de" => "Scannen",
                "fr" => "Analyse",
                "es" => "Análisis",
                "it" => "Scansione",
                "nl" => "Scan",
                "pt" => "Verificação",
                "pl" => "Skanowanie",
                "ru" => "Сканирование",
                "uk" => "Сканування",
                "az" => "Skanlama",
                _ => "Scan"
            };
            // Text of the floating button, whose click calls window.print(). The print stylesheet
            // hides that button, so it never shows on paper or in a file saved from the print
            // dialog.
            string printBtnText = langBase switch {
                "tr" => "PDF Olarak Kaydet / Raporu Yazdır",
                "de" => "Als PDF speichern / Bericht drucken",
                "fr" => "Enregistrer en PDF / Imprimer le rapport",
                "es" => "Guardar como PDF / Imprimir informe",
                "it" => "Salva come PDF / Stampa rapporto",
                "nl" => "Opslaan als PDF / Rapport afdrukken",
                "pt" => "Salvar como PDF / Imprimir Relatório",
                "pl" => "Zapisz jako PDF / Drukuj raport",
                "ru" => "Сохранить как PDF / Печать отчета",
                "uk" => "Зберегти як PDF / Друк звіту",
                "az" => "PDF olaraq saxla / Hesabatı çap et",
                _ => "Save as PDF / Print Report"
            };
            // Heading above the per-entry log, which lists entries in the order the history
            // returned them, with no regrouping by day.
            string logHeader = langBase switch {
                "tr" => "DETAYLI İŞLEM TARİHÇESİ",
                "de" => "DETAILLIERTER VERLAUF",
                "fr" => "HISTORIQUE DÉTAILLÉ DES OPÉRATIONS",
                "es" => "HISTORIAL DETALLADO DE OPERACIONES",
                "it" => "CRONOLOGIA DETTAGLIATA DELLE OPERAZIONI",
                "nl" => "GEDETAILLEERDE BEWERKINGSHISTORIE",
                "pt" => "HISTÓRICO DETALHADO DE OPERAÇÕES",
                "pl" => "SZCZEGÓŁOWA HISTORIA OPERACJI",
                "ru" => "ПОДРОБНАЯ ИСТОРИЯ ОПЕРАЦИЙ",
                "uk" => "ДЕТАЛЬНА ІСТОРІЯ ОПЕРАЦІЙ",
                "az" => "ƏTRAFLI ƏMƏLİYYAT TARİXÇƏSİ",
                _ => "DETAILED LOG HISTORY"
            };

            // The machine and user names are read from the running process's environment and
            // inserted into the report as they are.
            string pcName = Environment.MachineName;
            string userName = Environment.UserName;
            // DateTime.Now is local time. The invariant culture and fixed pattern give two-digit
            // day and month, a four-digit year and 24-hour time in every language.
            string generationDate = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            // Shown if the registry reads below find no key. Only the last catch replaces it with
            // the runtime's version string.
            string osVersion = "Windows";
            // Three tiers: the 64-bit registry view first, then the default view when that throws,
            // then Environment.OSVersion when both throw. A missing key does not throw; it leaves
            // "Windows" in place instead of moving on to the next tier.
            try
            {
                // Opens the 64-bit view of the hive whatever the bitness of the process. Both keys
                // are disposed when the block ends. If OpenSubKey returns null, the check below
                // skips every read.
                using (RegistryKey? baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey? ntKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (ntKey != null)
                    {
                        // ProductName supplies the base text. A missing value keeps the plain
                        // fallback, and the build and release steps below still run on it.
                        osVersion = ntKey.GetValue("ProductName")?.ToString() ?? "Windows";
                        // CurrentBuild is tried first and CurrentBuildNumber only when
                        // CurrentBuild is absent. Both values are read as strings, so the number
                        // is parsed next.
                        string? build = ntKey.GetValue("CurrentBuild")?.ToString() ?? ntKey.GetValue("CurrentBuildNumber")?.ToString();
                        
                        // A missing or non-numeric build leaves the product name unchanged.
                        if (int.TryParse(build, out int buildNum))
                        {
                            // The name is rewritten only when both tests hold: a build of 22000 or
                            // more, and a product name containing "Windows 10". A name "Windows 10
                            // Pro" with build 22500 becomes "Windows 11 Pro"; with build 19000 it
                            // stays as read.
                            if (buildNum >= 22000 && osVersion.Contains("Windows 10"))
                            {
                                osVersion = osVersion.Replace("Windows 10", "Windows 11");
                            }
                        }
                        
                        // DisplayVersion is optional. When present, its value is appended in
                        // parentheses after the product name, for example "Windows 11 Pro (X)"
                        // where X is the stored value.
                        object? release = ntKey.GetValue("DisplayVersion");
                        if (release != null)
                        {
                            osVersion += $" ({release})";
                        }
                    }
                }
            }
            catch
            {
                // Reached only when the 64-bit attempt throws. It repeats the same reads and the
                // same rename through the default registry view, so the two blocks have to be
                // edited together.
                try
                {
                    using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (key != null)
                        {
                            osVersion = key.GetValue("ProductName")?.ToString() ?? "Windows";
                            string? build = key.GetValue("CurrentBuild")?.ToString() ?? key.GetValue("CurrentBuildNumber")?.ToString();
                            
                            if (int.TryParse(build, out int buildNum))
                            {
                                if (buildNum >= 22000 && osVersion.Contains("Windows 10"))
                                {
                                    osVersion = osVersion.Replace("Windows 10", "Windows 11");
                                }
                            }
                            
                            object? release = key.GetValue("DisplayVersion");
                            if (release != null)
                            {
                                osVersion += $" ({release})";
                            }
                        }
                    }
                }
                catch
                {
                    // Reached only when both registry attempts throw. The text becomes the
                    // runtime's OS version string.
                    osVersion = Environment.OSVersion.VersionString;
                    // A build of 22000 or more replaces that string with fixed text, so the
                    // edition named here comes from the literal and is not read from the system.
                    if (Environment.OSVersion.Version.Build >= 22000)
                    {
                        osVersion = "Windows 11 Pro";
                    }
                }
            }

            // 4. Build Log Items
            string timelineContent = "";
            // An empty window renders a message block in place of the log. The cards, shares and
            // bars still render, all at zero.
            if (totalCount == 0)
            {
                // Only Turkish has its own empty-state wording. Every other language sees English
                // here, including those with labels above.
                string noActivityTitle = isTurkish ? $"Son {days} gün içinde işlem kaydı bulunamadı" : $"No activity logged in the last {days} days";
                string noActivityMessage = isTurkish ? "Sisteminizi optimize etmek için TuneUP araçlarını kullanın." : "Try running scans or cleanups to populate your timeline.";
                
                timelineContent = $@"
                    <div class='empty-state'>
                        <h3>{noActivityTitle}</h3>
                        <p>{noActivityMessage}</p>
                    </div>";
            }
            else
            {
                // The log is built by repeated string concatenation inside one wrapper div. The
                // wrapper's CSS draws the vertical line, and each item's own CSS places its dot on
                // that line.
                timelineContent = "<div class='timeline-flow'>";
                foreach (TimelineEntry entry in entries)
                {
                    string typeClass = entry.ActionType?.ToLower() ?? "other";
                    // Uses the same translation as the page cards, so the report and the page show
                    // identical titles for a given language.
                    string title = GetLocalizedTitle(entry);
                    // Each line gets a full date and time, because this log is one flat list, not
                    // grouped by day like the page cards.
                    string timeStr = entry.Timestamp.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                    
                    // The item's class list, "timeline-item" plus the type class, is what the dot
                    // colour rules in the stylesheet match on.
                    timelineContent += $@"
                        <div class='timeline-item {typeClass}'>
                            <div class='timeline-dot'></div>
                            <div class='timeline-time'>{timeStr}</div>
                            <div class='timeline-desc'>{title}</div>
                        </div>";
                }
                // Closes the wrapper opened above; without it, the markup that follows would nest
                // inside the log.
                timelineContent += "</div>";
            }

            // The year fills the footer. The template after this line is one verbatim string with
            // doubled quotes. Every __NAME__ marker in it is filled by the Replace chain, and a
            // marker used more than once, such as the title or the total count, is filled at each
            // place. Values are inserted in chain order, so text inserted early, like a machine
            // name, is scanned by every later Replace.
            int currentYear = DateTime.Now.Year;

            // 5. Craft Full HTML String (dark theme with print styles)
            string html = @"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <title>__TITLE__</title>
    <link href=""https://fonts.googleapis.com/css2?family=Outfit:wght@300;400;600;700&family=Manrope:wght@400;600;700&display=swap"" rel=""stylesheet"">
    <style>
        :root {
            --bg-color: #0d0d11;
            --card-bg: #15151a;
            --accent: #00EAD3;
            --accent-glow: rgba(0, 234, 211, 0.15);
            --border-color: rgba(255, 255, 255, 0.05);
            --text-primary: #ffffff;
            --text-secondary: #8c8c9a;
            --text-muted: #4e4e5a;
            --clean-color: #00EAD3;
            --optimize-color: #a855f7;
            --update-color: #3b82f6;
            --scan-color: #eab308;
            --other-color: #ef4444;
        }
        
        * {
            box-sizing: border-box;
            margin: 0;
            padding: 0;
        }
        
        body {
            background-color: var(--bg-color);
            color: var(--text-primary);
            font-family: 'Manrope', sans-serif;
            padding: 40px;
            display: flex;
            justify-content: center;
            align-items: flex-start;
            min-height: 100vh;
        }
        
        .container {
            width: 100%;
            max-width: 850px;
            background: linear-gradient(135deg, #121217 0%, #0d0d11 100%);
            border: 1px solid var(--border-color);
            border-radius: 24px;
            padding: 48px;
            box-shadow: 0 20px 40px rgba(0, 0, 0, 0.5);
            position: relative;
            overflow: hidden;
        }
        
        .container::before {
            content: '';
            position: absolute;
            top: -150px;
            right: -150px;
            width: 300px;
            height: 300px;
            background: radial-gradient(circle, var(--accent-glow) 0%, transparent 70%);
            border-radius: 50%;
            pointer-events: none;
            z-index: 1;
        }
        
        header {
            position: relative;
            z-index: 2;
            display: flex;
            justify-content: space-between;
            align-items: flex-start;
            border-bottom: 1px solid var(--border-color);
            padding-bottom: 32px;
            margin-bottom: 32px;
        }
        
        .logo-area h1 {
            font-family: 'Outfit', sans-serif;
            font-size: 32px;
            font-weight: 700;
            letter-spacing: -0.5px;
            background: linear-gradient(to right, #ffffff, var(--accent));
            -webkit-background-clip: text;
            -webkit-text-fill-color: transparent;
            margin-bottom: 6px;
        }
        
        .logo-area p {
            color: var(--text-secondary);
            font-size: 14px;
            font-weight: 500;
        }
        
        .sys-details {
            background: rgba(255, 255, 255, 0.02);
            border: 1px solid var(--border-color);
            border-radius: 16px;
            padding: 16px 20px;
            font-size: 12px;
            color: var(--text-secondary);
            min-width: 280px;
        }
        
        .sys-details-title {
            font-family: 'Outfit', sans-serif;
            color: var(--accent);
            font-weight: 700;
            letter-spacing: 1px;
            margin-bottom: 10px;
            font-size: 11px;
        }
        
        .sys-row {
            display: flex;
            justify-content: space-between;
            margin-bottom: 6px;
        }
        
        .sys-row:last-child {
            margin-bottom: 0;
        }
        
        .sys-value {
            color: var(--text-primary);
            font-weight: 600;
            text-align: right;
            padding-left: 12px;
        }
        
        .section-title {
            font-family: 'Outfit', sans-serif;
            font-size: 16px;
            font-weight: 700;
            letter-spacing: 1px;
            color: var(--text-primary);
            margin-bottom: 20px;
            display: flex;
            align-items: center;
            gap: 8px;
        }
        
        .section-title::after {
            content: '';
            flex: 1;
            height: 1px;
            background: var(--border-color);
        }
        
        .stats-grid {
            display: grid;
            grid-template-columns: repeat(4, 1fr);
            gap: 16px;
            margin-bottom: 36px;
        }
        
        .stat-card {
            background: var(--card-bg);
            border: 1px solid var(--border-color);
            border-radius: 16px;
            padding: 20px;
            text-align: center;
            position: relative;
            transition: transform 0.2s ease, border-color 0.2s ease;
        }
        
        .stat-card:hover {
            transform: translateY(-2px);
            border-color: rgba(255, 255, 255, 0.1);
        }
        
        .stat-num {
            font-family: 'Outfit', sans-serif;
            font-size: 28px;
            font-weight: 700;
            margin-bottom: 4px;
            white-space: nowrap;
            overflow: hidden;
            text-overflow: ellipsis;
        }
        
        .stat-label {
            font-size: 11px;
            color: var(--text-secondary);
            font-weight: 600;
            text-transform: uppercase;
            letter-spacing: 0.5px;
        }
        
        .stat-card.clean .stat-num { color: var(--accent); }
        .stat-card.optimize .stat-num { color: var(--optimize-color); }
        .stat-card.update .stat-num { color: var(--update-color); }
        .stat-card.scan .stat-num { color: var(--scan-color); }
        
        .visualizer-section {
            display: grid;
            grid-template-columns: 1fr;
            gap: 24px;
            margin-bottom: 36px;
        }
        
        .viz-box {
            background: var(--card-bg);
            border: 1px solid var(--border-color);
            border-radius: 20px;
            padding: 24px;
        }
        
        .progress-bar-container {
            margin-bottom: 16px;
        }
        
        .progress-bar-container:last-child {
            margin-bottom: 0;
        }
        
        .pb-header {
            display: flex;
            justify-content: space-between;
            font-size: 13px;
            font-weight: 600;
            margin-bottom: 8px;
        }
        
        .pb-track {
            height: 8px;
            background: rgba(255, 255, 255, 0.05);
            border-radius: 4px;
            overflow: hidden;
        }
        
        .pb-fill {
            height: 100%;
            border-radius: 4px;
            transition: width 1s cubic-bezier(0.4, 0, 0.2, 1);
        }
        
        .timeline-section {
            margin-top: 36px;
        }
        
        .timeline-flow {
            position: relative;
            padding-left: 28px;
            margin-top: 20px;
        }
        
        .timeline-flow::before {
            content: '';
            position: absolute;
            left: 7px;
            top: 6px;
            bottom: 6px;
            width: 2px;
            background: var(--border-color);
        }
        
        .timeline-item {
            position: relative;
            margin-bottom: 24px;
            font-size: 13px;
        }
        
        .timeline-item:last-child {
            margin-bottom: 0;
        }
        
        .timeline-dot {
            position: absolute;
            left: -28px;
            top: 4px;
            width: 16px;
            height: 16px;
            border-radius: 50%;
            background: var(--bg-color);
            border: 3px solid var(--accent);
            z-index: 2;
        }
        
        .timeline-item.clean .timeline-dot { border-color: var(--accent); }
        .timeline-item.optimize .timeline-dot { border-color: var(--optimize-color); }
        .timeline-item.update .timeline-dot { border-color: var(--update-color); }
        .timeline-item.scan .timeline-dot { border-color: var(--scan-color); }
        .timeline-item.other .timeline-dot { border-color: var(--other-color); }
        
        .timeline-time {
            color: var(--text-secondary);
            font-size: 11px;
            font-weight: 600;
            margin-bottom: 4px;
        }
        
        .timeline-desc {
            color: #e2e2e9;
            font-weight: 500;
            line-height: 1.5;
        }
        
        .print-btn {
            position: fixed;
            bottom: 30px;
            right: 30px;
            background: var(--accent);
            color: #000000;
            border: none;
            border-radius: 50px;
            padding: 14px 28px;
            font-family: 'Outfit', sans-serif;
            font-size: 14px;
            font-weight: 700;
            cursor: pointer;
            box-shadow: 0 10px 20px rgba(0, 234, 211, 0.3);
            display: flex;
            align-items: center;
            gap: 10px;
            transition: transform 0.2s, box-shadow 0.2s;
            z-index: 100;
        }
        
        .print-btn:hover {
            transform: translateY(-2px);
            box-shadow: 0 14px 24px rgba(0, 234, 211, 0.45);
        }
        
        .print-btn:active {
            transform: translateY(0);
        }
        
        .empty-state {
            text-align: center;
            padding: 40px 20px;
            color: var(--text-secondary);
        }
        
        .empty-state h3 {
            color: var(--text-primary);
            margin-bottom: 8px;
            font-family: 'Outfit', sans-serif;
        }
        
        footer {
            margin-top: 48px;
            text-align: center;
            font-size: 12px;
            color: var(--text-muted);
            border-top: 1px solid var(--border-color);
            padding-top: 24px;
        }
        
        @media print {
            body {
                background: #ffffff !important;
                color: #000000 !important;
                padding: 0 !important;
            }
            .container {
                background: #ffffff !important;
                box-shadow: none !important;
                border: none !important;
                padding: 0 !important;
                max-width: 100% !important;
            }
            .stat-card {
                background: #f4f4f6 !important;
                border: 1px solid #e2e2e9 !important;
            }
            .stat-card.clean .stat-num { color: #0f766e !important; }
            .stat-card.optimize .stat-num { color: #6b21a8 !important; }
            .stat-card.update .stat-num { color: #1e3a8a !important; }
            .stat-card.scan .stat-num { color: #854d0e !important; }
            
            .viz-box {
                background: #f4f4f6 !important;
                border: 1px solid #e2e2e9 !important;
            }
            .pb-track {
                background: #e2e2e9 !important;
            }
            .print-btn {
                display: none !important;
            }
            .logo-area h1 {
                background: none !important;
                -webkit-text-fill-color: initial !important;
                color: #000000 !important;
            }
            .sys-details {
                background: #f4f4f6 !important;
                border: 1px solid #e2e2e9 !important;
            }
            .sys-value {
                color: #000000 !important;
            }
            .timeline-desc {
                color: #333333 !important;
            }
            .timeline-flow::before {
                background: #e2e2e9 !important;
            }
        }
    </style>
</head>
<body>
    <div class=""container"">
        <header>
            <div class=""logo-area"">
                <h1>TuneUP</h1>
                <p>__TITLE__</p>
            </div>
            <div class=""sys-details"">
                <div class=""sys-details-title"">__SYSTEM_DETAILS_HEADER__</div>
                <div class=""sys-row"">
                    <span>__PC_NAME_LABEL__:</span>
                    <span class=""sys-value"">__PC_NAME__</span>
                </div>
                <div class=""sys-row"">
                    <span>__OS_LABEL__:</span>
                    <span class=""sys-value"">__OS_VERSION__</span>
                </div>
                <div class=""sys-row"">
                    <span>__USER_LABEL__:</span>
                    <span class=""sys-value"">__USER_NAME__</span>
                </div>
                <div class=""sys-row"">
                    <span>__DATE_LABEL__:</span>
                    <span class=""sys-value"">__GENERATION_DATE__</span>
                </div>
            </div>
        </header>
        
        <div class=""section-title"">__STATS_HEADER__</div>
        
        <div class=""stats-grid"">
            <div class=""stat-card clean"">
                <div class=""stat-num"">__CLEAN_SIZE__</div>
                <div class=""stat-label"">__CLEAN_LABEL__ (__CLEAN_COUNT__)</div>
            </div>
            <div class=""stat-card optimize"">
                <div class=""stat-num"">__OPTIMIZE_COUNT__</div>
                <div class=""stat-label"">__OPTIMIZE_LABEL__</div>
            </div>
            <div class=""stat-card update"">
                <div class=""stat-num"">__UPDATE_COUNT__</div>
                <div class=""stat-label"">__UPDATE_LABEL__</div>
            </div>
            <div class=""stat-card scan"">
                <div class=""stat-num"">__SCAN_COUNT__</div>
                <div class=""stat-label"">__SCAN_LABEL__</div>
            </div>
        </div>
        
        <div class=""visualizer-section"">
            <div class=""viz-box"">
                <!-- Clean progress bar -->
                <div class=""progress-bar-container"">
                    <div class=""pb-header"">
                        <span>🧹 __CLEAN_LABEL__</span>
                        <span>__CLEAN_PCT__% (__CLEAN_COUNT__/__TOTAL_COUNT__)</span>
                    </div>
                    <div class=""pb-track"">
                        <div class=""pb-fill"" style=""width: __CLEAN_PCT__%; background: var(--accent);""></div>
                    </div>
                </div>
                
                <!-- Optimize progress bar -->
                <div class=""progress-bar-container"">
                    <div class=""pb-header"">
                        <span>🚀 __OPTIMIZE_LABEL__</span>
                        <span>__OPTIMIZE_PCT__% (__OPTIMIZE_COUNT__/__TOTAL_COUNT__)</span>
                    </div>
                    <div class=""pb-track"">
                        <div class=""pb-fill"" style=""width: __OPTIMIZE_PCT__%; background: var(--optimize-color);""></div>
                    </div>
                </div>
                
                <!-- Update progress bar -->
                <div class=""progress-bar-container"">
                    <div class=""pb-header"">
                        <span>🔄 __UPDATE_LABEL__</span>
                        <span>__UPDATE_PCT__% (__UPDATE_COUNT__/__TOTAL_COUNT__)</span>
                    </div>
                    <div class=""pb-track"">
                        <div class=""pb-fill"" style=""width: __UPDATE_PCT__%; background: var(--update-color);""></div>
                    </div>
                </div>
                
                <!-- Scan progress bar -->
                <div class=""progress-bar-container"">
                    <div class=""pb-header"">
                        <span>🔍 __SCAN_LABEL__</span>
                        <span>__SCAN_PCT__% (__SCAN_COUNT__/__TOTAL_COUNT__)</span>
                    </div>
                    <div class=""pb-track"">
                        <div class=""pb-fill"" style=""width: __SCAN_PCT__%; background: var(--scan-color);""></div>
                    </div>
                </div>
            </div>
        </div>
        
        <div class=""section-title"">__TIMELINE_HEADER__</div>
        
        <div class=""timeline-section"">
            __TIMELINE_CONTENT__
        </div>
        
        <footer>
            <p>TuneUP &copy; __CURRENT_YEAR__</p>
        </footer>
    </div>
    
    <button class=""print-btn"" onclick=""window.print()"">
        <svg width=""16"" height=""16"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2.5"" stroke-linecap=""round"" stroke-linejoin=""round"">
            <polyline points=""6 9 6 2 18 2 18 9""></polyline>
            <path d=""M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2""></path>
            <rect x=""6"" y=""14"" width=""12"" height=""8""></rect>
        </svg>
        &nbsp;&nbsp;__PRINT_BTN_TEXT__
    </button>
</body>
</html>";

            // Perform replacements
            html = html.Replace("__TITLE__", reportTitle)
                       .Replace("__SYSTEM_DETAILS_HEADER__", sysDetailsHeader)
                       .Replace("__PC_NAME_LABEL__", pcNameLabel)
                       .Replace("__PC_NAME__", pcName)
                       .Replace("__OS_LABEL__", osLabel)
                       .Replace("__OS_VERSION__", osVersion)
                       .Replace("__USER_LABEL__", userLabel)
                       .Replace("__USER_NAME__", userName)
                       .Replace("__DATE_LABEL__", dateLabel)
                       .Replace("__GENERATION_DATE__", generationDate)
                       .Replace("__STATS_HEADER__", statsHeader)
                       .Replace("__CLEAN_COUNT__", cleanCount.ToString())
                       .Replace("__CLEAN_SIZE__", cleanedSizeStr)
                       .Replace("__CLEAN_LABEL__", cleanLabel)
                       .Replace("__OPTIMIZE_COUNT__", optimizeCount.ToString())
                       .Replace("__OPTIMIZE_LABEL__", optimizeLabel)
                       .Replace("__UPDATE_COUNT__", updateCount.ToString())
                       .Replace("__UPDATE_LABEL__", updateLabel)
                       .Replace("__SCAN_COUNT__", scanCount.ToString())
                       .Replace("__SCAN_LABEL__", scanLabel)
                       .Replace("__CLEAN_PCT__", cleanPct.ToString())
                       .Replace("__OPTIMIZE_PCT__", optimizePct.ToString())
                       .Replace("__UPDATE_PCT__", updatePct.ToString())
                       .Replace("__SCAN_PCT__", scanPct.ToString())
                       .Replace("__TOTAL_COUNT__", totalCount.ToString())
                       .Replace("__TIMELINE_HEADER__", logHeader)
                       .Replace("__TIMELINE_CONTENT__", timelineContent)
                       .Replace("__CURRENT_YEAR__", currentYear.ToString())
                       .Replace("__PRINT_BTN_TEXT__", printBtnText);

            // Save and open report
            string tempPath = Path.Combine(Path.GetTempPath(), "TuneUP_Report.html");
            // The file name is fixed, so each report overwrites the previous one in the user's
            // temp folder. UTF-8 matches the charset meta tag in the template and keeps the
            // non-Latin labels intact.
            File.WriteAllText(tempPath, html, Encoding.UTF8);

            // UseShellExecute passes the path to the shell, which opens it with the program
            // registered for .html files. Without shell execution, starting a document path as a
            // process fails. Nothing waits for the opened program or tracks it.
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Shows only the exception message, for example for a write failure in the temp folder
            // or a missing .html handler. The method then returns without rethrowing, so callers
            // never see the failure.
            MessageBox.Show(ex.Message, "TuneUP", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds TimelineCardsPanel from scratch. Entries from today and the thirty days before are
    /// grouped into one card per day, newest day first, and each entry becomes a row with a dot,
    /// its translated title and a time. It is public and also rerun by the language handler in the
    /// constructor. It creates and attaches WPF elements, so it must run on the UI thread.
    /// </summary>
    public void LoadHistory()
    {
        // Clearing first makes repeated calls replace the cards instead of adding to them, and it
        // means the early returns below leave an empty panel, not stale cards.
        TimelineCardsPanel.Children.Clear();

        List<TimelineEntry> entries = TimelineHistory.GetEntries();
        // No placeholder is shown for an empty or null history; the panel simply stays empty.
        if (entries == null || entries.Count == 0)
        {
            return;
        }

        // As in the report, the cut-off is midnight thirty days back, so today and the thirty
        // previous days are listed. This 30 is its own literal, separate from the value the report
        // button passes.
        DateTime limitDate = DateTime.Today.AddDays(-30);
        // Filtering keeps the history's order, which the grouping below relies on for row order
        // within a day.
        entries = entries.Where(e => e.Timestamp >= limitDate).ToList();

        // Older entries can fill the history while none fall inside the window; the panel then
        // stays empty too.
        if (entries.Count == 0)
        {
            return;
        }

        // Prefix test on the raw culture code, so both "tr" and "tr-TR" count. It only chooses the
        // built-in Turkish fallbacks used when a LocalizationManager key returns empty; otherwise
        // the manager's text wins.
        bool isTurkish = LanguageService.CurrentCultureCode != null &&
                         LanguageService.CurrentCultureCode.StartsWith("tr", StringComparison.OrdinalIgnoreCase);

        // Groups by calendar date and orders the groups newest first. Within a group, entries keep
        // the order in which GetEntries returned them, because GroupBy preserves source order; no
        // sort by time happens here.
        var grouped = entries.GroupBy(e => e.Timestamp.Date).OrderByDescending(g => g.Key);

        // Read once, so every card compares against the same day, even if the loop runs across
        // midnight.
        DateTime today = DateTime.Today;

        foreach (var group in grouped)
        {
            // Each day card is a rounded Border built in code with literal colours, spacing and
            // padding.
            Border card = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#151518")),
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, 0, 0, 20),
                Padding = new Thickness(24),
                BorderThickness = new Thickness(1)
            };

            // The diagonal gradient runs light at both corners and dark in the middle, so the
            // one-pixel border looks brighter at the top-left and bottom-right.
            var borderBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            borderBrush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#33FFFFFF"), 0.0));
            borderBrush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#10000000"), 0.5));
            borderBrush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#33FFFFFF"), 1.0));
            card.BorderBrush = borderBrush;

            // Adds a soft, low-opacity shadow under each card.
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 8,
                ShadowDepth = 2,
                Opacity = 0.2
            };

            StackPanel innerStack = new StackPanel();
            card.Child = innerStack;

            // FindResource throws when the key cannot be found from this control. The Text14Bold,
            // Text12Semi and Text12 styles and the Accent brush must therefore be defined where
            // the page can reach them, or the whole rebuild stops at the first card.
            TextBlock dateHeader = new TextBlock
            {
                Style = (Style)FindResource("Text14Bold"),
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 20)
            };

            // Today and yesterday get words from LocalizationManager. An empty lookup falls back
            // to built-in Turkish or English, chosen by isTurkish.
            if (group.Key == today)
            {
                string todayText = LocalizationManager.Instance["Timeline_Today"];
                dateHeader.Text = !string.IsNullOrEmpty(todayText) ? todayText : (isTurkish ? "Bugün" : "Today");
            }
            else if (group.Key == today.AddDays(-1))
            {
                string yesterdayText = LocalizationManager.Instance["Timeline_Yesterday"];
                dateHeader.Text = !string.IsNullOrEmpty(yesterdayText) ? yesterdayText : (isTurkish ? "Dün" : "Yesterday");
            }
            else
            {
                // Older days show a fixed dd.MM.yyyy date in every language.
                dateHeader.Text = group.Key.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }

            // The date header goes in first, so it sits above the rows in the card's stack.
            innerStack.Children.Add(dateHeader);

            // Materialised so the loop can index the entries and tell which one is last.
            var timelineItems = group.ToList();
            for (int i = 0; i < timelineItems.Count; i++)
            {
                TimelineEntry entry = timelineItems[i];
                // Together with i > 0, isLast decides which connector bars are drawn, so the line
                // inside a card begins at its first dot and ends at its last.
                bool isLast = (i == timelineItems.Count - 1);

                // The last row drops its bottom margin, so the card padding alone sets the space
                // under it. MinHeight keeps each row at least 36 units tall, however short its
                // title.
                Grid itemGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, isLast ? 0 : 20),
                    MinHeight = 36
                };

                // Three columns: a fixed 24-unit gauge for the dot and connectors, a star column
                // for the wrapping title, and an auto column sized to the time text.
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Grid timelineGauge = new Grid();
                // Setting the column on the gauge keeps it in the narrow first column; without it
                // the element would default to column 0 anyway, which is the same place.
                Grid.SetColumn(timelineGauge, 0);

                // Every row after the first gets a 6-unit bar at its top. It ends where the dot
                // begins, linking this dot to the row above.
                if (i > 0)
                {
                    Rectangle upperBar = new Rectangle
                    {
                        Width = 1.5,
                        Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3300EAD3")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Top,
                        Height = 6
                    };
                    timelineGauge.Children.Add(upperBar);
                }

                // Every row but the last gets a bar below the dot. Its top margin of 14 matches
                // where the dot ends: the dot's top margin of 6 plus its height of 8. Having no
                // height of its own, it stretches from there to the row's bottom.
                if (!isLast)
                {
                    Rectangle lowerBar = new Rectangle
                    {
                        Width = 1.5,
                        Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3300EAD3")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Margin = new Thickness(0, 14, 0, 0)
                    };
                    timelineGauge.Children.Add(lowerBar);
                }

                // An 8-unit square with corner radius 4 draws as a circle. Its top margin of 6
                // lines it up with the title's first line, which itself starts 3 units down.
                Border dot = new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Background = (Brush)FindResource("Accent"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                timelineGauge.Children.Add(dot);

                itemGrid.Children.Add(timelineGauge);

                // Wraps within the star column. The 12-unit side margins keep the text off the
                // gauge and off the time column.
                TextBlock titleBlock = new TextBlock
                {
                    Style = (Style)FindResource("Text12Semi"),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                    Text = GetLocalizedTitle(entry),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12, 3, 12, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(titleBlock, 1);
                itemGrid.Children.Add(titleBlock);

                // Right-aligned in the auto column. Its text is chosen below, depending on whether
                // the card is today's.
                TextBlock timeBlock = new TextBlock
                {
                    Style = (Style)FindResource("Text12"),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80FFFFFF")),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextAlignment = TextAlignment.Right
                };

                // Only today's rows show relative times; earlier days show clock time.
                if (group.Key == today)
                {
                    // Both sides are plain DateTime values compared as they are, so stored
                    // timestamps must use the same local clock as DateTime.Now for the difference
                    // to make sense.
                    TimeSpan diff = DateTime.Now - entry.Timestamp;
                    if (diff.TotalMinutes < 60)
                    {
                        // Minutes are truncated and raised to at least 1. Thirty seconds shows 1
                        // and 59.9 minutes shows 59. A timestamp slightly in the future gives a
                        // negative difference and also shows 1.
                        int mins = (int)Math.Max(1, diff.TotalMinutes);
                        string minsAgoText = LocalizationManager.Instance["Timeline_MinutesAgo"];
                        // The localized template is filled through string.Format with the count as
                        // {0}. A template with malformed braces throws FormatException here, and
                        // nothing in this method catches it.
                        timeBlock.Text = !string.IsNullOrEmpty(minsAgoText) ? string.Format(minsAgoText, mins) : (isTurkish ? $"{mins} dakika önce" : $"{mins} minutes ago");
                    }
                    else if (diff.TotalHours < 24)
                    {
                        // Hours are truncated, so 90 minutes shows 1 and 23 hours 59 minutes shows
                        // 23.
                        int hours = (int)diff.TotalHours;
                        string hoursAgoText = LocalizationManager.Instance["Timeline_HoursAgo"];
                        // Same pattern as the minutes: key lookup first, then the built-in
                        // fallback when the lookup is empty.
                        timeBlock.Text = !string.IsNullOrEmpty(hoursAgoText) ? string.Format(hoursAgoText, hours) : (isTurkish ? $"{hours} saat önce" : $"{hours} hours ago");
                    }
                    else
                    {
                        timeBlock.Text = entry.Timestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // Earlier days show 24-hour clock time with invariant formatting, since the
                    // card header already carries the date.
                    timeBlock.Text = entry.Timestamp.ToString("HH:mm", CultureInfo.InvariantCulture);
                }

                Grid.SetColumn(timeBlock, 2);
                itemGrid.Children.Add(timeBlock);

                // Rows are added in loop order, which is the history's order for that day.
                innerStack.Children.Add(itemGrid);
            }

            // Each card is attached only after all its rows are built, and cards go in
            // newest-day-first order.
            TimelineCardsPanel.Children.Add(card);
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigation back is left to the host window. With no MainWindow host, the
        // null-conditional call skips it.
        Host?.NavigateBackFromTimeline();
        // Marks the click as handled, so the routed event stops bubbling to parent elements.
        e.Handled = true;
    }

    /// <summary>
    /// Resolves an entry's display title. Turkish and English return the stored titles directly.
    /// For other languages it recognises known English sentences, first by prefix and suffix
    /// patterns that carry a size, count or app name, then by exact text. Pattern arms use
    /// LocalizationManager keys or built-in tables. Any sentence not recognised, and any exception,
    /// gives back the English title. The page cards and the report both use it.
    /// </summary>
    private static string GetLocalizedTitle(TimelineEntry entry)
    {
        string baseTitle = entry.TitleEn;
        string trTitle = entry.TitleTr;

        // A null culture code counts as English.
        string currentLang = LanguageService.CurrentCultureCode ?? "en";
        // Prefix tests on the whole code, so "tr-TR" counts as Turkish and "en-GB" as English.
        // These checks come before langBase, so those languages never reach the pattern tables.
        bool isTurkish = currentLang.StartsWith("tr", StringComparison.OrdinalIgnoreCase);
        bool isEnglish = currentLang.StartsWith("en", StringComparison.OrdinalIgnoreCase);

        if (isTurkish)
        {
            // Returned as stored, with no fallback to the English title when it is empty or null.
            return trTitle;
        }
        if (isEnglish)
        {
            return baseTitle;
        }

        // Only the built-in tables below use this base. The key lookups take no language argument.
        string langBase = currentLang.Split('-')[0].ToLowerInvariant();

        // Substring throws when a pattern's prefix and suffix overlap in a short title,
        // string.Format throws on a malformed template, and a null title throws at the first
        // StartsWith. The empty catch turns all of these into the English title returned at the
        // end, which is null in the last case.
        try
        {
            // Scan summary
            if (baseTitle.StartsWith("System scan completed: ", StringComparison.OrdinalIgnoreCase) && baseTitle.EndsWith(" of cleanable space found.", StringComparison.OrdinalIgnoreCase))
            {
                // The size sits between a fixed 23-character prefix and a 26-character suffix. For
                // "System scan completed: 1.2 GB of cleanable space found.", 55 characters long,
                // this is Substring(23, 6), giving "1.2 GB", which becomes {0} in the translated
                // template.
                string sizeStr = baseTitle.Substring("System scan completed: ".Length, baseTitle.Length - "System scan completed: ".Length - " of cleanable space found.".Length);
                string translated = LocalizationManager.Instance["Timeline_Log_Scan"];
                // An empty translation does not return here. The checks go on, and with no later
                // match the English title comes back.
                if (!string.IsNullOrEmpty(translated))
                {
                    return string.Format(translated, sizeStr);
                }
            }

            // Cleanup summary
            if (baseTitle.EndsWith(" of junk files and system cache was cleaned.", StringComparison.OrdinalIgnoreCase))
            {
                // Everything before the suffix is the size, so "350 MB of junk files and system
                // cache was cleaned." yields "350 MB". This arm has no prefix test; the suffix
                // alone decides the match.
                string sizeStr = baseTitle.Substring(0, baseTitle.Length - " of junk files and system cache was cleaned.".Length);
                string translated = LocalizationManager.Instance["Timeline_Log_Clean"];
                if (!string.IsNullOrEmpty(translated))
                {
                    return string.Format(translated, sizeStr);
                }
            }

            // Update check
            if (baseTitle.StartsWith("Checked for software updates. Found ", StringComparison.OrdinalIgnoreCase) && baseTitle.EndsWith(" updates.", StringComparison.OrdinalIgnoreCase))
            {
                // For "Checked for software updates. Found 3 updates." the text between prefix and
                // suffix is "3". A title reading "... Found updates." passes both tests with the
                // space shared between them, gives a length of -1 and throws, and the catch then
                // returns the English title.
                string countStr = baseTitle.Substring("Checked for software updates. Found ".Length, baseTitle.Length - "Checked for software updates. Found ".Length - " updates.".Length);
                string translated = LocalizationManager.Instance["Timeline_Log_UpdateCheck"];
                if (!string.IsNullOrEmpty(translated))
                {
                    return string.Format(translated, countStr);
                }
            }

            // Application update
            if (baseTitle.StartsWith("Successfully updated ", StringComparison.OrdinalIgnoreCase) && baseTitle.EndsWith(".", StringComparison.OrdinalIgnoreCase))
            {
                // Removes the prefix and exactly one trailing character, the period, so
                // "Successfully updated App." yields "App". Any title that starts this way and
                // ends in a period matches, whatever lies between.
                string appName = baseTitle.Substring("Successfully updated ".Length, baseTitle.Length - "Successfully updated ".Length - 1);
                string translated = LocalizationManager.Instance["Timeline_Log_UpdateApp"];
                if (!string.IsNullOrEmpty(translated))
                {
                    return string.Format(translated, appName);
                }
            }

            // Optimize recommended
            if (baseTitle.Equals("Recommended system optimizations applied successfully.", StringComparison.OrdinalIgnoreCase))
            {
                // A fixed sentence with no value. The translation is returned without
                // string.Format, so any braces in it appear literally.
                string translated = LocalizationManager.Instance["Timeline_Log_OptimizeRecommended"];
                if (!string.IsNullOrEmpty(translated))
                {
                    return translated;
                }
            }

            // Uninstall app
            if (baseTitle.StartsWith("Uninstalled application: ", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the prefix becomes the app name, including any trailing
                // punctuation.
                string appName = baseTitle.Substring("Uninstalled application: ".Length);
                // The built-in tables from here on cover more languages than the report labels do.
                // A language without an arm keeps the English sentence, with the name inserted
                // through the default arm's {0}.
                string formattedText = langBase switch
                {
                    "fr" => "Application désinstallée : {0}",
                    "es" => "Aplicación desinstalada: {0}",
                    "it" => "Applicazione disinstallata: {0}",
                    "nl" => "Applicatie verwijderd: {0}",
                    "pl" => "Odinstalowano aplikację: {0}",
                    "pt" => "Aplicativo desinstalado: {0}",
                    "ru" => "Приложение удалено: {0}",
                    "uk" => "Програму видалено: {0}",
                    "de" => "Anwendung deinstalliert: {0}",
                    "az" => "Tətbiq silindi: {0}",
                    "fi" => "Sovellus poistettu: {0}",
                    "bg" => "Приложението е деинсталирано: {0}",
                    "sr" => "Aplikacija je deinstalirana: {0}",
                    "sv" => "Program avinstallerat: {0}",
                    "no" => "Program avinstallert: {0}",
                    "da" => "Program afinstalleret: {0}",
                    "el" => "Η εφαρμογή απεγκαταστάθηκε: {0}",
                    "cs" => "Aplikace byla odinstalována: {0}",
                    "sk" => "Aplikácia bola odinštalovaná: {0}",
                    "sl" => "Aplikacija je bila odstranjena: {0}",
                    "hu" => "Alkalmazás eltávolítva: {0}",
                    "ro" => "Aplicație dezinstalată: {0}",
                    "hr" => "Aplikacija je uklonjena: {0}",
                    "et" => "Rakendus on eemaldatud: {0}",
                    "lv" => "Lietotne atinstalēta: {0}",
                    "lt" => "Programa išdiegta: {0}",
                    _ => "Uninstalled application: {0}"
                };
                return string.Format(formattedText, appName);
            }

            // Force uninstall app
            if (baseTitle.StartsWith("Force uninstalled application (Residuals cleaned): ", StringComparison.OrdinalIgnoreCase))
            {
                // Needs its own prefix test: "Force uninstalled ..." does not start with
                // "Uninstalled application: ", so the arm above cannot catch it.
                string appName = baseTitle.Substring("Force uninstalled application (Residuals cleaned): ".Length);
                string formattedText = langBase switch
                {
                    "fr" => "Application désinstallée de force (résidus nettoyés) : {0}",
                    "es" => "Aplicación desinstalada a la fuerza (residuos limpiados): {0}",
                    "it" => "Applicazione disinstallata forzatamente (residui puliti): {0}",
                    "nl" => "Applicatie geforceerd verwijderd (resten opgeruimd): {0}",
                    "pl" => "Wymuszono odinstalowanie aplikacji (oczyszczono pozostałości): {0}",
                    "pt" => "Aplicativo desinstalado à força (resíduos limpos): {0}",
                    "ru" => "Принудительное удаление приложения (остатки очищены): {0}",
                    "uk" => "Примусове видалення програми (залишки очищено): {0}",
                    "de" => "Anwendung zwangsweise deinstalliert (Rückstände bereinigt): {0}",
                    "az" => "Tətbiq məcburi silindi (qalıqlar təmizləndi): {0}",
                    "fi" => "Sovellus poistettu väkisin (jäämät puhdistettu): {0}",
                    "bg" => "Приложението е деинсталирано принудително (остатъците са почистени): {0}",
                    "sr" => "Aplikacija je prisilno deinstalirana (ostaci su očišćeni): {0}",
                    "sv" => "Program tvångsavinstallerat (rester rensade): {0}",
                    "no" => "Program tvangsavinstallert (rester renset): {0}",
                    "da" => "Program tvangsafinstalleret (rester ryddet): {0}",
                    "el" => "Η εφαρμογή απεγκαταστάθηκε αναγκαστικά (τα υπολείμματα καθαρίστηκαν): {0}",
                    "cs" => "Aplikace byla vynuceně odinstalována (zbytky vyčištěny): {0}",
                    "sk" => "Aplikácia bola vynútene odinštalovaná (zvyšky vyčistené): {0}",
                    "sl" => "Aplikacija je bila prisilno odstranjena (ostanki očiščeni): {0}",
                    "hu" => "Alkalmazás kényszerített eltávolítása (maradványok tisztítva): {0}",
                    "ro" => "Aplicație dezinstalată forțat (reziduuri curățate): {0}",
                    "hr" => "Aplikacija je prisilno uklonjena (ostaci su očišćeni): {0}",
                    "et" => "Rakendus on sunniviisiliselt eemaldatud (jäägid puhastatud): {0}",
                    "lv" => "Lietotne piespiedu kārtā atinstalēta (atlikumi notīrīti): {0}",
                    "lt" => "Programa išdiegta priverstinai (likučiai išvalyti): {0}",
                    _ => "Force uninstalled application (Residuals cleaned): {0}"
                };
                return string.Format(formattedText, appName);
            }

            // Startup enabled
            if (baseTitle.StartsWith("Startup application enabled: ", StringComparison.OrdinalIgnoreCase))
            {
                // Same shape as the uninstall tables: the prefix is removed and the rest goes into
                // {0}.
                string appName = baseTitle.Substring("Startup application enabled: ".Length);
                string formattedText = langBase switch
                {
                    "fr" => "Application de démarrage activée : {0}",
                    "es" => "Aplicación de inicio habilitada: {0}",
                    "it" => "Applicazione di avvio abilitata: {0}",
                    "nl" => "Opstarttoepassing ingeschakeld: {0}",
                    "pl" => "Aplikacja startowa włączona: {0}",
                    "pt" => "Aplicativo de inicialização ativado: {0}",
                    "ru" => "Автозапуск приложения включен: {0}",
                    "uk" => "Автозапуск програми увімкнено: {0}",
                    "de" => "Autostart-Anwendung aktiviert: {0}",
                    "az" => "Başlanğıc tətbiqi aktivləşdirildi: {0}",
                    "fi" => "Käynnistyssovellus otettu käyttöön: {0}",
                    "bg" => "Приложението за автоматично стартиране е активирано: {0}",
                    "sr" => "Aplikacija za pokretanje je omogućena: {0}",
                    "sv" => "Autostartprogram aktiverat: {0}",
                    "no" => "Oppstartsprogram aktivert: {0}",
                    "da" => "Opstartsprogram aktiveret: {0}",
                    "el" => "Η εφαρμογή εκκίνησης ενεργοποιήθηκε: {0}",
                    "cs" => "Spouštěcí aplikace povolena: {0}",
                    "sk" => "Spúšťacia aplikácia povolená: {0}",
                    "sl" => "Zagonska aplikacija omogočena: {0}",
                    "hu" => "Indítópult alkalmazás engedélyezve: {0}",
                    "ro" => "Aplicație de pornire activată: {0}",
                    "hr" => "Pokretačka aplikacija omogućena: {0}",
                    "et" => "Käivitusrakendus lubatud: {0}",
                    "lv" => "Startēšanas lietotne iespējota: {0}",
                    "lt" => "Paleisties programa įjungta: {0}",
                    _ => "Startup application enabled: {0}"
                };
                return string.Format(formattedText, appName);
            }

            // Startup disabled
            if (baseTitle.StartsWith("Startup application disabled: ", StringComparison.OrdinalIgnoreCase))
            {
                // Counterpart of the enabled table with the disabled wording, over the same
                // language arms.
                string appName = baseTitle.Substring("Startup application disabled: ".Length);
                string formattedText = langBase switch
                {
                    "fr" => "Application de démarrage désactivée : {0}",
                    "es" => "Aplicación de inicio deshabilitada: {0}",
                    "it" => "Applicazione di avvio disabilitata: {0}",
                    "nl" => "Opstarttoepassing uitgeschakeld: {0}",
                    "pl" => "Aplikacja startowa wyłączona: {0}",
                    "pt" => "Aplicativo de inicialização desativado: {0}",
                    "ru" => "Автозапуск приложения выключен: {0}",
                    "uk" => "Автозапуск програми вимкнено: {0}",
                    "de" => "Autostart-Anwendung deaktiviert: {0}",
                    "az" => "Başlanğıc tətbiqi deaktiv edildi: {0}",
                    "fi" => "Käynnistyssovellus poistettu käytöstä: {0}",
                    "bg" => "Приложението за автоматично стартиране е деактивирано: {0}",
                    "sr" => "Aplikacija za pokretanje je onemogućena: {0}",
                    "sv" => "Autostartprogram inaktiverat: {0}",
                    "no" => "Oppstartsprogram deaktivert: {0}",
                    "da" => "Opstartsprogram deaktiveret: {0}",
                    "el" => "Η εφαρμογή εκκίνησης απενεργοποιήθηκε: {0}",
                    "cs" => "Spouštěcí aplikace zakázána: {0}",
                    "sk" => "Spúšťacia aplikácia zakázaná: {0}",
                    "sl" => "Zagonska aplikacija onemogočena: {0}",
                    "hu" => "Indítópult alkalmazás letiltva: {0}",
                    "ro" => "Aplicație de pornire dezactivată: {0}",
                    "hr" => "Pokretačka aplikacija onemogućena: {0}",
                    "et" => "Käivitusrakendus keelatud: {0}",
                    "lv" => "Startēšanas lietotne atspējota: {0}",
                    "lt" => "Paleisties programa išjungta: {0}",
                    _ => "Startup application disabled: {0}"
                };
                return string.Format(formattedText, appName);
            }

            // Direct uninstall with size
            if (baseTitle.StartsWith("Successfully uninstalled ", StringComparison.OrdinalIgnoreCase) && baseTitle.Contains(" with a size of "))
            {
                // Uses the first occurrence of the size marker, so an app name that itself
                // contains " with a size of " is cut at that first occurrence. For "Successfully
                // uninstalled App with a size of 120 MB." the name is "App" and the size is "120
                // MB." before trimming.
                int index = baseTitle.IndexOf(" with a size of ", StringComparison.OrdinalIgnoreCase);
                string appName = baseTitle.Substring("Successfully uninstalled ".Length, index - "Successfully uninstalled ".Length);
                string sizePart = baseTitle.Substring(index + " with a size of ".Length);
                // Drops one trailing period, because each template adds its own closing
                // punctuation and would otherwise show two.
                if (sizePart.EndsWith("."))
                {
                    sizePart = sizePart.Substring(0, sizePart.Length - 1);
                }

                // Two placeholders: {0} is the name and {1} the size. The Azerbaijani arm puts the
                // size first, which works because the arguments are positional. This table has
                // fewer arms than the other built-in tables, and the remaining languages get the
                // English sentence.
                string formattedText = langBase switch
                {
                    "fr" => "L'application {0} (taille : {1}) a été désinstallée avec succès.",
                    "es" => "Aplicación {0} con un tamaño de {1} desinstalada con éxito.",
                    "it" => "Applicazione {0} con una dimensione di {1} disinstallata con successo.",
                    "nl" => "Applicatie {0} met een grootte van {1} succesvol verwijderd.",
                    "pl" => "Pomyślnie odinstalowano aplikację {0} o rozmiarze {1}.",
                    "pt" => "Aplicativo {0} com tamanho de {1} desinstalado com sucesso.",
                    "ru" => "Приложение {0} размером {1} успешно удалено.",
                    "uk" => "Програму {0} розміром {1} успішно видалено.",
                    "de" => "{0} mit einer Größe von {1} erfolgreich deinstalliert.",
                    "az" => "{1} ölçülü {0} tətbiqi uğurla silindi.",
                    _ => "Successfully uninstalled {0} with a size of {1}."
                };
                // The name and size are passed in that order, matching {0} and {1} in every arm
                // above.
                return string.Format(formattedText, appName, sizePart);
            }

            // Cloud repair complete
            if (baseTitle.Equals("Cloud-based system repair completed successfully.", StringComparison.OrdinalIgnoreCase))
            {
                // For whole-sentence matches, the default arm returns the stored English title
                // unchanged.
                return langBase switch
                {
                    "fr" => "La réparation du système via le cloud s'est terminée avec succès.",
                    "es" => "Reparación del sistema basada en la nube completada con éxito.",
                    "it" => "Ripristino del sistema basato su cloud completato con successo.",
                    "nl" => "Cloud-gebaseerd systeemherstel succesvol voltooid.",
                    "pl" => "Naprawa systemu w chmurze zakończona pomyślnie.",
                    "pt" => "Reparação do sistema baseada em nuvem concluída com sucesso.",
                    "ru" => "Облачное восстановление системы успешно завершено.",
                    "uk" => "Хмарне відновлення системи успішно завершено.",
                    "de" => "Cloud-basierte Systemreparatur erfolgreich abgeschlossen.",
                    "az" => "Bulud əsaslı sistem təmiri uğurla tamamlandı.",
                    "fi" => "Pilvipohjainen järjestelmän korjaus suoritettu onnistuneesti.",
                    "bg" => "Облачното възстановяване на системата приключи успешно.",
                    "sr" => "Popravka sistema zasnovana na oblaku je uspešno završena.",
                    "sv" => "Molnbaserad systemreparation slutfördes framgångsrikt.",
                    "no" => "Skybasert systemreparasjon fullført.",
                    "da" => "Skybaseret systemreparation fuldført.",
                    "el" => "Η επισκευή συστήματος που βασίζεται στο cloud ολοκληρώθηκε με επιτυχία.",
                    "cs" => "Oprava systému z cloudu byla úspěšně dokončena.",
                    "sk" => "Oprava systému z cloudu bola úspešne dokončená.",
                    "sl" => "Popravilo sistema v oblaku je bilo uspešno dokončano.",
                    "hu" => "A felhőalapú rendszerjavítás sikeresen befejeződött.",
                    "ro" => "Repararea sistemului bazată pe cloud s-a finalizat cu succes.",
                    "hr" => "Popravak sustava u oblaku je uspješno završen.",
                    "et" => "Pilvepõhine süsteemiparandus lõpetati edukalt.",
                    "lv" => "Mākoņpakalpojumu sistēmas labošana veiksmīgi pabeigta.",
                    "lt" => "Debesų sistemos taisymas sėkmingai baigtas.",
                    _ => baseTitle
                };
            }

            // Disk optimize complete
            if (baseTitle.Equals("Disk optimization (Defrag & Trim) completed successfully.", StringComparison.OrdinalIgnoreCase))
            {
                // Same kind of whole-sentence table as the one above, with the same language arms
                // and the same English default.
                return langBase switch
                {
                    "fr" => "L'optimisation du disque (Defrag & Trim) s'est terminée avec succès.",
                    "es" => "Optimización de disco (Defrag y Trim) completada con éxito.",
                    "it" => "Ottimizzazione del disco (Defrag & Trim) completata con successo.",
                    "nl" => "Schijfoptimalisatie (Defrag & Trim) succesvol voltooid.",
                    "pl" => "Optymalizacja dysku (Defrag & Trim) zakończona pomyślnie.",
                    "pt" => "Otimização de disco (Defrag & Trim) concluída com sucesso.",
                    "ru" => "Оптимизация диска (дефрагментация и Trim) успешно завершена.",
                    "uk" => "Оптимізація диска (дефрагментація та Trim) успішно завершена.",
                    "de" => "Disk-Optimierung (Defrag & Trim) erfolgreich abgeschlossen.",
                    "az" => "Disk optimallaşdırılması (Defrag & Trim) uğurla tamamlandı.",
                    "fi" => "Levyn optimointi (Defrag & Trim) suoritettu onnistuneesti.",
                    "bg" => "Оптимизацията на диска (Defrag & Trim) приключи успешно.",
                    "sr" => "Optimizacija diska (Defrag & Trim) je uspešno završena.",
                    "sv" => "Diskoptimering (Defrag & Trim) slutfördes framgångsrikt.",
                    "no" => "Disktopsjonering (Defrag & Trim) fullført.",
                    "da" => "Diskopoptimering (Defrag & Trim) fuldført.",
                    "el" => "Η βελτιστοποίηση δίσκου (Defrag & Trim) ολοκληρώθηκε με επιτυχία.",
                    "cs" => "Optimalizace disku (Defrag & Trim) byla úspěšně dokončena.",
                    "sk" => "Optimalizácia disku (Defrag & Trim) bola úspešne dokončená.",
                    "sl" => "Optimizacija diska (Defrag & Trim) je bila uspešno dokončana.",
                    "hu" => "A lemezoptimalizálás (Defrag és Trim) sikeresen befejeződött.",
                    "ro" => "Optimizarea discului (Defrag & Trim) s-a finalizat cu succes.",
                    "hr" => "Optimizacija diska (Defrag & Trim) je uspješno završena.",
                    "et" => "Ketta optimeerimine (Defrag & Trim) lõpetati edukalt.",
                    "lv" => "Diska optimizācija (Defrag & Trim) veiksmīgi pabeigta.",
                    "lt" => "Disko optimizavimas („Defrag & Trim“) sėkmingai baigtas.",
                    _ => baseTitle
                };
            }

            // Quick Fix complete
            if (baseTitle.Equals("Quick system repair (Quick Fix) completed successfully.", StringComparison.OrdinalIgnoreCase))
            {
                // Last of the whole-sentence tables. Anything still unmatched after it goes on to
                // the per-language exact tables.
                return langBase switch
                {
                    "fr" => "La réparation rapide du système (Quick Fix) s'est terminée avec succès.",
                    "es" => "Reparación rápida del sistema (Quick Fix) completada con éxito.",
                    "it" => "Ripristino rapido del sistema (Quick Fix) completato con successo.",
                    "nl" => "Snelle systeemreparatie (Quick Fix) succesvol voltooid.",
                    "pl" => "Szybka naprawa systemu (Quick Fix) zakończona pomyślnie.",
                    "pt" => "Reparação rápida do sistema (Quick Fix) concluída com sucesso.",
                    "ru" => "Быстрое исправление системы (Quick Fix) успешно завершено.",
                    "uk" => "Швидке виправлення системи (Quick Fix) успішно завершено.",
                    "de" => "Schnelle Systemreparatur (Quick Fix) erfolgreich abgeschlossen.",
                    "az" => "Sürətli sistem təmiri (Quick Fix) uğurla tamamlandı.",
                    "fi" => "Pikakorjaus (Quick Fix) suoritettu onnistuneesti.",
                    "bg" => "Бързата поправка на системата (Quick Fix) приключи успешно.",
                    "sr" => "Brza popravka sistema (Quick Fix) je uspešno završena.",
                    "sv" => "Snabb systemreparation (Quick Fix) slutfördes framgångsrikt.",
                    "no" => "Hurtigreparasjon (Quick Fix) fullført.",
                    "da" => "Hurtig systemreparation (Quick Fix) fuldført.",
                    "el" => "Η γρήγορη επιδιόρθωση συστήματος (Quick Fix) ολοκληρώθηκε με επιτυχία.",
                    "cs" => "Rychlá oprava systému (Quick Fix) byla úspěšně dokončena.",
                    "sk" => "Rýchla oprava systému (Quick Fix) bola úspešne dokončená.",
                    "sl" => "Hitro popravilo sistema (Quick Fix) je bilo uspešno dokončano.",
                    "hu" => "A gyors rendszerjavítás (Quick Fix) sikeresen befejeződött.",
                    "ro" => "Repararea rapidă a sistemului (Quick Fix) s-a finalizat cu succes.",
                    "hr" => "Brzi popravak sustava (Quick Fix) je uspješno završen.",
                    "et" => "Kiire süsteemiparandus (Quick Fix) lõpetati edukalt.",
                    "lv" => "Ātrā sistēmas labošana (Quick Fix) veiksmīgi pabeigta.",
                    "lt" => "Greitasis sistemos taisymas („Quick Fix“) sėkmingai baigtas.",
                    _ => baseTitle
                };
            }

            // Exact matches
            switch (langBase)
            {
                // Exact, case-sensitive matches on the stored English sentence, one table per
                // language. Only ten languages have tables, and any sentence not listed falls
                // through to the English title below. Every table lists the same thirty sentences,
                // so a new sentence must be added to each table to be translated in all of them.
                case "de":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Internetverbindungseinstellungen optimiert.";
                        case "Internet connection settings reverted to default.": return "Internetverbindungseinstellungen zurückgesetzt.";
                        case "System telemetry data reporting disabled.": return "System-Telemetriedatenerfassung deaktiviert.";
                        case "System telemetry data reporting enabled.": return "System-Telemetriedatenerfassung aktiviert.";
                        case "Start menu web search disabled.": return "Startmenü-Websuche deaktiviert.";
                        case "Start menu web search enabled.": return "Startmenü-Websuche aktiviert.";
                        case "Sticky keys notifications disabled.": return "Einrasttasten-Benachrichtigungen deaktiviert.";
                        case "Sticky keys notifications enabled.": return "Einrasttasten-Benachrichtigungen aktiviert.";
                        case "Added 'End Task' option to right-click context menu.": return "'Task beenden' zum Kontextmenü hinzugefügt.";
                        case "Removed 'End Task' option from right-click context menu.": return "'Task beenden' aus dem Kontextmenü entfernt.";
                        case "System location services turned off.": return "System-Ortungsdienste deaktiviert.";
                        case "System location services turned on.": return "System-Ortungsdienste aktiviert.";
                        case "Classic Windows right-click context menu restored.": return "Klassisches Kontextmenü wiederhergestellt.";
                        case "Classic Windows right-click context menu disabled.": return "Klassisches Kontextmenü deaktiviert.";
                        case "Xbox Game DVR background recording turned off.": return "Xbox Game DVR Hintergrundaufzeichnung deaktiviert.";
                        case "Xbox Game DVR background recording turned on.": return "Xbox Game DVR Hintergrundaufzeichnung aktiviert.";
                        case "Windows Copilot / Recall features disabled.": return "Windows Copilot / Recall deaktiviert.";
                        case "Windows Copilot / Recall features enabled.": return "Windows Copilot / Recall aktiviert.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Wi-Fi Sense Freigabe deaktiviert.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Wi-Fi Sense Freigabe aktiviert.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Miniaturansichten-Cache-Bereinigung deaktiviert.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Miniaturansichten-Cache-Bereinigung aktiviert.";
                        case "Storage Sense turned off.": return "Speicheroptimierung (Storage Sense) deaktiviert.";
                        case "Storage Sense turned on.": return "Speicheroptimierung (Storage Sense) aktiviert.";
                        case "Recent files history disabled.": return "Verlauf der zuletzt geöffneten Dateien deaktiviert.";
                        case "Recent files history enabled.": return "Verlauf der zuletzt geöffneten Dateien aktiviert.";
                        case "Unnecessary background services disabled.": return "Unnötige Hintergrunddienste deaktiviert.";
                        case "Unnecessary background services reverted to default.": return "Unnötige Hintergrunddienste zurückgesetzt.";
                        case "File Explorer default view optimized.": return "Standardansicht des Explorers optimiert.";
                        case "File Explorer default view reverted to default.": return "Standardansicht des Explorers zurückgesetzt.";
                    }
                    // The break leaves the outer switch when no sentence matched, which leads to
                    // the English fallback at the end.
                    break;
                // The same thirty sentences as the German table, in the same order.
                case "az":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "İnternet bağlantı parametrləri optimallaşdırıldı.";
                        case "Internet connection settings reverted to default.": return "İnternet bağlantı parametrləri ilkin vəziyyətinə qaytarıldı.";
                        case "System telemetry data reporting disabled.": return "Sistem telemetriya məlumatlarının göndərilməsi deaktiv edildi.";
                        case "System telemetry data reporting enabled.": return "Sistem telemetriya məlumatlarının göndərilməsi aktivləşdirildi.";
                        case "Start menu web search disabled.": return "Başlat menyusunda veb axtarış söndürüldü.";
                        case "Start menu web search enabled.": return "Başlat menyusunda veb axtarış aktivləşdirildi.";
                        case "Sticky keys notifications disabled.": return "Yapışqan düymə bildirişləri deaktiv edildi.";
                        case "Sticky keys notifications enabled.": return "Yapışqan düymə bildirişləri aktivləşdirildi.";
                        case "Added 'End Task' option to right-click context menu.": return "Sağ klik menyusuna 'Tapşırığı sonlandır' əlavə edildi.";
                        case "Removed 'End Task' option from right-click context menu.": return "Sağ klik menyusundan 'Tapşırığı sonlandır' silindi.";
                        case "System location services turned off.": return "Sistem yerləşmə xidmətləri söndürüldü.";
                        case "System location services turned on.": return "Sistem yerləşmə xidmətləri aktivləşdirildi.";
                        case "Classic Windows right-click context menu restored.": return "Klassik Windows sağ klik menyusu bərpa edildi.";
                        case "Classic Windows right-click context menu disabled.": return "Klassik Windows sağ klik menyusu söndürüldü.";
                        case "Xbox Game DVR background recording turned off.": return "Xbox Game DVR arxa plan qeydiyyatı söndürüldü.";
                        case "Xbox Game DVR background recording turned on.": return "Xbox Game DVR arxa plan qeydiyyatı aktivləşdirildi.";
                        case "Windows Copilot / Recall features disabled.": return "Windows Copilot / Recall funksiyaları deaktiv edildi.";
                        case "Windows Copilot / Recall features enabled.": return "Windows Copilot / Recall funksiyaları aktivləşdirildi.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Wi-Fi Sense simsiz şəbəkə paylaşımı söndürüldü.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Wi-Fi Sense simsiz şəbəkə paylaşımı aktivləşdirildi.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Eskiz keşinin təmizlənməsi tapşırıqları deaktiv edildi.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Eskiz keşinin təmizlənməsi tapşırıqları aktivləşdirildi.";
                        case "Storage Sense turned off.": return "Storage Sense (Ağıllı yaddaş) söndürüldü.";
                        case "Storage Sense turned on.": return "Storage Sense (Ağıllı yaddaş) aktivləşdirildi.";
                        case "Recent files history disabled.": return "Son faylların tarixçəsi deaktiv edildi.";
                        case "Recent files history enabled.": return "Son faylların tarixçəsi aktivləşdirildi.";
                        case "Unnecessary background services disabled.": return "Gərəksiz arxa plan xidmətləri deaktiv edildi.";
                        case "Unnecessary background services reverted to default.": return "Gərəksiz arxa plan xidmətləri ilkin vəziyyətinə qaytarıldı.";
                        case "File Explorer default view optimized.": return "Fayl Bələdçisinin standart görünüşü optimallaşdırıldı.";
                        case "File Explorer default view reverted to default.": return "Fayl Bələdçisinin standart görünüşü ilkin vəziyyətinə qaytarıldı.";
                    }
                    break;
                // Keeps the same order of sentences as the other tables, which makes gaps easy to
                // spot when comparing them.
                case "fr":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Paramètres de connexion Internet optimisés.";
                        case "Internet connection settings reverted to default.": return "Paramètres de connexion Internet rétablis par défaut.";
                        case "System telemetry data reporting disabled.": return "Collecte des données de télémétrie système désactivée.";
                        case "System telemetry data reporting enabled.": return "Collecte des données de télémétrie système activée.";
                        case "Start menu web search disabled.": return "Recherche Web du menu Démarrer désactivée.";
                        case "Start menu web search enabled.": return "Recherche Web du menu Démarrer activée.";
                        case "Sticky keys notifications disabled.": return "Notifications des touches rémanentes désactivées.";
                        case "Sticky keys notifications enabled.": return "Notifications des touches rémanentes activées.";
                        case "Added 'End Task' option to right-click context menu.": return "Option 'Terminer la tâche' ajoutée au menu contextuel.";
                        case "Removed 'End Task' option from right-click context menu.": return "Option 'Terminer la tâche' retirée du menu contextuel.";
                        case "System location services turned off.": return "Services de localisation système désactivés.";
                        case "System location services turned on.": return "Services de localisation système activés.";
                        case "Classic Windows right-click context menu restored.": return "Menu contextuel classique de Windows restauré.";
                        case "Classic Windows right-click context menu disabled.": return "Menu contextuel classique de Windows désactivé.";
                        case "Xbox Game DVR background recording turned off.": return "Enregistrement en arrière-plan Xbox Game DVR désactivé.";
                        case "Xbox Game DVR background recording turned on.": return "Enregistrement en arrière-plan Xbox Game DVR activé.";
                        case "Windows Copilot / Recall features disabled.": return "Fonctionnalités Windows Copilot / Recall désactivées.";
                        case "Windows Copilot / Recall features enabled.": return "Fonctionnalités Windows Copilot / Recall activées.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Partage réseau sans fil Wi-Fi Sense désactivé.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Partage réseau sans fil Wi-Fi Sense activé.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Nettoyage du cache des miniatures désactivé.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Nettoyage du cache des miniatures activé.";
                        case "Storage Sense turned off.": return "Storage Sense désactivé.";
                        case "Storage Sense turned on.": return "Storage Sense activé.";
                        case "Recent files history disabled.": return "Historique des fichiers récents désactivé.";
                        case "Recent files history enabled.": return "Historique des fichiers récents activé.";
                        case "Unnecessary background services disabled.": return "Services d'arrière-plan inutiles désactivés.";
                        case "Unnecessary background services reverted to default.": return "Services d'arrière-plan inutiles rétablis par défaut.";
                        case "File Explorer default view optimized.": return "Vue par défaut de l'Explorateur de fichiers optimisée.";
                        case "File Explorer default view reverted to default.": return "Vue par défaut de l'Explorateur de fichiers rétablie.";
                    }
                    break;
                // A sentence missing from only this table would show in English for this language
                // alone.
                case "es":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Configuración de conexión a Internet optimizada.";
                        case "Internet connection settings reverted to default.": return "Configuración de conexión a Internet restablecida a los valores predeterminados.";
                        case "System telemetry data reporting disabled.": return "Envío de datos de telemetría del sistema desactivado.";
                        case "System telemetry data reporting enabled.": return "Envío de datos de telemetría del sistema activado.";
                        case "Start menu web search disabled.": return "Búsqueda web del menú de inicio desactivada.";
                        case "Start menu web search enabled.": return "Búsqueda web del menú de inicio activada.";
                        case "Sticky keys notifications disabled.": return "Notificaciones de teclas especiales desactivadas.";
                        case "Sticky keys notifications enabled.": return "Notificaciones de teclas especiales activadas.";
                        case "Added 'End Task' option to right-click context menu.": return "Opción 'Finalizar tarea' agregada al menú contextual del botón derecho.";
                        case "Removed 'End Task' option from right-click context menu.": return "Opción 'Finalizar tarea' eliminada del menú contextual del botón derecho.";
                        case "System location services turned off.": return "Servicios de ubicación del sistema desactivados.";
                        case "System location services turned on.": return "Servicios de ubicación del sistema activados.";
                        case "Classic Windows right-click context menu restored.": return "Menú contextual clásico de Windows restaurado.";
                        case "Classic Windows right-click context menu disabled.": return "Menú contextual clásico de Windows desactivado.";
                        case "Xbox Game DVR background recording turned off.": return "Grabación en segundo plano de Xbox Game DVR desactivada.";
                        case "Xbox Game DVR background recording turned on.": return "Grabación en segundo plano de Xbox Game DVR activada.";
                        case "Windows Copilot / Recall features disabled.": return "Funciones de Windows Copilot / Recall desactivadas.";
                        case "Windows Copilot / Recall features enabled.": return "Funciones de Windows Copilot / Recall activadas.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Uso compartido de red inalámbrica Wi-Fi Sense desactivado.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Uso compartido de red inalámbrica Wi-Fi Sense activado.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Tareas de limpieza de caché de miniaturas desactivadas.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Tareas de limpieza de caché de miniaturas activadas.";
                        case "Storage Sense turned off.": return "Sensor de almacenamiento desactivado.";
                        case "Storage Sense turned on.": return "Sensor de almacenamiento activado.";
                        case "Recent files history disabled.": return "Historial de archivos recientes desactivado.";
                        case "Recent files history enabled.": return "Historial de archivos recientes activado.";
                        case "Unnecessary background services disabled.": return "Servicios en segundo plano innecesarios desactivados.";
                        case "Unnecessary background services reverted to default.": return "Servicios en segundo plano innecesarios restablecidos a los valores predeterminados.";
                        case "File Explorer default view optimized.": return "Vista predeterminada del Explorador de archivos optimizada.";
                        case "File Explorer default view reverted to default.": return "Vista predeterminada del Explorador de archivos restablecida a los valores predeterminados.";
                    }
                    break;
                case "it":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Impostazioni della connessione Internet ottimizzate.";
                        case "Internet connection settings reverted to default.": return "Impostazioni della connessione Internet ripristinate ai valori predefiniti.";
                        case "System telemetry data reporting disabled.": return "Invio dei dati di telemetria del sistema disabilitato.";
                        case "System telemetry data reporting enabled.": return "Invio dei dati di telemetria del sistema abilitato.";
                        case "Start menu web search disabled.": return "Ricerca web del menu Start disabilitata.";
                        case "Start menu web search enabled.": return "Ricerca web del menu Start abilitata.";
                        case "Sticky keys notifications disabled.": return "Notifiche dei tasti permanenti disabilitate.";
                        case "Sticky keys notifications enabled.": return "Notifiche dei tasti permanenti abilitate.";
                        case "Added 'End Task' option to right-click context menu.": return "Opzione 'Termina attività' aggiunta al menu contestuale del tasto destro.";
                        case "Removed 'End Task' option from right-click context menu.": return "Opzione 'Termina attività' rimossa dal menu contestuale del tasto destro.";
                        case "System location services turned off.": return "Servizi di localizzazione del sistema disattivati.";
                        case "System location services turned on.": return "Servizi di localizzazione del sistema attivati.";
                        case "Classic Windows right-click context menu restored.": return "Menu contestuale classico di Windows ripristinato.";
                        case "Classic Windows right-click context menu disabled.": return "Menu contestuale classico di Windows disabilitato.";
                        case "Xbox Game DVR background recording turned off.": return "Registrazione in background di Xbox Game DVR disattivata.";
                        case "Xbox Game DVR background recording turned on.": return "Registrazione in background di Xbox Game DVR attivata.";
                        case "Windows Copilot / Recall features disabled.": return "Funzionalità Windows Copilot / Recall disabilitate.";
                        case "Windows Copilot / Recall features enabled.": return "Funzionalità Windows Copilot / Recall abilitate.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Condivisione della rete wireless Wi-Fi Sense disattivata.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Condivisione della rete wireless Wi-Fi Sense attivata.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Pulizia della cache delle miniature disabilitata.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Pulizia della cache delle miniature abilitata.";
                        case "Storage Sense turned off.": return "Sensore di memoria disattivato.";
                        case "Storage Sense turned on.": return "Sensore di memoria attivato.";
                        case "Recent files history disabled.": return "Cronologia dei file recenti disabilitata.";
                        case "Recent files history enabled.": return "Cronologia dei file recenti abilitata.";
                        case "Unnecessary background services disabled.": return "Servizi in background non necessari disabilitati.";
                        case "Unnecessary background services reverted to default.": return "Servizi in background non necessari ripristinati ai valori predefiniti.";
                        case "File Explorer default view optimized.": return "Visualizzazione predefinita di Esplora file ottimizzata.";
                        case "File Explorer default view reverted to default.": return "Visualizzazione predefinita di Esplora file ripristinata ai valori predefiniti.";
                    }
                    break;
                // The Cyrillic tables follow the same case list as the Latin-script ones.
                case "ru":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Настройки интернет-соединения оптимизированы.";
                        case "Internet connection settings reverted to default.": return "Настройки интернет-соединения возвращены по умолчанию.";
                        case "System telemetry data reporting disabled.": return "Отправка телеметрии системы отключена.";
                        case "System telemetry data reporting enabled.": return "Отправка телеметрии системы включена.";
                        case "Start menu web search disabled.": return "Веб-поиск в меню «Пуск» отключен.";
                        case "Start menu web search enabled.": return "Веб-поиск в меню «Пуск» включен.";
                        case "Sticky keys notifications disabled.": return "Оповещения о залипании клавиш отключены.";
                        case "Sticky keys notifications enabled.": return "Оповещения о залипании клавиш включены.";
                        case "Added 'End Task' option to right-click context menu.": return "Опция «Снять задачу» добавлена в контекстное меню правой кнопки мыши.";
                        case "Removed 'End Task' option from right-click context menu.": return "Опция «Снять задачу» удалена из контекстного меню правой кнопки мыши.";
                        case "System location services turned off.": return "Службы определения местоположения системы выключены.";
                        case "System location services turned on.": return "Службы определения местоположения системы включены.";
                        case "Classic Windows right-click context menu restored.": return "Классическое контекстное меню Windows восстановлено.";
                        case "Classic Windows right-click context menu disabled.": return "Классическое контекстное меню Windows отключено.";
                        case "Xbox Game DVR background recording turned off.": return "Фоновая запись Xbox Game DVR выключена.";
                        case "Xbox Game DVR background recording turned on.": return "Фоновая запись Xbox Game DVR включена.";
                        case "Windows Copilot / Recall features disabled.": return "Функции Windows Copilot / Recall отключены.";
                        case "Windows Copilot / Recall features enabled.": return "Функции Windows Copilot / Recall включены.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Общий доступ к беспроводным сетям Wi-Fi Sense отключен.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Общий доступ к беспроводным сетям Wi-Fi Sense включен.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Задачи очистки кэша эскизов отключены.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Задачи очистки кэша эскизов включены.";
                        case "Storage Sense turned off.": return "Контроль памяти отключен.";
                        case "Storage Sense turned on.": return "Контроль памяти включен.";
                        case "Recent files history disabled.": return "История недавно использовавшихся файлов отключена.";
                        case "Recent files history enabled.": return "История недавно использовавшихся файлов включена.";
                        case "Unnecessary background services disabled.": return "Ненужные фоновые службы отключены.";
                        case "Unnecessary background services reverted to default.": return "Ненужные фоновые службы возвращены по умолчанию.";
                        case "File Explorer default view optimized.": return "Представление проводника по умолчанию оптимизировано.";
                        case "File Explorer default view reverted to default.": return "Представление проводника по умолчанию возвращено к исходному.";
                    }
                    break;
                case "pt":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Configurações de conexão à Internet otimizadas.";
                        case "Internet connection settings reverted to default.": return "Configurações de conexão à Internet restauradas para o padrão.";
                        case "System telemetry data reporting disabled.": return "Envio de dados de telemetria do sistema desativado.";
                        case "System telemetry data reporting enabled.": return "Envio de dados de telemetria do sistema ativado.";
                        case "Start menu web search disabled.": return "Pesquisa web do menu Iniciar desativada.";
                        case "Start menu web search enabled.": return "Pesquisa web do menu Iniciar ativada.";
                        case "Sticky keys notifications disabled.": return "Notificações de teclas de aderência desativadas.";
                        case "Sticky keys notifications enabled.": return "Notificações de teclas de aderência ativadas.";
                        case "Added 'End Task' option to right-click context menu.": return "Opção 'Finalizar Tarefa' adicionada ao menu de contexto do botão direito.";
                        case "Removed 'End Task' option from right-click context menu.": return "Opção 'Finalizar Tarefa' removida do menu de contexto do botão direito.";
                        case "System location services turned off.": return "Serviços de localização do sistema desativados.";
                        case "System location services turned on.": return "Serviços de localização do sistema ativados.";
                        case "Classic Windows right-click context menu restored.": return "Menu de contexto clássico do Windows restaurado.";
                        case "Classic Windows right-click context menu disabled.": return "Menu de contexto clássico do Windows desativado.";
                        case "Xbox Game DVR background recording turned off.": return "Gravação em segundo plano do Xbox Game DVR desativada.";
                        case "Xbox Game DVR background recording turned on.": return "Gravação em segundo plano do Xbox Game DVR ativada.";
                        case "Windows Copilot / Recall features disabled.": return "Recursos do Windows Copilot / Recall desativados.";
                        case "Windows Copilot / Recall features enabled.": return "Recursos do Windows Copilot / Recall ativados.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Compartilhamento de rede sem fio Wi-Fi Sense desativado.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Compartilhamento de rede sem fio Wi-Fi Sense ativado.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Limpeza de cache de miniaturas desativada.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Limpeza de cache de miniaturas ativada.";
                        case "Storage Sense turned off.": return "Sensor de Armazenamento desativado.";
                        case "Storage Sense turned on.": return "Sensor de Armazenamento ativado.";
                        case "Recent files history disabled.": return "Histórico de arquivos recentes desativado.";
                        case "Recent files history enabled.": return "Histórico de arquivos recentes ativado.";
                        case "Unnecessary background services disabled.": return "Serviços desnecessários em segundo plano desativados.";
                        case "Unnecessary background services reverted to default.": return "Serviços desnecessários em segundo plano restaurados para o padrão.";
                        case "File Explorer default view optimized.": return "Visualização padrão do Explorador de Arquivos otimizada.";
                        case "File Explorer default view reverted to default.": return "Visualização padrão do Explorador de Arquivos restaurada para o padrão.";
                    }
                    break;
                case "nl":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Internetverbinding-instellingen geoptimaliseerd.";
                        case "Internet connection settings reverted to default.": return "Internetverbinding-instellingen hersteld naar standaard.";
                        case "System telemetry data reporting disabled.": return "Systeemtelemetrie-gegevensverzameling uitgeschakeld.";
                        case "System telemetry data reporting enabled.": return "Systeemtelemetrie-gegevensverzameling ingeschakeld.";
                        case "Start menu web search disabled.": return "Webzoeken in het startmenu uitgeschakeld.";
                        case "Start menu web search enabled.": return "Webzoeken in het startmenu ingeschakeld.";
                        case "Sticky keys notifications disabled.": return "Plaktoetsen-meldingen uitgeschakeld.";
                        case "Sticky keys notifications enabled.": return "Plaktoetsen-meldingen ingeschakeld.";
                        case "Added 'End Task' option to right-click context menu.": return "'Taak beëindigen' toegevoegd aan rechtsklik-contextmenu.";
                        case "Removed 'End Task' option from right-click context menu.": return "'Taak beëindigen' verwijderd uit rechtsklik-contextmenu.";
                        case "System location services turned off.": return "Systeemlocatiediensten uitgeschakeld.";
                        case "System location services turned on.": return "Systeemlocatiediensten ingeschakeld.";
                        case "Classic Windows right-click context menu restored.": return "Klassiek Windows-rechtsklikmenu hersteld.";
                        case "Classic Windows right-click context menu disabled.": return "Klassiek Windows-rechtsklikmenu uitgeschakeld.";
                        case "Xbox Game DVR background recording turned off.": return "Xbox Game DVR achtergrondopname uitgeschakeld.";
                        case "Xbox Game DVR background recording turned on.": return "Xbox Game DVR achtergrondopname ingeschakeld.";
                        case "Windows Copilot / Recall features disabled.": return "Windows Copilot / Recall-functies uitgeschakeld.";
                        case "Windows Copilot / Recall features enabled.": return "Windows Copilot / Recall-functies ingeschakeld.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Wi-Fi Sense draadloos netwerk delen uitgeschakeld.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Wi-Fi Sense draadloos netwerk delen ingeschakeld.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Miniaturencache-opruimtaken uitgeschakeld.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Miniaturencache-opruimtaken ingeschakeld.";
                        case "Storage Sense turned off.": return "Opslaginzicht (Storage Sense) uitgeschakeld.";
                        case "Storage Sense turned on.": return "Opslaginzicht (Storage Sense) ingeschakeld.";
                        case "Recent files history disabled.": return "Geschiedenis van recente bestanden uitgeschakeld.";
                        case "Recent files history enabled.": return "Geschiedenis van recente bestanden ingeschakeld.";
                        case "Unnecessary background services disabled.": return "Onnodige achtergronddiensten uitgeschakeld.";
                        case "Unnecessary background services reverted to default.": return "Onnodige achtergronddiensten hersteld naar standaard.";
                        case "File Explorer default view optimized.": return "Standaardweergave van Verkenner geoptimaliseerd.";
                        case "File Explorer default view reverted to default.": return "Standaardweergave van Verkenner hersteld naar standaard.";
                    }
                    break;
                case "pl":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Zoptymalizowano ustawienia połączenia internetowego.";
                        case "Internet connection settings reverted to default.": return "Przywrócono domyślne ustawienia połączenia internetowego.";
                        case "System telemetry data reporting disabled.": return "Wyłączono raportowanie telemetrii systemu.";
                        case "System telemetry data reporting enabled.": return "Włączono raportowanie telemetrii systemu.";
                        case "Start menu web search disabled.": return "Wyłączono wyszukiwanie w sieci w menu Start.";
                        case "Start menu web search enabled.": return "Włączono wyszukiwanie w sieci w menu Start.";
                        case "Sticky keys notifications disabled.": return "Wyłączono powiadomienia o klawiszach trwałych.";
                        case "Sticky keys notifications enabled.": return "Włączono powiadomienia o klawiszach trwałych.";
                        case "Added 'End Task' option to right-click context menu.": return "Dodano opcję 'Zakończ zadanie' do menu kontekstowego prawego przycisku myszy.";
                        case "Removed 'End Task' option from right-click context menu.": return "Usunięto opcję 'Zakończ zadanie' z menu kontekstowego prawego przycisku myszy.";
                        case "System location services turned off.": return "Wyłączono usługi lokalizacyjne systemu.";
                        case "System location services turned on.": return "Włączono usługi lokalizacyjne systemu.";
                        case "Classic Windows right-click context menu restored.": return "Przywrócono klasyczne menu kontekstowe Windows.";
                        case "Classic Windows right-click context menu disabled.": return "Wyłączono klasyczne menu kontekstowe Windows.";
                        case "Xbox Game DVR background recording turned off.": return "Wyłączono nagrywanie w tle Xbox Game DVR.";
                        case "Xbox Game DVR background recording turned on.": return "Włączono nagrywanie w tle Xbox Game DVR.";
                        case "Windows Copilot / Recall features disabled.": return "Wyłączono funkcje Windows Copilot / Recall.";
                        case "Windows Copilot / Recall features enabled.": return "Włączono funkcje Windows Copilot / Recall.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Wyłączono udostępnianie sieci bezprzewodowej Wi-Fi Sense.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Włączono udostępnianie sieci bezprzewodowej Wi-Fi Sense.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Wyłączono oczyszczanie pamięci podręcznej miniatur.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Włączono oczyszczanie pamięci podręcznej miniatur.";
                        case "Storage Sense turned off.": return "Wyłączono funkcję czujnika pamięci (Storage Sense).";
                        case "Storage Sense turned on.": return "Włączono funkcję czujnika pamięci (Storage Sense).";
                        case "Recent files history disabled.": return "Wyłączono historię ostatnich plików.";
                        case "Recent files history enabled.": return "Włączono historię ostatnich plików.";
                        case "Unnecessary background services disabled.": return "Wyłączono zbędne usługi w tle.";
                        case "Unnecessary background services reverted to default.": return "Przywrócono domyślne ustawienia zbędnych usług w tle.";
                        case "File Explorer default view optimized.": return "Zoptymalizowano domyślny widok Eksploratora plików.";
                        case "File Explorer default view reverted to default.": return "Przywrócono domyślny widok Eksploratora plików.";
                    }
                    break;
                // Last language table. Codes with pattern translations above but no table here,
                // such as "fi" or "sv", get English for these sentences.
                case "uk":
                    switch (baseTitle)
                    {
                        case "Internet connection settings optimized.": return "Налаштування інтернет-з'єднання оптимізовано.";
                        case "Internet connection settings reverted to default.": return "Налаштування інтернет-з'єднання повернуто за замовчуванням.";
                        case "System telemetry data reporting disabled.": return "Відправку телеметрії системи вимкнено.";
                        case "System telemetry data reporting enabled.": return "Відправку телеметрії системи увімкнено.";
                        case "Start menu web search disabled.": return "Веб-пошук у меню «Пуск» вимкнено.";
                        case "Start menu web search enabled.": return "Веб-пошук у меню «Пуск» увімкнено.";
                        case "Sticky keys notifications disabled.": return "Сповіщення про залипання клавіш вимкнено.";
                        case "Sticky keys notifications enabled.": return "Сповіщення про залипання клавіш увімкнено.";
                        case "Added 'End Task' option to right-click context menu.": return "Опцію «Зняти завдання» додано до контекстного меню правої кнопки миші.";
                        case "Removed 'End Task' option from right-click context menu.": return "Опцію «Зняти завдання» видалено з контекстного меню правої кнопки миші.";
                        case "System location services turned off.": return "Служби визначення місцезнаходження вимкнено.";
                        case "System location services turned on.": return "Служби визначення місцезнаходження увімкнено.";
                        case "Classic Windows right-click context menu restored.": return "Класичне контекстне меню Windows відновлено.";
                        case "Classic Windows right-click context menu disabled.": return "Класичне контекстне меню Windows вимкнено.";
                        case "Xbox Game DVR background recording turned off.": return "Фоновий запис Xbox Game DVR вимкнено.";
                        case "Xbox Game DVR background recording turned on.": return "Фоновий запис Xbox Game DVR увімкнено.";
                        case "Windows Copilot / Recall features disabled.": return "Функції Windows Copilot / Recall вимкнено.";
                        case "Windows Copilot / Recall features enabled.": return "Функції Windows Copilot / Recall увімкнено.";
                        case "Wi-Fi Sense wireless network sharing turned off.": return "Спільний доступ до бездротових мереж Wi-Fi Sense вимкнено.";
                        case "Wi-Fi Sense wireless network sharing turned on.": return "Спільний доступ до бездротових мереж Wi-Fi Sense увімкнено.";
                        case "Thumbnail cache cleanup tasks disabled.": return "Завдання очищення кешу ескізів вимкнено.";
                        case "Thumbnail cache cleanup tasks enabled.": return "Завдання очищення кешу ескізів увімкнено.";
                        case "Storage Sense turned off.": return "Контроль пам'яті вимкнено.";
                        case "Storage Sense turned on.": return "Контроль пам'яті увімкнено.";
                        case "Recent files history disabled.": return "Історію нещодавно відкритих файлів вимкнено.";
                        case "Recent files history enabled.": return "Історію нещодавно відкритих файлів увімкнено.";
                        case "Unnecessary background services disabled.": return "Непотрібні фонові служби вимкнено.";
                        case "Unnecessary background services reverted to default.": return "Непотрібні фонові служби повернуто за замовчуванням.";
                        case "File Explorer default view optimized.": return "Вид провідника за замовчуванням оптимізовано.";
                        case "File Explorer default view reverted to default.": return "Вид провідника за замовчуванням повернуто до вихідного.";
                    }
                    break;
            }
        }
        catch
        {
        }

        // Reached for sentences that are not recognised, for languages without an arm, for
        // key-based arms whose translation was empty, and after any caught exception.
        return baseTitle;
    }
}
