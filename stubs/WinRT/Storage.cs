// Stand-in for Windows.Storage and Windows.Storage.Streams (WinRT, Windows only): a file by its
// path, and a stream in memory.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public class StorageFile
    {
        public string Path { get; private set; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("The file was not found.", path);
                return new StorageFile { Path = path };
            });
        }
    }
}

namespace Windows.Storage.Streams
{
    public class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public void Seek(ulong position)
        {
            Data.Position = (long)position;
        }

        public void Dispose()
        {
            Data.Dispose();
        }
    }
}
