// Stand-in for the Pipefish core library: the stream store, kept as files in one directory, and
// the receipt it gives for each stream written.
using System;
using System.IO;

namespace Pipefish.Streaming
{
    public class StreamReceipt
    {
        public Guid StreamId { get; set; }
        public long Length { get; set; }
    }

    public interface IStreamStore
    {
        StreamReceipt Write(Stream content, long length);
    }

    public class FileSystemStreamStore : IStreamStore
    {
        readonly string directory;

        public FileSystemStreamStore(string directory)
        {
            this.directory = directory;
            Directory.CreateDirectory(directory);
        }

        public string GetPath(Guid streamId)
        {
            return Path.Combine(directory, streamId.ToString("N"));
        }

        public StreamReceipt Write(Stream content, long length)
        {
            var receipt = new StreamReceipt { StreamId = Guid.NewGuid(), Length = length };
            var path = GetPath(receipt.StreamId);
            var buffer = new byte[81920];
            using (var file = File.Create(path))
            {
                for (var remaining = length; remaining > 0;)
                {
                    var read = content.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0)
                    {
                        file.Dispose();
                        File.Delete(path);
                        throw new EndOfStreamException("The stream ended " + remaining + " bytes before its declared length.");
                    }
                    file.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
            return receipt;
        }
    }
}
