/*
 * Supplies the UI's translated strings: each public property passes its own name as a key to
 * Lookup. Lookup picks a table by the two-letter language of the current UI culture, falls back to
 * English when the language or key is missing, and finally returns the key itself. Nothing is
 * cached, so each read reflects the culture at that moment. A new string needs a property here
 * plus an entry under the same key in the tables, spelled exactly, since keys are compared
 * ordinally and case-sensitively.
 */
namespace VelriVio.UI.Localization;

/// <summary>
/// **Localization helpers for the agent UI.** Every string is looked up by
/// key in the dictionary that matches the current UI culture.
///
/// Index lookup: every locale dictionary below has the same keys, so
/// fallback to "en" is straightforward.
/// </summary>
public static class L
{
    // ------------------------------------------------------------------
    // Shell
    // ------------------------------------------------------------------
    public static string AppTitle => Lookup("AppTitle");
    /// <summary>
    /// Each property is an expression-bodied getter, so Lookup runs on every read. A property name
    /// and its key string can differ without a compile error, so a mismatch only shows up on screen
    /// as the raw key or the English fallback.
    /// </summary>
    public static string Hide => Lookup("Hide");
    public static string TrayShow => Lookup("TrayShow");
    public static string TrayExit => Lookup("TrayExit");
    public static string ToastMessageAdded => Lookup("ToastMessageAdded");
    public static string ToastStatusChanged => Lookup("ToastStatusChanged");
    /// <summary>
    /// The text carries a {0} placeholder, so the caller must format it:
    /// string.Format(L.ToastOpenHint, 42) in English gives "Ticket #42 — click to open it." The
    /// Hungarian text puts the placeholder first, so each locale keeps its own word order around
    /// it.
    /// </summary>
    public static string ToastOpenHint => Lookup("ToastOpenHint");

    // ------------------------------------------------------------------
    // HomeView
    // ------------------------------------------------------------------
    public static string HomeHeroTitle => Lookup("HomeHeroTitle");
    public static string HomeHeroSubtitle => Lookup("HomeHeroSubtitle");
    public static string RequestHelp => Lookup("RequestHelp");
    public static string RecentTickets => Lookup("RecentTickets");
    /// <summary>
    /// The trailing arrow is part of the text in each of the three tables, so it travels with the
    /// translated words.
    /// </summary>
    public static string SeeAll => Lookup("SeeAll");
    /// <summary>
    /// This is the short empty-state text; EmptyTicketsLong below is the longer variant that points
    /// to the home screen.
    /// </summary>
    public static string EmptyTickets => Lookup("EmptyTickets");
    public static string Open => Lookup("Open");

    // ------------------------------------------------------------------
    // TicketListView / TicketDetailView
    // ------------------------------------------------------------------
    public static string MyTickets => Lookup("MyTickets");
    public static string Refresh => Lookup("Refresh");
    /// <summary>
    /// Each locale's long text quotes its own RequestHelp label ("Request help", „Cere ajutor”,
    /// „Segítség kérése”), so renaming that button text means editing the quote in the same table
    /// too.
    /// </summary>
    public static string EmptyTicketsLong => Lookup("EmptyTicketsLong");
    public static string WriteReply => Lookup("WriteReply");
    public static string MarkResolved => Lookup("MarkResolved");
    public static string SendReply => Lookup("SendReply");
    public static string TicketClosed => Lookup("TicketClosed");
    public static string TicketClosedHint => Lookup("TicketClosedHint");

    // ------------------------------------------------------------------
    // NewTicketView
    // ------------------------------------------------------------------
    public static string NewTicket => Lookup("NewTicket");
    public static string Subject => Lookup("Subject");
    public static string SubjectPlaceholder => Lookup("SubjectPlaceholder");
    public static string DescribeProblem => Lookup("DescribeProblem");
    public static string DescribePlaceholder => Lookup("DescribePlaceholder");
    public static string Priority => Lookup("Priority");
    /// <summary>
    /// Both the name and the email labels carry "optional" in the text itself. Nothing in this
    /// class validates input, so the wording has to match what the form actually enforces.
    /// </summary>
    public static string YourName => Lookup("YourName");
    public static string YourNamePlaceholder => Lookup("YourNamePlaceholder");
    public static string YourEmail => Lookup("YourEmail");
    public static string AttachDiagnostics => Lookup("AttachDiagnostics");
    /// <summary>
    /// The three translations each list the same items, including a 24 h window, so a change to one
    /// needs matching edits in the others.
    /// </summary>
    public static string AttachDiagnosticsDetail => Lookup("AttachDiagnosticsDetail");
    public static string Cancel => Lookup("Cancel");
    public static string Send => Lookup("Send");

    // ------------------------------------------------------------------
    // Author type tags (Client / Admin / System)
    // ------------------------------------------------------------------
    public static string AuthorYou => Lookup("AuthorYou");
    /// <summary>
    /// These labels are what AuthorTypeToLabelConverter returns for CLIENT, ADMIN and SYSTEM, read
    /// fresh on each conversion.
    /// </summary>
    public static string AuthorSupport => Lookup("AuthorSupport");
    public static string AuthorSystem => Lookup("AuthorSystem");

    // ------------------------------------------------------------------
    // Lookup
    // ------------------------------------------------------------------
    private static readonly Dictionary<string, string> _en = new()
    {
        ["AppTitle"] = "SelreTec Support",
        ["Hide"] = "Hide",
        ["TrayShow"] = "Show window",
        ["TrayExit"] = "Exit",
        ["ToastMessageAdded"] = "New reply from support",
        ["ToastStatusChanged"] = "Ticket status changed",
        ["ToastOpenHint"] = "Ticket #{0} — click to open it.",
        ["HomeHeroTitle"] = "🛟 Need help with this machine?",
        ["HomeHeroSubtitle"] = "Open a ticket — our support team will reach out as soon as possible.",
        ["RequestHelp"] = "Request help",
        ["RecentTickets"] = "Recent tickets",
        ["SeeAll"] = "See all →",
        ["EmptyTickets"] = "You haven't filed any tickets yet.",
        ["Open"] = "Open →",
        ["MyTickets"] = "My tickets",
        ["Refresh"] = "Refresh",
        ["EmptyTicketsLong"] = "You haven't filed any tickets yet. Click 'Request help' on the home screen to start.",
        ["WriteReply"] = "Write a reply…",
        ["MarkResolved"] = "Mark resolved",
        ["SendReply"] = "Send reply",
        ["TicketClosed"] = "This ticket is closed.",
        ["TicketClosedHint"] = "Open a new ticket from the home screen if you need further help.",
        ["NewTicket"] = "New ticket",
        ["Subject"] = "Subject",
        ["SubjectPlaceholder"] = "Brief summary of the issue",
        ["DescribeProblem"] = "Describe the problem",
        ["DescribePlaceholder"] = "Steps to reproduce, expected vs. actual, error messages…",
        ["Priority"] = "Priority",
        ["YourName"] = "Your name (optional)",
        ["YourNamePlaceholder"] = "So support knows who's writing",
        ["YourEmail"] = "Your email (optional)",
        ["AttachDiagnostics"] = "Attach diagnostics from this machine (recommended)",
        ["AttachDiagnosticsDetail"] = "Includes: hardware, OS, network, recent system events (24 h), agent logs, RustDesk status. Usernames are scrubbed.",
        ["Cancel"] = "Cancel",
        ["Send"] = "Send",
        ["AuthorYou"] = "You",
        ["AuthorSupport"] = "Support",
        ["AuthorSystem"] = "System",
    };

    /// <summary>
    /// A key left out of the Romanian table causes no error, because Lookup then serves the English
    /// text for it.
    /// </summary>
    private static readonly Dictionary<string, string> _ro = new()
    {
        ["AppTitle"] = "Suport SelreTec",
        ["Hide"] = "Ascunde",
        ["TrayShow"] = "Afișează fereastra",
        ["TrayExit"] = "Ieșire",
        ["ToastMessageAdded"] = "Răspuns nou de la suport",
        ["ToastStatusChanged"] = "Starea tichetului s-a schimbat",
        ["ToastOpenHint"] = "Tichetul #{0} — apăsați pentru a-l deschide.",
        ["HomeHeroTitle"] = "🛟 Aveți nevoie de ajutor pe această stație?",
        ["HomeHeroSubtitle"] = "Deschideți un tichet — echipa de suport va răspunde cât de curând posibil.",
        ["RequestHelp"] = "Cere ajutor",
        ["RecentTickets"] = "Tichete recente",
        ["SeeAll"] = "Vezi toate →",
        ["EmptyTickets"] = "Nu aveți tichete deschise încă.",
        ["Open"] = "Deschide →",
        ["MyTickets"] = "Tichetele mele",
        ["Refresh"] = "Reîmprospătează",
        ["EmptyTicketsLong"] = "Nu aveți tichete deschise încă. Apăsați „Cere ajutor” pe ecranul principal pentru a începe.",
        ["WriteReply"] = "Scrieți un răspuns…",
        ["MarkResolved"] = "Marchează rezolvat",
        ["SendReply"] = "Trimite răspuns",
        ["TicketClosed"] = "Acest tichet este închis.",
        ["TicketClosedHint"] = "Deschideți un tichet nou de pe ecranul principal dacă aveți nevoie de mai mult ajutor.",
        ["NewTicket"] = "Tichet nou",
        ["Subject"] = "Subiect",
        ["SubjectPlaceholder"] = "Rezumat scurt al problemei",
        ["DescribeProblem"] = "Descrieți problema",
        ["DescribePlaceholder"] = "Pași de reproducere, comportament așteptat vs. real, mesaje de eroare…",
        ["Priority"] = "Prioritate",
        ["YourName"] = "Numele dvs. (opțional)",
        ["YourNamePlaceholder"] = "Astfel suportul știe cine scrie",
        ["YourEmail"] = "Email-ul dvs. (opțional)",
        ["AttachDiagnostics"] = "Atașează diagnostice de pe această stație (recomandat)",
        ["AttachDiagnosticsDetail"] = "Include: hardware, sistem de operare, rețea, evenimente recente (24 h), logurile agentului, statusul RustDesk. Numele de utilizator sunt eliminate.",
        ["Cancel"] = "Anulează",
        ["Send"] = "Trimite",
        ["AuthorYou"] = "Dvs.",
        ["AuthorSupport"] = "Suport",
        ["AuthorSystem"] = "Sistem",
    };

    /// <summary>
    /// The Hungarian table is looked up the same way. Keys are case-sensitive, so an entry spelled
    /// "apptitle" would never be found and would fall back to English.
    /// </summary>
    private static readonly Dictionary<string, string> _hu = new()
    {
        ["AppTitle"] = "SelreTec Támogatás",
        ["Hide"] = "Elrejtés",
        ["TrayShow"] = "Ablak megjelenítése",
        ["TrayExit"] = "Kilépés",
        ["ToastMessageAdded"] = "Új válasz a támogatástól",
        ["ToastStatusChanged"] = "A hibajegy állapota megváltozott",
        ["ToastOpenHint"] = "#{0} hibajegy — kattintson a megnyitáshoz.",
        ["HomeHeroTitle"] = "🛟 Segítségre van szüksége ezen a gépen?",
        ["HomeHeroSubtitle"] = "Nyisson hibajegyet — a támogatási csapatunk amint lehet jelentkezik.",
        ["RequestHelp"] = "Segítség kérése",
        ["RecentTickets"] = "Korábbi hibajegyek",
        ["SeeAll"] = "Összes →",
        ["EmptyTickets"] = "Még nincs nyitott hibajegye.",
        ["Open"] = "Megnyitás →",
        ["MyTickets"] = "Hibajegyeim",
        ["Refresh"] = "Frissítés",
        ["EmptyTicketsLong"] = "Még nincs nyitott hibajegye. Kattintson a kezdőképernyőn a „Segítség kérése” gombra a kezdéshez.",
        ["WriteReply"] = "Írjon választ…",
        ["MarkResolved"] = "Megoldottnak jelölés",
        ["SendReply"] = "Válasz küldése",
        ["TicketClosed"] = "Ez a hibajegy le van zárva.",
        ["TicketClosedHint"] = "Nyisson új hibajegyet a kezdőképernyőről, ha további segítségre van szüksége.",
        ["NewTicket"] = "Új hibajegy",
        ["Subject"] = "Tárgy",
        ["SubjectPlaceholder"] = "A probléma rövid összefoglalása",
        ["DescribeProblem"] = "Probléma leírása",
        ["DescribePlaceholder"] = "Lépésről lépésre, várt és tényleges viselkedés, hibaüzenetek…",
        ["Priority"] = "Prioritás",
        ["YourName"] = "Az ön neve (opcionális)",
        ["YourNamePlaceholder"] = "Hogy a támogatás tudja, ki ír",
        ["YourEmail"] = "Az ön email-címe (opcionális)",
        ["AttachDiagnostics"] = "Diagnosztika csatolása erről a gépről (ajánlott)",
        ["AttachDiagnosticsDetail"] = "Tartalmazza: hardver, operációs rendszer, hálózat, legutóbbi eseménynaplók (24 ó), agent log-ok, RustDesk állapot. A felhasználónevek el vannak távolítva.",
        ["Cancel"] = "Mégse",
        ["Send"] = "Küldés",
        ["AuthorYou"] = "Ön",
        ["AuthorSupport"] = "Támogatás",
        ["AuthorSystem"] = "Rendszer",
    };

    /// <summary>
    /// The tables are keyed by the lowercase two-letter language names that .NET cultures report. A
    /// locale is added by building its table and registering it here under that name.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _dictionaries = new()
    {
        ["en"] = _en,
        ["ro"] = _ro,
        ["hu"] = _hu,
    };

    /// <summary>
    /// Resolution has three tiers: the culture's table, then English, then the key itself. As a
    /// result, the method returns a non-null string and does not throw for an unknown key.
    /// </summary>
    private static string Lookup(string key)
    {
        // Only the language part of the culture counts: "ro-RO" and "ro-MD" both give "ro", and
        // "hu-HU" gives "hu". "de-DE" gives "de", which has no table, and the invariant culture
        // gives "iv"; both of those end up in English.
        var iso = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Both lookups must succeed to return here. A known language whose table lacks the key
        // drops to the English step instead of returning nothing.
        if (_dictionaries.TryGetValue(iso, out var dict) && dict.TryGetValue(key, out var v))
            return v;
        // When English lacks the key too, the key name itself is returned, so a misspelled key
        // appears on screen as raw text instead of throwing.
        return _en.TryGetValue(key, out var fallback) ? fallback : key;
    }
}
