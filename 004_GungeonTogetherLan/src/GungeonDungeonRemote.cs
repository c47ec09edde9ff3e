/*
 * Defines the binary messages for a LAN dungeon session: guest controls, level start commands,
 * sprite collection and material descriptions, and world snapshots carrying sprites and HUD
 * values. Each type encodes through Wire.Write, which prefixes a one-byte DungeonMessage tag, and
 * decodes through Wire.Read, which checks that tag, runs a reader lambda and rejects leftover
 * bytes. Decoders read fields in exactly the order their encoder wrote them, then check ranges,
 * counts and identifiers, throwing IOException on any violation. All four decoded message types
 * reject an Epoch below 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
namespace GungeonTogether.Lan {
public sealed class RemoteInput {
/// <summary>
/// Decode rejects ViewAspect outside MinViewAspect..MaxViewAspect inclusive; the 16:9 default
/// (about 1.778) lies inside that range.
/// </summary>
public const float DefaultViewAspect = 16f / 9f;
public const float MinViewAspect = 0.25f;
public const float MaxViewAspect = 8f;
public uint Sequence;
public int Epoch;
public float MoveX;
public float MoveY;
public float AimX;
public float AimY;
/// <summary>
/// Decode accepts only the low 41 bits; a value such as 1UL&lt;&lt;41 shifts down to 1 and is
/// rejected.
/// </summary>
public ulong Buttons;
public float ViewAspect = DefaultViewAspect;
public byte[] Encode() {
// Epoch is written before Sequence, not in declaration order; Decode must read the fields in this
// same sequence.
return Wire.Write(DungeonMessage.Input, w => {w.Write(Epoch);w.Write(Sequence);w.Write(MoveX);w.Write(MoveY);w.Write(AimX);w.Write(AimY);w.Write(Buttons);w.Write(ViewAspect);});}
public static RemoteInput Decode(byte[] bytes) {
// Each move and aim component must lie in -1..1 inclusive, and NaN or infinity fails Wire.Range.
return Wire.Read(bytes, DungeonMessage.Input, r => {var i = new RemoteInput { Epoch=r.ReadInt32(), Sequence=r.ReadUInt32(), MoveX=r.ReadSingle(), MoveY=r.ReadSingle(), AimX=r.ReadSingle(), AimY=r.ReadSingle(), Buttons=r.ReadUInt64(), ViewAspect=r.ReadSingle() };Wire.Range(i.MoveX,-1f,1f);Wire.Range(i.MoveY,-1f,1f);Wire.Range(i.AimX,-1f,1f);Wire.Range(i.AimY,-1f,1f);Wire.Range(i.ViewAspect,MinViewAspect,MaxViewAspect);if ((i.Buttons>>41)!=0||i.Epoch<1) throw new IOException("Invalid remote controls."); return i;});}}
public sealed class LevelCommand {
public int Epoch; public int Seed; public string Scene="tt_castle"; public string LayoutHash=""; public string GenerationData=""; public int HostCharacter=1; public int GuestCharacter;
public byte[] Encode() {return Wire.Write(DungeonMessage.Level,w=>{w.Write(Epoch);w.Write(Seed);w.Write(Scene);w.Write(LayoutHash);w.Write(GenerationData);w.Write(HostCharacter);w.Write(GuestCharacter);});}
/// <summary>
/// The layout hash is read with a 64-character cap and must then be exactly 64 characters; a Seed
/// of zero or below is rejected.
/// </summary>
public static LevelCommand Decode(byte[] bytes) {return Wire.Read(bytes,DungeonMessage.Level,r=>{var l=new LevelCommand {Epoch=r.ReadInt32(),Seed=r.ReadInt32(),Scene=Wire.String(r,128),LayoutHash=Wire.String(r,64),GenerationData=Wire.String(r,131072),HostCharacter=r.ReadInt32(),GuestCharacter=r.ReadInt32()};if(!CharacterCatalog.Valid(l.HostCharacter)||!CharacterCatalog.ValidGuest(l.GuestCharacter))throw new IOException("Invalid run characters.");if(l.Epoch<1||l.Seed<=0||!ValidScene(l.Scene)||l.LayoutHash.Length!=64)throw new IOException("Invalid dungeon command.");return l;});}
/// <summary>
/// A scene passes only if it is non-empty, at most 128 characters, starts with "tt", "ss_" or
/// "fs_", and holds only ASCII letters, digits and underscores. The pattern matches a character
/// outside all three letter and digit ranges that is not '_', so "tt_castle" passes and "ss_a-b"
/// fails on '-'.
/// </summary>
public static bool ValidScene(string scene) {if(string.IsNullOrEmpty(scene)||scene.Length>128||(!scene.StartsWith("tt",StringComparison.Ordinal)&&!scene.StartsWith("ss_",StringComparison.Ordinal)&&!scene.StartsWith("fs_",StringComparison.Ordinal)))return false;foreach(var c in scene)if(c is(<'a'or>'z')and(<'A'or>'Z')and(<'0'or>'9')and not'_')return false;return true;}}
public sealed class MaterialParameter {
public bool Vector; public string Name=""; public float X,Y,Z,W;
public static readonly string[] Colors={"_Color","_EmissiveColor","_TintColor"};
public static readonly string[] Floats={"_EmissivePower","_EmissiveColorPower","_LuminanceCutoff","_Cutoff","_Threshold","_Opacity","_BrightnessClampOn","_BlackBullet","_Saturation","_UseOverrideColor"};
/// <summary>
/// A vector parameter must name one of Colors or "_MainTex_ST"; a scalar one must be in Floats.
/// Array.IndexOf matches exactly and case-sensitively.
/// </summary>
public bool ValidName(){return Vector?Array.IndexOf(Colors,Name)>=0||Name=="_MainTex_ST":Array.IndexOf(Floats,Name)>=0;}}
public sealed class CollectionInfo {
public int Epoch; public int Id; public string Guid=""; public string Name=""; public string Asset=""; public string EnemyGuid=""; public string Shader=""; public string Keywords=""; public string Texture="";
public readonly List<MaterialParameter> Parameters=new List<MaterialParameter>();
/// <summary>
/// Serializes the same content as Encode minus Epoch and Id and returns it as Base64, so two infos
/// differing only in Epoch or Id share a key. Parameter order changes the key.
/// </summary>
public string IdentityKey(){using(var stream=new MemoryStream()){using(var w=new BinaryWriter(stream)){w.Write(Guid);w.Write(Name);w.Write(Asset);w.Write(EnemyGuid);w.Write(Shader);w.Write(Keywords);w.Write(Texture);foreach(var p in Parameters){w.Write(p.Name);w.Write(p.Vector);w.Write(p.X);w.Write(p.Y);w.Write(p.Z);w.Write(p.W);}return Convert.ToBase64String(stream.ToArray());}}}
/// <summary>
/// The cap of 16 matches the Decode check; parameter names are checked only when decoding.
/// </summary>
public byte[] Encode(){if(Parameters.Count>16)throw new IOException("Too many native material values.");return Wire.Write(DungeonMessage.Collection,w=>{w.Write(Epoch);w.Write(Id);w.Write(Guid);w.Write(Name);w.Write(Asset);w.Write(EnemyGuid);w.Write(Shader);w.Write(Keywords);w.Write(Texture);w.Write(Parameters.Count);foreach(var p in Parameters){w.Write(p.Name);w.Write(p.Vector);w.Write(p.X);w.Write(p.Y);w.Write(p.Z);w.Write(p.W);}});}
/// <summary>
/// The HashSet rejects a repeated parameter name, and each of the four components must lie within
/// plus or minus one million.
/// </summary>
public static CollectionInfo Decode(byte[] bytes){return Wire.Read(bytes,DungeonMessage.Collection,r=>{var i=new CollectionInfo {Epoch=r.ReadInt32(),Id=r.ReadInt32(),Guid=Wire.String(r,256),Name=Wire.String(r,256),Asset=Wire.String(r,256),EnemyGuid=Wire.String(r,32),Shader=Wire.String(r,256),Keywords=Wire.String(r,512),Texture=Wire.String(r,256)};int c=r.ReadInt32();if(c<0||c>16)throw new IOException("Invalid native material count.");var names=new HashSet<string>();for(int n=0;n<c;++n){var p=new MaterialParameter{Name=Wire.String(r,64),Vector=r.ReadBoolean(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),W=r.ReadSingle()};if(!p.ValidName()||!names.Add(p.Name))throw new IOException("Invalid native material property.");Wire.Range(p.X,-1000000f,1000000f,p.Name);Wire.Range(p.Y,-1000000f,1000000f,p.Name);Wire.Range(p.Z,-1000000f,1000000f,p.Name);Wire.Range(p.W,-1000000f,1000000f,p.Name);i.Parameters.Add(p);}
// Id uses 1..4096, the same range SpriteState.Read demands of CollectionId. A shader containing
// ".." or keywords containing CR or LF are rejected.
if(i.Id<1||i.Id>4096||i.Epoch<1)throw new IOException("Invalid sprite collection ID.");if(!EnemyAssetIdentity.Valid(i.EnemyGuid))throw new IOException("Invalid native enemy asset identifier.");if(i.Shader.IndexOf("..",StringComparison.Ordinal)>=0||i.Keywords.IndexOfAny(new[]{'\r','\n'})>=0)throw new IOException("Invalid native shader identity.");return i;});}}
/// <summary>
/// Outline X and Y and the right and top clip edges default to 1; the other numbers default to 0.
/// </summary>
public sealed class SpriteState { public int Id, CollectionId, SpriteId, SortingOrder; public float X,Y,Z,Rotation,ScaleX,ScaleY,ScaleZ,Height,OutlineX=1f,OutlineY=1f,OutlineZ,OutlineW,ClipRight=1f,ClipTop=1f; public uint Color,OverrideColor; public byte Flags,Layer,Kind,Anchor; public float Width,HeightPixels,ClipX,ClipY;
/// <summary>
/// The outline values go last on the wire, after the clip edges; Read must keep this order.
/// </summary>
public void Write(BinaryWriter w) {w.Write(Id);w.Write(CollectionId);w.Write(SpriteId);w.Write(SortingOrder);w.Write(X);w.Write(Y);w.Write(Z);w.Write(Rotation);w.Write(ScaleX);w.Write(ScaleY);w.Write(ScaleZ);w.Write(Height);w.Write(Color);w.Write(OverrideColor);w.Write(Flags);w.Write(Layer);w.Write(Kind);w.Write(Anchor);w.Write(Width);w.Write(HeightPixels);w.Write(ClipX);w.Write(ClipY);w.Write(ClipRight);w.Write(ClipTop);w.Write(OutlineX);w.Write(OutlineY);w.Write(OutlineZ);w.Write(OutlineW);}
public static SpriteState Read(BinaryReader r) {var s=new SpriteState {Id=r.ReadInt32(),CollectionId=r.ReadInt32(),SpriteId=r.ReadInt32(),SortingOrder=r.ReadInt32(),X=r.ReadSingle(),Y=r.ReadSingle(),Z=r.ReadSingle(),Rotation=r.ReadSingle(),ScaleX=r.ReadSingle(),ScaleY=r.ReadSingle(),ScaleZ=r.ReadSingle(),Height=r.ReadSingle(),Color=r.ReadUInt32(),OverrideColor=r.ReadUInt32(),Flags=r.ReadByte(),Layer=r.ReadByte(),Kind=r.ReadByte(),Anchor=r.ReadByte(),Width=r.ReadSingle(),HeightPixels=r.ReadSingle(),ClipX=r.ReadSingle(),ClipY=r.ReadSingle(),ClipRight=r.ReadSingle(),ClipTop=r.ReadSingle(),OutlineX=r.ReadSingle(),OutlineY=r.ReadSingle(),OutlineZ=r.ReadSingle(),OutlineW=r.ReadSingle()};
// Id may be negative but not zero; Flags may use only its low five bits, Layer runs 0..31 and
// SpriteId 0..100000.
if(s.Id==0||s.CollectionId<1||s.CollectionId>4096||s.SpriteId<0||s.SpriteId>100000||(s.Flags&~31)!=0||s.Layer>31)throw new IOException("Invalid sprite snapshot.");string invalid=s.NumericError();if(invalid!=null)throw new IOException("Invalid sprite "+s.Id+" collection "+s.CollectionId+": "+invalid);return s;}
/// <summary>
/// Returns the first failing field's message or null; each ?? chain stops at the first non-null,
/// and the outline values are checked before position and scale.
/// </summary>
public string NumericError(){string error=Check(OutlineX,1000f,"outline X")??Check(OutlineY,1000f,"outline Y")??Check(OutlineZ,1000f,"outline Z")??Check(OutlineW,1000f,"outline W");if(error!=null)return error;error=Check(X,100000f,"X")??Check(Y,100000f,"Y")??Check(Z,100000f,"Z")??Check(Rotation,3600f,"rotation")??Check(ScaleX,1000f,"scale X")??Check(ScaleY,1000f,"scale Y")??Check(ScaleZ,1000f,"scale Z")??Check(Height,1000f,"height")??Check(Width,100000f,"width")??Check(HeightPixels,100000f,"height pixels")??Check(ClipX,1000f,"clip X")??Check(ClipY,1000f,"clip Y")??Check(ClipRight,1000f,"clip right")??Check(ClipTop,1000f,"clip top");
// With all numbers valid, Kind must be 0..3 and Anchor 0..8.
return error??(Kind<=3&&Anchor<=8?null:"unknown geometry");}
/// <summary>
/// The bound is symmetric and inclusive, and NaN or infinity always fails; a Rotation of 3600.5
/// yields "rotation=3600.5".
/// </summary>
private static string Check(float value,float limit,string field){return !float.IsNaN(value)&&!float.IsInfinity(value)&&Math.Abs(value)<=limit?null:field+"="+value.ToString(CultureInfo.InvariantCulture);}}
public sealed class WorldSnapshot {
public int Epoch; public uint Sequence; public double SentAt; public uint InputSequence; public float CameraX,CameraY,CameraZ,CameraSize,PlayerX,PlayerY,Health,Armor; public int Ammo,MaxAmmo,Currency,Keys,Blanks; public string GunName="",ActiveItemName=""; public float MaxHealth; public int GunId=-1,ItemId=-1,ClipAmmo,ClipCapacity; public bool Reloading; public float ActiveItemCooldown; public bool Paused,InfiniteAmmo,InfiniteKeys,ActiveItemReady,ActiveItemActive,IsGhost,IsDead,GameOver;
public const int MaxHudCounter=1000000;
public const int MaxHudNameLength=96;
public readonly List<SpriteState> Sprites=new List<SpriteState>();
/// <summary>
/// ValidateHud runs first, so bad HUD data throws before any bytes are produced. Paused is written
/// right after Ammo, not in declaration order, and sprites are not checked here.
/// </summary>
public byte[] Encode(){ValidateHud();if(Sprites.Count>4096)throw new IOException("Too many replicated sprites.");return Wire.Write(DungeonMessage.Snapshot,w=>{w.Write(Epoch);w.Write(Sequence);w.Write(SentAt);w.Write(InputSequence);w.Write(CameraX);w.Write(CameraY);w.Write(CameraZ);w.Write(CameraSize);w.Write(PlayerX);w.Write(PlayerY);w.Write(Health);w.Write(Armor);w.Write(Ammo);w.Write(Paused);w.Write(Currency);w.Write(Keys);w.Write(Blanks);w.Write(GunName);w.Write(ActiveItemName);w.Write(ActiveItemCooldown);w.Write(InfiniteAmmo);w.Write(InfiniteKeys);w.Write(ActiveItemReady);w.Write(ActiveItemActive);w.Write(IsGhost);w.Write(IsDead);w.Write(GameOver);w.Write(MaxAmmo);w.Write(MaxHealth);w.Write(GunId);w.Write(ItemId);w.Write(ClipAmmo);w.Write(ClipCapacity);w.Write(Reloading);w.Write(Sprites.Count);foreach(var s in Sprites)s.Write(w);});}
/// <summary>
/// Both HUD names are read with the MaxHudNameLength cap before the full HUD check runs.
/// </summary>
public static WorldSnapshot Decode(byte[] bytes){return Wire.Read(bytes,DungeonMessage.Snapshot,r=>{var s=new WorldSnapshot{Epoch=r.ReadInt32(),Sequence=r.ReadUInt32(),SentAt=r.ReadDouble(),InputSequence=r.ReadUInt32(),CameraX=r.ReadSingle(),CameraY=r.ReadSingle(),CameraZ=r.ReadSingle(),CameraSize=r.ReadSingle(),PlayerX=r.ReadSingle(),PlayerY=r.ReadSingle(),Health=r.ReadSingle(),Armor=r.ReadSingle(),Ammo=r.ReadInt32(),Paused=r.ReadBoolean(),Currency=r.ReadInt32(),Keys=r.ReadInt32(),Blanks=r.ReadInt32(),GunName=Wire.String(r,MaxHudNameLength),ActiveItemName=Wire.String(r,MaxHudNameLength),ActiveItemCooldown=r.ReadSingle(),InfiniteAmmo=r.ReadBoolean(),InfiniteKeys=r.ReadBoolean(),ActiveItemReady=r.ReadBoolean(),ActiveItemActive=r.ReadBoolean(),IsGhost=r.ReadBoolean(),IsDead=r.ReadBoolean(),GameOver=r.ReadBoolean(),MaxAmmo=r.ReadInt32(),MaxHealth=r.ReadSingle(),GunId=r.ReadInt32(),ItemId=r.ReadInt32(),ClipAmmo=r.ReadInt32(),ClipCapacity=r.ReadInt32(),Reloading=r.ReadBoolean()};
// Camera size must be 0.01..10000, and health and armor 0..10000. The sprite count is read only
// after the header checks, and sprite IDs must be unique within one snapshot.
s.ValidateHud();Wire.Time(s.SentAt);Wire.Range(s.CameraX,-100000f,100000f);Wire.Range(s.CameraY,-100000f,100000f);Wire.Range(s.CameraZ,-100000f,100000f);Wire.Range(s.CameraSize,0.01f,10000f);Wire.Range(s.PlayerX,-100000f,100000f);Wire.Range(s.PlayerY,-100000f,100000f);Wire.Range(s.Health,0,10000);Wire.Range(s.Armor,0,10000);int n=r.ReadInt32();if(n<0||n>4096||s.Epoch<1||s.Ammo<0)throw new IOException("Invalid world snapshot size.");var ids=new HashSet<int>();for(int i=0;i<n;++i){var sprite=SpriteState.Read(r);if(!ids.Add(sprite.Id))throw new IOException("Duplicate entity ID.");s.Sprites.Add(sprite);}return s;});}
/// <summary>
/// Shared by Encode and Decode, so sender and receiver enforce the same HUD limits.
/// </summary>
private void ValidateHud() {
	Wire.Range(MaxHealth,0,10000);
	// GunId and ItemId accept -1 as their lowest value, matching their defaults.
	if(GunId<-1||GunId>MaxHudCounter||ItemId<-1||ItemId>MaxHudCounter||ClipAmmo<0||ClipAmmo>MaxHudCounter||ClipCapacity<0||ClipCapacity>MaxHudCounter) throw new IOException("Invalid guest equipment HUD data.");
	if(MaxAmmo<0||MaxAmmo>MaxHudCounter||Ammo<0||Ammo>MaxHudCounter||
		Currency<0||Currency>MaxHudCounter||Keys<0||Keys>MaxHudCounter||
		Blanks<0||Blanks>MaxHudCounter) throw new IOException("Invalid guest HUD counter.");
	// The cooldown is a value in 0..1 inclusive.
	Wire.Range(ActiveItemCooldown,0f,1f);
	// The null check matters on the Encode path, since the name fields are public and can be set
	// to null.
	if(GunName==null || ActiveItemName==null ||
		GunName.Length>MaxHudNameLength || ActiveItemName.Length>MaxHudNameLength)
		throw new IOException("Invalid guest HUD name length.");
	foreach(char c in GunName) if(char.IsControl(c)) throw new IOException("Invalid guest gun name.");
	foreach(char c in ActiveItemName) if(char.IsControl(c)) throw new IOException("Invalid guest active item name.");
}
/// <summary>
/// Shapes a name to pass ValidateHud: null becomes empty, the text is cut to 96 characters and
/// control characters become spaces.
/// </summary>
public static string CleanHudName(string value) {
	value = value ?? "";
	int n = Math.Min(value.Length, MaxHudNameLength);
	// Avoids leaving half a surrogate pair: for a 100-character input whose index 95 is a high
	// surrogate, n drops from 96 to 95.
	if(n<value.Length && char.IsHighSurrogate(value[n-1])) --n;
	var c = value.Substring(0, n).ToCharArray();
	for(int i=0;i<c.Length;++i) if(char.IsControl(c[i])) c[i] = ' ';
	return new string(c);
}}
public static class Wire {
public static byte[] Write(DungeonMessage type, Action<BinaryWriter> action) {
// The tag byte comes first, and Read checks it before running its reader.
using(var stream=new MemoryStream()){using(var writer=new BinaryWriter(stream)){writer.Write((byte)type);action(writer);return stream.ToArray();}}}
public static T Read<T>(byte[] bytes, DungeonMessage type, Func<BinaryReader,T> action) {
// Input that ends early makes BinaryReader throw EndOfStreamException, an IOException subtype, so
// callers can catch IOException for every decoding failure.
using(var stream=new MemoryStream(bytes)){using(var reader=new BinaryReader(stream)){if(reader.ReadByte()!=(byte)type)throw new IOException("Unexpected dungeon packet.");T value=action(reader);if(stream.Position!=stream.Length)throw new IOException("Trailing packet bytes.");return value;}}}
/// <summary>
/// The limit counts characters of the decoded string and is checked only after the whole string has
/// been read.
/// </summary>
public static string String(BinaryReader r, int max){string s=r.ReadString();if(s.Length>max)throw new IOException("String too long.");return s;}
/// <summary>
/// Both bounds are inclusive, and the field name and expected range appear in the exception
/// message.
/// </summary>
public static void Range(float value, float min, float max, string field="numeric value"){if(float.IsNaN(value)||float.IsInfinity(value)||value<min||value>max)throw new IOException("Invalid snapshot "+field+"="+value.ToString(CultureInfo.InvariantCulture)+" (expected "+min+".."+max+").");}
/// <summary>
/// Accepts 0 up to 1e12 inclusive, rejecting NaN and infinity.
/// </summary>
public static void Time(double value){if(double.IsNaN(value)||double.IsInfinity(value)||value<0||value>1000000000000)throw new IOException("Invalid frame timestamp.");}
/// <summary>
/// Compares with wraparound: for value 2 and previous 0xFFFFFFFE the difference is 4, so value
/// counts as newer. Equal values return false, and a difference of 2^31 or more counts as older.
/// </summary>
public static bool Newer(uint value, uint previous){return unchecked((int)(value-previous))>0;}}}
