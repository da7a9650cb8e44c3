using System;

namespace Headend.Enigma2;

/// <summary>
/// Ce trebuie sa stie integrarea despre o boxa, in plus fata de tuner-ul Jellyfin.
/// </summary>
public sealed class BoxOptions : ICloneable
{
    /// <summary>
    /// The copy is shallow, so the Bouquets array is shared with the original. Give the copy its
    /// own array before changing it.
    /// </summary>
    public object Clone() => MemberwiseClone();

    /// <summary>
    /// Identitatea tuner-ului Jellyfin pentru care au fost scrise valorile.
    /// </summary>
    public string TunerId { get; set; } = string.Empty;

    /// <summary>
    /// The web interface port; streams use StreamPort.
    /// </summary>
    public int WebPort { get; set; } = 80;

    public int StreamPort { get; set; } = 8001;

    public bool UseHttps { get; set; }

    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Parola OpenWebif. La salvare trece in depozitul de secrete si aici ramane
    /// goala; ca exista o parola salvata arata <see cref="PasswordSet"/>.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>Daca exista o parola salvata pentru aceasta boxa.</summary>
    public bool PasswordSet { get; set; }

    /// <summary>
    /// Venit de la client: sterge parola salvata fara sa trimita una noua.
    /// </summary>
    public bool PasswordClear { get; set; }

    /// <summary>
    /// Referintele bouquet-urilor alese, in ordinea aleasa; gol inseamna toate.
    /// </summary>
    public string[] Bouquets { get; set; } = [];

    /// <summary>
    /// Include bouquet-urile de radio cand nu e ales niciun bouquet. Implicit oprit.
    /// </summary>
    public bool IncludeRadio { get; set; }
}
