using System.Collections.Generic;

namespace Headend.Transcode;

/// <summary>
/// Dimensiunea de afisare a unei piste de subtitrare DVB, citita din segmentul display definition
/// (tip 0x14) al pachetelor TS cu PID-ul pistei.
/// </summary>
public static class DvbSubtitles
{
    private const int TsPacket = 188;

    /// <param name="data">Un segment TS: mai multe pachete de 188 bytes.</param>
    public static (int Width, int Height)? DisplaySize(byte[] data, int length, int pid)
    {
        // Sincronizare: primul offset la care trei pachete consecutive incep cu 0x47.
        int start = -1;
        // Only offsets within the first packet are tried, and the third packet's sync byte must
        // lie inside length, so fewer than three packets give null.
        for (var i = 0; i + 2 * TsPacket < length && i < TsPacket; i++)
        {
            if (data[i] == 0x47 && data[i + TsPacket] == 0x47 && data[i + 2 * TsPacket] == 0x47)
            {
                start = i;
                break;
            }
        }
        if (start < 0)
        {
            return null;
        }

        List<byte>? pes = null;
        for (var offset = start; offset + TsPacket <= length; offset += TsPacket)
        {
            // The PID is 13 bits: the low 5 bits of byte 1 followed by byte 2.
            if (data[offset] != 0x47 || ((data[offset + 1] & 0x1f) << 8 | data[offset + 2]) != pid)
            {
                continue;
            }

            var adaptation = data[offset + 3] >> 4 & 0x3;
            if ((adaptation & 0x1) == 0)
            {
                continue; // fara payload
            }

            // With an adaptation field, its length byte and body are skipped; e.g. length 7 puts
            // the payload at 4 + 1 + 7 = 12.
            var index = 4 + ((adaptation & 0x2) != 0 ? 1 + data[offset + 4] : 0);
            if (index >= TsPacket)
            {
                continue;
            }

            // Bit 0x40 of byte 1 is payload_unit_start_indicator.
            if ((data[offset + 1] & 0x40) != 0)
            {
                // Inceputul unui PES nou: PES-ul adunat pana aici se parseaza, iar daca da un
                // rezultat acesta se returneaza.
                if (pes is not null && Parse(pes) is { } found)
                {
                    return found;
                }
                pes = new List<byte>(4096);
            }

            // Payload-ul dinaintea primului inceput de PES se ignora.
            if (pes is not null)
            {
                for (var i = index; i < TsPacket; i++)
                {
                    pes.Add(data[offset + i]);
                }
            }
        }

        // The last PES may be cut off at the end of the segment; Parse returns null if it is too
        // short.
        return pes is null ? null : Parse(pes);
    }

    internal static (int Width, int Height)? Parse(IReadOnlyList<byte> pes)
    {
        // 00 00 01 id len len flags flags hdrlen, apoi header-ul de hdrlen bytes,
        // apoi data_identifier 0x20 si stream id, urmate de segmente DVB:
        // [sync 0x0f][type][page hi][page lo][len hi][len lo] + payload
        if (pes.Count < 9 || pes[0] != 0 || pes[1] != 0 || pes[2] != 1)
        {
            return null;
        }

        var index = 9 + pes[8];
        if (index + 2 > pes.Count || pes[index] != 0x20)
        {
            return null;
        }

        index += 2;
        while (index + 6 <= pes.Count && pes[index] == 0x0f)
        {
            var type = pes[index + 1];
            var length = pes[index + 4] << 8 | pes[index + 5];
            const int DisplayDefinition = 0x14;
            // Five payload bytes are needed: flags, width and height.
            if (type == DisplayDefinition && length >= 5 && index + 6 + 5 <= pes.Count)
            {
                // flags (1 byte), latimea si inaltimea (cate 2 bytes); campurile sunt minus-unu.
                var width = (pes[index + 7] << 8 | pes[index + 8]) + 1;
                var height = (pes[index + 9] << 8 | pes[index + 10]) + 1;
                // Valorile sub 320x240 nu sunt considerate plauzibile.
                return width < 320 || height < 240 ? null : (width, height);
            }

            // A byte other than 0x0f at the next segment start ends the scan.
            index += 6 + length;
        }

        return null;
    }
}
