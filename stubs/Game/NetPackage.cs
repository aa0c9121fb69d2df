// Stand-in for the game's ZPackage binary buffer (the real game can't be had here).
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { Init(); }
    public ZPackage(byte[] data) { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; Init(); }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }
    private void Init() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true); m_reader = new BinaryReader(m_stream, Encoding.UTF8, true); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); return new ZDOID(user, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    // Typed values (for RPC arguments and ZDO data): WriteValue/ReadValue use the static type, the *Tagged pair writes a type byte first.
    internal void WriteValue(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case short v: Write(v); break;
            case ushort v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Vector2i v: Write(v); break;
            case Quaternion v: Write(v); break;
            case string[] v: Write(v.Length); foreach (string s in v) Write(s); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case null: throw new ArgumentNullException(nameof(value));
            default: throw new NotSupportedException("ZPackage cannot write " + value.GetType());
        }
    }

    internal object ReadValue(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(short)) return ReadShort();
        if (type == typeof(ushort)) return ReadUShort();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Vector2i)) return ReadVector2i();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(string[])) { var a = new string[ReadInt()]; for (int i = 0; i < a.Length; i++) a[i] = ReadString(); return a; }
        if (type.IsEnum) return Enum.ToObject(type, ReadInt());
        throw new NotSupportedException("ZPackage cannot read " + type);
    }

    private static readonly Type[] s_tags = { typeof(int), typeof(long), typeof(float), typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte[]), typeof(bool), typeof(double), typeof(ZDOID) };

    internal static void WriteTagged(ZPackage pkg, object value)
    {
        int tag = Array.IndexOf(s_tags, value.GetType());
        if (tag < 0) throw new NotSupportedException("ZPackage cannot tag " + value.GetType());
        pkg.Write((byte)tag);
        pkg.WriteValue(value);
    }

    internal static object ReadTagged(ZPackage pkg) => pkg.ReadValue(s_tags[pkg.ReadByte()]);
}
