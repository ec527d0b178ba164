using System.Linq;

namespace WinFspFileSystem
{
    /// <summary>
    /// A default instance has Status 0 and BytesTransferred 0 until both are set.
    /// </summary>
    internal struct ReadResult
    {
        public int Status { get; init; }

        // BytesTransferred is the number of bytes that were read from the file during a Read
        // file operation.
        public uint BytesTransferred { get; init; }
    }
}
