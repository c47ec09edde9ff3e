/*
 * Packs one player's position, sprite frame and character into a versioned binary frame, and
 * parses it back with strict bounds. Encode and Decode must list the fields in the same order. Z,
 * Height and the scales sit after Character, so any new field belongs at the end on both sides.
 */
using System;
using System.IO;

namespace GungeonTogether.Lan
{
    public sealed class LanPlayerState
    {
        public bool InFoyer;
        public float X, Y, Z;
        public float Rotation;
        /// <summary>
        /// Scales default to 1 rather than 0, so a freshly built state carries an unscaled
        /// transform.
        /// </summary>
        public float ScaleX = 1, ScaleY = 1, Height;
        public int SpriteId;
        public bool FlipX;
        public string Collection = "";
        public uint Sequence;
        public double SentAt;
        public string CollectionGuid = "";
        public int Character = 1;

        public byte[] Encode()
        {
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory)) {
                // This is the leading version byte, and Decode rejects any other value before
                // reading a field.
                writer.Write((byte)1);
                writer.Write(InFoyer); writer.Write(X); writer.Write(Y); writer.Write(Rotation);
                writer.Write(SpriteId); writer.Write(FlipX);
                writer.Write(Collection); writer.Write(Sequence); writer.Write(SentAt);
                writer.Write(CollectionGuid); writer.Write(Character);
                writer.Write(Z); writer.Write(Height); writer.Write(ScaleX); writer.Write(ScaleY);
                return memory.ToArray();
            }
        }

        public static LanPlayerState Decode(byte[] data)
        {
            using (MemoryStream memory = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(memory)) {
                if (reader.ReadByte() != 1) throw new IOException("Unknown LAN packet.");
                // All fields are read before any is checked. A frame that is too short throws
                // EndOfStreamException from BinaryReader rather than IOException.
                LanPlayerState state = new LanPlayerState {
                    InFoyer = reader.ReadBoolean(), X = reader.ReadSingle(), Y = reader.ReadSingle(),
                    Rotation = reader.ReadSingle(), SpriteId = reader.ReadInt32(),
                    FlipX = reader.ReadBoolean(), Collection = reader.ReadString(),
                    Sequence = reader.ReadUInt32(), SentAt = reader.ReadDouble(),
                    CollectionGuid = reader.ReadString(), Character = reader.ReadInt32(),
                    Z = reader.ReadSingle(), Height = reader.ReadSingle(),
                    ScaleX = reader.ReadSingle(), ScaleY = reader.ReadSingle()
                };
                // NaN and infinity are rejected separately, because comparisons such as
                // Math.Abs(NaN) > 1000 are false and would let them through.
                if (!Finite(state.Z) || Math.Abs(state.Z) > 100000 || !Finite(state.Height)
                    || Math.Abs(state.Height) > 1000 || !Finite(state.ScaleX) || Math.Abs(state.ScaleX) > 1000
                    || !Finite(state.ScaleY) || Math.Abs(state.ScaleY) > 1000)
                    throw new IOException("Invalid foyer sprite transform.");
                if (double.IsNaN(state.SentAt) || double.IsInfinity(state.SentAt) || state.SentAt < 0
                    || state.SentAt > 1e12 || state.CollectionGuid.Length > 256 || !CharacterCatalog.Valid(state.Character))
                    throw new IOException("Invalid foyer frame metadata.");
                // A position short of the stream length means trailing bytes, so a frame longer
                // than this layout is refused as well as a shorter one.
                if (memory.Position != memory.Length || state.Collection.Length > 256 || !Finite(state.X)
                    || !Finite(state.Y) || !Finite(state.Rotation) || Math.Abs(state.X) > 100000
                    || Math.Abs(state.Y) > 100000 || state.SpriteId < 0 || state.SpriteId > 100000)
                    throw new IOException("Invalid player state.");
                return state;
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
