/*
 * Runs SftpClient against a local sshd's sftp subsystem and reads each result straight from disk,
 * since the server and the tests share one machine. Every test opens a Remote: a TestConnection, a
 * session channel with the sftp subsystem, an initialized SftpSession and an SftpClient, plus a
 * temporary server directory given to the test user and a local one. Put writes server-side files
 * owned by that user. Run calls stat, chmod and similar tools to check the server's side. Reports
 * gathers progress callbacks. Disposal deletes both directories, then closes the client and the
 * connection.
 */
using System.Diagnostics;
using System.Text;
using ZaltaBex.Connection;
using ZaltaBex.Sftp;

namespace ZaltaBex.Tests;

/// <summary>
/// SFTP (jobs 10-12) against sshd's sftp-server, built as <c>SftpClient.ConnectAsync</c> builds it, on files in a fresh
/// directory the test user owns. The server runs on this machine, so the test checks the server's side as local paths.
/// </summary>
public class SftpTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own 90-second deadline,
    /// counted from construction.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token;

    // ---- session ----

    [Fact]
    public async Task SessionNegotiatesVersion3MatchesConcurrentRepliesAndClosesItsChannel()
    {
        // Opening runs the SFTP init exchange, so the version and capabilities checked below are
        // what the server announced.
        await using var r = await Remote.OpenAsync(_ct);
        Assert.Equal(3, r.Sftp.ProtocolVersion);
        Assert.Equal(3, r.Sftp.Capabilities.ProtocolVersion);
        Assert.True(r.Sftp.Capabilities.SupportsPosixRename);
        Assert.True(r.Sftp.Capabilities.SupportsStatVfs);
        Assert.True(r.Sftp.Capabilities.SupportsHardLink);
        Assert.True(r.Sftp.Capabilities.SupportsFsync);
        Assert.Equal("2", r.Sftp.Capabilities.GetExtensionVersion("statvfs@openssh.com"));

        // Forty transfers at once, their requests interleaved on the channel: each gets its own replies.
        var files = Enumerable.Range(0, 40).Select(i => Data(i * 997, i)).ToArray();
        // File i holds i*997 seeded bytes. For example, f0 is empty and f39 has 38,883 bytes.
        for (int i = 0; i < files.Length; i++)
        {
            r.Put($"f{i}", files[i]);
        }

        // All forty reads start before any is awaited, so their requests interleave on the one
        // channel. read[i] matching files[i] shows that each reply reached the request that asked
        // for it.
        var read = await Task.WhenAll(files.Select((_, i) => r.Sftp.ReadAllBytesAsync(r.P($"f{i}"), _ct).AsTask()));
        for (int i = 0; i < files.Length; i++)
        {
            Assert.Equal(files[i], read[i]);
        }

        Assert.True(r.Sftp.IsConnected);
        await r.Sftp.DisposeAsync();
        Assert.False(r.Sftp.IsConnected);
        // The loop gives the channel up to five seconds (100 × 50 ms) to reach Closed.
        for (int i = 0; i < 100 && r.Channel.State != SshChannelState.Closed; i++)
        {
            await Task.Delay(50, _ct); // the server's close may come after DisposeAsync stops waiting for it
        }

        Assert.Equal(SshChannelState.Closed, r.Channel.State);
        // Any call after disposal must throw ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => r.Sftp.ExistsAsync(r.Dir, _ct).AsTask());
    }

    // ---- streams ----

    [Theory]
    [InlineData(FileMode.Open, FileAccess.Read, true, "hello")]
    [InlineData(FileMode.Open, FileAccess.ReadWrite, true, "XYllo")]
    [InlineData(FileMode.OpenOrCreate, FileAccess.Write, true, "XYllo")]
    [InlineData(FileMode.OpenOrCreate, FileAccess.ReadWrite, false, "XY")]
    [InlineData(FileMode.Create, FileAccess.Write, true, "XY")]
    [InlineData(FileMode.CreateNew, FileAccess.ReadWrite, false, "XY")]
    [InlineData(FileMode.Truncate, FileAccess.Write, true, "XY")]
    [InlineData(FileMode.Append, FileAccess.Write, true, "helloXY")]
    public async Task OpenFileHonoursModeAndAccess(FileMode mode, FileAccess access, bool exists, string expected)
    {
        await using var r = await Remote.OpenAsync(_ct);
        var path = r.P("f");
        // Rows with exists true start from the five bytes "hello". The other rows check that their
        // mode creates the file.
        if (exists)
        {
            r.Put("f", "hello"u8.ToArray());
        }

        // The expected column is the file after writing "XY" at the stream's start. Open with
        // ReadWrite overwrites two bytes, giving "XYllo". Create and Truncate empty the file
        // first, giving "XY". Append writes after the five bytes, giving "helloXY". Open with Read
        // cannot write, leaving "hello".
        await using (var stream = await r.Sftp.OpenFileAsync(path, mode, access, _ct))
        {
            Assert.Equal(access.HasFlag(FileAccess.Read), stream.CanRead);
            Assert.Equal(access.HasFlag(FileAccess.Write), stream.CanWrite);
            if (stream.CanWrite)
            {
                await stream.WriteAsync("XY"u8.ToArray(), _ct);
            }

            // Length must already equal the final content before the stream closes, for example 7
            // for Append.
            Assert.Equal(expected.Length, stream.Length);
            if (stream.CanRead)
            {
                // Reading from 0 into 16 bytes covers even the longest expected text, which is 7
                // bytes.
                stream.Position = 0;
                var buffer = new byte[16];
                Assert.Equal(expected, Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer, _ct)));
            }
        }

        // The server's file is read straight from disk to confirm what the stream wrote.
        Assert.Equal(expected, File.ReadAllText(path));
    }

    [Fact]
    public async Task StreamWritesSeeksAndReadsAcrossManyPackets()
    {
        await using var r = await Remote.OpenAsync(_ct);
        var path = r.P("big");
        var expected = Data(300_000, 1);
        var patch = Data(100_000, 2);
        await using (var stream = await r.Sftp.OpenWriteAsync(path, _ct))
        {
            await stream.WriteAsync(expected, _ct);
            Assert.Equal(300_000, stream.Length);
            // Seeking -200,000 from End lands at 300,000 - 200,000 = 100,000.
            Assert.Equal(100_000, stream.Seek(-200_000, SeekOrigin.End));
            await stream.WriteAsync(patch, _ct);
            // Writing 100,000 bytes from 100,000 leaves Position at 200,000.
            Assert.Equal(200_000, stream.Position);
            // SetLength cuts the remote file to 250,000 bytes, dropping the last 50,000.
            stream.SetLength(250_000);
        }

        // The expected bytes repeat the same edits: the patch over 100,000..199,999, then a cut to
        // 250,000.
        patch.CopyTo(expected, 100_000);
        expected = expected[..250_000];
        Assert.Equal(expected, File.ReadAllBytes(path));

        await using (var stream = await r.Sftp.OpenReadAsync(path, _ct))
        {
            Assert.Equal(250_000, stream.Length);
            var buffer = new byte[100_000];
            stream.Seek(70_000, SeekOrigin.Begin);
            // Reading exactly 100,000 bytes from 70,000 ends at 170,000.
            await stream.ReadExactlyAsync(buffer, _ct);
            Assert.Equal(expected[70_000..170_000], buffer);
            // Seeking 30,000 from Current moves from 170,000 to 200,000.
            Assert.Equal(200_000, stream.Seek(30_000, SeekOrigin.Current));
            // Only 50,000 bytes remain, from 200,000 to 250,000.
            await stream.ReadExactlyAsync(buffer.AsMemory(0, 50_000), _ct);
            Assert.Equal(expected[200_000..], buffer[..50_000]);
            // At end of file ReadAsync returns 0.
            Assert.Equal(0, await stream.ReadAsync(buffer, _ct));
        }

        var missing = await Assert.ThrowsAsync<SftpFileNotFoundException>(() => r.Sftp.OpenReadAsync(r.P("none"), _ct).AsTask());
        // The exception carries the path that was asked for.
        Assert.Equal(r.P("none"), missing.Path);
    }

    // ---- transfers ----

    [Fact]
    public async Task UploadsAndDownloadsFilesPlainWithProgressAndWithOptions()
    {
        await using var r = await Remote.OpenAsync(_ct);
        var data = Data(200_000, 3);
        var source = r.L("source");
        File.WriteAllBytes(source, data);

        // The plain overloads go up and back down, and each copy is compared with the source
        // bytes.
        await r.Sftp.UploadFileAsync(source, r.P("plain"), _ct);
        Assert.Equal(data, File.ReadAllBytes(r.P("plain")));
        await r.Sftp.DownloadFileAsync(r.P("plain"), r.L("plain"), _ct);
        Assert.Equal(data, File.ReadAllBytes(r.L("plain")));

        var up = new Reports();
        // AssertEndsAt(size, 0) checks that progress was reported partway and that the last report
        // gives the full size.
        await r.Sftp.UploadFileAsync(source, r.P("progress"), up, _ct);
        var down = new Reports();
        await r.Sftp.DownloadFileAsync(r.P("progress"), r.L("progress"), down, _ct);
        Assert.Equal(data, File.ReadAllBytes(r.L("progress")));
        up.AssertEndsAt(data.Length, 0);
        down.AssertEndsAt(data.Length, 0);

        // stat gives /proc files a size of 0, as a stream's Length stays 0 when the size is missing: still read whole
        var proc = File.ReadAllBytes("/proc/version");
        // The expected bytes are read locally. The server serves the same file because it runs on
        // this machine.
        Assert.Equal(proc, await r.Sftp.ReadAllBytesAsync("/proc/version", _ct));
        await r.Sftp.DownloadFileAsync("/proc/version", r.L("proc"), new Reports(), _ct);
        Assert.Equal(proc, File.ReadAllBytes(r.L("proc")));

        // Resume: the partial target keeps its first part (zeros here) and gets the rest.
        var resumed = new byte[data.Length];
        // The expected result keeps the target's existing 70,000 bytes and takes the source from
        // offset 70,000 on.
        data.AsSpan(70_000).CopyTo(resumed.AsSpan(70_000));
        r.Put("partial", new byte[70_000]);
        var resumeUp = new Reports();
        // Resume continues from the target's present length, so the first progress report must
        // exceed 70,000.
        await r.Sftp.UploadFileAsync(source, r.P("partial"), new SftpTransferOptions { Resume = true }, resumeUp, _ct);
        Assert.Equal(resumed, File.ReadAllBytes(r.P("partial")));
        resumeUp.AssertEndsAt(data.Length, 70_000);
        // The download resume is set up the same way, on the local side.
        File.WriteAllBytes(r.L("partial"), new byte[70_000]);
        var resumeDown = new Reports();
        await r.Sftp.DownloadFileAsync(r.P("plain"), r.L("partial"), new SftpTransferOptions { Resume = true }, resumeDown, _ct);
        Assert.Equal(resumed, File.ReadAllBytes(r.L("partial")));
        resumeDown.AssertEndsAt(data.Length, 70_000);

        // No overwrite: an existing target is refused and kept; a new one is written.
        var keep = new SftpTransferOptions { Overwrite = false };
        r.Put("kept", "old"u8.ToArray());
        // With Overwrite false, an existing remote target is refused and its content kept.
        await Assert.ThrowsAsync<SftpPathExistsException>(() => r.Sftp.UploadFileAsync(source, r.P("kept"), keep, null, _ct).AsTask());
        Assert.Equal("old", File.ReadAllText(r.P("kept")));
        await r.Sftp.UploadFileAsync(source, r.P("new"), keep, null, _ct);
        Assert.Equal(data, File.ReadAllBytes(r.P("new")));
        // For downloads the refused local target shows up as IOException.
        await Assert.ThrowsAsync<IOException>(() => r.Sftp.DownloadFileAsync(r.P("plain"), r.L("plain"), keep, null, _ct).AsTask());

        // Preserved timestamps, as stat sees them on the other side.
        var when = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        // The local modification time is set before the upload, and PreserveTimestamps must carry
        // it to the remote file.
        File.SetLastWriteTimeUtc(source, when);
        var times = new SftpTransferOptions { PreserveTimestamps = true };
        await r.Sftp.UploadFileAsync(source, r.P("timed"), times, null, _ct);
        Assert.Equal(when, File.GetLastWriteTimeUtc(r.P("timed")));
        // In the other direction the remote file gets a time one day later, which the download
        // must set on the local copy.
        File.SetLastWriteTimeUtc(r.P("plain"), when.AddDays(1));
        await r.Sftp.DownloadFileAsync(r.P("plain"), r.L("timed"), times, null, _ct);
        Assert.Equal(when.AddDays(1), File.GetLastWriteTimeUtc(r.L("timed")));

        // MaxBytes = 1000 limits each transfer to the first 1,000 bytes, in both directions.
        var max = new SftpTransferOptions { MaxBytes = 1000 };
        await r.Sftp.UploadFileAsync(source, r.P("max"), max, null, _ct);
        Assert.Equal(data[..1000], File.ReadAllBytes(r.P("max")));
        await r.Sftp.DownloadFileAsync(r.P("plain"), r.L("max"), max, null, _ct);
        Assert.Equal(data[..1000], File.ReadAllBytes(r.L("max")));
    }

    [Fact]
    public async Task TransfersStreamsWholeFilesSeveralFilesAndSyncs()
    {
        await using var r = await Remote.OpenAsync(_ct);
        var data = Data(100_000, 4);
        // The stream overloads read from and write into streams the caller owns.
        await r.Sftp.UploadFromStreamAsync(new MemoryStream(data), r.P("stream"), _ct);
        Assert.Equal(data, File.ReadAllBytes(r.P("stream")));
        var copy = new MemoryStream();
        await r.Sftp.DownloadToStreamAsync(r.P("stream"), copy, _ct);
        Assert.Equal(data, copy.ToArray());

        // 5 << 20 is 5,242,880 bytes.
        var big = Data(5 << 20, 5);
        await r.Sftp.WriteAllBytesAsync(r.P("whole"), big, _ct);
        Assert.True(big.AsSpan().SequenceEqual(File.ReadAllBytes(r.P("whole"))));
        var whole = await r.Sftp.ReadAllBytesAsync(r.P("whole"), _ct);
        Assert.True(big.AsSpan().SequenceEqual(whole));

        string[] names = ["a.txt", "b.txt", "c.txt"];
        var local = r.L("local");
        Directory.CreateDirectory(local);
        for (int i = 0; i < names.Length; i++)
        {
            // a.txt, b.txt and c.txt get 1,000, 1,001 and 1,002 bytes.
            File.WriteAllBytes(Path.Combine(local, names[i]), Data(1000 + i, 10 + i));
        }

        var reports = new Reports();
        // Neither "up" nor the local "down" exists before these calls, so the multi-file methods
        // must create their target directories.
        await r.Sftp.UploadFilesAsync(names.Select(n => Path.Combine(local, n)), r.P("up"), reports, _ct);
        await r.Sftp.DownloadFilesAsync(names.Select(n => r.P("up/" + n)), r.L("down"), null, _ct);
        foreach (var name in names)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, name)), File.ReadAllBytes(r.P("up/" + name)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, name)), File.ReadAllBytes(r.L("down/" + name)));
        }

        // Each of the three files appears in the progress reports under its own FileName.
        Assert.Equal(names.Length, reports.All.Select(p => p.FileName).Distinct().Count());

        // First sync makes the remote directory; the second goes into it as it exists.
        var sync = r.P("sync");
        await r.Sftp.SyncToRemoteAsync(local, sync, ct: _ct);
        // The path is checked on the server's disk.
        Assert.Equal(File.ReadAllBytes(Path.Combine(local, "c.txt")), File.ReadAllBytes(sync + "/c.txt"));
        var stamp = File.GetLastWriteTimeUtc(sync + "/a.txt");
        File.WriteAllBytes(sync + "/a.txt", new byte[1000]); // same size and time: unchanged to the sync, so kept
        // The stamp must be restored because the write itself changed the modification time.
        File.SetLastWriteTimeUtc(sync + "/a.txt", stamp);
        File.WriteAllBytes(Path.Combine(local, "b.txt"), Data(5000, 20)); // changed
        File.WriteAllBytes(Path.Combine(local, "d.txt"), Data(10, 21)); // new
        File.Delete(Path.Combine(local, "c.txt")); // extra on the remote side
        await r.Sftp.SyncToRemoteAsync(local, sync, ct: _ct);
        // a.txt is still zeros, so the second sync skipped it.
        Assert.Equal(new byte[1000], File.ReadAllBytes(sync + "/a.txt"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(local, "b.txt")), File.ReadAllBytes(sync + "/b.txt"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(local, "d.txt")), File.ReadAllBytes(sync + "/d.txt"));
        // Without deleteExtra, c.txt is left on the remote side.
        Assert.True(File.Exists(sync + "/c.txt"));
        await r.Sftp.SyncToRemoteAsync(local, sync, deleteExtra: true, ct: _ct);
        // With deleteExtra, the remote directory ends with exactly the three local files.
        Assert.Equal(["a.txt", "b.txt", "d.txt"], Directory.GetFiles(sync).Select(Path.GetFileName).Order());
    }

    // ---- management ----

    [Fact]
    public async Task ManagesAttributesLinksRenamesAndDirectories()
    {
        await using var r = await Remote.OpenAsync(_ct);
        var f = r.P("f");
        r.Put("f", Data(1234, 6));
        var attrs = await r.Sftp.GetAttributesAsync(f, _ct);
        Assert.True(attrs.IsRegularFile);
        Assert.Equal(1234ul, attrs.Size);
        // stat prints the octal mode, the modification seconds and the uid. The client's values
        // are formatted the same way, with the mode masked to its low 12 bits (0xFFF), which drops
        // the file-type bits.
        Assert.Equal(Run("stat", "-c", "%a %Y %u", f),
            $"{Convert.ToString(attrs.Permissions!.Value & 0xFFF, 8)} {attrs.ModifyTime!.Value.ToUnixTimeSeconds()} {attrs.Uid}");
        // Octal 640 is rw-r-----.
        await r.Sftp.SetAttributesAsync(f, SftpFileAttributes.FromPermissions(Convert.ToUInt32("640", 8)), _ct);
        var when = DateTimeOffset.FromUnixTimeSeconds(1_000_000_000);
        await r.Sftp.SetAttributesAsync(f, SftpFileAttributes.FromTimestamps(when.AddHours(1), when), _ct);
        // FromTimestamps takes the access time first, then the modify time. stat shows %Y (modify)
        // at 1,000,000,000 and %X (access) one hour later, at 1,000,003,600.
        Assert.Equal("640 1000000000 1000003600", Run("stat", "-c", "%a %Y %X", f));

        Assert.True(await r.Sftp.ExistsAsync(f, _ct));
        Assert.False(await r.Sftp.ExistsAsync(r.P("none"), _ct));
        // The sixth field of getent passwd is the home directory, which the server reports as the
        // working directory.
        Assert.Equal(Run("getent", "passwd", TestServer.User).Split(':')[5], await r.Sftp.GetWorkingDirectoryAsync(_ct));
        var info = await r.Sftp.GetFileInfoAsync(f, _ct);
        Assert.Equal(("f", f, 1234L, true), (info.Name, info.FullName, info.Length, info.IsFile));

        // The symlink call takes the link path first, then the target. CreateHardLinkAsync below
        // takes the existing file first.
        await r.Sftp.CreateSymbolicLinkAsync(r.P("sym"), f, _ct);
        Assert.Equal(f, new FileInfo(r.P("sym")).LinkTarget);
        Assert.Equal(f, await r.Sftp.ReadSymbolicLinkAsync(r.P("sym"), _ct));
        Assert.True((await r.Sftp.GetLinkAttributesAsync(r.P("sym"), _ct)).IsSymbolicLink);
        // Link attributes describe the link itself, while plain attributes follow it to the
        // regular file.
        Assert.True((await r.Sftp.GetAttributesAsync(r.P("sym"), _ct)).IsRegularFile);
        await r.Sftp.CreateHardLinkAsync(f, r.P("hard"), _ct);
        // The same inode and a link count of 2 show that f and hard are one file.
        Assert.Equal(Run("stat", "-c", "%i 2", f), Run("stat", "-c", "%i %h", r.P("hard")));

        r.Put("x", "x"u8.ToArray());
        r.Put("y", "y"u8.ToArray());
        r.Put("z", "z"u8.ToArray());
        await r.Sftp.RenameAsync(r.P("x"), r.P("x2"), _ct);
        Assert.Equal("x", File.ReadAllText(r.P("x2")));
        Assert.False(File.Exists(r.P("x")));
        // With overwrite false, the rename refuses the existing y and leaves its content as it
        // was.
        await Assert.ThrowsAsync<SftpPathExistsException>(() => r.Sftp.RenameAsync(r.P("x2"), r.P("y"), false, _ct).AsTask());
        Assert.Equal("y", File.ReadAllText(r.P("y")));
        await r.Sftp.RenameAsync(r.P("x2"), r.P("y"), true, _ct);
        Assert.Equal("x", File.ReadAllText(r.P("y")));
        // PosixRenameAsync replaces y without being given an overwrite flag.
        await r.Sftp.PosixRenameAsync(r.P("z"), r.P("y"), _ct);
        Assert.Equal("z", File.ReadAllText(r.P("y")));
        Assert.False(File.Exists(r.P("z")));
        await r.Sftp.DeleteFileAsync(r.P("y"), _ct);
        Assert.False(File.Exists(r.P("y")));

        await r.Sftp.CreateDirectoryAsync(r.P("d"), _ct);
        Assert.True(Directory.Exists(r.P("d")));
        // The server resolves "." and "..", so Dir/./d/../f becomes Dir/f.
        Assert.Equal(f, await r.Sftp.GetRealPathAsync(r.Dir + "/./d/../f", _ct));
        // The mode argument is octal 750, which stat then confirms.
        await r.Sftp.CreateDirectoryAsync(r.P("d750"), Convert.ToUInt32("750", 8), _ct);
        Assert.Equal("750 directory", Run("stat", "-c", "%a %F", r.P("d750")));
        await r.Sftp.DeleteDirectoryAsync(r.P("d750"), _ct);
        Assert.False(Directory.Exists(r.P("d750")));

        // 300 entries take several SSH_FXP_NAME replies (OpenSSH sends at most 100 per reply).
        var many = r.P("many");
        Directory.CreateDirectory(many);
        for (int i = 0; i < 300; i++)
        {
            File.WriteAllBytes($"{many}/n{i:D3}", new byte[i]);
        }

        // The server returns "." and ".." along with the entries, so 302 names are expected.
        var names = Enumerable.Range(0, 300).Select(i => $"n{i:D3}").Append(".").Append("..").Order().ToList();
        Assert.Equal(names, (await r.Sftp.ListDirectoryAsync(many, _ct)).Select(e => e.FileName).Order());
        var enumerated = new List<string>();
        await foreach (var entry in r.Sftp.EnumerateDirectoryAsync(many, _ct))
        {
            enumerated.Add(entry.FileName);
        }

        Assert.Equal(names, enumerated.Order());
        // Filtering to files drops "." and "..". Each file nNNN was written with NNN bytes, so its
        // Length must equal the parsed number, for example 42 for n042.
        var infos = (await r.Sftp.ListDirectoryInfoAsync(many, _ct)).Where(i => i.IsFile).ToList();
        Assert.Equal(300, infos.Count);
        Assert.All(infos, i => Assert.Equal((many + "/" + i.Name, long.Parse(i.Name[1..])), (i.FullName, i.Length)));
        var enumeratedInfos = new List<string>();
        await foreach (var i in r.Sftp.EnumerateDirectoryInfoAsync(many, _ct))
        {
            enumeratedInfos.Add(i.FullName);
        }

        // The enumerated infos include "." and "..", whose FullName is many/. and many/..
        Assert.Equal(names.Select(n => many + "/" + n), enumeratedInfos.Order());

        var vfs = await r.Sftp.GetFilesystemInfoAsync(r.Dir, _ct);
        // stat -f prints the fundamental block size, the total blocks and the maximum name length,
        // which are matched against the statvfs reply.
        Assert.Equal(Run("stat", "-f", "-c", "%S %b %l", r.Dir), $"{vfs.FragmentSize} {vfs.Blocks} {vfs.MaxNameLength}");
    }

    // ---- errors ----

    [Fact]
    public async Task ServerStatusesBecomeTheirExceptions()
    {
        await using var r = await Remote.OpenAsync(_ct);
        var missing = await Assert.ThrowsAsync<SftpFileNotFoundException>(() => r.Sftp.GetAttributesAsync(r.P("none"), _ct).AsTask());
        Assert.Equal((r.P("none"), SftpStatusCode.NoSuchFile), (missing.Path, missing.StatusCode));

        var secret = r.P("secret");
        File.WriteAllText(secret, "root only");
        Run("chmod", "600", secret); // owned by root
        // Reading as the test user is refused with SftpPermissionDeniedException.
        var denied = await Assert.ThrowsAsync<SftpPermissionDeniedException>(() => r.Sftp.ReadAllBytesAsync(secret, _ct).AsTask());
        Assert.Equal((secret, SftpStatusCode.PermissionDenied), (denied.Path, denied.StatusCode));

        // Creating the test directory, which already exists, gives SftpPathExistsException.
        var exists = await Assert.ThrowsAsync<SftpPathExistsException>(() => r.Sftp.CreateDirectoryAsync(r.Dir, _ct).AsTask());
        Assert.Equal(r.Dir, exists.Path);

        Directory.CreateDirectory(r.P("full/sub"));
        // Assert.ThrowsAsync requires the exact type, so the Failure status from removing a
        // non-empty directory must stay a plain SftpException.
        var failed = await Assert.ThrowsAsync<SftpException>(() => r.Sftp.DeleteDirectoryAsync(r.P("full"), _ct).AsTask());
        Assert.Equal((SftpStatusCode.Failure, "Failure"), (failed.StatusCode, failed.ServerMessage));
        Assert.Contains("Failure", failed.Message);
    }

    // ---- helpers ----

    private static byte[] Data(int length, int seed)
    {
        var data = new byte[length];
        // A fixed seed gives the same bytes for the same arguments.
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>Runs a command on this machine (the server's) and returns its trimmed output.</summary>
    private static string Run(string file, params string[] args)
    {
        // Only standard output is captured. ReadToEnd comes before WaitForExit, so a full pipe
        // cannot stall the child process.
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd().Trim();
        // The wait is bounded at ten seconds, and a non-zero exit code fails the test.
        Assert.True(process.WaitForExit(10_000));
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>Collects progress reports as they are made.</summary>
    private sealed class Reports : IProgress<SftpTransferProgress>
    {
        public List<SftpTransferProgress> All { get; } = [];

        public void Report(SftpTransferProgress value)
        {
            // Reports may arrive from other threads, and the lock keeps concurrent Adds apart.
            lock (All)
            {
                All.Add(value);
            }
        }

        /// <summary>The reports grow from past the already present part to the file's size.</summary>
        public void AssertEndsAt(long size, long present)
        {
            Assert.True(All.Count > 1);
            // The first report must lie past the part already present and short of the total. For
            // example, a 200,000-byte resume from 70,000 must start within 70,001..199,999.
            Assert.InRange(All[0].BytesTransferred, present + 1, size - 1);
            // Comparing the counts with their sorted order shows they never decrease.
            Assert.Equal(All.Select(p => p.BytesTransferred).Order(), All.Select(p => p.BytesTransferred));
            // The last report gives the full size both as transferred and as total.
            Assert.Equal((size, size), (All[^1].BytesTransferred, All[^1].TotalBytes));
        }
    }

    /// <summary>An <see cref="SftpClient"/> on an "sftp" subsystem channel, a fresh remote directory and a local one.</summary>
    private sealed class Remote : IAsyncDisposable
    {
        private Remote(TestConnection connection, ISessionChannel channel, SftpClient sftp, string dir, string local)
        {
            (Connection, Channel, Sftp, Dir, Local) = (connection, channel, sftp, dir, local);
        }

        public TestConnection Connection { get; }

        public ISessionChannel Channel { get; }

        public SftpClient Sftp { get; }

        /// <summary>The remote directory, owned by the test user.</summary>
        public string Dir { get; }

        /// <summary>A local directory only root uses.</summary>
        public string Local { get; }

        /// <summary>
        /// Both helpers name paths on this one machine: P for the server's side, L for the local
        /// side.
        /// </summary>
        public string P(string name) => Dir + "/" + name;

        public string L(string name) => Path.Combine(Local, name);

        /// <summary>Writes a remote file as the test user's own.</summary>
        public void Put(string name, byte[] data)
        {
            File.WriteAllBytes(P(name), data);
            // "user:" with a trailing colon also sets the group to the user's login group.
            Run("chown", TestServer.User + ":", P(name));
        }

        /// <summary>Joins the parts as <c>SftpClient.ConnectAsync</c> does (behind <c>SshClient</c>'s licence check).</summary>
        public static async Task<Remote> OpenAsync(CancellationToken ct)
        {
            var connection = await TestServer.OpenAsync();
            // The order matches the client's connect: open a session channel, request the sftp
            // subsystem, then run InitializeAsync for the version handshake before any request.
            var channel = await connection.Channels.OpenSessionChannelAsync(ct);
            Assert.True(await channel.RequestSubsystemAsync("sftp", ct));
            var session = new SftpSession(channel);
            await session.InitializeAsync(ct);
            var dir = Directory.CreateTempSubdirectory("zb-sftp-").FullName;
            // The directory is created by this process and then handed to the test user, so the
            // server, acting as that user, can write in it.
            Run("chown", TestServer.User + ":", dir);
            return new Remote(connection, channel, new SftpClient(session), dir, Directory.CreateTempSubdirectory("zb-local-").FullName);
        }

        public async ValueTask DisposeAsync()
        {
            // The directories are deleted from disk first, then the client and the connection are
            // closed.
            Directory.Delete(Dir, true);
            Directory.Delete(Local, true);
            await Sftp.DisposeAsync();
            await Connection.DisposeAsync();
        }
    }
}
