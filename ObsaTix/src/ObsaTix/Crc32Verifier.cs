namespace ObsaTix;

/// <summary>
/// CRC-32 verifier for parser cross-checks. This is NOT a cryptographic
/// integrity check. Manifest SHA256 remains the security authority.
/// </summary>
internal static class Crc32Verifier
{
    private static uint[] CreateTable()
    {
        var table = new uint[256];

        // Builds the standard reflected CRC-32 table from polynomial 0xEDB88320, one entry per
        // byte value.
        for(uint i = 0; i < table.Length; ++i)
        {
            uint c = i;
            for(int j = 0; j < 8; ++j)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;

            table[i] = c;
        }

        return table;
    }

    private static readonly uint[] Table = CreateTable();

    public static uint Compute(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Starts at all ones and inverts at the end, as ZIP's CRC-32 does, so results compare
        // directly with ZipArchiveEntry.Crc32. An empty stream yields 0.
        uint crc = 0xFFFFFFFF;
        byte[] buffer = new byte[80 * 1024];
        int read;
        while((read = input.Read(buffer, 0, buffer.Length)) > 0)
            for(int i = 0; i < read; ++i)
                crc = Table[(crc ^ buffer[i]) & 255] ^ (crc >> 8);
        return ~crc;
    }
}
