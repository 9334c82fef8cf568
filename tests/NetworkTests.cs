/*
 * Values written on the host side are read back on the guest side and compared with the originals.
 * PettingWriter and PettingReader carry single primitives, and SubscriptionCommand serializes and
 * deserializes whole commands. PettingMessageChunkBuilder packs commands into chunks, and each
 * chunk is decoded by WorldController's private CommandsFromMessage, which GuestReads reaches by
 * reflection. Commands are built by Command, which always uses item type 3 and copies the id into
 * update.objID, and their pairs are read out by key through Value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// What the host writes for a guest (PettingWriter, SubscriptionCommand, PettingMessageChunkBuilder)
// must read back the same through the guest's side (PettingReader, WorldController's reader).
public class NetworkTests
{
    /// <summary>
    /// This supplies the ore item that the ItemStack in the command round trip holds.
    /// </summary>
    readonly TestDatabase items = new TestDatabase();

    /// <summary>
    /// xUnit makes a new instance for every fact, so the engine is reset before each one.
    /// </summary>
    public NetworkTests() { Engine.Reset(); }

    // A pair's key is the hash of its key name; the command layer only carries the int.
    static SubscriptionCommand Command(SubscriptionCommand.Type type, ulong id, params (int key, object val)[] pairs)
    {
        // The id is set on both the command and its update, so the read-back can check that both
        // survive.
        var command = new SubscriptionCommand { command = type, id = id, itemType = 3 };
        command.update.objID = id;
        foreach (var (key, val) in pairs)
            command.update.updates.Add(new SubscriptionPair(key, val));
        return command;
    }

    // The bytes a chunk goes out with (SteamSendReliable sends up to Position), read by the guest's
    // WorldController.CommandsFromMessage.
    static List<SubscriptionCommand> GuestReads(PettingWriter chunk)
    {
        // GetBuffer returns the whole backing array, which can be longer than what was written, so
        // only the bytes up to Position are kept.
        byte[] sent = chunk.backingStream.GetBuffer().Take(chunk.Position).ToArray();
        // CommandsFromMessage is a non-public instance method, so it is found by reflection and
        // invoked on a fresh WorldController.
        MethodInfo reader = typeof(WorldController).GetMethod("CommandsFromMessage", BindingFlags.NonPublic | BindingFlags.Instance);
        return (List<SubscriptionCommand>)reader.Invoke(new WorldController(), new object[] { new MemoryStream(sent) });
    }

    /// <summary>
    /// Single throws if the key is absent or appears twice, so a dropped or duplicated pair fails
    /// the test.
    /// </summary>
    static object Value(SubscriptionCommand command, int key) =>
        command.update.updates.Single(p => p.key == key).obj;

    [Fact]
    public void PettingWriterValuesReadBackInOrderAndMissingOnesReadAsDefaults()
    {
        var writer = new PettingWriter();
        writer.Write(true); writer.Write((byte)200); writer.Write((short)-3); writer.Write(-123456);
        writer.Write(long.MinValue); writer.Write(1.5f); writer.Write(-2.25); writer.Write((ushort)65000);
        // The accented string checks that multi-byte characters round-trip through the
        // length-prefixed encoding.
        writer.Write(4000000000u); writer.Write(ulong.MaxValue); writer.Write("héllo"); writer.Write('A');
        writer.Write(new Vector3(1f, 2f, 3f)); writer.Write(new Quaternion(0.1f, 0.2f, 0.3f, 0.9f));
        // The string written after the byte block checks that ReadBytesAndSize consumes exactly
        // its length prefix and payload.
        writer.WriteBytesAndSize(new byte[] { 9, 8, 7 }); writer.Write("after");

        // The reader starts at the beginning of the writer's stream, so the values come back in
        // write order.
        var reader = new PettingReader(writer.backingStream);
        Assert.True(reader.ReadBoolean()); Assert.Equal(200, reader.ReadByte()); Assert.Equal(-3, reader.ReadInt16());
        Assert.Equal(-123456, reader.ReadInt32()); Assert.Equal(long.MinValue, reader.ReadInt64());
        Assert.Equal(1.5f, reader.ReadSingle()); Assert.Equal(-2.25, reader.ReadDouble());
        Assert.Equal(65000, reader.ReadUInt16()); Assert.Equal(4000000000u, reader.ReadUInt32());
        Assert.Equal(ulong.MaxValue, reader.ReadUInt64()); Assert.Equal("héllo", reader.ReadString()); Assert.Equal('A', reader.ReadChar());
        Assert.Equal(new Vector3(1f, 2f, 3f), reader.ReadVector3());
        Assert.Equal(new Quaternion(0.1f, 0.2f, 0.3f, 0.9f), reader.ReadQuaternion());
        Assert.Equal(new byte[] { 9, 8, 7 }, reader.ReadBytesAndSize()); Assert.Equal("after", reader.ReadString());

        // The stream is exhausted here, and each further read must return a default instead of
        // throwing: 0, null, null and the identity rotation.
        Assert.Equal(0, reader.ReadInt32());
        Assert.Null(reader.ReadString());
        Assert.Null(reader.ReadBytesAndSize());
        Assert.Equal(Quaternion.identity, reader.ReadQuaternion());
    }

    [Fact]
    public void SubscriptionCommandsReadBackWhatTheHostWrote()
    {
        var stack = new ItemStack(10);
        stack.Push(items.ore.inventoryItem, 4);
        // The pairs cover each value kind the command layer carries, including null, a boxed
        // value, an int array and an ItemStack.
        var create = Command(SubscriptionCommand.Type.Create, 42,
            (1, 5), (2, "crate"), (3, new v3(1f, 2f, 3f)), (4, new quat(0f, 0.6f, 0f, 0.8f)),
            (5, true), (6, 2.5f), (7, 77UL), (8, null), (9, new MBox<int>(9)),
            (10, new[] { 4, 5, 6 }), (11, stack));
        // Only the Create command carries a transform; the Update command must read back with
        // transformUpdate false.
        create.update.transformUpdate = true;
        create.update.pos = new v3(-5f, 0f, 12f);
        create.update.rot = new quat(0f, 0f, 0.6f, 0.8f);
        var update = Command(SubscriptionCommand.Type.Update, 42, (1, 6));
        var writer = new PettingWriter();
        create.Serialize(writer);
        update.Serialize(writer);
        Command(SubscriptionCommand.Type.Destroy, 43).Serialize(writer);
        Command(SubscriptionCommand.Type.Disconnect, 0).Serialize(writer);

        var reader = new PettingReader(writer.backingStream);
        // The four commands are deserialized back to back from one stream, so each Deserialize
        // must consume exactly the bytes of its own command.
        var read = Enumerable.Range(0, 4).Select(_ => { var c = new SubscriptionCommand(); c.Deserialize(reader); return c; }).ToList();

        Assert.Equal(new[] { SubscriptionCommand.Type.Create, SubscriptionCommand.Type.Update, SubscriptionCommand.Type.Destroy, SubscriptionCommand.Type.Disconnect },
            read.Select(c => c.command));
        var c0 = read[0];
        Assert.Equal((42UL, 3, 42UL), (c0.id, c0.itemType, c0.update.objID));
        Assert.True(c0.update.transformUpdate);
        Assert.Equal(new v3(-5f, 0f, 12f), c0.update.pos);
        Assert.Equal(new quat(0f, 0f, 0.6f, 0.8f), c0.update.rot);
        Assert.Equal(5, Value(c0, 1)); Assert.Equal("crate", Value(c0, 2));
        Assert.Equal(new v3(1f, 2f, 3f), Value(c0, 3)); Assert.Equal(new quat(0f, 0.6f, 0f, 0.8f), Value(c0, 4));
        Assert.Equal(true, Value(c0, 5)); Assert.Equal(2.5f, Value(c0, 6)); Assert.Equal(77UL, Value(c0, 7));
        Assert.Null(Value(c0, 8));
        Assert.Equal(9, Value(c0, 9)); // an MBox goes out as the value it holds
        Assert.Equal(new[] { 4, 5, 6 }, Value(c0, 10));
        var readStack = (ItemStack)Value(c0, 11);
        Assert.Equal((items.ore, 4, 10), (readStack.item.item, readStack.currentCount, readStack.maxSize));
        Assert.Equal(6, Value(read[1], 1));
        Assert.False(read[1].update.transformUpdate);
        Assert.Equal(43UL, read[2].id);
    }

    [Fact]
    public void GuestKeepsTheCommandsBeforeAMalformedOne()
    {
        var writer = new PettingWriter();
        // The count announces three commands, but the second entry is an unknown type byte. The
        // reader keeps command 5, stops at the bad entry and never reaches command 6.
        writer.Write(3); // count
        Command(SubscriptionCommand.Type.Destroy, 5).Serialize(writer);
        writer.Write((byte)99); // no such command
        Command(SubscriptionCommand.Type.Destroy, 6).Serialize(writer);

        var read = GuestReads(writer);

        Assert.Equal(5UL, Assert.Single(read).id);
    }

    [Fact]
    public void ChunkBuilderSplitsABundleIntoChunksTheGuestReadsBackInOrder()
    {
        var builder = new PettingMessageChunkBuilder();
        var writer = new PettingWriter();
        // The shared writer is rewound before each command, so every piece handed to AddPiece
        // starts at offset zero. Finish closes the last chunk.
        void Bundle(IEnumerable<SubscriptionCommand> commands)
        {
            builder.Reset();
            foreach (var command in commands)
            {
                writer.SeekZero();
                command.Serialize(writer);
                builder.AddPiece(writer.backingStream);
            }
            builder.Finish();
        }
        // Each command carries 1000 characters, so the 70 of them exceed two chunks and fill
        // three.
        string text = new string('x', 1000);

        Bundle(Enumerable.Range(1, 70).Select(i => Command(SubscriptionCommand.Type.Update, (ulong)i, (12, text))));
        var chunks = builder.GetAllWriters();

        Assert.Equal(3, chunks.Count);
        // Each chunk holds at most 32500 bytes of commands plus 4, the size of the int count the
        // guest reads first.
        Assert.All(chunks, c => Assert.InRange(c.Position, 1, 32500 + 4));
        var read = chunks.SelectMany(GuestReads).ToList();
        // The guest must see the ids 1 to 70 in order across the chunk boundaries.
        Assert.Equal(Enumerable.Range(1, 70).Select(i => (ulong)i), read.Select(c => c.update.objID));
        Assert.All(read, c => Assert.Equal(text, Value(c, 12)));

        // The builder's buffers are reused: a smaller next bundle sends only its own commands.
        Bundle(new[] { Command(SubscriptionCommand.Type.Destroy, 99) });
        // After Reset, only the single Destroy command may come out, with nothing left over from
        // the 70-command bundle.
        Assert.Equal(99UL, Assert.Single(GuestReads(Assert.Single(builder.GetAllWriters()))).id);
    }

    [Fact]
    public void AMessageBiggerThanAChunkGoesAloneInItsOwnChunk()
    {
        var builder = new PettingMessageChunkBuilder();
        var writer = new PettingWriter();
        // At 40000 characters the Update command cannot fit within a 32500-byte chunk. It
        // therefore goes alone, and the commands before and after it each get a chunk of their
        // own.
        string big = new string('y', 40000);
        builder.Reset();
        foreach (var command in new[] { Command(SubscriptionCommand.Type.Destroy, 1),
            Command(SubscriptionCommand.Type.Update, 2, (13, big)), Command(SubscriptionCommand.Type.Destroy, 3) })
        {
            writer.SeekZero();
            command.Serialize(writer);
            builder.AddPiece(writer.backingStream);
        }
        builder.Finish();

        var perChunk = builder.GetAllWriters().Select(GuestReads).ToList();

        Assert.Equal(3, perChunk.Count);
        Assert.Equal(1UL, Assert.Single(perChunk[0]).id);
        Assert.Equal(big, Value(Assert.Single(perChunk[1]), 13));
        Assert.Equal(3UL, Assert.Single(perChunk[2]).id);
    }
}
