// Stand-in for Photon PUN (the wire: a tagged serializer for the content types and a framed TCP link).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun;

// Tagged binary form of the content types that cross the wire.
internal static class Wire
{
    public static byte[] Encode(object value)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            Write(writer, value);
        }
        return stream.ToArray();
    }

    public static object Decode(byte[] bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes));
        return Read(reader);
    }

    private static void Write(BinaryWriter w, object value)
    {
        switch (value)
        {
            case null: w.Write((byte)0); break;
            case bool b: w.Write((byte)1); w.Write(b); break;
            case byte b: w.Write((byte)2); w.Write(b); break;
            case int i: w.Write((byte)3); w.Write(i); break;
            case float f: w.Write((byte)4); w.Write(f); break;
            case double d: w.Write((byte)5); w.Write(d); break;
            case string s: w.Write((byte)6); w.Write(s); break;
            case int[] ints: WriteArray(w, 7, ints, w.Write); break;
            case float[] floats: WriteArray(w, 8, floats, w.Write); break;
            case byte[] bytes: WriteArray(w, 9, bytes, w.Write); break;
            case object[] items: WriteArray(w, 10, items, item => Write(w, item)); break;
            case Vector3 v: w.Write((byte)11); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
            case Quaternion q: w.Write((byte)12); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
            case Hashtable table:
                w.Write((byte)13); w.Write(table.Count);
                foreach (KeyValuePair<object, object> pair in table)
                {
                    Write(w, pair.Key);
                    Write(w, pair.Value);
                }
                break;
            // Only the types listed above serialize in this stub, unlike Photon, which also
            // carries short, long, string arrays, dictionaries and custom types registered with
            // PhotonPeer.RegisterType.
            default:
                throw new ArgumentException("Photon cannot serialize a " + value.GetType().FullName);
        }
    }

    private static void WriteArray<T>(BinaryWriter w, byte tag, T[] items, Action<T> writeItem)
    {
        w.Write(tag);
        w.Write(items.Length);
        foreach (T item in items)
        {
            writeItem(item);
        }
    }

    private static object Read(BinaryReader r)
    {
        byte tag = r.ReadByte();
        switch (tag)
        {
            case 0: return null;
            case 1: return r.ReadBoolean();
            case 2: return r.ReadByte();
            case 3: return r.ReadInt32();
            case 4: return r.ReadSingle();
            case 5: return r.ReadDouble();
            case 6: return r.ReadString();
            case 7: return ReadArray(r, x => x.ReadInt32());
            case 8: return ReadArray(r, x => x.ReadSingle());
            case 9: return ReadArray(r, x => x.ReadByte());
            case 10: return ReadArray(r, Read);
            case 11: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 12: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 13:
                var table = new Hashtable();
                for (int count = r.ReadInt32(); count > 0; count--)
                {
                    table.Add(Read(r), Read(r));
                }
                return table;
            default: throw new InvalidDataException("Unknown Photon type tag " + tag);
        }
    }

    private static T[] ReadArray<T>(BinaryReader r, Func<BinaryReader, T> readItem)
    {
        var items = new T[r.ReadInt32()];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = readItem(r);
        }
        return items;
    }
}

// One TCP connection carrying length-prefixed frames; a background thread reads them.
internal sealed class Link
{
    private readonly TcpClient _client;
    private readonly BinaryReader _reader;
    private readonly BinaryWriter _writer;

    public int Actor;

    public Link(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        _reader = new BinaryReader(stream);
        _writer = new BinaryWriter(stream);
    }

    public void Send(byte[] frame)
    {
        try
        {
            lock (_writer)
            {
                _writer.Write(frame.Length);
                _writer.Write(frame);
                _writer.Flush();
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
        {
            // The reading side notices the broken connection and removes the peer.
        }
    }

    public object[] Receive()
    {
        // A short read leaves a truncated frame, which Decode rejects with EndOfStreamException.
        return (object[])Wire.Decode(_reader.ReadBytes(_reader.ReadInt32()));
    }

    public void Start(Action<object[]> onMessage, Action onClosed)
    {
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    onMessage(Receive());
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException || e is SocketException))
                {
                    Debug.LogError("Photon link closed on a bad frame: " + e.Message);
                }
            }
            Close();
            onClosed();
        }) { IsBackground = true, Name = "Photon link" }.Start();
    }

    public void Close()
    {
        _client.Close();
    }
}
