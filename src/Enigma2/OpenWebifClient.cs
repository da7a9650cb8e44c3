namespace Headend.Enigma2;

/// <summary>Clientul OpenWebif al unui receptor Enigma2.</summary>
public sealed class OpenWebifClient
{
    public OpenWebifClient(string url, BoxOptions options) => throw new NotImplementedException("issue 5");

    public TimeSpan RequestTimeout { get; set; }

    public TimeSpan EpgTimeout { get; set; }

    public static string NormalizeHost(string url) => throw new NotImplementedException("issue 5");

    public Task<BoxInfo> GetInfoAsync(CancellationToken cancellationToken) => throw new NotImplementedException("issue 5");

    public Task<IReadOnlyList<Bouquet>> GetBouquetsAsync(bool radio, CancellationToken cancellationToken) => throw new NotImplementedException("issue 5");

    public Task<IReadOnlyList<BoxProgram>> GetBouquetEpgAsync(string bouquetReference, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
        => throw new NotImplementedException("issue 5");

    /// <summary>Fluxul MPEG-TS al serviciului, de pe portul de stream al boxei, cu autentificarea ei; raspunsul vine dupa antete.</summary>
    public Task<HttpResponseMessage> OpenStreamAsync(ServiceReference service, CancellationToken cancellationToken)
        => throw new NotImplementedException("issue 5");
}

/// <summary>O referinta de serviciu Enigma2 ("1:0:19:132F:3EF:1:C00000:0:0:0:").</summary>
public sealed class ServiceReference
{
    public string StableId => throw new NotImplementedException("issue 5");

    public bool IsHd => throw new NotImplementedException("issue 5");

    /// <summary>Multiplexul (namespace:tsid:onid) pe care sta serviciul: canalele din acelasi mux impart un tuner.</summary>
    public string Mux => throw new NotImplementedException("issue 5");

    /// <summary>Referinta canonica, asa cum o cere portul de stream ("1:0:19:132F:3EF:1:C00000:0:0:0:").</summary>
    public override string ToString() => throw new NotImplementedException("issue 5");

    public static bool TryParse(string? value, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ServiceReference? reference)
        => throw new NotImplementedException("issue 5");
}
