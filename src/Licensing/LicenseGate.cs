using System.Text.RegularExpressions;
using Headend.Localization;
using Headend.Net;
using MediaBrowser.Controller.LiveTv;

namespace Headend.Licensing;

/// <summary>Verificarea licentei ceruta de fiecare pornire de flux si de fiecare sincronizare.</summary>
public static class LicenseGate
{
    public static LicenseClient? Client => LicenseEntryPoint.Instance?.Client;

    public static bool AllowsFull => Allows(State, DateTimeOffset.UtcNow);

    public static string Reason => ReasonFor(State, DateTimeOffset.UtcNow);

    /// <summary>Fără licență, pornirea fluxului se refuză cu motivul, pe care Jellyfin îl arată.</summary>
    public static void Require()
    {
        LicenseClientState state = State;
        if (!Allows(state, DateTimeOffset.UtcNow))
        {
            throw new LiveTvConflictException(ReasonFor(state, DateTimeOffset.UtcNow));
        }
    }

    private static LicenseClientState State => Client?.State ?? new LicenseClientState();

    /// <summary>Doar modurile pe care serverul le dă cu o licență sau o perioadă de probă: proba și licența
    /// până la expirare, plata întârziată până la sfârșitul perioadei de grație.</summary>
    internal static bool Allows(LicenseClientState state, DateTimeOffset now) => state.Mode switch
    {
        LicenseMode.Trial => now < state.ExpiresAt,
        LicenseMode.Active => state.ExpiresAt is null || now < state.ExpiresAt,
        LicenseMode.PastDue => now < state.GraceUntil,
        _ => false,
    };

    internal static string ReasonFor(LicenseClientState state, DateTimeOffset now)
    {
        if (Allows(state, now))
        {
            return L.T("Licența permite toate funcțiile.", "The licence allows every feature.");
        }

        string why = state.Mode switch
        {
            LicenseMode.Pending => L.T("Licența așteaptă confirmarea plății.", "The licence is waiting for the payment to be confirmed."),
            LicenseMode.Locked => L.T("Licența este blocată; scrie-ne din pagina Licență.", "The licence is locked; contact us from the License page."),
            LicenseMode.Limited => L.T("Licența permite doar funcțiile de bază.", "The licence allows only the basic features."),
            LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue => L.T("Licența a expirat.", "The licence has expired."),
            _ => L.T("Nicio licență activă: pornește perioada de probă sau activează o cheie în pagina Licență.",
                "No active licence: start the trial or activate a key on the License page."),
        };
        if (string.IsNullOrEmpty(state.LastError))
        {
            return why;
        }

        // Refuzul sau eroarea serverului e motivul cel mai precis.
        return state.Mode == LicenseMode.None ? state.LastError : why + " " + L.T("Ultima verificare: ", "Last check: ") + state.LastError;
    }
}

public static class LicenseConfig
{
    public const string PluginVersion = "1.0.0";

    /// <summary>Serverul de licențe al producătorului.</summary>
    public const string DefaultServer = "https://license.taldero.works";

    /// <summary>Adresa de bază; <c>HEADEND_LICENSE_SERVER</c> o înlocuiește (un server pe mașina aceasta).</summary>
    public static string Server => (Environment.GetEnvironmentVariable("HEADEND_LICENSE_SERVER") is { Length: > 0 } s ? s : DefaultServer).TrimEnd('/');
}

/// <summary>Ce pleacă din jurnal spre suport: doar liniile plugin-ului, fără secrete.</summary>
public static class LicenseSecurity
{
    private static readonly Regex Secret = new(
        @"\b(password|passwd|pwd|parola|token|access_token|api[_-]?key|apikey|secret|authorization|x-emby-token|x-mediabrowser-token|licen[cs]e[_-]?key|key)(""?\s*[:=]\s*""?)(?:bearer\s+|basic\s+)?[^\s""',;&]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private static readonly Regex Email = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static IEnumerable<string> Select(IEnumerable<string> lines, string[] markers)
        => lines.Where(l => markers.Any(m => l.Contains(m, StringComparison.OrdinalIgnoreCase))).Select(Redact);

    /// <summary>URL-urile prin <see cref="SafeHttp.RedactText" />, apoi token-uri, parole, chei API și adrese de e-mail.</summary>
    public static string Redact(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return string.Empty;
        }

        try
        {
            string text = Secret.Replace(SafeHttp.RedactText(line), m => m.Groups[1].Value + m.Groups[2].Value + "***");
            return Email.Replace(text, "***@***");
        }
        catch (RegexMatchTimeoutException)
        {
            return "***"; // linia lungă poate tine un secret intreg; nu pleaca
        }
    }
}
