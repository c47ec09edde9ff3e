/*
 * Carries one scene-effects message: header values for damage, vignette, host position and status
 * meters, plus lists of surface kinds, surface cells, dialogue boxes and dialogue responses.
 * Encode writes the header and then the four lists in a fixed order under the SceneEffects id, and
 * Decode reads the same order back. Decode validates every field as it goes and throws IOException
 * on a bad count, range, duplicate position or id, unknown style or selection. A cell's Kind byte
 * indexes the Kinds list, so the kinds travel before the cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using tk2dRuntime.TileMap;
using UnityEngine;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// One surface grid cell. Decode only accepts non-negative X and Y up to 400000, a Kind below
    /// Kinds.Count, Flags using bits 1, 2 and 4, and a position not already used in the same state.
    /// </summary>
    public sealed class SurfaceCell { public int X; public int Y; public byte Kind; public byte Flags; public float Life; public float FireTime; }
    /// <summary>
    /// A dialogue box shown in the scene. Its Style must pass ValidStyle and its Id must be unique
    /// within one state, or Decode refuses the whole packet.
    /// </summary>
    public sealed class DialogueBox
    {
        public int Id; public float X; public float Y; public float Z;
        public string Style = "InfoBox"; public string Text = "";
    }
    public sealed class EffectsState
    {
        /// <summary>
        /// Caps shared by Encode and Decode. MaxBoxes limits both the box list and the response
        /// list, so at most 8 of each.
        /// </summary>
        public const int MaxCells = 8192;
        public const int MaxKinds = 32;
        public const int MaxBoxes = 8;
        /// <summary>
        /// Decode requires Epoch of at least 1 and Speaker of 0 or 1. A state left at the default
        /// Epoch of 0 encodes but fails to decode.
        /// </summary>
        public int Epoch; public int Speaker;
        public uint Sequence;
        public uint Damage;
        /// <summary>
        /// Decode passes Vignette to Wire.Range with bounds 0 and 10, HostX and HostY with ±100000,
        /// and Fire, Poison, Curse and Drain with 0 and 1.
        /// </summary>
        public float Vignette;
        public float HostX;
        public float HostY;
        public float Fire;
        public float Poison;
        public float Curse;
        public float Drain;
        public bool Burning;
        /// <summary>
        /// Read back with a 256-character limit.
        /// </summary>
        public string BlockReason = "";
        public readonly List<string> Kinds = new List<string>();
        public readonly List<SurfaceCell> Cells = new List<SurfaceCell>();
        public readonly List<DialogueBox> Boxes = new List<DialogueBox>();
        public readonly List<string> Responses = new List<string>();
        /// <summary>
        /// Must be below MaxBoxes. When responses exist it must also index one of them, so with 3
        /// responses only 0 to 2 are accepted.
        /// </summary>
        public int Selected;

        public byte[] Encode()
        {
            // Encode enforces the same caps that Decode checks, so an oversized state fails at the
            // sender rather than being rejected by the peer.
            if (Kinds.Count > MaxKinds || Cells.Count > MaxCells || Boxes.Count > MaxBoxes || Responses.Count > MaxBoxes)
                throw new IOException("Too many scene effects.");
            // This field order is the wire contract. Decode reads in exactly this sequence, so any
            // change must be made in both methods.
            return Wire.Write(DungeonMessage.SceneEffects, w =>
            {
                w.Write(Epoch); w.Write(Sequence);
                w.Write(Damage); w.Write(Vignette); w.Write(HostX); w.Write(HostY);
                w.Write(Fire); w.Write(Poison); w.Write(Curse); w.Write(Drain); w.Write(Burning);
                w.Write(BlockReason); w.Write(Speaker); w.Write(Selected);
                w.Write(Kinds.Count); foreach (var k in Kinds) w.Write(k);
                w.Write(Cells.Count);
                // Each cell takes 4+4+1+1+4+4 = 18 bytes, so a full 8192-cell list adds 147456
                // bytes to the packet.
                foreach (var c in Cells) { w.Write(c.X); w.Write(c.Y); w.Write(c.Kind); w.Write(c.Flags); w.Write(c.Life); w.Write(c.FireTime); }
                w.Write(Boxes.Count);
                foreach (var b in Boxes) { w.Write(b.Id); w.Write(b.Style); w.Write(b.Text); w.Write(b.X); w.Write(b.Y); w.Write(b.Z); }
                w.Write(Responses.Count);
                foreach (var response in Responses) w.Write(response);
            });
        }
        /// <summary>
        /// Reads a signed 32-bit count and rejects it before any loop runs. A negative count, or 9
        /// against a cap of 8, throws instead of reading past the data.
        /// </summary>
        private static int Count(System.IO.BinaryReader r, int maximum)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > maximum) throw new IOException("Invalid scene effect count.");
            return n;
        }
        public static EffectsState Decode(byte[] bytes)
        {
            // The lambda rebuilds the state field by field in Encode's order.
            return Wire.Read(bytes, DungeonMessage.SceneEffects, r =>
            {
                var s = new EffectsState();
                s.Epoch = r.ReadInt32();
                s.Sequence = r.ReadUInt32();
                s.Damage = r.ReadUInt32();
                s.Vignette = r.ReadSingle();
                s.HostX = r.ReadSingle();
                s.HostY = r.ReadSingle();
                s.Fire = r.ReadSingle();
                s.Poison = r.ReadSingle();
                s.Curse = r.ReadSingle();
                s.Drain = r.ReadSingle();
                s.Burning = r.ReadBoolean();
                s.BlockReason = Wire.String(r, 256);
                s.Speaker = r.ReadInt32();
                s.Selected = r.ReadInt32();
                // Speaker must be 0 or 1, and Selected must be below MaxBoxes; the epoch starts at
                // 1.
                if (s.Epoch < 1 || s.Speaker < 0 || s.Speaker > 1 ||
                    s.Selected < 0 || s.Selected >= MaxBoxes) throw new IOException("Invalid scene effect header.");
                // The range checks run only after the whole header has been read, so a bad value
                // still consumes its bytes first.
                Wire.Range(s.Vignette, 0, 10); Wire.Range(s.HostX, -100000, 100000); Wire.Range(s.HostY, -100000, 100000);
                Wire.Range(s.Fire, 0, 1); Wire.Range(s.Poison, 0, 1); Wire.Range(s.Curse, 0, 1); Wire.Range(s.Drain, 0, 1);
                int kindCount = Count(r, MaxKinds);
                for (int i = 0; i < kindCount; i++) s.Kinds.Add(Wire.String(r, 256));
                // Positions already seen in this packet, so a second cell at the same X and Y is
                // refused.
                var cells = new HashSet<long>();
                int cellCount = Count(r, MaxCells);
                for (int i = 0; i < cellCount; i++)
                {
                    var c = new SurfaceCell { X = r.ReadInt32(), Y = r.ReadInt32(), Kind = r.ReadByte(), Flags = r.ReadByte(), Life = r.ReadSingle(), FireTime = r.ReadSingle() };
                    // Cells need non-negative coordinates up to 400000 and a kind index into
                    // Kinds, so Kinds must be read first. Only flag bits 1, 2 and 4 are allowed.
                    // Positions must be unique: X is packed into the high 32 bits and Y into the
                    // low 32, so X=3, Y=5 becomes (3<<32)|5.
                    if (c.X < 0 || c.X > 400000 || c.Y < 0 || c.Y > 400000 || c.Kind >= s.Kinds.Count ||
                        (c.Flags & ~(1 | 2 | 4)) != 0 || !cells.Add(((long)c.X << 32) | (uint)c.Y)) throw new IOException("Invalid surface cell.");
                    // Life may go down to -1, while FireTime must start at 0.
                    Wire.Range(c.Life, -1, 1000000); Wire.Range(c.FireTime, 0, 1000000);
                    s.Cells.Add(c);
                }
                // Box ids already seen, so a repeated Id in one packet is refused.
                var ids = new HashSet<int>();
                int boxCount = Count(r, EffectsState.MaxBoxes);
                for (int i = 0; i < boxCount; i++)
                {
                    // The style length is capped by MaxKinds and the text length by MaxCells,
                    // reusing those constants as string limits.
                    var b = new DialogueBox { Id = r.ReadInt32(), Style = Wire.String(r, MaxKinds), Text = Wire.String(r, MaxCells), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle() };
                    if (!ids.Add(b.Id) || !ValidStyle(b.Style)) throw new IOException("Invalid dialogue box.");
                    Wire.Range(b.X, -100000, 100000); Wire.Range(b.Y, -100000, 100000); Wire.Range(b.Z, -100000, 100000);
                    s.Boxes.Add(b);
                }
                int responseCount = Count(r, EffectsState.MaxBoxes);
                // Each response may be up to 2048 characters long. Responses carry no per-entry
                // check beyond that length.
                for (int i = 0; i < responseCount; i++) s.Responses.Add(Wire.String(r, 2048));
                // With responses present, Selected must index one of them; with none, any value
                // below MaxBoxes is accepted.
                if (s.Responses.Count > 0 && s.Selected >= s.Responses.Count) throw new IOException("Invalid dialogue selection.");
                return s;
            });
        }
        /// <summary>
        /// An exact, case-sensitive match against seven box names. Anything else returns false,
        /// including null and differently cased names.
        /// </summary>
        public static bool ValidStyle(string style)
        {
            return style == "TextBox" || style == "InfoBox" || style == "LetterBox" ||
                style == "StoneTablet" || style == "WoodPanel" || style == "ThoughtBubble" || style == "Note";
        }
    }
}
