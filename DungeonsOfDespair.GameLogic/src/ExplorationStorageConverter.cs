/*
 * Converts an exploration snapshot to and from JSON, storing each cell list either as a plain
 * array or, when every cell is in bounds and row-major indexes strictly rise, as a Base64 bitset
 * under the list name plus "Bits". Write emits the dimensions and observer, then both lists
 * through WriteCells. Read rejects unknown or repeated names and checks bounds before rebuilding
 * both lists through ReadCells, which requires exactly one of the two forms per list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DungeonsOfDespair.GameLogic
{
    internal sealed class ExplorationStorageConverter : JsonConverter<ExplorationSnapshot>
    {
        public override void Write(Utf8JsonWriter writer, ExplorationSnapshot value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("Floor", value.Floor); writer.WriteNumber("Width", value.Width); writer.WriteNumber("Height", value.Height);
            writer.WritePropertyName("Observer"); JsonSerializer.Serialize(writer, value.Observer, options);
            WriteCells(writer, nameof(value.Discovered), value.Discovered, value.Width, value.Height, options);
            WriteCells(writer, nameof(value.Visible), value.Visible, value.Width, value.Height, options);
            // LayoutRevealed is written only when true, and Read treats its absence as false.
            if (value.LayoutRevealed) writer.WriteBoolean(nameof(value.LayoutRevealed), true);
            writer.WriteEndObject();
        }
        private static void WriteCells(Utf8JsonWriter writer, string name, IReadOnlyList<GridPosition> cells, int width, int height, JsonSerializerOptions options)
        {
            // Strictly rising indexes rule out duplicates, and bitset decoding walks indexes
            // upward, so this check guarantees the same cells come back in the same order;
            // anything else falls back to the plain array.
            var previous = -1; var sorted = true;
            foreach (var item in cells)
            {
                var index = item.Y * width + item.X;
                if (item.X < 0 || item.X >= width || item.Y < 0 || item.Y >= height || index <= previous) { sorted = false; break; }
                previous = index;
            }
            if (!sorted)
            {
                writer.WritePropertyName(name); JsonSerializer.Serialize(writer, cells, options); return;
            }
            // One bit per cell, rounded up to whole bytes: a 10 by 10 grid needs 13 bytes, and
            // cell (3,2) has index 23, which sets bit 7 of byte 2.
            var bytes = new byte[(width * height + 7) / 8];
            foreach (var item in cells) { var index = item.Y * width + item.X; bytes[index / 8] |= (byte)(1 << index % 8); }
            writer.WriteBase64String(name + "Bits", bytes);
        }
        public override ExplorationSnapshot Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader); var root = document.RootElement;
            var allowed = new HashSet<string> { "Floor", "Width", "Height", "Observer", "Discovered", "DiscoveredBits", "Visible", "VisibleBits", "LayoutRevealed" };
            // Remove fails for a name that is not listed or was already seen, so this rejects both
            // unknown and duplicated properties.
            foreach (var item in root.EnumerateObject()) if (!allowed.Remove(item.Name)) throw new JsonException("Invalid exploration property.");
            var width = root.GetProperty(nameof(ExplorationSnapshot.Width)).GetInt32(); var height = root.GetProperty(nameof(ExplorationSnapshot.Height)).GetInt32();
            // Bounds are checked before ReadCells, so a bitset is at most 128 by 128 cells, which
            // is 2048 bytes.
            if (width is < 1 or > 128 || height is < 1 or > 128) throw new JsonException("Invalid exploration bounds.");
            return new(root.GetProperty(nameof(ExplorationSnapshot.Floor)).GetInt32(), width, height,
                JsonSerializer.Deserialize<PlayerState>(root.GetProperty(nameof(ExplorationSnapshot.Observer)), options), ReadCells(root, nameof(ExplorationSnapshot.Discovered), width, height, options), ReadCells(root, nameof(ExplorationSnapshot.Visible), width, height, options))
            { LayoutRevealed = root.TryGetProperty(nameof(ExplorationSnapshot.LayoutRevealed), out var value) && value.GetBoolean() };
        }
        private static IReadOnlyList<GridPosition> ReadCells(JsonElement root, string name, int width, int height, JsonSerializerOptions options)
        {
            var hasCells = root.TryGetProperty(name, out var cells); var hasBits = root.TryGetProperty(name + "Bits", out var bits);
            if (hasCells == hasBits) throw new JsonException("Ambiguous or missing exploration data.");
            if (hasCells) return JsonSerializer.Deserialize<GridPosition[]>(cells, options) ?? throw new JsonException("Null exploration data.");
            var count = width * height; var bytes = (count + 7) / 8;
            // The text length is capped at the Base64 size of the expected byte count before
            // decoding, so 13 bytes allow 20 characters.
            if (bits.ValueKind != JsonValueKind.String || bits.GetString()!.Length > (bytes + 2) / 3 * 4) throw new JsonException("Oversized exploration bitset.");
            var payload = bits.GetBytesFromBase64();
            // For 100 cells, 100 % 8 is 4, so the last byte shifted right by 4 must be 0; set
            // padding bits are rejected.
            if (payload.Length != bytes || count % 8 != 0 && payload[^1] >> count % 8 != 0) throw new JsonException("Invalid exploration bitset length/padding.");
            var positions = new List<GridPosition>();
            // Each set bit becomes a cell with X as index % width and Y as index / width.
            for (var index = 0; index < count; index++) if ((payload[index / 8] & 1 << index % 8) != 0) positions.Add(new(index % width, index / width));
            return positions.ToArray();
        }
    }
}
