/*
 * Wraps a WritableChunkManifest in a System.IO.Stream subclass that keeps the manifest passed to
 * its constructor. Flush, Read, Seek, SetLength and Write each throw NotSupportedException.
 */
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// This type builds an IO.Stream implementation that wraps use of the WritableChunkManifest.
/// </summary>
public class AssetUploadStream : Stream
{
  private readonly WritableChunkManifest _manifest;

  public AssetUploadStream(WritableChunkManifest manifest)
  {
    _manifest = manifest;
  }

  public override void Flush()
  {
    throw new NotSupportedException();
  }

  public override int Read(byte[] buffer, int offset, int count)
  {
    throw new NotSupportedException();
  }

  public override long Seek(long offset, SeekOrigin origin)
  {
    throw new NotSupportedException();
  }

  public override void SetLength(long value)
  {
    throw new NotSupportedException();
  }

  public override void Write(byte[] buffer, int offset, int count)
  {
    throw new NotSupportedException();
  }

  /// <summary>
  /// These get-only auto-properties have no initializer, so CanRead, CanSeek and CanWrite report
  /// false and Length reports 0.
  /// </summary>
  public override bool CanRead { get; }
  public override bool CanSeek { get; }
  public override bool CanWrite { get; }
  public override long Length { get; }
  /// <summary>
  /// Position only stores whatever is assigned to it.
  /// </summary>
  public override long Position { get; set; }
}
