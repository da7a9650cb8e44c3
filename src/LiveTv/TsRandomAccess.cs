using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Headend.LiveTv;

/// <summary>
/// Random access point detection for segmented transport streams.
/// </summary>
internal static class TsRandomAccess
{
    private const int TsPacket = 188;

    /// <summary>
    /// Starting at <paramref name="from"/>, find the offset of the first packet where a segment can start: the packet begins a video PES packet
    /// and either has the random access indicator set or carries decoder parameters.
    /// </summary>
    /// <param name="file">Stream to read.</param>
    /// <param name="from">Absolute byte offset to start scanning from.</param>
    /// <param name="cancellationToken">When to stop reading.</param>
    /// <returns>Absolute byte offset of the random access packet, or <paramref name="from"/> when none is found.</returns>
    internal static async Task<long> FindRandomAccessAsync(Stream file, long from, CancellationToken cancellationToken)
    {
        file.Seek(from, SeekOrigin.Begin);

        var data = new byte[(int)Math.Min(8L * 1024 * 1024, Math.Max(0L, file.Length - from))];
        int length = 0, n;
        while (length < data.Length && (n = await file.ReadAsync(data.AsMemory(length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            length += n;
        }

        int rap = FindRandomAccess(data, length);
        return rap < 0 ? from : from + rap;
    }

    /// <summary>
    /// Find the offset of the first packet in <paramref name="data"/> where a segment can start: the packet begins a video PES packet
    /// and either has the random access indicator set or carries decoder parameters.
    /// </summary>
    internal static int FindRandomAccess(byte[] data, int length)
    {
        // Align with the stream.
        int offset = -1;
        for (int i = 0; i + 2 * TsPacket < length && i < TsPacket; i++)
        {
            if (data[i] == 0x47 && data[i + TsPacket] == 0x47 && data[i + 2 * TsPacket] == 0x47)
            {
                offset = i;
                break;
            }
        }

        if (offset < 0)
        {
            return -1;
        }

        for (int packet = offset; packet + TsPacket <= length; packet += TsPacket)
        {
            if (data[packet] != 0x47)
            {
                return -1; // lost sync
            }

            int adaptation = data[packet + 3] >> 4 & 3;
            bool pesStarts = (data[packet + 1] & 0x40) != 0;
            bool hasPayload = (adaptation & 1) != 0;

            if (!pesStarts || !hasPayload)
            {
                continue;
            }

            bool adaptationPresent = (adaptation & 2) != 0;
            int payloadStart = packet + 4 + (adaptationPresent ? data[packet + 4] + 1 : 0);

            if (payloadStart + 9 > packet + TsPacket || data[payloadStart] != 0 || data[payloadStart + 1] != 0 || data[payloadStart + 2] != 1 || (data[payloadStart + 3] & 0xF0) != 0xE0)
            {
                continue; // no video PES header
            }

            // Random access indicator.
            bool rai = adaptationPresent && data[packet + 4] > 0 && (data[packet + 5] & 0x40) != 0;

            if (rai || CarriesDecoderParameters(data, payloadStart + 9 + data[payloadStart + 8], packet + TsPacket))
            {
                return packet;
            }
        }

        return -1;
    }

    /// <summary>
    /// Checks whether the bytes between <paramref name="from"/> and <paramref name="end"/> carry the start codes of decoder parameters
    /// before any picture start code, which would mean a decoder could start right there.
    /// </summary>
    internal static bool CarriesDecoderParameters(byte[] data, int from, int end)
    {
        bool h264Sps = false, h264Pps = false, hevcVps = false, hevcSps = false, hevcPps = false;
        for (int i = Math.Max(0, from); i + 3 < end; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1)
            {
                continue;
            }

            byte code = data[i + 3];

            // MPEG-2 video
            if (code == 0xB3)
            {
                return true; // sequence header: decodable from here
            }
            if (code == 0x00)
            {
                return false; // picture start before any parameters
            }

            h264Sps |= (code & 0x9F) == 0x07;
            h264Pps |= (code & 0x9F) == 0x08;

            hevcVps |= code == 0x40;
            hevcSps |= code == 0x42;
            hevcPps |= code == 0x44;
            if (h264Sps && h264Pps || hevcVps && hevcSps && hevcPps)
            {
                return true;
            }

            i += 2; // a start code can't contain another within its first four bytes
        }

        return false;
    }

    /// <summary>The length rounded down to whole transport stream packets.</summary>
    internal static long LastCompletePacket(long length) => length - (length % TsPacket);
}
