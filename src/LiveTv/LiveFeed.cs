using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

/// <summary>
/// One tuned source shared by several readers. The source is written into rolling files;
/// each reader reads them independently, so nobody can starve anyone else.
/// </summary>
internal sealed class LiveFeed
{
  // The source is written into one file per minute; readers are served byte ranges out of
  // these files.
  private static readonly TimeSpan FileDuration = TimeSpan.FromMinutes(1);
  internal static readonly TimeSpan UnlimitedCeiling = TimeSpan.FromHours(6);
  internal static readonly TimeSpan ReaderLagAllowance = TimeSpan.FromMinutes(30);
  private const int MaxReconnects = 3;
  private const int TsPacket = 188;

  /// <summary>Readers attached to this feed.</summary>
  public int Viewers => Volatile.Read(ref _attached);

  /// <summary>When the source was opened; used to gauge how much live edge has accumulated.</summary>
  public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;

  /// <summary>Set once the source could not be reopened. An ended feed takes no new readers.</summary>
  public bool Ended { get; private set; }

  public LiveFeed(
      string key,
      string tunerId,
      string channelName,
      string directory,
      OpenedStream source,
      Func<CancellationToken, Task<OpenedStream>> reopen,
      ILogger logger)
  {
    Key = key;
    TunerId = tunerId;
    ChannelName = channelName;
    Directory = directory;
    _source = source;
    _reopen = reopen;
    _logger = logger;
  }

  public string Key { get; }
  public string TunerId { get; }
  /// <summary>The multiplex this feed tunes, if known.</summary>
  public string? Mux { get; init; }

  /// <summary>Whether the channel was rated adult when the feed opened.</summary>
  public bool Adult { get; init; }
  public string ChannelName { get; }
  public string Directory { get; }

  /// <summary>
  /// When the last viewer left, or null while somebody is watching. A warm feed holds its
  /// tuner and keeps filling its ring, so zapping back to the same channel needs no second
  /// open.
  /// </summary>
  public DateTimeOffset? WarmSince { get; private set; }

  public bool Disposed => _stop.IsCancellationRequested;

  private readonly Func<CancellationToken, Task<OpenedStream>> _reopen;
  private readonly ILogger _logger;
  private readonly object _gate = new();
  private readonly List<FeedFile> _files = [];
  private readonly ConcurrentDictionary<Guid, int> _readers = new();
  private readonly CancellationTokenSource _stop = new();
  private OpenedStream _source;
  private Task? _pump;
  private System.Threading.Timer? _warmTimer;
  private int _attached;
  private int _nextNumber;
  private long _totalBytes;
  private bool _firstReaderServed;

  public long TotalBytes => Interlocked.Read(ref _totalBytes);

  public string? CurrentFile
  {
    get
    {
      lock (_gate)
        return _files.Count == 0 ? null : _files[^1].Path;
    }
  }

  public void Start()
  {
    global::System.IO.Directory.CreateDirectory(Directory);
    FileStream output;
    lock (_gate)
      output = OpenOutput(NewFile());
    // The first file exists before the pump starts, and pruning never removes the current one, so
    // _files is never empty afterwards. StartPositionAsync and the pump rely on that.
    _pump = Task.Run(() => PumpAsync(output));
  }

  /// <summary>
  /// Adds a viewer unless the feed is closed or has ended. A warm feed stops waiting to close.
  /// </summary>
  public bool TryAttach()
  {
    lock (_gate)
    {
      if (Disposed || Ended)
        return false;
      _attached++;
      WarmSince = null;
      _warmTimer?.Dispose();
      _warmTimer = null;
      return true;
    }
  }

  /// <summary>
  /// Removes a viewer. When the last one leaves, the feed either stays warm for
  /// <paramref name="warm"/> or closes at once.
  /// </summary>
  public void Release(TimeSpan warm)
  {
    lock (_gate)
    {
      // The count drops even on a closed feed, which keeps attaches and releases paired.
      if (--_attached > 0 || Disposed)
        return;

      // An ended feed is never kept warm; it closes at once.
      if (warm > TimeSpan.Zero && !Ended)
      {
        WarmSince = DateTimeOffset.UtcNow;
        _warmTimer?.Dispose();
        // One-shot timer. The callback rechecks viewers, because someone may attach between the
        // timer firing and the close.
        _warmTimer = new System.Threading.Timer(
            state => _ = CloseIfUnusedAsync(), null, warm, Timeout.InfiniteTimeSpan);
        _logger.LogInformation("Headend: {0} ramane acordat {1} s dupa ultimul spectator",
            ChannelName, (int)warm.TotalSeconds);
        return;
      }
    }

    // Runs outside the gate; CloseAsync checks again for a viewer that attached meanwhile.
    _ = CloseAsync("fara spectatori", ifUnused: true);
  }

  private async Task CloseIfUnusedAsync()
  {
    lock (_gate)
    {
      if (_attached > 0 || Disposed)
        return;
    }

    await CloseAsync("a expirat timpul de asteptare", ifUnused: true).ConfigureAwait(false);
  }

  private async Task PumpAsync(FileStream output)
  {
    var token = _stop.Token;
    int attempts = 0;
    while (!token.IsCancellationRequested)
    {
      FeedFile file;
      try
      {
        // The first read can stall while the tuner locks on,
        // so it happens here rather than inside open().
        var buffer = new byte[65_536];
        int read = await _source.Stream.ReadAsync(buffer, token).ConfigureAwait(false);
        if (read <= 0)
        {
          // The source closed its stream; treat it like a drop and reconnect.
          _logger.LogWarning("Headend: {0} a terminat fluxul, reconecteaza-te", ChannelName);
        }
        else
        {
          // A successful read restores the budget, so MaxReconnects limits consecutive failures,
          // not failures over the feed's life.
          attempts = 0;
          lock (_gate)
            file = _files[^1];
          await WriteAsync(output, file, buffer.AsMemory(0, read), token).ConfigureAwait(false);
          if (DateTimeOffset.UtcNow - file.Started >= FileDuration)
          {
            lock (_gate) file = NewFile();
            output.Dispose();
            output = OpenOutput(file);
            Prune();
          }
          continue;
        }
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch (Exception ex)
      {
        _logger.LogWarning("Headend: {0} a cazut ({1})", ChannelName, ex.Message);
      }

      // The source dropped. Reconnect, but only boundedly: the connection that just died
      // may still be holding the tuner on the other side, and looping on every exception
      // turns one stale connection into a flock of them. Failing here ends this feed and
      // the next zap opens a new one.
      _source.Dispose();
      // The fourth failure in a row ends the feed, after three reopen attempts; the log reports
      // the attempts made.
      if (++attempts > MaxReconnects)
      {
        Ended = true;
        _logger.LogWarning("Headend: {0} nu se mai redeschide dupa {1} incercari; fac loc la loc",
            ChannelName, attempts - 1);
        break;
      }

      try
      {
        await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
        _source = await _reopen(token).ConfigureAwait(false);

        // A reopened source always begins a new file, and the previous file is marked complete.
        lock (_gate) file = NewFile();
        output.Dispose();
        output = OpenOutput(file);
      }
      catch (OperationCanceledException) when (!token.IsCancellationRequested)
      {
        // Not a teardown: the open itself stalled past its deadline (a weak mux that
        // never yields a packet). Retry within the attempt budget.
        _logger.LogWarning("Headend: {0} n-a deschis la timp", ChannelName);
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch (Exception ex)
      {
        _logger.LogWarning("Headend: {0} n-a mai reconectat nimeni ({1})", ChannelName, ex.Message);
      }
    }

    output.Dispose();
    // A source reopened while the feed was closing is released here, as the close released the one before it.
    _source.Dispose();
  }

  /// <summary>
  /// A buffer size of 1 turns off FileStream buffering, so the bytes counted into a file's length
  /// are already in the file when a reader opens it. FileShare.Delete lets pruning and close delete
  /// files that readers still hold open.
  /// </summary>
  private static FileStream OpenOutput(FeedFile file) =>
      new(file.Path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete,
          bufferSize: 1, FileOptions.Asynchronous);

  /// <summary>
  /// Marks the current file complete and starts the next one in the ring. Called under the gate.
  /// </summary>
  private FeedFile NewFile()
  {
    if (_files.Count > 0)
      _files[^1].Completed = true;

    var number = _nextNumber++;
    // Seven-digit zero padding, e.g. 42 becomes 0000042.ts, so names sort in ring order.
    var file = new FeedFile(number,
      Path.Combine(Directory, number.ToString("0000000", CultureInfo.InvariantCulture) + ".ts"),
      DateTimeOffset.UtcNow);
    _files.Add(file);
    return file;
  }

  private async Task WriteAsync(
      FileStream output,
      FeedFile file,
      ReadOnlyMemory<byte> data,
      CancellationToken token)
  {
    if (data.Length == 0)
      return;

    await output.WriteAsync(data, token).ConfigureAwait(false);
    // The length grows only after the write has finished, so readers never go past bytes that are
    // in the file.
    Interlocked.Add(ref file.LengthField, data.Length);
    Interlocked.Add(ref _totalBytes, data.Length);
  }

  /// <summary>
  /// Drops every completed file that has aged past the buffer limit and that no reader still
  /// needs. When the disk runs low, everything but the current file and the one before it goes.
  /// </summary>
  private void Prune()
  {
    var window = LiveFeeds.BufferLimit();
    bool lowDisk = LowDisk();
    // int.MaxValue when there are no readers, so no file is held for one.
    int oldestRead = _readers.IsEmpty ? int.MaxValue : _readers.Values.Min();

    List<FeedFile> stale;
    lock (_gate)
    {
      var numbers = FilesToPrune(
          _files.Select(f => (f.Number, f.Started, f.Completed)).ToList(),
          window, oldestRead, DateTimeOffset.UtcNow, lowDisk).ToHashSet();
      stale = _files.Where(f => numbers.Contains(f.Number)).ToList();

      foreach (var file in stale)
        _files.Remove(file);
    }

    if (lowDisk && stale.Count > 0)
      _logger.LogWarning(
          "Headend: spatiu putin pe disc; sterg {Count} fisiere vechi din bufferul {Channel}",
          stale.Count, ChannelName);

    foreach (var file in stale)
    {
      // The file is already out of the list, so no new reader will open it; a failed delete leaves
      // it on disk.
      try { File.Delete(file.Path); } catch (IOException) { }
    }
  }

  /// <summary>Which completed segments are eligible for removal, by number.</summary>
  internal static List<int> FilesToPrune(
      IReadOnlyList<(int Number, DateTimeOffset Started, bool Completed)> files,
      TimeSpan configured,
      int oldestRead,
      DateTimeOffset now,
      bool lowDisk)
  {
    var stale = new List<int>();
    if (files.Count == 0) return stale;

    // Zero means no configured window; the ring then falls back to the fixed ceiling.
    TimeSpan window = configured > TimeSpan.Zero ? configured : UnlimitedCeiling;
    DateTimeOffset cutoff = now - window;
    // A reader still on an old file holds it back, but only for so long past the window.
    DateTimeOffset readerFloor = cutoff - ReaderLagAllowance;
    // The file being written is never touched. On a low disk, every file before the one
    // preceding it goes.
    int current = files[^1].Number;
    // With a single file, guarded equals current, and a low disk removes nothing.
    int guarded = files.Count >= 2 ? files[^2].Number : current;
    foreach (var f in files)
    {
      if (!f.Completed || f.Number == current)
        continue;
      DateTimeOffset ended = f.Started + FileDuration;
      // With a 10-minute window, a file that ended 12 minutes ago goes unless a reader is on it or
      // on an earlier file. One that ended more than 40 minutes ago goes even then. On a low disk,
      // age and readers are ignored.
      if ((ended < cutoff && (f.Number < oldestRead || ended < readerFloor)) || (lowDisk && f.Number < guarded))
        stale.Add(f.Number);
    }

    return stale;
  }

  internal const long MinFreeBytes = 2L * 1024 * 1024 * 1024;

  /// <summary>
  /// True when the volume holding the segments has less than <see cref="MinFreeBytes"/> free.
  /// A volume that cannot be queried does not count as low.
  /// </summary>
  private bool LowDisk()
  {
    try
    {
      return new DriveInfo(Path.GetFullPath(Directory)).AvailableFreeSpace < MinFreeBytes;
    }
    catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
    {
      return false;
    }
  }

  /// <summary>
  /// Where a new reader starts. The first reader of a freshly opened feed starts at the
  /// beginning of the ring; everybody else starts roughly <paramref name="behind"/> before the
  /// live edge, estimated from the average byte rate and aligned to a random access point.
  /// </summary>
  public async Task<(int Number, long Offset)> StartPositionAsync(
      TimeSpan behind,
      CancellationToken cancellationToken)
  {
    List<FeedFile> files;
    bool first;
    lock (_gate)
    {
      files = [.. _files];
      // The beginning of the ring is offered only once, and only within 15 seconds of the open.
      // The flag is set either way, so a later reader never gets the whole ring.
      first = !_firstReaderServed && DateTimeOffset.UtcNow - Started < TimeSpan.FromSeconds(15);
      _firstReaderServed = true;
    }

    // The first reader gets everything buffered since the open.
    if (first)
    {
      await using var firstProbe = new FileStream(
          files[0].Path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete);
      return (files[0].Number,
          await TsRandomAccess.FindRandomAccessAsync(firstProbe, 0, cancellationToken).ConfigureAwait(false));
    }

    // Zero or less starts at the live edge, a hundred packets back.
    if (behind <= TimeSpan.Zero)
      return (files[^1].Number, Math.Max(0, files[^1].Length - 100 * TsPacket));

    // At least one second, so a feed opened moments ago gives neither a divide by zero nor a huge
    // rate.
    double seconds = Math.Max(1, (DateTimeOffset.UtcNow - Started).TotalSeconds);
    // Average byte rate since the open, times the wanted delay. For example, 3,750,000 bytes over
    // 10 s with 4 s behind gives 1,500,000 bytes back.
    long back = (long)(TotalBytes / seconds * behind.TotalSeconds);

    int index = files.Count - 1;
    long target = files[index].Length - back;
    // Walks back across earlier files until the target fits in one. If the ring is shorter, it
    // stops at the oldest file and the reader starts at 0.
    while (target < 0 && index > 0)
      target += files[--index].Length;
    // Rounded down to a whole packet: 1,000,000 becomes 999,972.
    target = Math.Max(0, target / TsPacket * TsPacket);
    // A target of 0 starts the file at its first byte without probing.
    if (target <= 0)
      return (files[index].Number, 0);

    await using var probe = new FileStream(
        files[index].Path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete);
    long aligned = await TsRandomAccess.FindRandomAccessAsync(probe, target, cancellationToken).ConfigureAwait(false);
    return (files[index].Number, aligned);
  }

  /// <summary>
  /// Copies the ring, starting at the given file and offset, to <paramref name="write"/>, file
  /// by file up to the live edge. Stops early when the writer declines more data.
  /// </summary>
  public async Task CopyToAsync(
      int number,
      long offset,
      Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask<bool>> write,
      Action<FeedFile>? onFileCompleted,
      CancellationToken cancellationToken)
  {
    var readerId = Guid.NewGuid();
    var buffer = new byte[1024 * 1024];
    try
    {
      while (true)
      {
        FeedFile? file;
        lock (_gate)
          file = _files.FirstOrDefault(f => f.Number >= number);

        if (file is null)
          break;
        if (file.Number != number)
        {
          number = file.Number;
          offset = 0;
        }

        await using var reader = new FileStream(
            file.Path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 64 * 1024, FileOptions.Asynchronous);

        // Completed is read before Length on purpose: once a file is marked complete it gets no
        // more bytes, so a Length read afterwards is final. In the other order, the last write
        // before a rotation could be missed.
        bool completed = file.Completed;
        long start = Math.Clamp(offset, 0, file.Length);
        long end = completed
            ? file.Length
            : TsRandomAccess.LastCompletePacket(file.Length);
        if (end <= start)
        {
          // The reader has caught up with the live edge, so the copy ends here.
          if (!completed)
            return;
          onFileCompleted?.Invoke(file); // read to its end on an earlier pass, completed since
          number++;
          offset = 0;
          continue;
        }

        // Registers this reader's file so pruning keeps it, within the lag allowance.
        _readers[readerId] = number;
        reader.Seek(start, SeekOrigin.Begin);
        while (reader.Position < end)
        {
          long remaining = end - reader.Position;
          int take = (int)Math.Min(buffer.Length, remaining);
          int read = await reader.ReadAsync(buffer.AsMemory(0, take), cancellationToken).ConfigureAwait(false);
          if (read <= 0)
            break;

          bool ok = await write(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
          if (!ok)
            return;
        }
        if (!completed)
        {
          // Resume from here on the next pass, once more bytes have been written.
          offset = reader.Position;
          continue;
        }

        // Tell the caller once a file has been read to its end.
        onFileCompleted?.Invoke(file);
        number++;
        offset = 0;
      }
    }
    finally
    {
      // Without this, a finished reader would keep holding files back from pruning.
      _readers.TryRemove(readerId, out _);
    }
  }

  /// <summary>
  /// Stops reading the source, releases the tuner and deletes the ring. Only the first call
  /// does anything; with <paramref name="ifUnused"/>, nothing either once a viewer has attached again.
  /// </summary>
  public async Task CloseAsync(string reason, bool ifUnused = false)
  {
    lock (_gate)
    {
      // && binds tighter than ||: a closed feed always returns, and a live one returns only when
      // ifUnused is set and viewers are attached. Cancelling inside the gate makes this the only
      // call that gets past.
      if (Disposed || ifUnused && _attached > 0)
        return;
      _stop.Cancel();
      _warmTimer?.Dispose();
      _warmTimer = null;
    }

    // Removal goes by key and instance, so a newer feed registered under the same key stays.
    LiveFeeds.Remove(this);
    _logger.LogInformation("Headend: inchid {0} ({1}), eliberez tunerul", ChannelName, reason);

    // Disposing the source breaks a read that would otherwise keep waiting on the tuner.
    try { _source.Dispose(); } catch { }
    if (_pump is not null)
    {
      // The pump gets at most five seconds; the directory is deleted after that whether or not it
      // has stopped.
      try { await _pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
      catch { }
    }

    // Retry briefly: Windows can keep a file handle alive for a moment after it was closed.
    for (int attempt = 0; attempt < 10 && global::System.IO.Directory.Exists(Directory); attempt++)
    {
      try { global::System.IO.Directory.Delete(Directory, recursive: true); break; }
      catch (IOException) { await Task.Delay(500).ConfigureAwait(false); }
      catch (UnauthorizedAccessException) { break; }
    }
  }

  /// <summary>One file of the ring.</summary>
  internal sealed class FeedFile
  {
    public FeedFile(int number, string path, DateTimeOffset started)
    {
      Number = number;
      Path = path;
      Started = started;
    }

    public int Number { get; }
    public string Path { get; }
    public DateTimeOffset Started { get; }
    /// <summary>
    /// LengthField is a public field so that Interlocked can take it by reference.
    /// </summary>
    public long Length => Interlocked.Read(ref LengthField);
    public long LengthField;
    public volatile bool Completed;
  }
}

/// <summary>Every live feed, keyed by channel, so readers and the seek proxy find the same one.</summary>
internal static class LiveFeeds
{
  /// <summary>
  /// Keys compare ordinally, ignoring case.
  /// </summary>
  private static readonly ConcurrentDictionary<string, LiveFeed> Feeds = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>How long the ring is kept; zero means the default ceiling.</summary>
  public static Func<TimeSpan> BufferLimit { get; set; } = () => TimeSpan.Zero;

  public static IReadOnlyCollection<LiveFeed> All => [.. Feeds.Values];

  /// <summary>
  /// The feed another viewer may attach to, or null when there is none, or it has ended or
  /// been closed.
  /// </summary>
  public static LiveFeed? TryAttach(string key)
  {
    if (Feeds.TryGetValue(key, out var feed) && feed.TryAttach())
      return feed;
    return null;
  }

  /// <summary>
  /// Replaces any feed already registered under the key.
  /// </summary>
  public static void Add(LiveFeed feed) => Feeds[feed.Key] = feed;

  /// <summary>
  /// Removes only when the key still maps to this instance.
  /// </summary>
  public static void Remove(LiveFeed feed) => Feeds.TryRemove(new(feed.Key, feed));

  /// <summary>
  /// Feeds held warm on a tuner, the one left longest ago first.
  /// </summary>
  public static List<LiveFeed> Warm(string tunerId) =>
      [.. Feeds.Values
             .Where(f => f.WarmSince is not null && f.Viewers == 0
                         && string.Equals(f.TunerId, tunerId, StringComparison.OrdinalIgnoreCase))
             .OrderBy(f => f.WarmSince)];
}
