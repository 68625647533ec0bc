using System.Text;
using ZXing.Datamatrix.Encoder;

namespace RalroRo.RusCodes
{
    /// <summary>
    /// Provides the smallest square DataMatrix module size for a payload.
    /// </summary>
    public static class DataMatrixCapacity
    {
        // Square ECC 200 symbols only.
        // Capacity is in data codewords; each pair of ASCII digits is represented by one codeword.
        private static readonly (int Capacity, int Modules)[] Squares =
        {
            (3,10),(5,12),(8,14),(12,16),(18,18),(22,20),(30,22),(36,24),(44,26),(62,32),(86,36),
            (114,40),(144,44),(174,48),(204,52),(280,64),(368,72),(456,80),(576,88),(696,96),(816,104),
            (1050,120),(1304,132),(1558,144)
        };

        /// <summary>
        /// Returns the smallest safe square module count able to carry the full payload.
        /// Throws <see cref="ArgumentException"/> rather than selecting a truncated size.
        /// </summary>
        public static int SafeSquareModules(string payload, bool gs1)
        {
            if (string.IsNullOrEmpty(payload)) throw new ArgumentException("DataMatrix kodu boş.");
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            // The FNC1 initiator takes one codeword, so a GS1 payload of 3 codewords needs the
            // 5-capacity 12x12 symbol.
            int codewords = gs1 ? 1 : 0; // GS1 initiator FNC1 counts toward capacity.
            for (int i = 0; i < bytes.Length; i++)
            {
                // Two ASCII decimal digits map into one data codeword.
                if (i + 1 < bytes.Length && bytes[i] is >= 48 and <= 57 && bytes[i + 1] is >= 48 and <= 57)
                {
                    codewords++;
                    i++;
                    continue;
                }
                // Count a non-ASCII byte as two codewords (value >= 128 → 2).
                codewords += bytes[i] < 128 ? 1 : 2;
            }
            // The table is ascending, so the first fit is the smallest square; e.g. 40 codewords
            // selects 26 modules.
            foreach (var (capacity, modules) in Squares) if (codewords <= capacity) return modules;
            throw new ArgumentException("Tam kod DataMatrix ECC200 kapasitesini aşıyor; kısaltılmadı.");
        }
    }

    /// <summary>
    /// Emits a GS1 Application Identifier data stream as ECC200 with an explicit FNC1 initiator.
    ///
    /// This encoder emits '\u00e8' as the FNC1 code word at the start and for each GS separator.
    /// </summary>
    public static class Gs1DataMatrixAsciiEncoder
    {
        public static ZXing.Common.BitMatrix Encode(string payload)
        {
            // Leading 'è' (232) is the FNC1 that marks the symbol as GS1.
            var data = new System.Text.StringBuilder().Append('è');
            for (int index = 0; index < payload.Length; index++)
            {
                char character = payload[index];
                // Each GS separator becomes an FNC1 codeword instead of the GS byte.
                if (character == '\u001d') { data.Append('è'); continue; }
                // Only printable ASCII and GS are accepted, so every codeword fits the ASCII
                // encodation rules used below.
                if (character is < '!' or > '~') throw new System.IO.InvalidDataException("GS1 kaynak kodunda desteklenmeyen karakter var.");
                // DataMatrix compacts two ASCII digits into one codeword: 130 + d1*10 + d2.
                if (character is >= '0' and <= '9' && index + 1 < payload.Length && payload[index + 1] is >= '0' and <= '9')
                {
                    // For example "42" becomes 130 + 40 + 2 = 172.
                    data.Append((char)(130 + (character - '0') * 10 + (payload[++index] - '0')));
                    continue;
                }
                // Other ASCII characters map to value + 1.
                data.Append((char)(character + 1));
            }
            // The size comes from the encoded codeword count, not the raw payload length.
            var symbol = ZXing.Datamatrix.Encoder.SymbolInfo.lookup(data.Length,
                ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE);
            // Total data capacity from all interleaved blocks.
            var capacity = Enumerable.Range(1, symbol.getInterleavedBlockCount()).Sum(symbol.getDataLengthForInterleavedBlock);
            // The first pad codeword is 129.
            if (data.Length < capacity) data.Append('\u0081');
            // Further pads are randomised: value = 129 + (149 * position mod 253) + 1, wrapped above 254.
            while (data.Length < capacity)
            {
                // The position is 1-based, so with 10 codewords already present the next pad is
                // 129 + (149*11 mod 253) + 1 = 129 + 121 + 1 = 251.
                int value = 129 + (149 * (data.Length + 1) % 253) + 1;
                data.Append((char)(value <= 254 ? value : value - 254));
            }
            var placement = new ZXing.Datamatrix.Encoder.DefaultPlacement(
                ZXing.Datamatrix.Encoder.ErrorCorrection.encodeECC200(data.ToString(), symbol),
                symbol.getSymbolDataWidth(), symbol.getSymbolDataHeight());
            // The placement must run before getBit is read.
            placement.place();
            var matrix = new ZXing.Common.BitMatrix(symbol.getSymbolWidth(), symbol.getSymbolHeight());
            int regionWidth = symbol.matrixWidth, regionHeight = symbol.matrixHeight;
            for (int y = 0; y < symbol.getSymbolDataHeight() / regionHeight; y++)
                for (int x = 0; x < symbol.getSymbolDataWidth() / regionWidth; x++)
                {
                    // Each data region is framed by a 2-module border, solid on the left and
                    // bottom, alternating on the top and right.
                    int left = x * (regionWidth + 2), top = y * (regionHeight + 2);
                    for (int i = 0; i < regionWidth + 2; i++) { matrix[left + i, top] = i % 2 == 0; matrix[left + i, top + regionHeight + 1] = true; }
                    for (int i = 0; i < regionHeight; i++)
                    {
                        matrix[left, top + i + 1] = true; matrix[left + regionWidth + 1, top + i + 1] = i % 2 == 0;
                        for (int j = 0; j < regionWidth; j++) matrix[left + j + 1, top + i + 1] = placement.getBit(x * regionWidth + j, y * regionHeight + i);
                    }
                }
            return matrix;
        }
    }
}
