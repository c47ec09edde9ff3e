/*
 * Checks the packet layer from outside: every packet type the factory builds must survive a
 * serialize and deserialize round trip, and oversized or unknown input must be refused. Fill and
 * Value walk a packet's public fields and writable properties by reflection and give each a value
 * drawn from one running seed. Since the seed rises on every draw, neighbouring members differ and
 * a swapped field order would change the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GungeonTogether.Networking.Enums;
using GungeonTogether.Networking.Interfaces;
using GungeonTogether.Networking.Packets;
using GungeonTogether.Networking.Serialization;
using UnityEngine;
using Xunit;

public class PacketTests
{
    /// <summary>Gives every public field and settable property of a packet a distinct value.</summary>
    private static void Fill(object target, ref int seed)
    {
        foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // A readonly generic field is treated as a list and gets two filled InventoryItemState
            // entries; the object itself is not replaced.
            if (field.IsInitOnly && field.FieldType.IsGenericType)
            {
                var list = (System.Collections.IList)field.GetValue(target);
                for (int i = 0; i < 2; i++) { var entry = new InventoryItemState(); Fill(entry, ref seed); list.Add(entry); }
                continue;
            }
            object value = Value(field.FieldType, ref seed);
            if (value != null) field.SetValue(target, value);
        }
        foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanWrite) continue;
            object value = Value(property.PropertyType, ref seed);
            if (value != null) property.SetValue(target, value);
        }
    }

    /// <summary>
    /// Types not listed here give null, so those members keep their defaults.
    /// </summary>
    private static object Value(Type type, ref int seed)
    {
        seed++;
        if (type == typeof(int)) return seed;
        if (type == typeof(uint)) return (uint)seed;
        if (type == typeof(ulong)) return 76561197960265728UL + (ulong)seed;
        if (type == typeof(float)) return seed + 0.5f;
        if (type == typeof(bool)) return seed % 2 == 0;
        if (type == typeof(string)) return "s" + seed;
        if (type == typeof(Vector2)) return new Vector2(seed, -seed);
        if (type == typeof(byte[])) return new byte[] { (byte)seed, 1, 2, 3 };
        return null;
    }

    [Fact]
    public void EveryRegisteredTypeRoundTrips()
    {
        int seed = 0;
        foreach (PacketType type in Enum.GetValues(typeof(PacketType)))
        {
            if (type == PacketType.None) continue;
            INetworkPacket packet = PacketFactory.Create(type);
            Assert.NotNull(packet);
            Assert.Equal(type, packet.Type);
            Fill(packet, ref seed);
            byte[] bytes = PacketSerializer.Serialize(packet);
            // The first byte written is the packet type, which is what Deserialize dispatches on.
            Assert.Equal((byte)type, bytes[0]);
            INetworkPacket back = PacketSerializer.Deserialize(bytes);
            Assert.Equal(packet.GetType(), back.GetType());
            // Equal bytes on a second serialize show that every member that is written was also
            // read back.
            Assert.Equal(bytes, PacketSerializer.Serialize(back));
        }
    }

    [Fact]
    public void UnknownTypeGivesNull()
    {
        Assert.Null(PacketSerializer.Deserialize(new byte[] { 250 }));
    }

    [Fact]
    public void InventoryListOverLimitIsRejected()
    {
        var packet = new PlayerInventoryPacket { PlayerId = 7 };
        // Serialize must not throw on 129 entries; the test requires Deserialize alone to reject
        // them.
        for (int i = 0; i < 129; i++) packet.PassiveItems.Add(new InventoryItemState { PickupId = i });
        byte[] bytes = PacketSerializer.Serialize(packet);
        Assert.Throws<InvalidDataException>(() => PacketSerializer.Deserialize(bytes));
    }

    [Fact]
    public void ProgressProfileOverItsCapIsRejected()
    {
        // The bytes are built by hand in the order the reader expects, ending in a length of
        // 4,194,305 with no data after it. The result must be InvalidDataException, not an
        // end-of-stream error, so the cap has to be checked before any data is read.
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write((byte)PacketType.ProgressProfile);
        writer.Write(7UL);
        writer.Write(false);
        writer.Write(4 * 1024 * 1024 + 1);
        Assert.Throws<InvalidDataException>(() => PacketSerializer.Deserialize(stream.ToArray()));
    }
}
