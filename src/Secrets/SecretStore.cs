using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Headend.Secrets;

/// <summary>Secretele plugin-ului (parole, token-uri) în format propriu, criptat — niciodată în PluginConfiguration/JSON-ul global cu textul clar.
/// Cheia: un fișier generat o dată (random) + Id-ul serverului + denumirea plugin-ului, trecute
/// prin HKDF: fără cheia pe disc e inutil, iar fișierul criptat nu funcționează pe alt server.</summary>
public sealed class SecretStore
{
    public const string FileName = "secrets.enc.json";
    public const string KeyFileName = "secrets.key";
    const string Prefix = "v1:";

    readonly string _folder;
    readonly string _serverId;
    readonly string _product;
    Dictionary<string, string>? _items;
    byte[]? _key;
    readonly object _lock = new();

    public SecretStore(string folder, string serverId, string product)
    {
        _folder = folder;
        // A null id becomes empty, so the key info ends in ":".
        _serverId = serverId ?? string.Empty;
        _product = product;
    }

    /// <summary>Mesaj pentru jurnal — magazinul nu știe ILogger; cablat la startup.</summary>
    public event Action<string>? Warning;

    string FilePath => Path.Combine(_folder, FileName);
    string KeyPath => Path.Combine(_folder, KeyFileName);

    public string Get(string name)
    {
        lock (_lock)
        {
            if (!Load().TryGetValue(name, out var blob)) return string.Empty;
            try
            {
                var data = Convert.FromBase64String(blob[Prefix.Length..]);
                // Blob layout is nonce (12) | tag (16) | ciphertext, so a 5-byte secret is stored
                // as 33 bytes and cleartext length is the total minus 28.
                var cleartext = new byte[data.Length - 12 - 16];
                using var gcm = new AesGcm(Key(), 16);
                gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), cleartext, Aad(name));
                return Encoding.UTF8.GetString(cleartext);
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
            {
                // Valorile nedecriptabile trec ca fără parolă — cel puțin în jurnal se vede că n-a fost chiar neconfigurat
                Warning?.Invoke($"secretul {name} nu se poate decripta (cheia sau id-ul serverului s-a schimbat); reintrodu-l in pagina plugin-ului");
                return string.Empty;
            }
        }
    }

    /// <summary>Există? — Get n-o poate spune: decriptarea eșuată întoarce exact același string gol.</summary>
    public bool Has(string name)
    {
        lock (_lock) return Load().ContainsKey(name);
    }

    public IReadOnlyList<string> Names()
    {
        lock (_lock) return Load().Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    /// <summary>Șir gol = ștergere. Restul: cifrat cu un nonce nou la fiecare scriere.</summary>
    public void Set(string name, string value)
    {
        lock (_lock)
        {
            var items = Load(forWrite: true);
            if (string.IsNullOrEmpty(value))
            {
                // Removing an absent name skips the save.
                if (!items.Remove(name)) return;
            }
            else
            {
                var cleartext = Encoding.UTF8.GetBytes(value);
                var nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[cleartext.Length];
                var tag = new byte[16];
                using (var gcm = new AesGcm(Key(), 16))
                    gcm.Encrypt(nonce, cleartext, cipher, tag, Aad(name));
                // Concatenation order must match the slices in Get, or every value fails to
                // decrypt.
                items[name] = Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
            }
            Save(items);
        }
    }

    /// <summary>
    /// The AAD binds each blob to its name and product, so a value copied under another name fails
    /// authentication instead of decrypting.
    /// </summary>
    byte[] Aad(string name) => Encoding.UTF8.GetBytes(_product + "|" + name);

    /// <summary>Un fișier care nu se poate citi acum (blocat, eroare IO) nu trece drept gol: nu se ține minte, iar o scriere
    /// (<paramref name="forWrite"/>) eșuează în loc să-l înlocuiască. Un fișier stricat contează ca gol.</summary>
    Dictionary<string, string> Load(bool forWrite = false)
    {
        // Once loaded, later changes to the file by others are not seen.
        if (_items is not null) return _items;
        var items = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                if (parsed is not null)
                    foreach (var kv in parsed.Where(kv => kv.Value is not null && kv.Value.StartsWith(Prefix, StringComparison.Ordinal)))
                        items[kv.Key] = kv.Value;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Nu pierde pluginul, dar logul dă motivul.
            Warning?.Invoke("fisierul secrets.enc.json nu se poate citi: " + e.Message);
            // Corrupt JSON is cached as empty and is replaced on the next write. IO errors are not
            // cached, and a write rethrows so an unreadable file is never overwritten.
            if (e is not JsonException)
            {
                if (forWrite) throw;
                return items;
            }
        }
        return _items = items;
    }

    void Save(Dictionary<string, string> items)
    {
        Directory.CreateDirectory(_folder);
        var tmp = FilePath + ".tmp";
        // Temp file plus move means a crash never leaves a half-written file; permissions are
        // restricted before it takes the real name.
        File.WriteAllText(tmp, JsonSerializer.Serialize(items));
        Restrict(tmp);
        File.Move(tmp, FilePath, true);
        _items = items;
    }

    byte[] Key()
    {
        if (_key is not null) return _key;
        byte[] material;
        if (File.Exists(KeyPath))
        {
            // Trim tolerates a trailing newline from hand edits.
            material = Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
        }
        else
        {
            Directory.CreateDirectory(_folder);
            material = RandomNumberGenerator.GetBytes(32);
            var tmp = KeyPath + ".tmp";
            File.WriteAllText(tmp, Convert.ToBase64String(material));
            Restrict(tmp);
            File.Move(tmp, KeyPath, true);
        }
        // The key depends on product and server id; changing either makes every stored value
        // undecryptable, and Get then returns empty and warns.
        var info = Encoding.UTF8.GetBytes(_product + ":" + _serverId);
        return _key = HKDF.DeriveKey(HashAlgorithmName.SHA256, material, 32, info, Encoding.UTF8.GetBytes("plugin-secrets"));
    }

    static void Restrict(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
