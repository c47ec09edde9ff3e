/*
 * Defines the binary messages for a LAN dungeon session: guest controls, a level start command,
 * sprite collection descriptions, and world snapshots that carry HUD state and a sprite list. Each
 * Encode hands a writer callback to Wire.Write, which puts the DungeonMessage tag byte first. Each
 * Decode hands a reader callback to Wire.Read, which checks that tag and then checks that no bytes
 * remain. A Decode reads fields in the same order its Encode wrote them and rejects out-of-range,
 * non-finite or oversized values with IOException. SpriteState has no tag of its own and travels
 * only inside a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace GungeonTogether.Lan
{
    /// <summary>
    /// The view aspect defaults to 16:9, and Decode accepts only values from 0.25 to 8.
    /// </summary>
    public sealed class RemoteInput{public const float DefaultViewAspect=16f/9f,MinViewAspect=.25f,MaxViewAspect=8f;public uint Sequence;public int Epoch;public float MoveX,MoveY,AimX,AimY,ViewAspect=DefaultViewAspect;public ulong Buttons;
        /// <summary>
        /// Epoch goes before Sequence and ViewAspect goes last, so Decode must read them in that
        /// order.
        /// </summary>
        public byte[] Encode()
        { return Wire.Write(DungeonMessage.Input, w =>{w.Write(Epoch);w.Write(Sequence);w.Write(MoveX);w.Write(MoveY);w.Write(AimX);w.Write(AimY);w.Write(Buttons);w.Write(ViewAspect);});}
        /// <summary>
        /// Object initializer assignments run left to right, so this list sets the read order. The
        /// move and aim axes must lie in [-1,1]. Buttons may use only bits 0–40: a value such as
        /// 1UL&lt;&lt;41 shifts to 1 and is rejected.
        /// </summary>
        public static RemoteInput Decode(byte[] bytes)
        { return Wire.Read(bytes, DungeonMessage.Input, r =>{var value=new RemoteInput{Epoch=r.ReadInt32(),Sequence=r.ReadUInt32(),MoveX=r.ReadSingle(),MoveY=r.ReadSingle(),AimX=r.ReadSingle(),AimY=r.ReadSingle(),Buttons=r.ReadUInt64(),ViewAspect=r.ReadSingle()};Wire.Range(value.MoveX,-1,1);Wire.Range(value.MoveY,-1,1);Wire.Range(value.AimX,-1,1);Wire.Range(value.AimY,-1,1);Wire.Range(value.ViewAspect,MinViewAspect,MaxViewAspect);if((value.Buttons>>41)!=0||value.Epoch<1)throw new IOException("Invalid remote controls.");return value;});}
    }
    /// <summary>
    /// Decode rejects any LayoutHash that is not exactly 64 characters and any Seed that is not
    /// positive, so the empty default hash must be replaced before sending.
    /// </summary>
    public sealed class LevelCommand{public int Epoch,Seed,GuestCharacter;public string Scene="tt_castle",LayoutHash="",GenerationData="";
        public int HostCharacter=1;
        public byte[] Encode()
        { return Wire.Write(DungeonMessage.Level, w =>{w.Write(Epoch);w.Write(Seed);w.Write(Scene);w.Write(LayoutHash);w.Write(GenerationData);w.Write(HostCharacter);w.Write(GuestCharacter);});}
        /// <summary>
        /// Strings are capped at 128 characters for the scene, 64 for the hash and 131072 for the
        /// generation data. The two character ids are read after the initializer and checked
        /// through CharacterCatalog, with a separate guest check.
        /// </summary>
        public static LevelCommand Decode(byte[] bytes)
        { return Wire.Read(bytes, DungeonMessage.Level, r =>{var value=new LevelCommand{Epoch=r.ReadInt32(),Seed=r.ReadInt32(),Scene=Wire.String(r,128),LayoutHash=Wire.String(r,64),GenerationData=Wire.String(r,131072)};value.HostCharacter=r.ReadInt32();value.GuestCharacter=r.ReadInt32();if(!CharacterCatalog.Valid(value.HostCharacter)||!CharacterCatalog.ValidGuest(value.GuestCharacter))throw new IOException("Invalid run characters.");if(value.Epoch<1||value.Seed<=0||!ValidScene(value.Scene)||value.LayoutHash.Length!=64)throw new IOException("Invalid dungeon command.");return value;});}
        /// <summary>
        /// Accepts names that start with "tt" (no underscore required), "ss_" or "fs_" and that
        /// contain only ASCII letters, digits and underscores. For example, "tt_castle" passes,
        /// "tt-castle" fails at '-', and "ss" fails the prefix test.
        /// </summary>
        public static bool ValidScene(string scene)
        { if(string.IsNullOrEmpty(scene)||scene.Length>128||!(scene.StartsWith("tt",StringComparison.Ordinal)||scene.StartsWith("ss_",StringComparison.Ordinal)||scene.StartsWith("fs_",StringComparison.Ordinal)))return false;foreach(var c in scene)if(!(c>='a'&&c<='z'||c>='A'&&c<='Z'||c>='0'&&c<='9'||c=='_'))return false;return true;}}
    /// <summary>
    /// Id is limited to 1–4096, the same range that SpriteState.CollectionId must fall in.
    /// </summary>
    public sealed class CollectionInfo{public int Epoch,Id;public string Guid="",Name="",Asset="",EnemyGuid="";
        public byte[] Encode()
        { return Wire.Write(DungeonMessage.Collection, w =>{w.Write(Epoch);w.Write(Id);w.Write(Guid);w.Write(Name);w.Write(Asset);w.Write(EnemyGuid);});}
        /// <summary>
        /// EnemyGuid is capped at 32 characters before EnemyAssetIdentity.Valid checks it.
        /// </summary>
        public static CollectionInfo Decode(byte[] bytes)
        { return Wire.Read(bytes, DungeonMessage.Collection, r =>{var value=new CollectionInfo{Epoch=r.ReadInt32(),Id=r.ReadInt32(),Guid=Wire.String(r,256),Name=Wire.String(r,256),Asset=Wire.String(r,256),EnemyGuid=Wire.String(r,32)};if(value.Id<1||value.Id>4096||value.Epoch<1)throw new IOException("Invalid sprite collection ID.");if(!EnemyAssetIdentity.Valid(value.EnemyGuid))throw new IOException("Invalid native enemy asset identifier.");return value;});}}
    /// <summary>
    /// Decode allows only the low five bits of Flags, Layer 0–31, Kind 0–3 and Anchor 0–8.
    /// ClipRight and ClipTop default to 1, while ClipX and ClipY default to 0.
    /// </summary>
    public sealed class SpriteState{public int Id,CollectionId,SpriteId,SortingOrder;public float X,Y,Z,Rotation,ScaleX,ScaleY,ScaleZ,Height;public uint Color,OverrideColor;public byte Flags,Layer;public byte Kind,Anchor;public float Width,HeightPixels,ClipX,ClipY,ClipRight=1,ClipTop=1;
        /// <summary>
        /// There is no tag or length prefix, so position in the stream is the only framing. Write
        /// and Read must keep the same field order, and adding a field changes the layout of every
        /// snapshot.
        /// </summary>
        public void Write(BinaryWriter w)
        { w.Write(Id);w.Write(CollectionId);w.Write(SpriteId);w.Write(SortingOrder);w.Write(X);w.Write(Y);w.Write(Z);w.Write(Rotation);w.Write(ScaleX);w.Write(ScaleY);w.Write(ScaleZ);w.Write(Height);w.Write(Color);w.Write(OverrideColor);w.Write(Flags);w.Write(Layer);w.Write(Kind);w.Write(Anchor);w.Write(Width);w.Write(HeightPixels);w.Write(ClipX);w.Write(ClipY);w.Write(ClipRight);w.Write(ClipTop);}
        /// <summary>
        /// Id only has to be nonzero, so negative ids pass. As an example, Flags 0x20 fails because
        /// 0x20 &amp; ~0x1F is not zero.
        /// </summary>
        public static SpriteState Read(BinaryReader r)
        { var value=new SpriteState{Id=r.ReadInt32(),CollectionId=r.ReadInt32(),SpriteId=r.ReadInt32(),SortingOrder=r.ReadInt32(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),Rotation=r.ReadSingle(),ScaleX=r.ReadSingle(),ScaleY=r.ReadSingle(),ScaleZ=r.ReadSingle(),Height=r.ReadSingle(),Color=r.ReadUInt32(),OverrideColor=r.ReadUInt32(),Flags=r.ReadByte(),Layer=r.ReadByte()};value.Kind=r.ReadByte();value.Anchor=r.ReadByte();value.Width=r.ReadSingle();value.HeightPixels=r.ReadSingle();value.ClipX=r.ReadSingle();value.ClipY=r.ReadSingle();value.ClipRight=r.ReadSingle();value.ClipTop=r.ReadSingle();if(value.Id==0||value.CollectionId<1||value.CollectionId>4096||value.SpriteId<0||value.SpriteId>100000||(value.Flags&~0x1F)!=0||value.Layer>31)throw new IOException("Invalid sprite snapshot.");Wire.Range(value.X,-100000,100000);Wire.Range(value.Y,-100000,100000);Wire.Range(value.Z,-100000,100000);Wire.Range(value.Rotation,-3600,3600);Wire.Range(value.ScaleX,-1000,1000);Wire.Range(value.ScaleY,-1000,1000);Wire.Range(value.ScaleZ,-1000,1000);Wire.Range(value.Height,-1000,1000);if(value.Kind>3||value.Anchor>8)throw new IOException("Unknown sprite geometry.");Wire.Range(value.Width,0,100000);Wire.Range(value.HeightPixels,0,100000);Wire.Range(value.ClipX,-1000,1000);Wire.Range(value.ClipY,-1000,1000);Wire.Range(value.ClipRight,-1000,1000);Wire.Range(value.ClipTop,-1000,1000);return value;}}
    /// <summary>
    /// GunId and ItemId default to -1, which is the only negative value ValidateHud accepts for
    /// them.
    /// </summary>
    public sealed class WorldSnapshot{public const int MaxHudCounter=1000000,MaxHudNameLength=96;public int Epoch;public uint Sequence,InputSequence;public double SentAt;public float CameraX,CameraY,CameraZ,CameraSize,PlayerX,PlayerY,Health,Armor;public int Ammo,Currency,Keys,Blanks;public float MaxHealth;public int GunId=-1,ItemId=-1,ClipAmmo,ClipCapacity;public bool Reloading;public string GunName="",ActiveItemName="";public float ActiveItemCooldown;public bool Paused,InfiniteAmmo,InfiniteKeys,ActiveItemReady,ActiveItemActive,IsGhost,IsDead,GameOver;public readonly List<SpriteState>Sprites=new List<SpriteState>();
        /// <summary>
        /// Encode checks only the HUD fields and the sprite cap. Camera, player, health, armor,
        /// timestamp and sprite fields, and duplicate sprite ids, are checked only by Decode, so a
        /// sender that breaks those limits causes the receiver to throw. On the wire, Paused
        /// follows Ammo.
        /// </summary>
        public byte[] Encode()
        { ValidateHud();if(Sprites.Count>4096)throw new IOException("Too many replicated sprites.");return Wire.Write(DungeonMessage.Snapshot, w =>{w.Write(Epoch);w.Write(Sequence);w.Write(SentAt);w.Write(InputSequence);w.Write(CameraX);w.Write(CameraY);w.Write(CameraZ);w.Write(CameraSize);w.Write(PlayerX);w.Write(PlayerY);w.Write(Health);w.Write(Armor);w.Write(Ammo);w.Write(Paused);w.Write(Currency);w.Write(Keys);w.Write(Blanks);w.Write(GunName);w.Write(ActiveItemName);w.Write(ActiveItemCooldown);w.Write(InfiniteAmmo);w.Write(InfiniteKeys);w.Write(ActiveItemReady);w.Write(ActiveItemActive);w.Write(IsGhost);w.Write(IsDead);w.Write(GameOver);w.Write(MaxHealth);w.Write(GunId);w.Write(ItemId);w.Write(ClipAmmo);w.Write(ClipCapacity);w.Write(Reloading);w.Write(Sprites.Count);foreach(var s in Sprites)s.Write(w);});}
        /// <summary>
        /// Checks run in this order: HUD limits, then SentAt, then the camera and player ranges
        /// (CameraSize must be at least 0.01), then the sprite count of 0–4096. The HashSet throws
        /// on the first repeated sprite id, and any failing sprite throws away the whole snapshot.
        /// </summary>
        public static WorldSnapshot Decode(byte[] bytes)
        { return Wire.Read(bytes, DungeonMessage.Snapshot, r =>{var snapshot=new WorldSnapshot{Epoch=r.ReadInt32(),Sequence=r.ReadUInt32(),SentAt=r.ReadDouble(),InputSequence=r.ReadUInt32(),CameraX=r.ReadSingle(),CameraY=r.ReadSingle(),CameraZ=r.ReadSingle(),CameraSize=r.ReadSingle(),PlayerX=r.ReadSingle(),PlayerY=r.ReadSingle(),Health=r.ReadSingle(),Armor=r.ReadSingle(),Ammo=r.ReadInt32(),Paused=r.ReadBoolean()};snapshot.Currency=r.ReadInt32();snapshot.Keys=r.ReadInt32();snapshot.Blanks=r.ReadInt32();snapshot.GunName=Wire.String(r,MaxHudNameLength);snapshot.ActiveItemName=Wire.String(r,MaxHudNameLength);snapshot.ActiveItemCooldown=r.ReadSingle();snapshot.InfiniteAmmo=r.ReadBoolean();snapshot.InfiniteKeys=r.ReadBoolean();snapshot.ActiveItemReady=r.ReadBoolean();snapshot.ActiveItemActive=r.ReadBoolean();snapshot.IsGhost=r.ReadBoolean();snapshot.IsDead=r.ReadBoolean();snapshot.GameOver=r.ReadBoolean();snapshot.MaxHealth=r.ReadSingle();snapshot.GunId=r.ReadInt32();snapshot.ItemId=r.ReadInt32();snapshot.ClipAmmo=r.ReadInt32();snapshot.ClipCapacity=r.ReadInt32();snapshot.Reloading=r.ReadBoolean();snapshot.ValidateHud();Wire.Time(snapshot.SentAt);Wire.Range(snapshot.CameraX,-100000,100000);Wire.Range(snapshot.CameraY,-100000,100000);Wire.Range(snapshot.CameraZ,-100000,100000);Wire.Range(snapshot.CameraSize,.01f,10000);Wire.Range(snapshot.PlayerX,-100000,100000);Wire.Range(snapshot.PlayerY,-100000,100000);Wire.Range(snapshot.Health,0,10000);Wire.Range(snapshot.Armor,0,10000);var count=r.ReadInt32();if(count<0||count>4096||snapshot.Epoch<1||snapshot.Ammo<0)throw new IOException("Invalid world snapshot size.");var ids=new HashSet<int>();for(var i=0;i<count;i++){var item=SpriteState.Read(r);if(!ids.Add(item.Id))throw new IOException("Duplicate entity ID.");snapshot.Sprites.Add(item);}return snapshot;});}
        /// <summary>
        /// Encode and Decode both call this, so sender and receiver apply the same HUD limits.
        /// </summary>
        private void ValidateHud()
        { Wire.Range(MaxHealth,0,10000);
            // Ids may be -1 up to MaxHudCounter, and clip counts may be 0 up to MaxHudCounter.
            if(GunId<-1||GunId>MaxHudCounter||ItemId<-1||ItemId>MaxHudCounter||ClipAmmo<0||ClipAmmo>MaxHudCounter||ClipCapacity<0||ClipCapacity>MaxHudCounter)
            { throw new IOException("Invalid guest equipment HUD data."); }
            if(Ammo<0||Ammo>MaxHudCounter||Currency<0||Currency>MaxHudCounter||Keys<0||Keys>MaxHudCounter||Blanks<0||Blanks>MaxHudCounter)
            { throw new IOException("Invalid guest HUD counter."); }
            // The cooldown is stored as a fraction from 0 to 1.
            Wire.Range(ActiveItemCooldown,0,1);
            // The null test matters on the sending side because the fields are public. On decode,
            // ReadString never returns null.
            if(GunName==null||ActiveItemName==null||GunName.Length>MaxHudNameLength||ActiveItemName.Length>MaxHudNameLength)
            { throw new IOException("Invalid guest HUD name length."); }
            // Names containing control characters are rejected here, while CleanHudName replaces
            // them.
            foreach(var character in GunName)if(char.IsControl(character))throw new IOException("Invalid guest gun name.");
            foreach(var character in ActiveItemName)if(char.IsControl(character))throw new IOException("Invalid guest active item name.");
        }
        /// <summary>
        /// Returns at most 96 characters with control characters turned into spaces, which
        /// satisfies ValidateHud's name checks; null or empty input gives "". For a 100-character
        /// name whose 96th character is a high surrogate, count drops to 95 so the surrogate pair
        /// is not split.
        /// </summary>
        public static string CleanHudName(string value)
        { if(string.IsNullOrEmpty(value)) return ""; var count=Math.Min(value.Length,MaxHudNameLength);if(count<value.Length&&char.IsHighSurrogate(value[count-1]))count--;var chars=value.Substring(0,count).ToCharArray();for(var index=0;index<chars.Length;index++)if(char.IsControl(chars[index]))chars[index]=' ';return new string(chars); }}
    public static class Wire
    {public static byte[] Write(DungeonMessage type,Action<BinaryWriter>action){using(var stream=new MemoryStream())using(var writer=new BinaryWriter(stream)){writer.Write((byte)type);action(writer);return stream.ToArray();}}
        /// <summary>
        /// Short input throws EndOfStreamException, a subclass of IOException, so truncated and
        /// invalid packets both show up as IOException. The trailing-byte check catches a payload
        /// longer than its reader expects.
        /// </summary>
        public static T Read<T>(byte[]bytes,DungeonMessage type,Func<BinaryReader,T>action){using(var stream=new MemoryStream(bytes))using(var reader=new BinaryReader(stream)){if(reader.ReadByte()!=(byte)type)throw new IOException("Unexpected dungeon packet.");var value=action(reader);if(stream.Position!=stream.Length)throw new IOException("Trailing packet bytes.");return value;}}
        /// <summary>
        /// The limit applies to the number of decoded characters and is checked after the whole
        /// string has been read.
        /// </summary>
        public static string String(BinaryReader r,int max){var value=r.ReadString();if(value.Length>max)throw new IOException("String too long.");return value;}
        /// <summary>
        /// NaN is tested explicitly because any comparison with NaN is false, so the min and max
        /// tests alone would let it through.
        /// </summary>
        public static void Range(float value,float min,float max){if(float.IsNaN(value)||float.IsInfinity(value)||value<min||value>max)throw new IOException("Invalid numeric snapshot value.");}
        /// <summary>
        /// Bounds the timestamp to finite values from 0 to 1e12.
        /// </summary>
        public static void Time(double value){if(double.IsNaN(value)||double.IsInfinity(value)||value<0||value>1000000000000)throw new IOException("Invalid frame timestamp.");}
        /// <summary>
        /// Compares sequence numbers across wraparound. With previous 0xFFFFFFFF and value 1, the
        /// difference is 2, so value counts as newer. Equal values give 0, and a gap of exactly
        /// 2^31 becomes int.MinValue; both count as not newer.
        /// </summary>
        public static bool Newer(uint value,uint previous){return unchecked((int)(value-previous))>0;}}
}
