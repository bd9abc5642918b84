/*
 * Builds a 128 KiB GBA ROM image in memory: a cartridge header, a short hand-assembled ARM program
 * at 0xC0, and a 240×160 picture at 0x1000. Create collects instruction words in a list, where
 * Literal and Branch compute PC-relative offsets. It then appends a literal pool and patches each
 * load to point into it. PaintLandscape renders the picture as 16-bit colors, and the header
 * checksum is written last because it covers bytes set earlier.
 */
using System.Buffers.Binary;
using System.Text;

namespace TorriVex.Core;

public static class DemoRom
{
    public static byte[] Create()
    {
        var rom = new byte[128 * 1024];
        // Read with the same offset rule as Branch, 0x2E is 46 words, plus 2 makes word 48, which
        // is byte 0xC0, where the instructions are written.
        BinaryPrimitives.WriteUInt32LittleEndian(rom, 0xEA00002E);
        // Standard header fields: title at 0xA0, game code at 0xAC, and the fixed byte 0x96 at
        // 0xB2.
        Encoding.ASCII.GetBytes("TORRIVEX DEMO").CopyTo(rom, 0xA0);
        Encoding.ASCII.GetBytes("KZBE").CopyTo(rom, 0xAC);
        rom[0xB2] = 0x96;
        var instructions = new List<uint>();
        // Each literal records its slot index, target register and value; the slot is patched once
        // the code length, and so the pool position, is known.
        var literals = new List<(int at, int reg, uint value)>();
        void Ins(uint value) => instructions.Add(value);
        void Literal(int reg, uint value)
        {
            literals.Add((instructions.Count, reg, value));
            Ins(0);
        }
        // The offset counts words from two instructions past the branch, masked to 24 bits; a
        // branch at index 12 to target 8 gives 8 − 12 − 2 = −6, stored as 0xFFFFFA.
        void Branch(int target, uint condition = 0xEA000000u) => Ins(condition | (uint)((target - instructions.Count - 2) & 0xFFFFFF));
        Literal(0, 0x04000000); Literal(1, 0x403); Ins(0xE1C010B0); // mode 3 + BG2
        Literal(0, 0x06000000); Literal(3, 0x08001000); Literal(2, 38400);
        // The loop runs 38400 times, one per pixel of 240×160.
        int paint = instructions.Count; Ins(0xE0D310B2); Ins(0xE0C010B2); Ins(0xE2522001); Branch(paint, 0x1A000000);
        Literal(0, 0x04000130); Literal(1, 0x02000000); Literal(2, 0x06000000);
        int frame = instructions.Count;
        Ins(0xE1D030B0); Ins(0xE1C130B0); Ins(0xE1D140B2); Ins(0xE1C240B0);
        Branch(frame, 0xEA000000);
        // The pool goes after the final endless branch, so its words never execute; for the first
        // literal (at 0, 18 instructions), disp = (18 − 0 − 2) × 4 = 64 bytes.
        foreach (var pending in literals)
        {
            int disp = (instructions.Count - pending.at - 2) * 4;
            instructions[pending.at] = 0xE59F0000 | ((uint)pending.reg << 12) | (uint)disp;
            Ins(pending.value);
        }
        for (int i = 0; i < instructions.Count; i++) BinaryPrimitives.WriteUInt32LittleEndian(rom.AsSpan(0xC0 + i * 4), instructions[i]);
        // The 76800 bytes end at 0x13C00, inside the 128 KiB image.
        PaintLandscape(rom.AsSpan(0x1000, 38400 * 2));
        // The header complement check is the sum of bytes 0xA0–0xBC, negated, minus 0x19,
        // truncated to a byte.
        int sum = 0; for (int i = 0xA0; i <= 0xBC; i++) sum += rom[i]; rom[0xBD] = unchecked((byte)(-sum - 0x19));
        return rom;
    }

    private static void PaintLandscape(Span<byte> data)
    {
        // Packs 5 bits per channel with red lowest: Color(231, 246, 250) gives 28 | 30 << 5 | 31
        // << 10.
        ushort Color(int r, int g, int b) => (ushort)((r >> 3) | ((g >> 3) << 5) | ((b >> 3) << 10));
        var pixels = new ushort[240 * 160];
        for (int y = 0; y < 160; y++) for (int x = 0; x < 240; x++)
        {
            int r = 13 + y / 5, g = 20 + y / 4, b = 39 + y / 3;
            // A Gaussian glow band centred near row 47, bent by a sine, brightens green and blue.
            double sun = Math.Exp(-Math.Pow((y - 47 - 12 * Math.Sin(x * .025)) / 12, 2)); g += (int)(sun * 95); b += (int)(sun * 75);
            // Each later ridge test overwrites the one before it, so the ridges stack from back to
            // front.
            if (y > 95 - 24 * Math.Sin(x * .033) + 10 * Math.Cos(x * .08)) { r = 44; g = 44 + y / 5; b = 84 + x / 10; }
            if (y > 116 - 18 * Math.Sin(x * .022 + 2)) { r = 21; g = 37; b = 61 + x / 30; }
            if (y > 137 - 10 * Math.Sin(x * .04 + 1)) { r = 10; g = 22; b = 34; }
            pixels[y * 240 + x] = Color(r, g, b);
        }
        var random = new Random(17);
        // The fixed seed repeats the same 40 stars on every call, all within rows 0–69.
        for (int i = 0; i < 40; i++) { int x = random.Next(240), y = random.Next(70); pixels[y * 240 + x] = Color(150, 192, 220); }
        // Each glyph is a 5×7 bitmap; a character not listed here, such as a space, draws nothing
        // but still advances.
        var glyphs = new Dictionary<char, string[]> { ['A']=new[]{"01110","10001","10001","11111","10001","10001","10001"}, ['U']=new[]{"10001","10001","10001","10001","10001","10001","01110"}, ['R']=new[]{"11110","10001","10001","11110","10100","10010","10001"}, ['O']=new[]{"01110","10001","10001","10001","10001","10001","01110"}, ['D']=new[]{"11110","10001","10001","10001","10001","10001","11110"}, ['E']=new[]{"11111","10000","10000","11110","10000","10000","11111"}, ['M']=new[]{"10001","11011","10101","10101","10001","10001","10001"}, ['G']=new[]{"01110","10001","10000","10111","10001","10001","01110"}, ['B']=new[]{"11110","10001","10001","11110","10001","10001","11110"}, ['K']=new[]{"10001","10010","10100","11000","10100","10010","10001"}, ['Z']=new[]{"11111","00001","00010","00100","01000","10000","11111"}, ['Y']=new[]{"10001","10001","01010","00100","00100","00100","00100"}, ['T']=new[]{"11111","00100","00100","00100","00100","00100","00100"}, ['I']=new[]{"01110","00100","00100","00100","00100","00100","01110"}, ['V']=new[]{"10001","10001","10001","10001","10001","01010","00100"}, ['X']=new[]{"10001","10001","01010","00100","01010","10001","10001"} };
        // Draw does no clipping, so callers must keep text inside 240×160; "TORRIVEX" at scale 2
        // spans 96 pixels, from x 78 to 174.
        void Draw(string text, int left, int top, int scale, ushort color)
        {
            foreach (var ch in text)
            {
                if (glyphs.TryGetValue(ch, out var bits))
                    for (int y = 0; y < 7; y++) for (int x = 0; x < 5; x++) if (bits[y][x] == '1') for (int sy = 0; sy < scale; sy++) for (int sx = 0; sx < scale; sx++) pixels[(top + y * scale + sy) * 240 + left + x * scale + sx] = color;
                left += 6 * scale;
            }
        }
        Draw("TORRIVEX", 78, 67, 2, Color(231, 246, 250)); Draw("DEMO GBA", 16, 143, 1, Color(81, 229, 180));
        for (int i = 0; i < pixels.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(i * 2, 2), pixels[i]);
    }
}
