/*
 * One test for each job of the Core's parts, then the rules and error paths they rest on.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GalleLio.Core.Tests;

/// <summary>
/// Unit tests for the Core's parts. xUnit builds a new instance for each test, so each test has its
/// own 30-second token. File tests create their own Scratch folder and loopback Wires.
/// </summary>
public sealed class CoreJobTests
{
    /// <summary>
    /// Bounds every read and wait in a test, so a stalled exchange fails within 30 seconds.
    /// </summary>
    readonly CancellationToken limit = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task Wire_frames_json_screen_and_audio_and_refuses_bad_lengths()
    {
        var (left, right) = await Loopback.WiresAsync(limit);
        // A JSON packet; Code is set through the initializer.
        await left.SendAsync(new Packet("status", "oi") { Code = 3 });
        await left.SendScreenAsync([1, 2, 3]);
        await left.SendAudioAsync([4, 5]);
        // The receiver gets packets in send order. The binary sends come back with the kinds
        // "screen" and "audio".
        var json = await right.ReadAsync(limit);
        Assert.Equal(("status", "oi", 3), (json.Kind, json.Text, json.Code));
        var screen = await right.ReadAsync(limit);
        Assert.Equal("screen", screen.Kind); Assert.Equal([1, 2, 3], screen.Data);
        var audio = await right.ReadAsync(limit);
        Assert.Equal("audio", audio.Kind); Assert.Equal([4, 5], audio.Data);
        // An empty screen payload is refused when sending.
        await Assert.ThrowsAsync<InvalidDataException>(() => left.SendScreenAsync([]));
        // 64 × 1024 + 1 = 65,537 bytes is one byte over the audio limit, so the send is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => left.SendAudioAsync(new byte[64 * 1024 + 1]));
    }

    /// <summary>
    /// Writes the 4-byte big-endian length word that starts a frame; for example, 10 becomes 00 00
    /// 00 0A.
    /// </summary>
    static byte[] Prefix(int length) { var prefix = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(prefix, length); return prefix; }

    [Theory]
    [InlineData(0)]
    [InlineData(-5)]
    [InlineData(Wire.MaxPacket + 1)]
    [InlineData(Wire.AudioFlag | (64 * 1024 + 1))]
    [InlineData(Wire.BinaryFlag | Wire.AudioFlag | 10)]
    public async Task Wire_refuses_lengths_outside_the_limits(int length)
    {
        // Sixteen body bytes follow the prefix, so the small lengths are not cut short and the
        // refusal comes from the length word.
        using var wire = new Wire(new MemoryStream([.. Prefix(length), .. new byte[16]]));
        await Assert.ThrowsAsync<InvalidDataException>(() => wire.ReadAsync());
    }

    [Fact]
    public async Task Wire_refuses_a_json_packet_without_kind()
    {
        // A Kind that is only whitespace counts as missing.
        var body = Encoding.UTF8.GetBytes("{\"Kind\":\" \"}");
        using var wire = new Wire(new MemoryStream([.. Prefix(body.Length), .. body]));
        await Assert.ThrowsAsync<InvalidDataException>(() => wire.ReadAsync());
    }

    /// <summary>Screen stand-in: "JPEG" is the raw crop, enough to tell which tiles travel lossy.</summary>
    sealed class FixedScreen : IScreenSource
    {
        /// <summary>
        /// The encoder gets frames straight from the tests through Encode, so capture is never
        /// called.
        /// </summary>
        public ScreenFrame CaptureFrame(byte[] reuse) => throw new NotSupportedException();
        /// <summary>
        /// Returns the crop unchanged, so the test can inspect the pixels that a "JPEG" rect
        /// carries.
        /// </summary>
        public byte[] EncodeJpeg(byte[] bgra, int width, int height, int quality) => bgra;
    }

    /// <summary>
    /// Builds a 130 × 70 frame; the other arguments stay the same for every frame.
    /// </summary>
    static ScreenFrame Frame(byte[] pixels) => new(pixels, 130, 70, 1300, 700, "m1", ScreenCursor.Arrow, 70);

    [Fact]
    public void ScreenEncoder_sends_full_frame_then_changed_tiles_losslessly_then_refines()
    {
        var encoder = new ScreenEncoder(new FixedScreen());
        var pixels = new byte[130 * 70 * 4];
        var first = ScreenUpdate.Parse(encoder.Encode(Frame(pixels), 0, out _)!);
        Assert.True(first.Reset);
        Assert.All(first.Rects, rect => Assert.Equal(ScreenCodec.Jpeg, rect.Codec));
        // The reset update covers all 130 × 70 = 9,100 pixels, each in a JPEG rect.
        Assert.Equal(130 * 70, first.Rects.Sum(rect => rect.Width * rect.Height));

        var next = (byte[])pixels.Clone();
        // The offset (66 × 130 + 129) × 4 = 34,836 is the first byte of pixel x 129, y 66. That
        // pixel sits in the edge tile, which is 2 by 6 because 130 − 128 = 2 and 70 − 64 = 6.
        next[(66 * 130 + 129) * 4] = 200; // last tile: x 128, y 64, 2 by 6 pixels
        var second = ScreenUpdate.Parse(encoder.Encode(Frame(next), 50, out var reuse)!);
        // The out parameter gives back the previous frame's buffer so the caller can reuse it.
        Assert.Same(pixels, reuse);
        var rect = Assert.Single(second.Rects);
        Assert.Equal((ScreenCodec.LosslessBgra, 128, 64, 2, 6), (rect.Codec, rect.X, rect.Y, rect.Width, rect.Height));
        var decoded = LosslessTiles.Decode(rect.Data.Span, 2, 6);
        // Within the 2-wide tile the pixel is at x 129 − 128 = 1, y 66 − 64 = 2, so its first byte
        // is at (2 × 2 + 1) × 4 = 20.
        Assert.Equal(200, decoded[(2 * 2 + 1) * 4]);
        Assert.True(encoder.HasPendingRefinement);

        // At time 100 no update is due yet; at time 300 the refinement comes out, entirely
        // lossless.
        Assert.Null(encoder.Encode(Frame(next), 100, out _));
        var refined = ScreenUpdate.Parse(encoder.Encode(Frame(next), 300, out _)!);
        Assert.All(refined.Rects, r => Assert.Equal(ScreenCodec.LosslessBgra, r.Codec));
        Assert.False(encoder.HasPendingRefinement);
        // After Invalidate, the next encode is a reset again, even though the frame is unchanged.
        encoder.Invalidate();
        Assert.True(ScreenUpdate.Parse(encoder.Encode(Frame(next), 400, out _)!).Reset);
    }

    [Fact]
    public void ScreenUpdate_parse_refuses_blocks_outside_the_frame_and_trailing_bytes()
    {
        // The block starts at x 90 and is 20 wide, so it ends at 110, past the 100-pixel frame.
        var update = new ScreenUpdate(false, 1, 100, 100, 100, 100, 0, "m", [new ScreenRect(ScreenCodec.Jpeg, 90, 0, 20, 10, new byte[3])]);
        Assert.Throws<InvalidDataException>(() => ScreenUpdate.Parse(update.Serialize()));
        var good = (update with { Rects = [new ScreenRect(ScreenCodec.Jpeg, 0, 0, 10, 10, new byte[3])] }).Serialize();
        // A valid update followed by one extra byte is refused.
        Assert.Throws<InvalidDataException>(() => ScreenUpdate.Parse([.. good, 0]));
        // A tile encoded as 2 by 2 is refused when decoded as 2 by 1.
        Assert.Throws<InvalidDataException>(() => LosslessTiles.Decode(LosslessTiles.Encode(new byte[16], 8, 0, 0, 2, 2), 2, 1));
    }

    /// <summary>
    /// Runs send on one end and feeds each packet on the other end to a FileReceiver until two
    /// file_end packets arrive. It then reads the two replies, requires both to have the same kind,
    /// and returns the first.
    /// </summary>
    async Task<(Packet Reply, string? Saved, List<Packet> Rows)> ReceiveFileAsync(Scratch scratch, Func<Wire, Task> send)
    {
        var (sender, receiver) = await Loopback.WiresAsync(limit);
        string? saved = null;
        var rows = new List<Packet>();
        // saved stays null unless the receiver hands over a stored path.
        var files = new FileReceiver(new FileStore(Path.Combine(scratch.Root, "in")), receiver, limit, rows.Add, path => { saved = path; return Task.CompletedTask; });
        var sending = send(sender);
        // Each test sends two files, so the loop stops after the second file_end.
        for (int ends = 0; ends < 2;)
        {
            var packet = await receiver.ReadAsync(limit);
            await files.HandleAsync(packet);
            if (packet.Kind == "file_end") ends++;
        }
        await sending;
        var first = await sender.ReadAsync(limit);
        Assert.Equal(first.Kind, (await sender.ReadAsync(limit)).Kind);
        return (first, saved, rows);
    }

    [Fact]
    public async Task FileStore_sends_a_file_that_FileReceiver_stores_and_confirms()
    {
        using var scratch = new Scratch();
        // A 150,000-byte file whose name contains an accented character.
        var source = scratch.File("relatório.txt", new string('x', 150_000));
        var progress = new List<Packet>();
        var (reply, saved, rows) = await ReceiveFileAsync(scratch, async wire =>
        {
            await FileStore.SendFileAsync(wire, source, limit, progress.Add, "file", "t1");
            // The second send, under "t0", passes no progress callback.
            await FileStore.SendFileAsync(wire, source, limit, null, "file", "t0");
        });
        Assert.Equal(("file_done", "t1", 150_000L), (reply.Kind, reply.Text, reply.Size));
        // The stored name ends with "-" plus the original name, so the store adds a prefix in
        // front of it.
        Assert.EndsWith("-relatório.txt", saved);
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(saved!));
        Assert.Equal(150_000, progress[^1].X);
        var row = rows.Last(row => row.Id == "t1");
        // The last row for t1 reads "Concluído", with Size and X both at 150,000.
        Assert.Equal(("Concluído", 150_000L, 150_000.0), (row.Text, row.Size, row.X));
    }

    [Fact]
    public async Task FileReceiver_reports_a_wrong_digest_and_keeps_nothing()
    {
        using var scratch = new Scratch();
        var source = scratch.File("a.txt", "abc");
        var (reply, saved, rows) = await ReceiveFileAsync(scratch, async wire =>
        {
            // Each pass sends "abd" but a digest of "abc", so the check fails. The pass runs twice
            // because the helper waits for two ends.
            for (int i = 0; i < 2; i++)
            {
                await wire.SendAsync(new Packet("file_begin", null, null, "a.txt", 3, null, 0, 0, 0, false, "t2"));
                await wire.SendAsync(new Packet("file_chunk", null, "abd"u8.ToArray(), null, 0, null, 0, 0, 0, false, "t2"));
                await wire.SendAsync(new Packet("file_end", null, null, null, 0, Convert.ToHexString(SHA256.HashData("abc"u8)), 0, 0, 0, false, "t2"));
            }
        });
        // On a file_error reply, Name carries the message.
        Assert.Equal(("file_error", "Integridade do arquivo não confere."), (reply.Kind, reply.Name));
        Assert.Equal("Falhou", rows[^1].Text);
        Assert.Null(saved);
        // Neither the callback nor the "in" folder sees a file.
        Assert.Empty(Directory.GetFiles(Path.Combine(scratch.Root, "in")));
    }

    [Fact]
    public async Task FileReceiver_answers_a_cancelled_transfer_with_file_cancel()
    {
        using var scratch = new Scratch();
        var (sender, receiver) = await Loopback.WiresAsync(limit);
        var files = new FileReceiver(new FileStore(scratch.Root), receiver, limit, _ => { }, _ => Task.CompletedTask);
        // The cancel is registered before the file begins, so the receiver answers file_begin for
        // "t3" with file_cancel.
        files.Cancel("t3");
        await files.HandleAsync(new Packet("file_begin", null, null, "a.txt", 3, null, 0, 0, 0, false, "t3"));
        var cancel = await sender.ReadAsync(limit);
        Assert.Equal(("file_cancel", "t3"), (cancel.Kind, cancel.Text));
        // A chunk with no file in progress is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => files.HandleAsync(new Packet("file_chunk")));
    }

    [Fact]
    public async Task FileReceiver_refuses_a_second_file_and_finishes_the_first()
    {
        using var scratch = new Scratch();
        var (sender, receiver) = await Loopback.WiresAsync(limit);
        string? saved = null;
        var files = new FileReceiver(new FileStore(scratch.Root), receiver, limit, _ => { }, path => { saved = path; return Task.CompletedTask; });
        await files.HandleAsync(new Packet("file_begin", null, null, "a.txt", 3, null, 0, 0, 0, false, "t4"));
        // A second file_begin while "t4" is open is answered with file_error for "t5"; "t4"
        // carries on.
        await files.HandleAsync(new Packet("file_begin", null, null, "b.txt", 3, null, 0, 0, 0, false, "t5"));
        var busy = await sender.ReadAsync(limit);
        Assert.Equal(("file_error", "t5"), (busy.Kind, busy.Text));
        await files.HandleAsync(new Packet("file_chunk", null, "abc"u8.ToArray(), null, 0, null, 0, 0, 0, false, "t4"));
        await files.HandleAsync(new Packet("file_end", null, null, null, 0, Convert.ToHexString(SHA256.HashData("abc"u8)), 0, 0, 0, false, "t4"));
        var done = await sender.ReadAsync(limit);
        Assert.Equal(("file_done", "t4"), (done.Kind, done.Text));
        Assert.Equal("abc", File.ReadAllText(saved!));
    }

    [Fact]
    public async Task SessionFileBridge_moves_a_selection_and_refuses_folders()
    {
        using var scratch = new Scratch();
        var (sender, receiver) = await Loopback.WiresAsync(limit);
        // The sources sit in different folders.
        string[] sources = [scratch.File("a/um.txt", "1"), scratch.File("b/dois.txt", "22")];
        var receiving = SessionFileBridge.ReceiveAsync(receiver, Path.Combine(scratch.Root, "out"), limit);
        await SessionFileBridge.SendAsync(sender, sources, limit);
        var received = await receiving;
        // The selection arrives as bare file names, in the order sent.
        Assert.Equal(["um.txt", "dois.txt"], received.Select(Path.GetFileName));
        Assert.Equal("22", File.ReadAllText(received[1]));
        // A folder in the selection is refused.
        await Assert.ThrowsAsync<IOException>(() => SessionFileBridge.SendAsync(sender, [scratch.Folder("pasta")], limit));
        // "um.txt" and "UM.txt" differ only in case, and that pair is refused.
        await Assert.ThrowsAsync<IOException>(() => SessionFileBridge.SendAsync(sender, [sources[0], scratch.File("c/UM.txt", "x")], limit));
    }

    [Fact]
    public async Task SessionFileBridge_removes_a_selection_with_a_wrong_trailer()
    {
        using var scratch = new Scratch();
        var (sender, receiver) = await Loopback.WiresAsync(limit);
        var root = Path.Combine(scratch.Root, "out");
        var receiving = SessionFileBridge.ReceiveAsync(receiver, root, limit);
        // Sends a header with Code 1 and one file, then the unexpected "assist_other" packet in
        // place of a trailer.
        await sender.SendAsync(new Packet("assist_files") { Code = 1 });
        await FileStore.SendFileAsync(sender, scratch.File("a.txt", "a"), limit, null, "assist_file");
        await sender.SendAsync(new Packet("assist_other"));
        await Assert.ThrowsAsync<InvalidDataException>(() => receiving);
        // The failed receive leaves no folder under the output root.
        Assert.Empty(Directory.GetDirectories(root));
    }

    [Fact]
    public void FolderPackage_and_FileDelivery_deliver_folders_and_files_without_overwriting()
    {
        using var scratch = new Scratch();
        scratch.File("Docs/sub/a.txt", "a");
        scratch.Folder("Docs/vazia");
        // The package is written into the work folder under a name ending in "Docs.mgpasta.zip".
        var package = FolderPackage.Pack(Path.Combine(scratch.Root, "Docs"), Path.Combine(scratch.Root, "work"));
        Assert.EndsWith("Docs.mgpasta.zip", package);
        var file = scratch.File("nota.txt", "n");
        var target = scratch.Folder("destino");
        var first = FileDelivery.Save([package, file], target);
        // Saving the same pair again gets " (1)" names rather than overwriting the first copies.
        var second = FileDelivery.Save([package, file], target);
        Assert.Equal("a", File.ReadAllText(Path.Combine(first[0], "sub", "a.txt")));
        // Unpacking restores the nested file and the empty folder.
        Assert.True(Directory.Exists(Path.Combine(first[0], "vazia")));
        Assert.Equal([Path.Combine(target, "Docs (1)"), Path.Combine(target, "nota (1).txt")], second);
        // No ".partial" file is left in the target after either save.
        Assert.Empty(Directory.GetFiles(target, "*.partial"));
    }

    [Theory]
    [InlineData("a/b")]
    [InlineData("COM1.log")]
    public void FileStore_refuses_names_outside_one_folder_entry(string name) =>
        Assert.Throws<InvalidDataException>(() => FileStore.ValidateName(name));

    [Fact]
    public void FileStore_refuses_chunks_beyond_the_announced_size()
    {
        using var scratch = new Scratch();
        using var store = new FileStore(scratch.Root);
        store.Begin("a.txt", 2);
        // Begin announces 2 bytes, so a 3-byte chunk is refused. End is refused as well.
        Assert.Throws<InvalidDataException>(() => store.Chunk([1, 2, 3]));
        Assert.Throws<InvalidDataException>(() => store.End(new string('0', 64)));
    }

    [Fact]
    public void RoomStore_keeps_rooms_sorted_remembers_fingerprints_and_imports_whole_backups()
    {
        using var scratch = new Scratch();
        var store = new RoomStore(Path.Combine(scratch.Root, "salas.json"));
        store.Add("Sala 10");
        var room = store.Add("Sala 2").Single(r => r.Name == "Sala 2");
        // "Sala 2" sorts before "Sala 10", so the ordering compares numbers rather than
        // characters.
        Assert.Equal(["Sala 2", "Sala 10"], store.Load().Select(r => r.Name));
        // The id is given with a dash and spaces; the same id as bare digits matches it below.
        store.AddComputer(room.Id, "123-456 789 012", "Caixa");
        var fingerprint = new string('A', 64);
        store.RememberFingerprint(room.Id, "123456789012", fingerprint);
        // Once a fingerprint is remembered for a computer, a different one is refused.
        Assert.Throws<InvalidDataException>(() => store.RememberFingerprint(room.Id, "123456789012", new string('B', 64)));
        // A computer already in the room cannot be added again.
        Assert.Throws<InvalidDataException>(() => store.AddComputer(room.Id, "123456789012", "Outro"));
        var backup = Path.Combine(scratch.Root, "backup.json");
        store.ExportTo(backup);
        File.WriteAllText(Path.Combine(scratch.Root, "ruim.json"), "[{\"Id\":\"x\",\"Name\":\"A\",\"Computers\":[{\"DeviceId\":\"123 456 789 012\",\"Name\":\"B\"}]}]");
        // The hand-written file "ruim.json" is refused as a whole.
        Assert.Throws<InvalidDataException>(() => store.ImportFrom(Path.Combine(scratch.Root, "ruim.json")));
        // Importing the exported backup brings the remembered fingerprint back.
        Assert.Equal(fingerprint, store.ImportFrom(backup).Single(r => r.Id == room.Id).Computers![0].Fingerprint);
        // Saving a connection for this computer with another fingerprint is refused.
        Assert.Throws<InvalidDataException>(() => store.SaveConnected(room.Id, "", "123456789012", "Caixa", new string('C', 64)));
    }

    /// <summary>
    /// XOR with 0x5A undoes itself, so Flip serves as both protect and unprotect.
    /// </summary>
    static byte[] Flip(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();

    [Fact]
    public void DeviceIdentity_is_created_once_and_signs_proofs_its_certificate_verifies()
    {
        using var scratch = new Scratch();
        var path = Path.Combine(scratch.Root, "id", "identidade.json");
        using var first = DeviceIdentity.LoadOrCreate(path, Flip, Flip);
        // The second load reads the file the first one wrote, so both identities share one Id.
        using var again = DeviceIdentity.LoadOrCreate(path, Flip, Flip);
        Assert.Equal(first.Id, again.Id);
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3} [0-9]{3}$", first.DisplayId);
        var message = DeviceIdentity.ProofMessage(first.Id, "s", "t", "1");
        using var key = again.Certificate.GetRSAPublicKey()!;
        // Sign returns a base64 RSA-PSS signature over SHA-256 that the certificate's public key
        // verifies.
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(first.Sign(message)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        // An id of 11 digits is refused.
        Assert.Throws<InvalidDataException>(() => DeviceIdentity.NormalizeId("12345678901"));
        // Loading fails when the unprotect step does not undo the protect step.
        Assert.ThrowsAny<Exception>(() => DeviceIdentity.LoadOrCreate(path, Flip, data => data));
    }

    [Fact]
    public void SavedConnectionPasswords_keeps_passwords_only_through_the_protection()
    {
        using var scratch = new Scratch();
        var path = Path.Combine(scratch.Root, "senhas.json");
        var saved = new SavedConnectionPasswords(path, Flip, Flip);
        saved.Save("123 456 789 012", "segredo-forte", new string('a', 64));
        // The password does not appear as plain text in the saved file.
        Assert.DoesNotContain("segredo-forte", File.ReadAllText(path));
        // The password is looked up by the same id written as bare digits.
        Assert.Equal(new SavedConnectionPassword("segredo-forte", new string('a', 64)), saved.Get("123456789012"));
        // The short fingerprint "curto" is refused.
        Assert.Throws<InvalidDataException>(() => saved.Save("123456789012", "segredo-forte", "curto"));
        // A dashed form of the id removes the same entry.
        saved.Remove("123-456-789-012");
        Assert.Null(saved.Get("123456789012"));
    }

    [Fact]
    public void UnattendedPassword_proof_verifies_only_for_its_password_nonce_and_device()
    {
        var credential = UnattendedPassword.Create("Cavalo-Bateria-9");
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var fingerprint = new string('F', 64);
        var proof = UnattendedPassword.Proof("Cavalo-Bateria-9", credential.Salt, credential.Iterations, nonce, fingerprint);
        Assert.True(UnattendedPassword.Verify(credential, nonce, fingerprint, proof));
        // The proof fails for another device fingerprint, for another password, and for a changed
        // iteration count.
        Assert.False(UnattendedPassword.Verify(credential, nonce, new string('E', 64), proof));
        Assert.False(UnattendedPassword.Verify(credential, nonce, fingerprint, UnattendedPassword.Proof("Cavalo-Bateria-8", credential.Salt, credential.Iterations, nonce, fingerprint)));
        Assert.False(UnattendedPassword.Verify(credential with { Iterations = 1000 }, nonce, fingerprint, proof));
        // Proof refuses an iteration count of 1000.
        Assert.Throws<InvalidDataException>(() => UnattendedPassword.Proof("x", credential.Salt, 1000, nonce, fingerprint));
    }

    [Theory]
    [InlineData("senha123")]
    [InlineData("aaaabbbb")]
    [InlineData("abcdefgh")]
    [InlineData("34567890")]
    [InlineData("curta")]
    public void UnattendedPassword_refuses_short_or_common_passwords(string password) =>
        Assert.Throws<InvalidDataException>(() => UnattendedPassword.Create(password));

    [Fact]
    public void PasswordAttemptGate_allows_five_attempts_a_minute()
    {
        // Attempts at seconds 0, 10, 20, 30 and 40 pass. At 50 the sixth attempt is refused. At
        // 60, a full minute after the first, an attempt passes again.
        var gate = new PasswordAttemptGate();
        var start = DateTimeOffset.UnixEpoch;
        for (int i = 0; i < 5; i++) Assert.True(gate.Allow(start.AddSeconds(i * 10)));
        Assert.False(gate.Allow(start.AddSeconds(50)));
        Assert.True(gate.Allow(start.AddSeconds(60)));
    }

    [Fact]
    public void MonitorCoordinates_map_into_the_desktop_and_DesktopSurface_refuses_old_bindings()
    {
        var monitor = new DesktopMonitor("m2", "Tela 2", 1920, 0, 1920, 1080, false);
        // The centre of the right-hand monitor, pixel (2880, 540) in a 3840 × 1080 desktop, is
        // expected as (49164, 32798).
        Assert.Equal((49164, 32798), MonitorCoordinates.Map(monitor, 0, 0, 3840, 1080, 0.5, 0.5));
        // A fraction outside 0 to 1 is refused.
        Assert.Throws<InvalidDataException>(() => MonitorCoordinates.Map(monitor, 0, 0, 3840, 1080, 1.5, 0));
        var surface = new DesktopSurface();
        surface.Enter("Default");
        var bound = surface.Bind("m2");
        Assert.True(surface.Accept(bound, "m2"));
        // Entering the desktop already entered returns false. Entering a different one returns
        // true and voids earlier bindings.
        Assert.False(surface.Enter("Default"));
        Assert.True(surface.Enter("Winlogon"));
        Assert.False(surface.Accept(bound, "m2"));
    }

    [Fact]
    public async Task OrderedInputSender_keeps_batches_in_order_after_a_failure()
    {
        var sent = new List<string>();
        var sender = new OrderedInputSender(async packet =>
        {
            // Code sets a delay in milliseconds, so "a" waits 30 ms before "falha" fails.
            await Task.Delay(packet.Code);
            if (packet.Kind == "falha") throw new IOException();
            lock (sent) sent.Add(packet.Kind);
        });
        var first = sender.Enqueue(new Packet("a") { Code = 30 }, new Packet("falha"));
        var second = sender.Enqueue(new Packet("b"), new Packet("c"));
        await Assert.ThrowsAsync<IOException>(() => first.WaitAsync(limit));
        await second.WaitAsync(limit);
        // The failure faults only the first batch; the second still runs afterwards, in order.
        Assert.Equal(["a", "b", "c"], sent);
    }

    [Fact]
    public async Task OutgoingTransfers_runs_one_operation_and_cancels_it()
    {
        var transfers = new OutgoingTransfers(limit);
        var started = new TaskCompletionSource();
        var running = transfers.RunAsync(async token => { started.SetResult(); await Task.Delay(Timeout.Infinite, token); });
        await started.Task.WaitAsync(limit);
        Assert.True(transfers.IsBusy);
        // While one operation runs, a second RunAsync is refused with an IOException.
        await Assert.ThrowsAsync<IOException>(() => transfers.RunAsync(_ => Task.CompletedTask));
        // Cancel ends the running operation through its token, and IsBusy then reads false.
        transfers.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        Assert.False(transfers.IsBusy);
    }

    [Fact]
    public void PaidFeatures_allow_the_logo_only_on_a_valid_paid_plan()
    {
        var now = DateTimeOffset.UnixEpoch.AddDays(100);
        // now is 100 days after the Unix epoch.
        AccountProfile Profile(string plan, DateTimeOffset? expires, bool blocked = false) => new("1", "N", "e", "p", plan, expires, blocked, false, 1, now);
        Assert.True(PaidFeatures.CanCustomizeLogo(Profile("lifetime", null), now));
        Assert.True(PaidFeatures.CanCustomizeLogo(Profile("annual", now.AddDays(1)), now));
        // An annual plan expiring exactly at now no longer counts. The check is case-sensitive, so
        // "Lifetime" is refused, and blocked or free accounts are refused too.
        Assert.False(PaidFeatures.CanCustomizeLogo(Profile("annual", now), now));
        Assert.False(PaidFeatures.CanCustomizeLogo(Profile("Lifetime", null), now));
        Assert.False(PaidFeatures.CanCustomizeLogo(Profile("lifetime", null, blocked: true), now));
        Assert.False(PaidFeatures.CanCustomizeLogo(Profile("free", null), now));
    }

    [Fact]
    public void Security_checks_secrets_fingerprints_and_local_addresses()
    {
        var secret = Security.NewSecret();
        // Secrets compare without regard to case. Changing the 40th character is enough for a
        // refusal.
        Assert.True(Security.CheckSecret(secret.ToLowerInvariant(), secret));
        Assert.False(Security.CheckSecret(secret[..39] + "G", secret));
        using var certificate = Security.NewCertificate();
        var fingerprint = Security.Fingerprint(certificate);
        // Fingerprints also compare without regard to case; a different fingerprint is refused.
        Assert.True(Security.MatchFingerprint(certificate, fingerprint.ToLowerInvariant()));
        Assert.False(Security.MatchFingerprint(certificate, new string('0', 64)));
        Assert.True(Security.IsLocalAddress(IPAddress.Parse("::ffff:192.168.1.4")));
        Assert.False(Security.IsLocalAddress(IPAddress.Parse("172.32.0.1")));
    }
}
