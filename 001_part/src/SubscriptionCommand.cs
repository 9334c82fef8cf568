using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using UnityEngine;

/// <summary>
/// One server to client instruction about the world's objects. Serialize writes it for a guest and
/// Deserialize (WorldController.CommandsFromMessage) reads it back, in this layout:
/// the command byte, then for Create the object id, item type and its full update, for Update and
/// UpdateSave the update, for Destroy the object id and item type, for Disconnect nothing.
/// An update is the object id, a transform flag (followed by 3 floats of position and 4 of
/// rotation when set) and a count of key/value pairs; each pair is the int key, a type code from
/// WorldController.SerializerTypeLookup (nullCode for null) and the value. Numbers, strings and
/// the v2/v3/quat vectors are written directly; other listed types go as protobuf-net bytes with
/// a ushort length.
/// </summary>
public class SubscriptionCommand : IPoolable
{
    public enum Type
    {
        Create,
        Update,
        UpdateSave,
        Destroy,
        Disconnect
    }

    /// <summary>
    /// Type code that stands for a null value; the lookup table is far shorter.
    /// </summary>
    public const byte nullCode = 255;

    public Type command;
    public ulong id;
    public int itemType;
    /// <summary>
    /// Never null; its pairs come from ObjectPool and go back to it when the command does.
    /// </summary>
    public SubscriptionUpdate update = new SubscriptionUpdate();

    /// <summary>
    /// Factory for ObjectPool.TakeOrNew.
    /// </summary>
    public static SubscriptionCommand Init()
    {
        return new SubscriptionCommand();
    }

    public void Reset()
    {
        command = Type.Create;
        id = 0;
        itemType = 0;
        if (update == null)
        {
            update = new SubscriptionUpdate();
        }
        update.objID = 0;
        update.transformUpdate = false;
        update.pos = new v3(0f, 0f, 0f);
        update.rot = quat.identity;
        if (update.updates == null)
        {
            update.updates = new List<SubscriptionPair>();
        }
        for (int i = 0; i < update.updates.Count; i++)
        {
            ObjectPool<SubscriptionPair>.GiveBackToPool(update.updates[i]);
        }
        update.updates.Clear();
    }

    public void Serialize(PettingWriter writer)
    {
        writer.Write((byte)command);
        switch (command)
        {
            case Type.Create:
                writer.Write(id);
                writer.Write(itemType);
                WriteUpdate(writer, update);
                break;
            case Type.Update:
            case Type.UpdateSave:
                WriteUpdate(writer, update);
                break;
            case Type.Destroy:
                writer.Write(id);
                writer.Write(itemType);
                break;
            case Type.Disconnect:
                break;
        }
    }

    /// <summary>
    /// Reads what Serialize wrote into this (reset) command. Throws on a malformed message; the
    /// caller then drops the rest of the packet.
    /// </summary>
    public void Deserialize(PettingReader reader)
    {
        command = (Type)reader.ReadByte();
        switch (command)
        {
            case Type.Create:
                id = reader.ReadUInt64();
                itemType = reader.ReadInt32();
                ReadUpdate(reader, update);
                break;
            case Type.Update:
            case Type.UpdateSave:
                ReadUpdate(reader, update);
                break;
            case Type.Destroy:
                id = reader.ReadUInt64();
                itemType = reader.ReadInt32();
                break;
            case Type.Disconnect:
                break;
            default:
                throw new InvalidDataException("Unknown subscription command " + (int)command);
        }
    }

    static void WriteUpdate(PettingWriter writer, SubscriptionUpdate update)
    {
        writer.Write(update.objID);
        writer.Write(update.transformUpdate);
        if (update.transformUpdate)
        {
            writer.Write(update.pos.x);
            writer.Write(update.pos.y);
            writer.Write(update.pos.z);
            writer.Write(update.rot.x);
            writer.Write(update.rot.y);
            writer.Write(update.rot.z);
            writer.Write(update.rot.w);
        }
        List<SubscriptionPair> pairs = update.updates;
        int count = pairs == null ? 0 : pairs.Count;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            writer.Write(pairs[i].key);
            WriteValue(writer, pairs[i].obj, pairs[i].key);
        }
    }

    static void ReadUpdate(PettingReader reader, SubscriptionUpdate update)
    {
        update.objID = reader.ReadUInt64();
        update.transformUpdate = reader.ReadBoolean();
        if (update.transformUpdate)
        {
            update.pos = new v3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            update.rot = new quat(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("Negative pair count " + count);
        }
        for (int i = 0; i < count; i++)
        {
            SubscriptionPair pair = ObjectPool<SubscriptionPair>.TakeOrNew(() => new SubscriptionPair());
            pair.key = reader.ReadInt32();
            pair.obj = ReadValue(reader);
            update.updates.Add(pair);
        }
    }

    static void WriteValue(PettingWriter writer, object value, int key)
    {
        // A boxed MBox goes out as the value it holds.
        IHasValue boxed = value as IHasValue;
        if (boxed != null)
        {
            value = boxed.GetValue();
        }
        if (value == null)
        {
            writer.Write(nullCode);
            return;
        }
        byte code;
        try
        {
            code = WorldController.GetCodeFromType(value.GetType());
        }
        catch (Exception e)
        {
            // An unlisted type can't be sent; the key arrives as null rather than breaking every
            // later command in the bundle.
            Debug.LogError("[SERIALIZER] Can't send key " + key + ": " + e.Message);
            writer.Write(nullCode);
            return;
        }
        writer.Write(code);
        switch (value)
        {
            case int i: writer.Write(i); break;
            case string s: writer.Write(s); break;
            case byte b: writer.Write(b); break;
            case bool b: writer.Write(b); break;
            case float f: writer.Write(f); break;
            case double d: writer.Write(d); break;
            case ulong u: writer.Write(u); break;
            case v3 v: writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); break;
            case v2 v: writer.Write(v.x); writer.Write(v.y); break;
            case quat q: writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); break;
            default:
                using (MemoryStream stream = new MemoryStream())
                {
                    Serializer.NonGeneric.Serialize(stream, value);
                    writer.WriteBytesAndSize(stream.GetBuffer(), (int)stream.Length);
                }
                break;
        }
    }

    static object ReadValue(PettingReader reader)
    {
        byte code = reader.ReadByte();
        if (code == nullCode)
        {
            return null;
        }
        System.Type type = WorldController.GetTypeFromCode(code);
        if (type == null)
        {
            throw new InvalidDataException("Unknown type code " + code);
        }
        if (type == typeof(int)) return reader.ReadInt32();
        if (type == typeof(string)) return reader.ReadString();
        if (type == typeof(byte)) return reader.ReadByte();
        if (type == typeof(bool)) return reader.ReadBoolean();
        if (type == typeof(float)) return reader.ReadSingle();
        if (type == typeof(double)) return reader.ReadDouble();
        if (type == typeof(ulong)) return reader.ReadUInt64();
        if (type == typeof(v3)) return new v3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        if (type == typeof(v2)) return new v2(reader.ReadSingle(), reader.ReadSingle());
        if (type == typeof(quat)) return new quat(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        byte[] bytes = reader.ReadBytesAndSize();
        using (MemoryStream stream = new MemoryStream(bytes ?? new byte[0]))
        {
            return Serializer.Deserialize(type, stream);
        }
    }
}
