/*
 * Supplies every interface text in German or English from one fixed table, chosen at startup from
 * the Windows display language and switchable while the program runs. Lookups go through the
 * shared instance: the indexer and `T` return a plain text, and `F` fills numbered placeholders
 * using the culture of the current language. `SetLanguage` is the only way to change the language.
 * It stores the new value first, then tells data bindings, and last calls the handlers that set
 * texts by hand. Any key that is not in the table comes back unchanged instead of failing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace BribeRio.Recovery.App;

/// <summary>
/// Texts shown in the interface in German and English.
///
/// `Loc.Instance["some.key"]` is enough in WPF for the binding to refresh when the language changes: the indexer
/// raises the standard `Item` PropertyChanged event. Code that assigns text to a control directly reads
/// `Loc.Instance[...]` and is refreshed by <see cref="LanguageChanged"/>.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The single shared instance, created when the type is first used; the private constructor
    /// means no second one can exist. Static fields are initialised in the order they are written,
    /// and this one comes before the `Texts` table. The constructor therefore runs while `Texts` is
    /// still null, so it must not read any text. Today it only reads the Windows culture, so this
    /// order works.
    /// </summary>
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Private so that every caller uses `Instance`, and so every binding and handler sees the same
    /// language.
    /// </summary>
    private Loc()
    {
        // Only the two-letter code is compared, so every German regional culture selects German.
        // For example, de-AT, de-CH and de-DE all give "de". Any other culture gives English:
        // fr-FR yields "fr", and the invariant culture yields "iv", so both fall back to "en".
        Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
    }

    /// <summary>
    /// Holds "de" or "en" after construction. After that it holds whatever string `SetLanguage`
    /// last accepted. Because the setter is private, changes always go through `SetLanguage`, and
    /// so they always raise the notifications.
    /// </summary>
    public string Language { get; private set; }
    /// <summary>
    /// This one test controls both which half of each text pair is returned and which culture `F`
    /// formats with. The comparison is exact and case-sensitive, so "DE" or "de-DE" counts as not
    /// German.
    /// </summary>
    public bool IsGerman => Language == "de";
    /// <summary>
    /// Computed on every read, so `F` picks up a language switch without any event of its own.
    /// `GetCultureInfo` returns a cached, read-only culture object, so repeated reads do not build
    /// a new one. The culture decides decimal marks: `F("progress.percent", 12.5)` gives "12,5 %"
    /// under de-DE and "12.5 %" under en-US.
    /// </summary>
    public CultureInfo Culture => CultureInfo.GetCultureInfo(IsGerman ? "de-DE" : "en-US");

    /// <summary>
    /// The default string comparer of the dictionary is ordinal and case-sensitive, so "Bus.usb"
    /// would not find "bus.Usb". When a key is not found, the key itself is returned. A misspelt
    /// key, or a key built at runtime from a value with no entry, then shows up as raw text instead
    /// of throwing. A null key makes `TryGetValue` throw an `ArgumentNullException`.
    /// </summary>
    public string this[string key] =>
        Texts.TryGetValue(key, out var pair) ? (IsGerman ? pair.De : pair.En) : key;

    /// <summary>
    /// Short form for code that sets texts directly. It reads the current language on each call, so
    /// it gives the new text only if called again after a switch, for example from a
    /// `LanguageChanged` handler.
    /// </summary>
    public static string T(string key) => Instance[key];
    /// <summary>
    /// The text looked up for the key serves as the format string, and placeholders are filled with
    /// `Instance.Culture`. Examples: `F("files.count", 42)` gives "42 Dateien" or "42 files", and
    /// `F("target.NotEnoughSpace", "2 GB", "1 GB")` gives "Not enough space: 2 GB needed, 1 GB
    /// free." Passing fewer arguments than the text has placeholders makes `string.Format` throw a
    /// `FormatException`. Extra arguments are ignored. An unknown key is used as the format string
    /// itself.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(Instance.Culture, Instance[key], args);

    /// <summary>Raised so windows that set texts by hand can run again.</summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Accepts any string without checking it. Only "de" selects German texts and the de-DE
    /// culture; every other value gives English texts and en-US while `Language` keeps the exact
    /// string that was passed in. Events are raised synchronously on the calling thread, in the
    /// order below.
    /// </summary>
    public void SetLanguage(string language)
    {
        // An unchanged value returns before any event is raised. This way, selecting the already
        // active language does not make every binding re-read and every handler rebuild its texts.
        if (language == Language) return;
        // Set before any notification, so that every binding or handler that reads the indexer,
        // `IsGerman` or `Culture` during the events already gets the new language.
        Language = language;
        // "Item[]" is the property name WPF links to indexer bindings. A single notification makes
        // every `[key]` binding on this object read its text again, whatever the key. Without it,
        // bound texts would keep the old language until their element is rebuilt.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // Separate notification for bindings that show the language code itself, for example the
        // state of a language selector.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        // `IsGerman` is computed from `Language`, so it needs its own notification. Without it, a
        // binding to `IsGerman` would keep showing the previous result.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGerman)));
        // Raised last, once bindings have been refreshed, so code that sets texts by hand runs
        // with the new values already in place. Handlers receive no arguments and read the texts
        // again through `Instance`, `T` or `F`.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Because `Instance` lives for the whole process, any handler attached to this event or to
    /// `LanguageChanged` keeps its target object alive until it is detached. Windows that subscribe
    /// should therefore unsubscribe when they close.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    // German, English.
    private static readonly Dictionary<string, (string De, string En)> Texts = new()
    {
        // App and start window
        ["app.name"] = ("BribeRio Recovery", "BribeRio Recovery"),
        ["app.beta"] = ("Beta", "Beta"),
        ["nav.about"] = ("Über", "About"),
        ["common.close"] = ("Schließen", "Close"),
        ["common.change"] = ("Ändern …", "Change …"),
        ["common.cancel"] = ("Abbrechen", "Cancel"),
        ["common.pause"] = ("Anhalten", "Pause"),
        ["common.resume"] = ("Fortsetzen", "Resume"),
        ["common.yes"] = ("Ja", "Yes"),
        ["common.no"] = ("Nein", "No"),
        ["common.files"] = ("Dateien", "files"),

        // About window
        ["about.tagline"] = (
            "Kostenlose Datenrettung für Windows. Ohne Wiederherstellungslimit, ohne Konto, vollständig auf Ihrem Rechner.",
            "Free data recovery for Windows. No recovery limit, no account, entirely on your computer."),
        ["about.version"] = ("Version {0}", "Version {0}"),
        ["about.offline"] = (
            "Das Programm arbeitet offline und überträgt keine Daten.",
            "The program works offline and transmits no data."),
        ["about.madeBy"] = ("Entwickelt von BribeRio", "Developed by BribeRio"),
        ["about.briberio"] = (
            "Software für Rechnungen, Warenwirtschaft und individuelle Geschäftsabläufe.",
            "Software for invoicing, inventory management and custom business workflows."),
        ["about.learnMore"] = ("BribeRio kennenlernen", "Discover BribeRio"),
        ["about.license"] = (
            "Kostenlos für private und gewerbliche Nutzung. Nutzungsbedingungen auf terms.example.",
            "Free for private and commercial use. Terms on terms.example."),
        ["footer.tool"] = ("Ein kostenloses Werkzeug von BribeRio", "A free tool by BribeRio"),

        // Start
        ["start.title"] = ("Wo waren die Dateien?", "Where were the files?"),
        ["start.subtitle"] = (
            "Wählen Sie den Datenträger oder ein Laufwerk. Das Programm liest nur und verändert nichts.",
            "Choose the drive or a volume. The program only reads and changes nothing."),
        ["start.admin"] = (
            "Für den direkten Zugriff auf Datenträger braucht Windows Administratorrechte. Abbilddateien lassen sich auch ohne öffnen.",
            "Windows requires administrator rights for direct access to drives. Disk images can be opened without them."),
        ["start.adminButton"] = ("Als Administrator neu starten", "Restart as administrator"),
        ["start.removable"] = ("Wechseldatenträger", "Removable drives"),
        ["start.internal"] = ("Laufwerke im Rechner", "Internal drives"),
        ["start.noRemovable"] = (
            "Kein Wechseldatenträger angeschlossen. Stecken Sie den USB-Stick oder die Speicherkarte ein – die Liste aktualisiert sich von selbst.",
            "No removable drive connected. Plug in the USB stick or memory card – the list updates itself."),
        ["start.system"] = ("Systemlaufwerk", "System drive"),
        ["start.openImage"] = ("Abbilddatei öffnen …", "Open disk image …"),
        ["start.openSession"] = ("Gespeicherte Suche fortsetzen …", "Continue saved search …"),
        ["start.refresh"] = ("Liste aktualisieren", "Refresh list"),
        ["start.selected"] = ("Ausgewählt", "Selected"),
        ["start.nothing"] = ("Noch nichts ausgewählt.", "Nothing selected yet."),
        ["start.search"] = ("Suche", "Search"),
        ["start.quick"] = ("Schnellsuche über die Dateisystemdaten", "Quick scan of file system records"),
        ["start.quickHint"] = (
            "Findet gelöschte Dateien mit Namen und Ordnern. Dauert Sekunden bis Minuten.",
            "Finds deleted files with their names and folders. Takes seconds to minutes."),
        ["start.deep"] = ("Tiefenscan nach Dateiinhalten", "Deep scan for file contents"),
        ["start.deepHint"] = (
            "Erkennt JPEG, PNG, PDF, ZIP und Office-Dateien auch ohne Dateisystem, etwa nach dem Formatieren. Liest den ganzen freien Bereich.",
            "Recognises JPEG, PNG, PDF, ZIP and Office files even without file system data, e.g. after formatting. Reads the whole free area."),
        ["start.freeOnly"] = ("Nur freie Bereiche durchsuchen", "Search free areas only"),
        ["start.existing"] = ("Auch vorhandene Dateien anzeigen", "Also list existing files"),
        ["start.existingHint"] = (
            "Für beschädigte oder nicht mehr lesbare Laufwerke.",
            "For damaged or unreadable drives."),
        ["start.go"] = ("Suche starten", "Start search"),
        ["start.imageFirst"] = ("Zuerst ein Abbild erstellen", "Create an image first"),
        ["start.imageFirstHint"] = (
            "Empfohlen bei Lesefehlern oder Geräuschen. Danach wird nur noch die Kopie gelesen.",
            "Recommended for read errors or noises. Afterwards only the copy is read."),
        ["start.safety"] = (
            "Speichern Sie gerettete Dateien nie auf dem Datenträger, den Sie retten. Das Programm prüft das Ziel vor dem Speichern.",
            "Never save rescued files to the drive you are rescuing. The program checks the target before saving."),
        ["start.wholeDevice"] = ("Ganzer Datenträger", "Entire drive"),
        ["start.free"] = ("{0} frei", "{0} free"),
        ["start.imageFile"] = ("Abbilddatei", "Disk image"),
        ["start.err.access"] = (
            "Kein Zugriff auf den Datenträger. Bitte als Administrator neu starten.",
            "No access to the drive. Please restart as administrator."),
        ["start.err.open"] = ("Der Datenträger ließ sich nicht öffnen: {0}", "The drive could not be opened: {0}"),
        ["start.err.vhd"] = (
            "Dynamische VHD-Dateien werden noch nicht unterstützt. Bitte eine feste VHD oder ein Rohabbild verwenden.",
            "Dynamic VHD files are not supported yet. Please use a fixed VHD or a raw image."),
        ["start.err.session"] = ("Die gespeicherte Suche ließ sich nicht laden.", "The saved search could not be loaded."),
        ["start.err.sessionSource"] = (
            "Die Quelle der gespeicherten Suche ist nicht verfügbar: {0}",
            "The source of the saved search is not available: {0}"),
        ["start.sessionMismatch"] = (
            "Der Datenträger hat sich seit dem Speichern verändert oder ist ein anderer. Trotzdem fortsetzen?",
            "The drive has changed since the search was saved, or it is a different one. Continue anyway?"),
        ["start.filterImages"] = ("Datenträgerabbilder", "Disk images"),
        ["start.filterSessions"] = ("Gespeicherte Suchen", "Saved searches"),
        ["start.filterAll"] = ("Alle Dateien", "All files"),

        // Bus types
        ["bus.Usb"] = ("USB", "USB"),
        ["bus.Sata"] = ("SATA", "SATA"),
        ["bus.Nvme"] = ("NVMe", "NVMe"),
        ["bus.Sd"] = ("SD-Karte", "SD card"),
        ["bus.Scsi"] = ("SCSI", "SCSI"),
        ["bus.Ata"] = ("ATA", "ATA"),
        ["bus.Virtual"] = ("Virtuell", "Virtual"),
        ["bus.Other"] = ("Sonstiger Anschluss", "Other"),
        ["bus.Unknown"] = ("Unbekannter Anschluss", "Unknown bus"),

        // Workspace
        ["ws.map"] = ("Karte", "Map"),
        ["ws.files"] = ("Dateien", "Files"),
        ["ws.newSearch"] = ("Neue Suche", "New search"),
        ["ws.saveSession"] = ("Suche speichern", "Save search"),
        ["ws.sessionSaved"] = ("Suche gespeichert: {0}", "Search saved: {0}"),
        ["ws.confirmLeave"] = ("Die Suche läuft noch. Wirklich abbrechen?", "The search is still running. Cancel it?"),
        ["ws.back"] = ("Zurück", "Back"),

        // Search phases
        ["phase.Preparing"] = ("Wird vorbereitet", "Preparing"),
        ["phase.ReadingPartitions"] = ("Partitionen werden gelesen", "Reading partitions"),
        ["phase.ReadingFileSystem"] = ("Dateisystem wird gelesen", "Reading file system"),
        ["phase.CheckingFiles"] = ("Gefundene Dateien werden geprüft", "Checking found files"),
        ["phase.DeepScan"] = ("Tiefenscan", "Deep scan"),
        ["phase.Finished"] = ("Suche abgeschlossen", "Search complete"),
        ["phase.Cancelled"] = ("Suche abgebrochen", "Search cancelled"),
        ["phase.Failed"] = ("Suche fehlgeschlagen", "Search failed"),

        // Progress
        ["phase.paused"] = ("Angehalten", "Paused"),
        ["progress.speed"] = ("{0} % · {1}/s · noch {2}", "{0} % · {1}/s · {2} left"),
        ["progress.percent"] = ("{0} %", "{0} %"),
        ["progress.items"] = ("{0} von {1}", "{0} of {1}"),

        // Found drawer
        ["found.title"] = ("Gefunden", "Found"),
        ["found.files"] = ("gelöschte Dateien", "deleted files"),
        ["found.latest"] = ("Zuletzt gefunden", "Latest finds"),
        ["found.none"] = ("Noch nichts gefunden.", "Nothing found yet."),
        ["found.doneBanner"] = (
            "Suche abgeschlossen: {0} Dateien gefunden, davon {1} gut erhalten.",
            "Search complete: {0} files found, {1} of them intact."),
        ["found.view"] = ("Dateien ansehen", "View files"),
        ["found.problems.BITLOCKER"] = (
            "Eine Partition ist mit BitLocker verschlüsselt. Entsperren Sie sie in Windows und wählen Sie dann das Laufwerk.",
            "A partition is encrypted with BitLocker. Unlock it in Windows, then choose the volume."),

        // Map legend
        ["legend.good"] = ("Gelöscht, gut erhalten", "Deleted, intact"),
        ["legend.partial"] = ("Teilweise überschrieben", "Partly overwritten"),
        ["legend.carved"] = ("Im Tiefenscan gefunden", "Found by deep scan"),
        ["legend.meta"] = ("Dateisystem-Verwaltung", "File system records"),
        ["legend.used"] = ("Belegt", "In use"),
        ["legend.free"] = ("Frei, durchsucht", "Free, searched"),
        ["legend.unread"] = ("Noch nicht gelesen", "Not read yet"),
        ["legend.bad"] = ("Lesefehler", "Read error"),
        ["legend.copied"] = ("Kopiert", "Copied"),
        ["map.hover"] = ("{0} – {1} · {2} gefundene Dateien", "{0} – {1} · {2} files found"),
        ["map.hint"] = (
            "Linien verbinden den Eintrag einer Datei mit ihren Datenblöcken. Klicken Sie auf einen Block, um die Dateien dieses Bereichs zu sehen.",
            "Lines connect a file's record with its data blocks. Click a block to see the files in that area."),

        // File list
        ["cat.Image"] = ("Bilder", "Images"),
        ["cat.Document"] = ("Dokumente", "Documents"),
        ["cat.Pdf"] = ("PDF", "PDF"),
        ["cat.Spreadsheet"] = ("Tabellen", "Spreadsheets"),
        ["cat.Presentation"] = ("Präsentationen", "Presentations"),
        ["cat.Archive"] = ("Archive", "Archives"),
        ["cat.Audio"] = ("Audio", "Audio"),
        ["cat.Video"] = ("Video", "Video"),
        ["cat.Text"] = ("Text", "Text"),
        ["cat.Other"] = ("Sonstige", "Other"),
        ["files.folders"] = ("Ordner", "Folders"),
        ["files.all"] = ("Alle Dateien", "All files"),
        ["files.deep"] = ("Tiefenscan", "Deep scan"),
        ["files.unknownFolder"] = ("Ordner unbekannt", "Unknown folder"),
        ["files.type"] = ("Dateityp", "File type"),
        ["files.condition"] = ("Zustand", "Condition"),
        ["files.origin"] = ("Herkunft", "Source"),
        ["files.size"] = ("Größe", "Size"),
        ["files.sizeAll"] = ("Alle", "All"),
        ["files.showExisting"] = ("Vorhandene Dateien zeigen", "Show existing files"),
        ["files.range"] = ("Bereich {0} – {1}", "Area {0} – {1}"),
        ["files.search"] = ("Name suchen", "Search name"),
        ["files.count"] = ("{0} Dateien", "{0} files"),
        ["files.selectAll"] = ("Alle markieren", "Select all"),
        ["files.selectNone"] = ("Keine", "None"),
        ["col.name"] = ("Name", "Name"),
        ["col.folder"] = ("Ordner", "Folder"),
        ["col.size"] = ("Größe", "Size"),
        ["col.modified"] = ("Geändert", "Modified"),
        ["col.state"] = ("Zustand", "Condition"),
        ["col.origin"] = ("Herkunft", "Source"),
        ["origin.FileSystem"] = ("Dateisystem", "File system"),
        ["origin.DeepScan"] = ("Tiefenscan", "Deep scan"),
        ["state.verified"] = ("Geprüft", "Verified"),
        ["state.good"] = ("Gut erhalten", "Intact"),
        ["state.partial"] = ("Teilweise überschrieben", "Partly overwritten"),
        ["state.overwritten"] = ("Überschrieben", "Overwritten"),
        ["state.damaged"] = ("Beschädigt", "Damaged"),
        ["state.unchecked"] = ("Ungeprüft", "Not checked"),
        ["state.existing"] = ("Vorhanden", "Existing"),
        ["state.encrypted"] = ("Verschlüsselt", "Encrypted"),

        // Preview
        ["preview.tab"] = ("Vorschau", "Preview"),
        ["preview.hex"] = ("Hex", "Hex"),
        ["preview.select"] = ("Wählen Sie eine Datei, um sie anzusehen.", "Select a file to view it."),
        ["preview.loading"] = ("Vorschau wird geladen …", "Loading preview …"),
        ["preview.none"] = (
            "Keine Vorschau für diesen Dateityp. Die Hex-Ansicht zeigt den Inhalt.",
            "No preview for this file type. The hex view shows the content."),
        ["preview.tooLarge"] = ("Die Datei ist für die Vorschau zu groß.", "The file is too large for the preview."),
        ["preview.failed"] = (
            "Vorschau nicht möglich: Der Inhalt lässt sich nicht darstellen.",
            "No preview: the content cannot be displayed."),
        ["preview.pageOf"] = ("Seite 1 von {0}", "Page 1 of {0}"),

        // Details and recoverability
        ["details.size"] = ("Größe", "Size"),
        ["details.modified"] = ("Geändert", "Modified"),
        ["details.created"] = ("Erstellt", "Created"),
        ["details.place"] = ("Ort", "Location"),
        ["details.condition"] = ("Zustand", "Condition"),
        ["details.check"] = ("Prüfung", "Check"),
        ["details.origin"] = ("Herkunft", "Source"),
        ["details.fragments"] = ("Fragmente", "Fragments"),
        ["details.location"] = ("Lage auf dem Datenträger", "Location on the drive"),
        ["details.copyPath"] = ("Pfad kopieren", "Copy path"),
        ["prospect.Good"] = (
            "Alle Datenblöcke sind noch frei – gute Aussicht auf eine vollständige Wiederherstellung.",
            "All data blocks are still free – good chance of a complete recovery."),
        ["prospect.PartlyOverwritten"] = (
            "Ein Teil der Datenblöcke wurde inzwischen neu belegt. Teile der Datei können fehlen.",
            "Some data blocks have been reused since. Parts of the file may be missing."),
        ["prospect.Overwritten"] = (
            "Alle Datenblöcke wurden neu belegt. Der Inhalt ist sehr wahrscheinlich überschrieben.",
            "All data blocks have been reused. The content is most likely overwritten."),
        ["prospect.Unknown"] = (
            "Belegung unbekannt, weil kein lesbares Dateisystem vorliegt.",
            "Allocation unknown because there is no readable file system."),
        ["prospect.existing"] = ("Vorhandene Datei, nicht gelöscht.", "Existing file, not deleted."),
        ["integrity.Valid"] = (
            "Struktur vollständig geprüft – die Datei ist in sich stimmig.",
            "Structure fully checked – the file is consistent."),
        ["integrity.NotChecked"] = (
            "Für diesen Dateityp gibt es keine Strukturprüfung.",
            "There is no structural check for this file type."),
        ["integrity.headerOk"] = (
            "Der Dateikopf passt zum Dateityp, der Rest ist ungeprüft.",
            "The file header matches the type; the rest is not checked."),
        ["integrity.Damaged"] = ("Beschädigt: {0}.", "Damaged: {0}."),
        ["integrity.Unsupported"] = (
            "Mit EFS verschlüsselt – nur mit dem Schlüssel des Benutzers lesbar.",
            "Encrypted with EFS – readable only with the user's key."),
        ["integrity.empty"] = ("Leere Datei.", "Empty file."),

        // Check result reasons
        ["note.ZERO"] = (
            "der Inhalt besteht nur aus Nullen (typisch für SSDs mit TRIM)",
            "the content is all zeros (typical of SSDs with TRIM)"),
        ["note.HEADER_MISMATCH"] = ("der Dateikopf passt nicht zum Dateityp", "the file header does not match the type"),
        ["note.FORMAT_INVALID"] = ("kein gültiges Dateiformat", "not a valid file format"),
        ["note.TRUNCATED"] = ("die Datei endet vorzeitig", "the file ends early"),
        ["note.BROKEN"] = ("die Datei enthält fremde Daten", "the file contains foreign data"),
        ["note.CRC"] = ("Prüfsummen stimmen nicht", "checksums do not match"),
        ["note.XREF"] = ("der PDF-Querverweis zeigt ins Leere", "the PDF cross-reference is broken"),
        ["note.NO_EOF"] = ("das PDF-Ende fehlt", "the end of the PDF is missing"),
        ["note.INCOMPLETE"] = ("Bilddaten unvollständig", "image data incomplete"),
        ["note.CENTRAL_DIRECTORY"] = (
            "das Inhaltsverzeichnis des Archivs ist beschädigt",
            "the archive's central directory is damaged"),
        ["note.LOCAL_HEADER"] = ("ein Archiveintrag ist beschädigt", "an archive entry is damaged"),
        ["note.LOCAL_HEADERS"] = ("Archiveinträge sind beschädigt", "archive entries are damaged"),
        ["note.CLUSTER_OUT_OF_RANGE"] = (
            "die Datenposition liegt außerhalb des Datenträgers",
            "the data position lies outside the drive"),
        ["note.READ_ERROR"] = ("Lesefehler", "read error"),
        ["note.ENTRY_CHECKSUM"] = ("der Verzeichniseintrag ist teilweise beschädigt", "the directory entry is partly damaged"),
        ["note.TOO_LARGE"] = ("das Dateiende wurde nicht gefunden", "the end of the file was not found"),
        ["note.TOO_LARGE_TO_CHECK"] = ("zu groß für eine vollständige Prüfung", "too large for a complete check"),
        ["note.METHOD"] = ("Kompressionsverfahren wird nicht geprüft", "compression method is not checked"),
        ["flag.NameIncomplete"] = (
            "Bei FAT geht der erste Buchstabe des Kurznamens beim Löschen verloren; er ist durch „_“ ersetzt.",
            "FAT loses the first letter of the short name on deletion; it is replaced by “_”."),
        ["flag.NameGuessed"] = (
            "FAT löscht den ersten Buchstaben kurzer Namen; er wurde nach dem Namensschema von Kameras ergänzt (IMG_, DSC_ …).",
            "FAT erases the first letter of short names; it was completed from the camera naming scheme (IMG_, DSC_ …)."),
        ["flag.FolderUnknown"] = (
            "Der ursprüngliche Ordner ließ sich nicht vollständig rekonstruieren.",
            "The original folder could not be fully reconstructed."),
        ["flag.ContiguityAssumed"] = (
            "FAT und exFAT vergessen die Reihenfolge der Blöcke gelöschter Dateien; die Datei wird als zusammenhängend gelesen.",
            "FAT and exFAT forget the block order of deleted files; the file is read as contiguous."),
        ["flag.HighWordGuessed"] = (
            "Die Startposition wurde rekonstruiert (FAT32 löscht einen Teil der Adresse).",
            "The start position was reconstructed (FAT32 erases part of the address)."),
        ["flag.Compressed"] = ("NTFS-komprimiert – wird beim Speichern entpackt.", "NTFS-compressed – decompressed when saving."),
        ["flag.ConfirmedByDeepScan"] = ("Vom Tiefenscan an derselben Stelle bestätigt.", "Confirmed by the deep scan at the same position."),

        // Selection and export bar
        ["bar.selected"] = ("{0} Dateien ausgewählt · {1}", "{0} files selected · {1}"),
        ["bar.none"] = ("Markieren Sie die Dateien, die Sie retten möchten.", "Tick the files you want to recover."),
        ["bar.saveTo"] = ("Speichern nach", "Save to"),
        ["bar.recover"] = ("Wiederherstellen", "Recover"),
        ["target.Ok"] = ("Anderer Datenträger · {0} frei", "Different drive · {0} free"),
        ["target.SameDevice"] = (
            "Dieses Ziel liegt auf dem Datenträger, der gerettet wird. Bitte ein anderes Ziel wählen.",
            "This target is on the drive being rescued. Please choose another target."),
        ["target.SameDiskOtherPartition"] = (
            "Gleicher Datenträger, andere Partition – besser ein externes Ziel wählen.",
            "Same drive, other partition – better choose an external target."),
        ["target.NotEnoughSpace"] = ("Nicht genug Platz: {0} nötig, {1} frei.", "Not enough space: {0} needed, {1} free."),
        ["target.NotWritable"] = ("Bitte einen Zielordner wählen.", "Please choose a target folder."),
        ["target.Unknown"] = ("Das Ziel konnte nicht geprüft werden.", "The target could not be checked."),

        // Export
        ["export.title"] = ("Dateien werden gespeichert", "Saving files"),
        ["export.progress"] = ("{0} von {1} · {2}", "{0} of {1} · {2}"),
        ["export.folderPick"] = ("Zielordner für die geretteten Dateien", "Target folder for the recovered files"),
        ["export.runFolder"] = ("BribeRio Recovery {0}", "BribeRio Recovery {0}"),

        // Done screen
        ["done.title"] = ("Fertig: {0} Dateien gerettet", "Done: {0} files recovered"),
        ["done.saved"] = ("vollständig gespeichert", "saved completely"),
        ["done.partial"] = ("mit Einschränkungen", "with limitations"),
        ["done.failed"] = ("nicht gespeichert", "not saved"),
        ["done.openFolder"] = ("Ordner öffnen", "Open folder"),
        ["done.openReport"] = ("Bericht öffnen", "Open report"),
        ["done.back"] = ("Zurück zu den Dateien", "Back to files"),
        ["done.check"] = (
            "Öffnen Sie gleich einige wichtige Dateien, bevor Sie den ursprünglichen Datenträger wieder benutzen.",
            "Open a few important files right away, before you use the original drive again."),

        // Disk image
        ["img.title"] = ("Abbild erstellen", "Create image"),
        ["img.text"] = (
            "Das Programm kopiert den Datenträger Sektor für Sektor in eine Datei. Unlesbare Stellen werden übersprungen und notiert – so ist der Rest gesichert, bevor ein schwacher Datenträger ganz ausfällt.",
            "The program copies the drive sector by sector into a file. Unreadable spots are skipped and recorded – so the rest is saved before a weak drive fails completely."),
        ["img.source"] = ("Quelle", "Source"),
        ["img.target"] = ("Abbilddatei", "Image file"),
        ["img.start"] = ("Abbild erstellen", "Create image"),
        ["img.progress"] = ("{0} von {1} · {2}/s · noch {3}", "{0} of {1} · {2}/s · {3} left"),
        ["img.bad"] = ("Unlesbar: {0}", "Unreadable: {0}"),
        ["img.done"] = ("Abbild fertig", "Image complete"),
        ["img.doneText"] = ("Das Abbild ist vollständig. Ab jetzt wird nur noch die Kopie gelesen.", "The image is complete. From now on only the copy is read."),
        ["img.searchNow"] = ("Abbild jetzt durchsuchen", "Search the image now"),
        ["img.sha"] = ("SHA-256", "SHA-256"),
        ["img.resume"] = ("Ein unvollständiges Abbild wird fortgesetzt.", "An incomplete image will be continued."),
    };
}
