// Stand-in for Nancy.Serialization.JsonNet (not served for Nancy 1.1): Nancy's JSON serializer over
// a Newtonsoft.Json serializer.
using System;
using System.Collections.Generic;
using System.IO;
using Nancy;
using Newtonsoft.Json;

namespace Nancy.Serialization.JsonNet
{
    public class JsonNetSerializer : ISerializer
    {
        readonly JsonSerializer serializer;

        public JsonNetSerializer()
            : this(JsonSerializer.CreateDefault())
        {
        }

        public JsonNetSerializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public bool CanSerialize(string contentType)
        {
            // Parameters stay in the tested string in this stub, so "application/vnd.x+json;
            // charset=utf-8" gives false here, while Nancy's JsonNet serializer drops everything
            // after ';' before testing and accepts it.
            return contentType != null && (contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
                || contentType.StartsWith("text/json", StringComparison.OrdinalIgnoreCase)
                || contentType.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<string> Extensions
        {
            get { yield return "json"; }
        }

        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            using (var writer = new JsonTextWriter(new StreamWriter(new UnclosableStream(outputStream))))
            {
                serializer.Serialize(writer, model);
            }
        }

        class UnclosableStream : Stream
        {
            readonly Stream inner;
            public UnclosableStream(Stream inner) { this.inner = inner; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return inner.Length; } }
            public override long Position { get { return inner.Position; } set { inner.Position = value; } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        }
    }
}
