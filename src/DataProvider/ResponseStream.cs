// Output/input stream of a script run, the stack the engine keeps, and the options of a response.
using System;
using System.Collections.Generic;
using System.IO;
namespace DataProvider {
    public class ResponseStream : Stream {
        protected internal Stream Inner;
        public ResponseStream() : this(new MemoryStream()) { }
        public ResponseStream(Stream inner) { Inner = inner; }
        public override bool CanRead { get { return Inner.CanRead; } }
        public override bool CanSeek { get { return Inner.CanSeek; } }
        public override bool CanWrite { get { return Inner.CanWrite; } }
        public override long Length { get { return Inner.Length; } }
        public override long Position { get { return Inner.Position; } set { Inner.Position = value; } }
        public override void Flush() { Inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return Inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return Inner.Seek(offset, origin); }
        public override void SetLength(long value) { Inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { Inner.Write(buffer, offset, count); }
        public override void Close() { Inner.Close(); base.Close(); }
        public void Write(byte[] data) { if (data != null) Write(data, 0, data.Length); }
        public void kt() { Flush(); }
        public void kI() { Close(); }
        public int H(byte[] buffer, int offset, int count) { return Read(buffer, offset, count); }
    }

    internal sealed class SourceReader : ResponseStream {
        public SourceReader(string path) : base(new FileStream(path, FileMode.Create, FileAccess.Write)) { }
    }

    internal sealed class ItemStack {
        private readonly List<object> items = new List<object>();
        public void Push(object o) { items.Insert(0, o); }
        public object Pop() { if (items.Count == 0) throw new InvalidOperationException("empty stack"); object o = items[0]; items.RemoveAt(0); return o; }
        public object Peek() { return items.Count == 0 ? null : items[0]; }
        public object GetAt(int i) { return i < items.Count ? items[i] : null; }
        public void InsertAt(object o, int i) { items.Insert(i, o); }
        public int N() { return items.Count; }
        public object B() { return Pop(); }
    }

    internal sealed class ResponseOptions {
        public string Format;
        public string Mode;
        public string Title, Callback, ChunkSize, AuthToken, ContextName, ConnectionPath, SerialNumber, ScriptName, Options, Location;
        public string ProxyServer, ProxyPort, ProxyUser, ProxyPassword, ProxySsl, ProxyOption, ProxyAuto;
        public bool CompactTable, GadgetMode, SortColumns, SchemaMode, Internal;
        public byte[] ResponseData;
        public IIndexedLookup Lookup;
        public ItemStack G = new ItemStack();
        public HeaderCollection U = new HeaderCollection();
        public string a { get { return Format; } set { Format = value; } }
        public bool n { get { return CompactTable; } set { CompactTable = value; } }
        public bool P { get { return Internal; } set { Internal = value; } }
        public bool k { get { return SchemaMode; } set { SchemaMode = value; } }
        public string X { get { return Location; } set { Location = value; } }
        public string f { get { return AuthToken; } set { AuthToken = value; } }
        public string s { get { return ConnectionPath; } set { ConnectionPath = value; } }
    }

    internal sealed class FormatOptions {
        public string name, alias, owner, schema, type;
        public bool showHidden, key;
    }

    public sealed class LookupResult {
        public string Name, Value;
        public LookupResult(string name, string value) { Name = name; Value = value; }
    }
    public sealed class RecordOptions { }
    public sealed class RequestOptions { }
}
