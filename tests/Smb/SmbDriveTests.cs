/*
 * Tests the SMB drive end to end through one shared fixture. Most tests run smbclient against the
 * share and check that listing, transfers, named streams, deletes and renames reach the fixture's
 * in-memory store, and that errors come back as NT status names. One test writes a hand-built
 * compound SMB2 frame to a raw TCP socket and parses the reply headers. The volume test unmounts
 * through a client logoff, then drives the orchestrator through mount, unmount and mount again, so
 * the drive is left mounted for any later test.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using FileSystemDataGateway;
using SmbFileSystem.SmbHeaderSupport;
using Xunit;

namespace Tests.Smb;

/// <summary>
/// xUnit builds one SmbDriveFixture for the class and hands it to every test, so the drive, its
/// store and its local directory persist across all four tests.
/// </summary>
public class SmbDriveTests(SmbDriveFixture fx) : IClassFixture<SmbDriveFixture>
{
    [Fact]
    public async Task Smbclient_ListsGetsPutsMakesRenamesAndDeletes_OnTheStandIn()
    {
        // Writes made through the share can reach the store after smbclient has returned, so every
        // check against the store below polls with EventuallyAsync.
        var store = fx.Frame.Store;

        var (code, output) = await fx.SmbclientAsync("ls");
        // Passing the output as the message makes a failed exit show smbclient's own text.
        Assert.True(code == 0, output);
        Assert.Contains("a.txt", output);
        Assert.Contains("docs", output);

        (code, output) = await fx.SmbclientAsync("get a.txt got.txt");
        Assert.True(code == 0, output);
        // get writes got.txt into LocalDir because SmbclientAsync runs smbclient with that working
        // directory.
        Assert.Equal(SmbDriveFixture.SeededContent, await File.ReadAllBytesAsync(Path.Combine(fx.LocalDir, "got.txt")));

        // Holds 300,000 bytes of (byte)(i * 7); for example, index 37 gives 259, which wraps to 3.
        byte[] uploaded = [.. Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7))];
        await File.WriteAllBytesAsync(Path.Combine(fx.LocalDir, "up.bin"), uploaded);
        await File.WriteAllTextAsync(Path.Combine(fx.LocalDir, "over.txt"), "overwritten");
        (code, output) = await fx.SmbclientAsync("put up.bin new.bin; put over.txt a.txt; mkdir made; put over.txt new.bin:user.note; get new.bin:user.note note.txt");
        Assert.True(code == 0, output);
        Assert.Equal("overwritten", await File.ReadAllTextAsync(Path.Combine(fx.LocalDir, "note.txt"))); // a named stream is an xattr
        // A null from ReadContent fails the check through == true instead of throwing, so polling
        // continues until the timeout.
        await SmbDriveFixture.EventuallyAsync(() => store.FindId("new.bin") is { } id && store.ReadContent(id)?.SequenceEqual(uploaded) == true, "new.bin uploaded");
        await SmbDriveFixture.EventuallyAsync(() => store.FindId("a.txt") is { } id && store.ReadContent(id)?.SequenceEqual("overwritten"u8.ToArray()) == true, "a.txt overwritten");
        await SmbDriveFixture.EventuallyAsync(() => store.FindId("made") != null, "made created");

        // rm lists the entries matching its pattern and opens each with delete-on-close: only new.bin may go
        (code, output) = await fx.SmbclientAsync("rm new.bin; rename a.txt made\\moved.txt");
        Assert.True(code == 0, output);
        // a.txt has moved into the folder made above and must still hold the overwritten text;
        // store paths use forward slashes while the SMB command used a backslash.
        await SmbDriveFixture.EventuallyAsync(() => store.FindId("new.bin") == null && store.FindId("a.txt") == null
            && store.FindId("made/moved.txt") is { } id && store.ReadContent(id)?.SequenceEqual("overwritten"u8.ToArray()) == true,
            "new.bin deleted, a.txt moved");

        // without replace-if-exists, a rename onto an existing name is refused
        (_, output) = await fx.SmbclientAsync("put over.txt b.txt; rename b.txt made\\moved.txt");
        // The exit code is ignored and only the status text is checked; moved.txt exists from the
        // previous step, and b.txt stays in the store afterward.
        Assert.Contains("NT_STATUS_OBJECT_NAME_COLLISION", output);
    }

    [Fact]
    public async Task Smbclient_RequestOnAMissingPath_IsAnsweredWithItsNtStatus()
    {
        // The parent folder is missing too, and the expected status is still the no-such-file one.
        var (code, output) = await fx.SmbclientAsync("get nowhere\\missing.txt");

        Assert.NotEqual(0, code);
        Assert.Contains("NT_STATUS_NO_SUCH_FILE", output);
    }

    [Fact]
    public async Task Server_AnswersACompoundRequestInOneFrame_EachCommandWithItsOwnStatus()
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", await fx.Server.StartAsync());
        var stream = client.GetStream();

        // ECHO (MessageId 1) then CLOSE of a handle that was never opened (MessageId 2)
        var echo = Request(SmbCommandType.ECHO, 1, nextCommand: 72, [4, 0, 0, 0, 0, 0, 0, 0]);
        // The CLOSE body is StructureSize 24 followed by 22 zero bytes for the flags, reserved
        // field and file id, which names a handle never opened on this connection.
        var close = Request(SmbCommandType.CLOSE, 2, nextCommand: 0, [24, 0, .. new byte[22]]);
        // The ECHO's nextCommand of 72 is its 64-byte header plus its 8-byte body, so the CLOSE
        // header starts right after it; the CLOSE's 0 marks the end of the chain.
        byte[] packet = [.. echo, .. close];
        // Direct TCP framing puts a zero byte and a 3-byte big-endian length before the message;
        // only the low two bytes are filled, because the packet is 72 + 88 = 160 bytes.
        await stream.WriteAsync((byte[])[0, 0, (byte)(packet.Length >> 8), (byte)packet.Length, .. packet]);

        var frameHeader = new byte[4];
        await stream.ReadExactlyAsync(frameHeader);
        // The reply length is rebuilt from the same two low bytes used when framing the request.
        var response = new byte[frameHeader[2] << 8 | frameHeader[3]];
        await stream.ReadExactlyAsync(response);

        Assert.True(SmbHeader.TryParse(response, out var first));
        // The second header is found at the first header's NextCommand offset inside the same
        // frame.
        Assert.True(SmbHeader.TryParse(response.AsSpan((int)first.NextCommand), out var second));
        Assert.Equal((SmbCommandType.ECHO, 1ul, SmbStatus.STATUS_SUCCESS, 72u), (first.CommandType, first.MessageId, first.Status, first.NextCommand));
        Assert.Equal((SmbCommandType.CLOSE, 2ul, SmbStatus.STATUS_INVALID_HANDLE, 0u), (second.CommandType, second.MessageId, second.Status, second.NextCommand));
        // The total is the padded ECHO reply (72) plus a 64-byte header and an 8-byte body for the
        // failed CLOSE.
        Assert.Equal(72 + 64 + 8, response.Length);
    }

    [Fact]
    public async Task Volume_EjectByTheClientUnmounts_AndTheDriveMountsAndUnmountsAgain()
    {
        // The same volume object is kept across the steps, so later asserts watch its state
        // change.
        var volume = fx.Drive.Volume;
        Assert.Equal(MountStatus.Mounted, volume.Status);
        Assert.True(Directory.Exists(volume.MountPoint));

        // Finder's eject: the client logs off, the server stops, the volume follows
        var (code, output) = await fx.SmbclientAsync("logoff");
        // Status turns Unmounted some time after logoff returns, so it is polled, and the
        // smbclient output goes into the failure message.
        await SmbDriveFixture.EventuallyAsync(() => volume.Status == MountStatus.Unmounted, "unmounted after logoff: " + output);
        Assert.False(fx.Server.IsRunning);
        Assert.False(Directory.Exists(volume.MountPoint));

        await fx.Drive.DriveVolumeOrchestrator.MountAsync();
        Assert.Equal(MountStatus.Mounted, volume.Status);
        // MountState is the directory the fixture gives its mount helpers; one file there after
        // mount and none after unmount is how the test sees the mount record.
        Assert.Single(Directory.GetFiles(fx.MountState));

        await fx.Drive.DriveVolumeOrchestrator.UnmountAsync();
        Assert.Equal(MountStatus.Unmounted, volume.Status);
        Assert.False(fx.Server.IsRunning);
        Assert.Empty(Directory.GetFiles(fx.MountState));

        // Remounting leaves the shared fixture mounted, and the ls shows SmbclientAsync can start
        // the server again.
        await fx.Drive.DriveVolumeOrchestrator.MountAsync();
        (code, output) = await fx.SmbclientAsync("ls");
        Assert.True(code == 0, output);
    }

    private static byte[] Request(SmbCommandType command, ulong messageId, uint nextCommand, byte[] body)
    {
        // TreeId and SessionId stay 0, so these commands are sent with no session or tree set up
        // first; each request asks for one credit.
        var header = new SmbHeader
        {
            SmbProtocolId = SmbProtocolId.Smb2, CreditCharge = 0, Status = SmbStatus.STATUS_SUCCESS, CommandType = command,
            Credits = 1, Flags = SmbHeaderFlags.SMB2_FLAGS_NONE, NextCommand = nextCommand, MessageId = messageId, TreeId = 0, SessionId = 0,
        };
        return [.. header.ToBytes().ToArray(), .. body];
    }
}
