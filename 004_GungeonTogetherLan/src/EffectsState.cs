/*
 * Holds one snapshot of scene effects and converts it to and from a SceneEffects wire message.
 * Encode writes every field in a fixed order through Wire.Write, and Decode reads them back in
 * exactly that order through Wire.Read, so any change to one side must be mirrored on the other.
 * Decode also checks each value against ranges, count caps and uniqueness rules, and throws
 * IOException on the first violation. The count caps in Encode match the maxima Decode passes to
 * Count, so a state that encodes without error also passes Decode's count checks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GungeonTogether.Lan
{
    public sealed class EffectsState
    {
        public const int MaxCells = 8192, MaxKinds = 32, MaxBoxes = 8;
        public int Epoch, Speaker, Selected;
        public uint Sequence, Damage;
        public float Vignette, HostX, HostY, Fire, Poison, Curse, Drain;
        public bool Burning;
        public string BlockReason = "";
        public readonly List<string> Kinds = new List<string>();
        public readonly List<SurfaceCell> Cells = new List<SurfaceCell>();
        public readonly List<DialogueBox> Boxes = new List<DialogueBox>();
        public readonly List<string> Responses = new List<string>();
        public readonly List<WorldLabel> Labels = new List<WorldLabel>();
        public readonly List<BossBarState> Bosses = new List<BossBarState>();
        public readonly List<DoorState> Doors = new List<DoorState>();
        public readonly List<MapRoomState> MapRooms = new List<MapRoomState>();
        /// <summary>
        /// Returns minimum for NaN or infinity, and otherwise clamps to at most 1000000 and then to
        /// at least minimum. For example, (2e6, 0) gives 1000000 and (-5, 0) gives 0. Because
        /// Math.Max is applied last, a minimum above 1000000 always wins.
        /// </summary>
        public static float NativeClock(float value, float minimum)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) ? Math.Max(minimum, Math.Min(1000000f, value)) : minimum;
        }
        public byte[] Encode()
        {
            // These caps are the same maxima Decode enforces. Throwing here, before anything is
            // written, stops a message from being produced that the receiver would reject.
            if (Kinds.Count > MaxKinds || Cells.Count > MaxCells || Boxes.Count > MaxBoxes || Responses.Count > MaxBoxes || Labels.Count > 64 || Bosses.Count > 3 || MapRooms.Count > 512 || Doors.Count > 1024) throw new IOException("Too many scene effects.");
            return Wire.Write(DungeonMessage.SceneEffects, w =>
            {
                // The write order is the wire format. Decode reads the header fields in this same
                // sequence.
                w.Write(Epoch); w.Write(Sequence); w.Write(Damage); w.Write(Vignette); w.Write(HostX); w.Write(HostY);
                w.Write(Fire); w.Write(Poison); w.Write(Curse); w.Write(Drain); w.Write(Burning); w.Write(BlockReason);
                w.Write(Speaker); w.Write(Selected);
                w.Write(Kinds.Count); foreach(var s in Kinds) w.Write(s);
                // Decode reads Kind and Flags with ReadByte, so these two writes must emit one
                // byte each for the stream to stay aligned.
                w.Write(Cells.Count); foreach(var c in Cells){ w.Write(c.X); w.Write(c.Y); w.Write(c.Kind); w.Write(c.Flags); w.Write(c.Life); w.Write(c.FireTime); }
                w.Write(Boxes.Count); foreach(var b in Boxes){ w.Write(b.Id); w.Write(b.Style); w.Write(b.Text); w.Write(b.X); w.Write(b.Y); w.Write(b.Z); }
                w.Write(Responses.Count); foreach(var r in Responses) w.Write(r);
                w.Write(Labels.Count); foreach(var l in Labels){ w.Write(l.Id); w.Write(l.X); w.Write(l.Y); w.Write(l.Z); w.Write(l.Text); }
                w.Write(Bosses.Count); foreach(var b in Bosses){ w.Write(b.Slot); w.Write(b.Health); w.Write(b.Name); }
                w.Write(Doors.Count); foreach(var d in Doors){ w.Write(d.X); w.Write(d.Y); w.Write(d.Open); }
                w.Write(MapRooms.Count); foreach(var r in MapRooms){ w.Write(r.X); w.Write(r.Y); w.Write(r.Visibility); }
            });
        }
        /// <summary>
        /// Reads an Int32 length prefix and rejects negative or oversized values before any loop
        /// runs. For example, -1, or 8193 when maximum is MaxCells, throws instead of driving a
        /// huge read loop.
        /// </summary>
        static int Count(BinaryReader r, int maximum)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > maximum) throw new IOException("Invalid scene effect count.");
            return n;
        }
        public static EffectsState Decode(byte[] bytes)
        {
            return Wire.Read(bytes, DungeonMessage.SceneEffects, r =>
            {
                var state = new EffectsState { Epoch = r.ReadInt32(), Sequence = r.ReadUInt32(), Damage = r.ReadUInt32(), Vignette = r.ReadSingle(),
                    HostX = r.ReadSingle(), HostY = r.ReadSingle(), Fire = r.ReadSingle(), Poison = r.ReadSingle(), Curse = r.ReadSingle(), Drain = r.ReadSingle(),
                    Burning = r.ReadBoolean(), BlockReason = Wire.String(r, 256), Speaker = r.ReadInt32(), Selected = r.ReadInt32() };
                // Epoch must be at least 1, Speaker must be 0 or 1, and Selected must lie in 0–7,
                // which covers the indices of up to MaxBoxes responses.
                if (state.Epoch < 1 || state.Speaker < 0 || state.Speaker > 1 || state.Selected < 0 || state.Selected > 7) throw new IOException("Invalid scene effect header.");
                Wire.Range(state.Vignette, 0f, 10f, "numeric value"); Wire.Range(state.HostX, -100000f, 100000f, "numeric value");
                Wire.Range(state.HostY, -100000f, 100000f, "numeric value"); Wire.Range(state.Fire, 0f, 1f, "numeric value");
                Wire.Range(state.Poison, 0f, 1f, "numeric value"); Wire.Range(state.Curse, 0f, 1f, "numeric value"); Wire.Range(state.Drain, 0f, 1f, "numeric value");
                int kinds = Count(r, MaxKinds); for(int i=0;i<kinds;i++) state.Kinds.Add(Wire.String(r,256));
                // Each cell key packs X into the high 32 bits and Y into the low 32 bits. Y is
                // cast to uint so sign extension cannot overwrite X; for example, X=1, Y=2 gives
                // 0x0000000100000002.
                var seen = new HashSet<long>(); int cells = Count(r,MaxCells);
                for(int i=0;i<cells;i++){ var c = new SurfaceCell{X=r.ReadInt32(),Y=r.ReadInt32(),Kind=r.ReadByte(),Flags=r.ReadByte(),Life=r.ReadSingle(),FireTime=r.ReadSingle()};
                    // Kind is an index into Kinds, so the kinds list must be decoded first. Only
                    // the low three flag bits may be set, and repeating an X,Y pair throws.
                    if(c.X<0 || c.X>400000 || c.Y<0 || c.Y>400000 || c.Kind>=state.Kinds.Count || (c.Flags & ~7)!=0 || !seen.Add(((long)c.X<<32)|(uint)c.Y)) throw new IOException("Invalid surface cell.");
                    // Life may be as low as -1, while FireTime must not be negative.
                    Wire.Range(c.Life,-1f,1000000f,"surface lifetime"); Wire.Range(c.FireTime,0f,1000000f,"surface fire time"); state.Cells.Add(c); }
                var ids = new HashSet<int>(); int boxes = Count(r,MaxBoxes);
                for(int i=0;i<boxes;i++){ var b = new DialogueBox{Id=r.ReadInt32(),Style=Wire.String(r,32),Text=Wire.String(r,8192),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle()};
                    // Box ids must be unique within the message, and Style must be one of the
                    // names ValidStyle accepts.
                    if(!ids.Add(b.Id) || !ValidStyle(b.Style)) throw new IOException("Invalid dialogue box."); Wire.Range(b.X,-100000f,100000f,"numeric value"); Wire.Range(b.Y,-100000f,100000f,"numeric value"); Wire.Range(b.Z,-100000f,100000f,"numeric value"); state.Boxes.Add(b); }
                int responses=Count(r,MaxBoxes); for(int i=0;i<responses;i++) state.Responses.Add(Wire.String(r,2048));
                // Selected is checked against Responses only when responses exist; with none, any
                // header-valid value from 0 to 7 is accepted.
                if(state.Responses.Count>0 && state.Selected>=state.Responses.Count) throw new IOException("Invalid dialogue selection.");
                int labels=Count(r,64); var labelIds=new HashSet<int>();
                for(int i=0;i<labels;i++){ var l=new WorldLabel{Id=r.ReadInt32(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),Text=Wire.String(r,2048)}; if(!labelIds.Add(l.Id)) throw new IOException("Duplicate world label."); Wire.Range(l.X,-100000f,100000f,"label X"); Wire.Range(l.Y,-100000f,100000f,"label Y"); Wire.Range(l.Z,-100000f,100000f,"label Z"); state.Labels.Add(l); }
                int bosses=Count(r,3); var slots=new HashSet<byte>();
                // Slots must be 0, 1 or 2, and each slot may appear at most once.
                for(int i=0;i<bosses;i++){ var b=new BossBarState{Slot=r.ReadByte(),Health=r.ReadSingle(),Name=Wire.String(r,256)}; if(b.Slot>=3 || !slots.Add(b.Slot)) throw new IOException("Invalid boss bar slot."); Wire.Range(b.Health,0f,1f,"boss health"); state.Bosses.Add(b); }
                int doors=Count(r,1024); var seenDoors=new HashSet<long>();
                // Widening to long before Math.Abs avoids the overflow exception that
                // Math.Abs(int.MinValue) would throw. Door keys are packed the same way as cell
                // keys.
                for(int i=0;i<doors;i++){ var d=new DoorState{X=r.ReadInt32(),Y=r.ReadInt32(),Open=r.ReadBoolean()}; if(Math.Abs((long)d.X)>1600000 || Math.Abs((long)d.Y)>1600000 || !seenDoors.Add(((long)d.X<<32)|(uint)d.Y)) throw new IOException("Invalid door identity."); state.Doors.Add(d); }
                int rooms=Count(r,512); var seenRooms=new HashSet<long>();
                // Visibility must be in 0–8, and each room coordinate pair may appear only once.
                for(int i=0;i<rooms;i++){ var m=new MapRoomState{X=r.ReadInt32(),Y=r.ReadInt32(),Visibility=r.ReadByte()}; if(Math.Abs((long)m.X)>100000 || Math.Abs((long)m.Y)>100000 || m.Visibility>8 || !seenRooms.Add(((long)m.X<<32)|(uint)m.Y)) throw new IOException("Invalid map room."); state.MapRooms.Add(m); }
                return state;
            });
        }
        /// <summary>
        /// Uses exact, case-sensitive matching, so "textbox" or null returns false.
        /// </summary>
        public static bool ValidStyle(string style) => style == "TextBox" || style == "InfoBox" || style == "LetterBox" || style == "StoneTablet" || style == "WoodPanel" || style == "ThoughtBubble" || style == "Note";
    }
}
