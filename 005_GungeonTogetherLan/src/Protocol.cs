/*
 * Defines the binary messages of the dungeon link. Each message is one DungeonMessage type byte
 * followed by fields written with BinaryWriter in a fixed order. Wire.Write builds the bytes, and
 * Wire.Read checks the type byte, runs the decoder and rejects leftover bytes. Each decoder checks
 * ranges, string lengths, counts and IDs and throws IOException on anything outside them, so
 * DungeonSession.Receive only gets bounded values. Each Encode and its Decode must keep the same
 * field order; changing one without the other breaks every message of that type.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GungeonTogether.Lan
{
    public sealed class RemoteInput
    {
        public uint Sequence;
        public int Epoch;
        public float MoveX, MoveY, AimX, AimY;
        public ulong Buttons;

        public byte[] Encode()
        {
            // Wire order is Epoch then Sequence, not the declaration order; Decode reads in this
            // same order.
            return Wire.Write(DungeonMessage.Input, w => { w.Write(Epoch); w.Write(Sequence); w.Write(MoveX); w.Write(MoveY); w.Write(AimX); w.Write(AimY); w.Write(Buttons); });
        }
        public static RemoteInput Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Input, r =>
            {
                RemoteInput input = new RemoteInput { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), MoveX = r.ReadSingle(), MoveY = r.ReadSingle(), AimX = r.ReadSingle(), AimY = r.ReadSingle(), Buttons = r.ReadUInt64() };
                Wire.Range(input.MoveX, -1, 1); Wire.Range(input.MoveY, -1, 1); Wire.Range(input.AimX, -1, 1); Wire.Range(input.AimY, -1, 1);
                // Buttons >> 41 must be zero, so only bits 0..40 may be set, matching
                // DungeonSession's ButtonCount. Epoch 0 is rejected because run epochs start at 1.
                if (input.Buttons >> 41 != 0 || input.Epoch < 1) throw new IOException("Invalid remote controls.");
                return input;
            });
        }
    }
    public sealed class LevelCommand
    {
        public int Epoch, Seed;
        public string Scene = "tt_castle", LayoutHash = "", GenerationData = "";
        public int HostCharacter = 1, GuestCharacter;
        public byte[] Encode()
        {
            return Wire.Write(DungeonMessage.Level, w => { w.Write(Epoch); w.Write(Seed); w.Write(Scene); w.Write(LayoutHash); w.Write(GenerationData); w.Write(HostCharacter); w.Write(GuestCharacter); });
        }
        public static LevelCommand Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Level, r =>
            {
                // String limits count UTF-16 characters, not bytes. Generation data may be up to
                // 131072 characters.
                LevelCommand c = new LevelCommand { Epoch = r.ReadInt32(), Seed = r.ReadInt32(), Scene = Wire.String(r, 128), LayoutHash = Wire.String(r, 64), GenerationData = Wire.String(r, 128 * 1024) };
                c.HostCharacter = r.ReadInt32(); c.GuestCharacter = r.ReadInt32();
                if (!CharacterCatalog.Valid(c.HostCharacter) || !CharacterCatalog.ValidGuest(c.GuestCharacter)) throw new IOException("Invalid run characters.");
                // The scene must start with "tt" and contain no '/', '\' or '.', which keeps it a
                // bare name. The layout hash must be exactly 64 characters, so an empty hash never
                // passes.
                if (c.Epoch < 1 || c.Seed <= 0 || !c.Scene.StartsWith("tt", StringComparison.Ordinal) ||
                    c.Scene.IndexOfAny(new[] { '/', '\\', '.' }) >= 0 || c.LayoutHash.Length != 64)
                    throw new IOException("Invalid dungeon command.");
                return c;
            });
        }
    }
    public sealed class CollectionInfo
    {
        public int Epoch, Id;
        public string Guid = "", Name = "", Asset = "";
        public byte[] Encode()
        {
            return Wire.Write(DungeonMessage.Collection, w => { w.Write(Epoch); w.Write(Id); w.Write(Guid); w.Write(Name); w.Write(Asset); });
        }
        public static CollectionInfo Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Collection, r =>
            {
                CollectionInfo c = new CollectionInfo { Epoch = r.ReadInt32(), Id = r.ReadInt32(), Guid = Wire.String(r, 256), Name = Wire.String(r, 256), Asset = Wire.String(r, 256) };
                // IDs range over 1..4096, the same range SpriteState.Read accepts for
                // CollectionId.
                if (c.Id < 1 || c.Id > 4096 || c.Epoch < 1)
                    throw new IOException("Invalid sprite collection ID.");
                return c;
            });
        }
    }
    public sealed class SpriteState
    {
        public int Id, CollectionId, SpriteId, SortingOrder;
        public float X, Y, Z, Rotation, ScaleX, ScaleY, ScaleZ, Height;
        public uint Color;
        public byte Flags, Layer, Kind, Anchor;
        public float Width, HeightPixels, ClipX, ClipY, ClipRight = 1f, ClipTop = 1f;
        /// <summary>
        /// Each sprite takes 80 bytes on the wire: four ints (16), eight floats (32), a uint (4),
        /// four bytes (4) and six floats (24).
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(Id); w.Write(CollectionId); w.Write(SpriteId); w.Write(SortingOrder);
            w.Write(X); w.Write(Y); w.Write(Z); w.Write(Rotation); w.Write(ScaleX); w.Write(ScaleY); w.Write(ScaleZ); w.Write(Height);
            w.Write(Color); w.Write(Flags); w.Write(Layer); w.Write(Kind); w.Write(Anchor); w.Write(Width); w.Write(HeightPixels); w.Write(ClipX); w.Write(ClipY); w.Write(ClipRight); w.Write(ClipTop);
        }
        public static SpriteState Read(BinaryReader r)
        {
            SpriteState s = new SpriteState { Id = r.ReadInt32(), CollectionId = r.ReadInt32(), SpriteId = r.ReadInt32(), SortingOrder = r.ReadInt32(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Rotation = r.ReadSingle(), ScaleX = r.ReadSingle(), ScaleY = r.ReadSingle(), ScaleZ = r.ReadSingle(), Height = r.ReadSingle(), Color = r.ReadUInt32(), Flags = r.ReadByte(), Layer = r.ReadByte() };
            s.Kind = r.ReadByte(); s.Anchor = r.ReadByte(); s.Width = r.ReadSingle(); s.HeightPixels = r.ReadSingle(); s.ClipX = r.ReadSingle(); s.ClipY = r.ReadSingle(); s.ClipRight = r.ReadSingle(); s.ClipTop = r.ReadSingle();
            // Id may be any nonzero value, negatives included. The 0xfc mask allows only the two
            // low bits of Flags, and Layer must be 0..31.
            if (s.Id == 0 || s.CollectionId < 1 || s.CollectionId > 4096 || s.SpriteId < 0 || s.SpriteId > 100000 || (s.Flags & 0xfc) != 0 || s.Layer > 31)
                throw new IOException("Invalid sprite snapshot.");
            Wire.Range(s.X, -100000, 100000); Wire.Range(s.Y, -100000, 100000); Wire.Range(s.Z, -100000, 100000);
            Wire.Range(s.Rotation, -3600, 3600); Wire.Range(s.ScaleX, -1000, 1000); Wire.Range(s.ScaleY, -1000, 1000); Wire.Range(s.ScaleZ, -1000, 1000); Wire.Range(s.Height, -1000, 1000);
            if (s.Kind > 3 || s.Anchor > 8)
                throw new IOException("Unknown sprite geometry.");
            Wire.Range(s.Width, 0, 100000); Wire.Range(s.HeightPixels, 0, 100000); Wire.Range(s.ClipX, -1000, 1000); Wire.Range(s.ClipY, -1000, 1000); Wire.Range(s.ClipRight, -1000, 1000); Wire.Range(s.ClipTop, -1000, 1000);
            return s;
        }
    }
    public sealed class WorldSnapshot
    {
        public int Epoch;
        public uint Sequence;
        public double SentAt;
        public float CameraX, CameraY, CameraZ, CameraSize, PlayerX, PlayerY, Health, Armor;
        public int Ammo;
        public bool Paused;
        public readonly List<SpriteState> Sprites = new List<SpriteState>();
        public byte[] Encode()
        {
            // The same 4096 cap is enforced on decode, so the host fails here instead of sending a
            // snapshot the guest would reject. At 80 bytes per sprite, a full snapshot is 327,680
            // bytes of sprites plus a 58-byte header.
            if (Sprites.Count > 4096) throw new IOException("Too many replicated sprites.");
            return Wire.Write(DungeonMessage.Snapshot, w =>
            {
                w.Write(Epoch); w.Write(Sequence); w.Write(SentAt);
                w.Write(CameraX); w.Write(CameraY); w.Write(CameraZ); w.Write(CameraSize);
                w.Write(PlayerX); w.Write(PlayerY); w.Write(Health); w.Write(Armor); w.Write(Ammo); w.Write(Paused);
                w.Write(Sprites.Count); foreach (SpriteState s in Sprites) s.Write(w);
            });
        }
        public static WorldSnapshot Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.Snapshot, r =>
            {
                WorldSnapshot s = new WorldSnapshot { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), SentAt = r.ReadDouble(), CameraX = r.ReadSingle(), CameraY = r.ReadSingle(), CameraZ = r.ReadSingle(), CameraSize = r.ReadSingle(), PlayerX = r.ReadSingle(), PlayerY = r.ReadSingle(), Health = r.ReadSingle(), Armor = r.ReadSingle(), Ammo = r.ReadInt32(), Paused = r.ReadBoolean() };
                Wire.Time(s.SentAt);
                Wire.Range(s.CameraX, -100000, 100000); Wire.Range(s.CameraY, -100000, 100000); Wire.Range(s.CameraZ, -100000, 100000);
                Wire.Range(s.CameraSize, .01f, 10000); Wire.Range(s.PlayerX, -100000, 100000); Wire.Range(s.PlayerY, -100000, 100000);
                Wire.Range(s.Health, 0, 10000); Wire.Range(s.Armor, 0, 10000);
                int count = r.ReadInt32();
                if (count < 0 || count > 4096 || s.Epoch < 1 || s.Ammo < 0) throw new IOException("Invalid world snapshot size.");
                // IDs must be unique within one snapshot; a repeat rejects the whole packet.
                HashSet<int> ids = new HashSet<int>();
                for (int i = 0; i < count; i++)
                {
                    SpriteState sprite = SpriteState.Read(r);
                    if (!ids.Add(sprite.Id)) throw new IOException("Duplicate entity ID.");
                    s.Sprites.Add(sprite);
                }
                return s;
            });
        }
    }
    public static class Wire
    {
        public static byte[] Write(DungeonMessage type, Action<BinaryWriter> action)
        {
            // The type byte always comes first, and ToArray copies the bytes before the streams
            // are disposed.
            using (MemoryStream stream = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write((byte)type);
                action(w);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Reading past the end throws EndOfStreamException, an IOException, so short packets fail
        /// the same way as invalid ones. The final position check rejects extra bytes, so a packet
        /// must be exactly as long as its fields.
        /// </summary>
        public static T Read<T>(byte[] bytes, DungeonMessage type, Func<BinaryReader, T> action)
        {
            using (MemoryStream stream = new MemoryStream(bytes)) using (BinaryReader r = new BinaryReader(stream))
            {
                if (r.ReadByte() != (byte)type) throw new IOException("Unexpected dungeon packet.");
                T value = action(r);
                if (stream.Position != stream.Length) throw new IOException("Trailing packet bytes.");
                return value;
            }
        }
        public static string String(BinaryReader r, int max)
        {
            // ReadString reads a length-prefixed string, and the limit is checked only after the
            // whole string has been read.
            string value = r.ReadString();
            if (value.Length > max) throw new IOException("String too long.");
            return value;
        }
        public static void Range(float value, float min, float max)
        {
            // NaN fails every comparison, so it needs an explicit check to be rejected.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
                throw new IOException("Invalid numeric snapshot value.");
        }
        public static void Time(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 1e12)
                throw new IOException("Invalid frame timestamp.");
        }
        /// <summary>
        /// Compares sequences through the signed difference, so wrap-around still counts as newer.
        /// With value 2 and previous 4294967295, the difference is 3, which is newer. Equal values
        /// give 0, which is not newer, and a gap of 2^31 or more counts as older.
        /// </summary>
        public static bool Newer(uint value, uint previous) { return unchecked((int)(value - previous)) > 0; }
    }
}
