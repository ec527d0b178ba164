/*
 * Checks gateway rules that need no drive or network: the mapping between chunk indexes, parts and
 * byte offsets in the tiered part layout, chunk counts and sizes, volume-name normalization,
 * per-platform path safety, picking the antecedent of a pending operation, when a chunk counts as
 * on disk, and the error-code table. Each test builds what it needs directly; the only shared
 * state is the read-only PartMath instance and the 5 MiB constant.
 */
using System.Collections.Immutable;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Operations;
using FileSystemDataGateway.Parts;
using FileSystemSupport;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.Gateway;

public class GatewayRulesTests
{
    private const int Mib5 = 5 * 1024 * 1024;
    /// <summary>
    /// Built once from the default chunk config, whose chunk size is 5 MiB, as
    /// ChunkMath_CountsAndSizesChunks confirms.
    /// </summary>
    private static readonly IPartMath PartMath = TieredPartMath.BuildInstance(ChunkConfig.Default);

    /// <summary>
    /// Traced from the rows: chunks below 1000 are one part each; chunks 1000 to 10999 go ten per
    /// part, so 1009 is part 1000 chunk 9 and 10999 is part 1999 chunk 9; from chunk 11000 a part
    /// holds 130 chunks, so part 2000 spans 11000 to 11129 and 11130 starts part 2001.
    /// </summary>
    [Theory]
    [InlineData(999, 999, 0)]
    [InlineData(1000, 1000, 0)]
    [InlineData(1009, 1000, 9)]
    [InlineData(1010, 1001, 0)]
    [InlineData(10999, 1999, 9)]
    [InlineData(11000, 2000, 0)]
    [InlineData(11130, 2001, 0)]
    public void TieredPartMath_MapsChunksToPartsAcrossTierBoundaries_BothWays(int chunkInFile, int part, int chunkInPart)
    {
        // Both directions are checked, so each row must map and map back exactly.
        Assert.Equal((part, chunkInPart), PartMath.GetChunkIndexInPart(chunkInFile));
        Assert.Equal(chunkInFile, PartMath.GetChunkIndexInFile(part, chunkInPart));
    }

    [Fact]
    public void TieredPartMath_ByteOffsetsAndPartCounts_FollowTheTierSizes()
    {
        // 1003 chunks in: part 1000 (10 chunks of the medium tier), 3 chunks into it.
        Assert.Equal((1000, 3 * Mib5 + 7, 10 * Mib5), PartMath.GetByteOffsetIntoPart(1003UL * Mib5 + 7));
        // Zero bytes need zero parts; exactly 1000 chunks fill parts 0 to 999, and one byte more
        // opens part 1000.
        Assert.Equal(0, PartMath.GetPartCountInFileSize(0));
        Assert.Equal(1000, PartMath.GetPartCountInFileSize(1000UL * Mib5));
        Assert.Equal(1001, PartMath.GetPartCountInFileSize(1000UL * Mib5 + 1));
        // Part 1000 of a file ending 7 bytes into it is only those 7 bytes long, not the tier's 10
        // × 5 MiB.
        Assert.Equal(7UL, PartMath.GetPartSizeBytes(1000, 1000UL * Mib5 + 7));
    }

    [Fact]
    public void ChunkMath_CountsAndSizesChunks_ForExactAndPartialSizes()
    {
        var config = ChunkConfig.Default;
        // Counts round up: 0 bytes need no chunk, 5 MiB needs one, and one byte more needs two.
        Assert.Equal(0, config.ChunksNeededToStore(0));
        Assert.Equal(1, config.ChunksNeededToStore(Mib5));
        Assert.Equal(2, config.ChunksNeededToStore(Mib5 + 1UL));
        // Chunk 1 of a 10 MiB file is full size; in a 5 MiB + 1 file it holds only the last byte,
        // and chunk 2 of that file does not exist and throws IndexOutOfRangeException.
        Assert.Equal(Mib5, ChunkMath.SizeOfChunkAtIndex(config, 1, 2UL * Mib5));
        Assert.Equal(1, ChunkMath.SizeOfChunkAtIndex(config, 1, Mib5 + 1UL));
        Assert.Throws<IndexOutOfRangeException>(() => ChunkMath.SizeOfChunkAtIndex(config, 2, Mib5 + 1UL));
    }

    /// <summary>
    /// From the rows: '/', ':' and tabs become '-', surrounding spaces and dots are trimmed, and
    /// long names are cut to 32 characters.
    /// </summary>
    [Theory]
    [InlineData("My/Project:1", "My-Project-1")]
    [InlineData("  .Hidden. ", "Hidden")]
    [InlineData("Tab\tName", "Tab-Name")]
    [InlineData("An extremely long project name that goes on and on", "An extremely long project name t")]
    public void NormalizeMountPointName_MakesAValidVolumeName(string projectName, string expected) =>
        Assert.Equal(expected, PlatformCompatability.NormalizeMountPointName(projectName));

    /// <summary>
    /// Each row is made only of spaces, separators or dots, none of which leaves a usable name, so
    /// normalization throws InvalidDriveNameException.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("//:")]
    [InlineData("..")]
    public void NormalizeMountPointName_NothingUsableLeft_Throws(string projectName) =>
        Assert.Throws<InvalidDriveNameException>(() => PlatformCompatability.NormalizeMountPointName(projectName));

    [Fact]
    public void PlatformFileSafety_RefusesWhatThePlatformCannotHold()
    {
        // The two instances differ only in DriveConfig's Windows-compatibility flag.
        var posix = new PlatformFileSafety(DriveConfig(windowsCompatibility: false));
        var windows = new PlatformFileSafety(DriveConfig(windowsCompatibility: true));

        // Backslashes become forward slashes and the leading separator is dropped.
        Assert.Equal("a/b/c.txt", PathHelper.NormalizedFilePath("\\a\\b/c.txt"));
        // Without Windows compatibility ':' and '?' are allowed, but a 256-character name is
        // refused for both writes and reads.
        Assert.True(posix.IsPathSafeForWrites("dir/a:b?.txt"));
        Assert.False(posix.IsPathSafeForWrites("dir/" + new string('x', 256)));
        Assert.False(posix.IsPathSafeForReads(new string('x', 256)));

        Assert.True(windows.IsPathSafeForWrites("dir/ok name.txt"));
        // Windows mode refuses ':', a device name like com1 even with an extension and as a
        // directory, and a trailing dot.
        Assert.False(windows.IsPathSafeForWrites("dir/a:b.txt"));
        Assert.False(windows.IsPathSafeForWrites("com1.txt/x"));
        Assert.False(windows.IsPathSafeForWrites("dir/trailing."));
        // Under Windows compatibility '?' is refused for reads as well as writes.
        Assert.False(windows.IsPathSafeForReads("what?"));
        Assert.True(posix.IsPathSafeForReads("what?"));
    }

    [Fact]
    public void FindAntecedent_IsTheNewestPendingOperationOnAnyGivenIdentity()
    {
        var identities = new FileNodeIdentityRepository(NullLogger<FileNodeIdentityRepository>.Instance);
        var a = identities.GetOrAddForAssetId("a");
        var b = identities.GetOrAddForAssetId("b");
        var now = DateTimeOffset.UtcNow;
        var olderOnA = new SetLastModifiedAtOperation(a, now, now, "a", null!, "1");
        var newerOnA = new SetLastModifiedAtOperation(a, now, now, "a", olderOnA, "2");
        var onB = new SetLastModifiedAtOperation(b, now, now, "b", null!, "3");
        // The list is ordered newest first, so FindAntecedent returns the first entry touching any
        // given identity: for [null, a] that is newerOnA, for [a, b] it is onB, and for an
        // identity with no operation it is null.
        var newestFirst = ImmutableList.Create<IMetadataOperation>(onB, newerOnA, olderOnA);

        Assert.Same(newerOnA, PendingOperationsExtensions.FindAntecedent(newestFirst, [null, a]));
        Assert.Same(onB, PendingOperationsExtensions.FindAntecedent(newestFirst, [a, b]));
        Assert.Null(PendingOperationsExtensions.FindAntecedent(newestFirst, [null, identities.GetOrAddForAssetId("c")]));
    }

    [Fact]
    public async Task DiskCache_OnlyAChunkReallyWrittenThere_CountsAsOnDisk()
    {
        var identities = new FileNodeIdentityRepository(NullLogger<FileNodeIdentityRepository>.Instance);
        // A part whose upload failed must not report HasOffloaded.
        using var failedPart = new FlushablePart(null!, new PartKey(identities.CreateForUploadingFile(), 0), "p", [], 0, []);
        failedPart.RecordUploadFailed();
        Assert.False(failedPart.HasOffloaded);

        // an offload canceled once is awaited again, until the chunk lands
        using var tracker = new ChunkOnDiskTracker();
        var key = new ChunkKey(identities.GetOrAddForAssetId("a"), 0);
        // Cancel takes the handle Register returned, so the second registration of the same key
        // stays open until MarkOnDisk.
        tracker.Cancel(tracker.Register(key));
        var wait = tracker.WaitForAllAsync([tracker.Register(key)], CancellationToken.None);
        Assert.False(wait.IsCompleted);
        tracker.MarkOnDisk(key);
        await wait;
    }

    [Fact]
    public void ErrorCodes_AreNumberedOnce_AndEachHasItsReason()
    {
        var codes = Enum.GetValues<ErrorCode>();
        // A distinct count equal to the value count means no two names share a number.
        Assert.Equal(codes.Length, codes.Select(code => (int)code).Distinct().Count());
        // Every defined code has a reason of its own; "unknown_error" comes back only for an
        // undefined value such as (ErrorCode)42, checked last.
        Assert.All(codes, code => Assert.NotEqual("unknown_error", code.Reason()));
        Assert.Equal(1005, (int)ErrorCode.DriveNotFound);
        Assert.Equal("upload_interrupted_by_shutdown", ErrorCode.UploadInterrupted.Reason());
        Assert.Equal("unknown_error", ((ErrorCode)42).Reason());
    }

    private static DriveConfig DriveConfig(bool windowsCompatibility) => new()
    {
        AccountId = "acc", ProjectId = "proj", MountPointName = "p", RootAssetId = "root",
        IsWindowsCompatabilityEnabled = windowsCompatibility,
    };
}
