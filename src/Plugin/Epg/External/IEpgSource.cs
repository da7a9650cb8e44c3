namespace Headend.Epg.External;

/// <summary>
/// A simple programme-guide source for one shape of schedule endpoint. Deliberately not a
/// general EPG plugin API: each source normalises its own endpoint and channel keys, while the
/// catalog matching and XMLTV generation around it stay shared.
/// </summary>
public interface IEpgSource
{
    /// <summary>Stable identifier, e.g. "nyouhu".</summary>
    string Id { get; }

    /// <summary>Short heading for the source's status panel, e.g. "NyouhuTV".</summary>
    string Name { get; }

    /// <summary>Lists the channels this source carries. One call per refresh.</summary>
    Task<List<SourceChannel>> GetChannelsAsync(CancellationToken cancellationToken);

    /// <summary>Lists a channel's programmes for one UTC calendar day.</summary>
    Task<List<ExternalProgram>> GetProgramsAsync(SourceChannel channel, DateOnly day, CancellationToken cancellationToken);

    /// <summary>
    /// Days <see cref="GetProgramsAsync"/> may be asked for in one request — per-channel
    /// endpoints answer one day at a time; a source whose single request serves every channel
    /// and day returns well above the fetch window here.
    /// </summary>
    int DaysPerRequest { get; }
}
