using System.Collections.Generic;
using Headend.Secrets;

namespace Headend.Enigma2;

/// <summary>
/// Parolele boxelor Enigma2 (OpenWebif), tinute in depozitul de secrete cate
/// una pentru fiecare «tuner.id».
/// </summary>
public static class BoxSecrets
{
    /// <summary>Cheia unui tuner: <c>OpenWebifPassword:&lt;tuner.id&gt;</c>.</summary>
    public static string Key(string tunerId) => "OpenWebifPassword:" + tunerId;

    /// <summary>
    /// O copie a optiunilor cu parola luata din depozitul de secrete, cand nu au
    /// deja o parola. Obiectul primit nu se schimba.
    /// </summary>
    public static BoxOptions WithPassword(BoxOptions options)
    {
        // A password already present is kept. Without a TunerId there is no secret key, so the
        // same object comes back, not a copy.
        if (!string.IsNullOrEmpty(options.Password) || string.IsNullOrEmpty(options.TunerId))
        {
            return options;
        }

        // The change goes on a copy, so the stored configuration object never gets the plain-text
        // password.
        var completed = (BoxOptions)options.Clone();
        completed.Password = Plugin.Secret(Key(options.TunerId));

        return completed;
    }

    /// <summary>
    /// Muta parolele venite in clar in depozitul de secrete si le goleste in
    /// optiuni. Numai o cerere explicita sterge parola. Actualizeaza
    /// <see cref="BoxOptions.PasswordSet"/> si intoarce true daca s-a schimbat ceva.
    /// </summary>
    public static bool Absorb(IEnumerable<BoxOptions> boxes, SecretStore store)
    {
        var transformed = false;
        foreach (var box in boxes ?? [])
        {
            // A box without an id has no key and is left untouched, password and flags included.
            if (string.IsNullOrEmpty(box.TunerId))
            {
                continue;
            }

            // A new password takes precedence over PasswordClear when both arrive.
            if (!string.IsNullOrEmpty(box.Password))
            {
                store.Set(Key(box.TunerId), box.Password);
                box.Password = string.Empty;
                transformed = true;
            }
            else if (box.PasswordClear)
            {
                store.Set(Key(box.TunerId), null);
                transformed = true;
            }

            // The clear request is consumed here, so it is not saved and applied again on the next
            // save.
            box.PasswordClear = false;

            // PasswordSet follows the store, not the request, which also fixes a stale flag. A
            // change to the flag alone counts as a change.
            var has = store.Has(Key(box.TunerId));
            if (box.PasswordSet != has)
            {
                box.PasswordSet = has;
                transformed = true;
            }
        }

        return transformed;
    }
}
