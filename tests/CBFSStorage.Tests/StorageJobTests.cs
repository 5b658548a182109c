/*
 * Runs the SolFSStorage container wrapper end to end: each test builds a container in its own
 * temporary folder, or in memory through MemoryDisk, writes through SolFSStream, usually closes
 * and reopens it, and reads back what was kept. The helpers Storage, Write, Read and Find wrap the
 * repeated open, stream and search steps. RawContains scans a closed container's raw bytes to show
 * that text was hidden or compressed. xUnit creates a new instance for every test, so each test
 * gets a fresh folder that Dispose removes with everything in it. Failures are checked through
 * ESolFSError.ErrorCode or through the .NET exception types the wrapper throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CBFS_Storage;
using Xunit;

// One test per job of the storage wrapper, run through SolFSStorage and SolFSStream against the
// native stand-in (stubs/cbfsstorage).
public class StorageJobTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests from sharing container files, even when they run in
    /// parallel or repeatedly. The "N" format leaves out the hyphens.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "cbfs-tests-" + Guid.NewGuid().ToString("N"));

    public StorageJobTests() { Directory.CreateDirectory(dir); }

    /// <summary>
    /// The recursive delete removes every container a test made, whatever its name, along with the
    /// folder.
    /// </summary>
    public void Dispose() { Directory.Delete(dir, true); }

    string PathOf(string name) => Path.Combine(dir, name);

    /// <summary>
    /// Settings that must be in place before Open (encryption, password, compression, Logo,
    /// handlers) go in through setup. Open then applies them with the given mode. The default
    /// somOpenAlways also creates a container that doesn't exist yet, as the tests that start from
    /// a new name show.
    /// </summary>
    SolFSStorage Storage(string name, StorageOpenMode mode = StorageOpenMode.somOpenAlways, Action<SolFSStorage> setup = null)
    {
        SolFSStorage storage = new SolFSStorage { FileName = PathOf(name), PathSeparator = '/' };
        setup?.Invoke(storage);
        storage.Open(mode);
        return storage;
    }

    /// <summary>
    /// FileMode.Create replaces any earlier content. The stream is disposed when the method
    /// returns, before the caller reads, closes or reopens.
    /// </summary>
    static void Write(SolFSStorage storage, string name, string text)
    {
        using SolFSStream stream = new SolFSStream(storage, name, FileMode.Create);
        byte[] data = Encoding.UTF8.GetBytes(text);
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Sizes the buffer from Length and fills it with one ReadExactly. Only a null password selects
    /// the plain overload; an empty string still goes to the password overload. That overload takes
    /// the share mode ahead of the password, which is why FileShare.Read is passed.
    /// </summary>
    static string Read(SolFSStorage storage, string name, string password = null)
    {
        using SolFSStream stream = password == null ? new SolFSStream(storage, name, FileMode.Open, FileAccess.Read)
            : new SolFSStream(storage, name, FileMode.Open, FileAccess.Read, FileShare.Read, password);
        byte[] data = new byte[stream.Length];
        stream.ReadExactly(data, 0, data.Length);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Collects the bare FileName of each match and sorts the names ordinally, so assertions don't
    /// depend on the order the storage returns entries in. FindClose is called only when
    /// FindFirstEx found something. The flags default to 0x6F, and callers OR extra flags onto that
    /// value.
    /// </summary>
    static List<string> Find(SolFSStorage storage, string mask, uint attributes, uint flags = 0x6F)
    {
        List<string> names = new List<string>();
        StorageSearch search = new StorageSearch();
        if (storage.FindFirstEx(mask, attributes, search, flags))
        {
            do names.Add(search.FileName); while (storage.FindNext(search));
            storage.FindClose(search);
        }
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>
    /// Looks for the UTF-8 bytes of the text anywhere in the container file. The tests call it
    /// after Close to show that encrypted or compressed content doesn't appear in plain form.
    /// </summary>
    bool RawContains(string name, string text)
    {
        byte[] raw = File.ReadAllBytes(PathOf(name)), needle = Encoding.UTF8.GetBytes(text);
        return raw.AsSpan().IndexOf(needle) >= 0;
    }

    [Fact]
    public void ContainerFileKeepsItsTreeAcrossCloseAndOpen()
    {
        // Logo is set through setup, before Open creates the container with somCreateNew. The
        // reopened instance below reports it back.
        using (SolFSStorage storage = Storage("c.st", StorageOpenMode.somCreateNew, s => s.Logo = "logo text"))
        {
            storage.CreateDirectory("/docs");
            Write(storage, "/docs/a.txt", "kept");
            storage.FlushBuffers();
            // Reopen closes and opens the same container in place. b.txt is written after it, and
            // both files are read later from a separate instance.
            storage.Reopen();
            Write(storage, "/docs/b.txt", "after reopen");
            storage.Close();
        }
        // IsSolFSStorage works on an instance that was never opened, given a path. It answers true
        // for the container and false for an ordinary text file.
        SolFSStorage probe = new SolFSStorage();
        Assert.True(probe.IsSolFSStorage(PathOf("c.st")));
        File.WriteAllText(PathOf("plain.txt"), "not a container");
        Assert.False(probe.IsSolFSStorage(PathOf("plain.txt")));

        using (SolFSStorage again = Storage("c.st", StorageOpenMode.somOpenExisting))
        {
            Assert.Equal("kept", Read(again, "/docs/a.txt"));
            Assert.Equal("after reopen", Read(again, "/docs/b.txt"));
            Assert.Equal("logo text", again.Logo);
        }
        using SolFSStorage strict = new SolFSStorage { FileName = PathOf("c.st"), PathSeparator = '\\', CaseSensitive = true, ReadOnly = true };
        strict.Open(StorageOpenMode.somOpenExisting);
        Assert.True(strict.ReadOnly);
        Assert.True(strict.FileExists("\\docs\\a.txt"));
        // The default instances match names without regard to case (see
        // NamesAreMovedRenamedAndDeleted). With CaseSensitive set, the upper-case path misses.
        Assert.False(strict.FileExists("\\DOCS\\A.TXT"));
        Assert.Equal(SolFSErrorCode.errStorageReadOnly, Assert.Throws<ESolFSError>(() => strict.CreateDirectory("\\new")).ErrorCode);
    }

    // A container kept in memory through the OnFile* handlers; handle 0 is a legal handle.
    class MemoryDisk
    {
        /// <summary>
        /// Holds the saved bytes of each container by name. Open streams only reach this dictionary
        /// when they are flushed or closed.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Maps each open handle to its container name and a working MemoryStream.
        /// </summary>
        readonly Dictionary<uint, (string Name, MemoryStream Data)> open = new Dictionary<uint, (string, MemoryStream)>();
        /// <summary>
        /// Handles count up from 0 and are never reused, so a container closed and opened again
        /// gets a new handle.
        /// </summary>
        uint next;

        /// <summary>
        /// The creating constructor takes the same settings as the file-name constructor in
        /// StorageMadeByFileNameKeepsItsNameAndReopens, but it goes through OnCreate, so nothing is
        /// written to disk.
        /// </summary>
        public SolFSStorage Create(string name) => new SolFSStorage(name, true, 4096, false, false, '/', "", OnCreate, OnOpen, OnClose,
            OnFlush, OnGetSize, OnSetSize, OnRead, OnWrite, null);

        /// <summary>
        /// The constructor for an existing container goes through OnOpen, which fails for a name
        /// that Files doesn't hold.
        /// </summary>
        public SolFSStorage Open(string name) => new SolFSStorage(name, false, false, false, '/', OnCreate, OnOpen, OnClose,
            OnFlush, OnGetSize, OnSetSize, OnRead, OnWrite, null);

        /// <summary>
        /// Starts an empty stream whatever overwrite says. Any earlier bytes under that name stay
        /// in Files until the first flush replaces them.
        /// </summary>
        void OnCreate(SolFSStorage sender, string name, ref uint handle, bool overwrite, ref int result)
        {
            handle = next++;
            open[handle] = (name, new MemoryStream());
        }

        /// <summary>
        /// A name missing from Files sets result to -1 and leaves handle unset. Otherwise the saved
        /// bytes are copied into a new stream, so edits stay apart from Files until they are
        /// flushed.
        /// </summary>
        void OnOpen(SolFSStorage sender, string name, ref uint handle, ref bool readOnly, ref int result)
        {
            if (!Files.TryGetValue(name, out byte[] data)) { result = -1; return; }
            handle = next++;
            open[handle] = (name, new MemoryStream());
            // The copy leaves Position at the end. That doesn't matter, because OnRead and OnWrite
            // set Position before each use.
            open[handle].Data.Write(data);
        }

        /// <summary>
        /// Flushes before dropping the handle so the last bytes reach Files. After this, the
        /// Dictionary indexer would throw KeyNotFoundException for that handle.
        /// </summary>
        void OnClose(SolFSStorage sender, ref uint handle, ref int result) { OnFlush(sender, handle, ref result); open.Remove(handle); }
        /// <summary>
        /// ToArray stores a separate copy, so later writes to the open stream don't change the
        /// saved bytes.
        /// </summary>
        void OnFlush(SolFSStorage sender, uint handle, ref int result) { Files[open[handle].Name] = open[handle].Data.ToArray(); }
        /// <summary>
        /// Reports the current length of the working stream, including data not yet flushed.
        /// </summary>
        void OnGetSize(SolFSStorage sender, uint handle, ref ulong size, ref int result) { size = (ulong)open[handle].Data.Length; }
        /// <summary>
        /// SetLength truncates, or extends with zero bytes.
        /// </summary>
        void OnSetSize(SolFSStorage sender, uint handle, ulong size, ref int result) { open[handle].Data.SetLength((long)size); }

        /// <summary>
        /// ReadExactly throws EndOfStreamException rather than returning a short read if the
        /// storage asks for bytes past the end of the stream.
        /// </summary>
        void OnRead(SolFSStorage sender, uint handle, long offset, byte[] buffer, uint count, ref int result)
        {
            MemoryStream data = open[handle].Data;
            data.Position = offset;
            data.ReadExactly(buffer, 0, (int)count);
        }

        /// <summary>
        /// Writing at an offset past the end grows the MemoryStream, and the gap reads back as
        /// zeros.
        /// </summary>
        void OnWrite(SolFSStorage sender, uint handle, long offset, byte[] buffer, uint count, ref int result)
        {
            MemoryStream data = open[handle].Data;
            data.Position = offset;
            data.Write(buffer, 0, (int)count);
        }
    }

    [Fact]
    public void CallbackContainerLivesInTheHandlersBytes()
    {
        MemoryDisk disk = new MemoryDisk();
        using (SolFSStorage storage = disk.Create("mem.st"))
        {
            Write(storage, "/m.txt", "in memory");
            storage.Close();
        }
        // The container exists only as bytes in disk.Files; no file named mem.st appears in the
        // working folder.
        Assert.True(disk.Files["mem.st"].Length > 0);
        Assert.False(File.Exists("mem.st"));

        using SolFSStorage again = disk.Open("mem.st");
        // The callback instance is expected to recognize the container by the name its handlers
        // know, although no such file exists on disk.
        Assert.True(again.IsSolFSStorage("mem.st"));
        Assert.Equal("in memory", Read(again, "/m.txt"));
    }

    [Fact]
    public void CallbackContainerClosedAndOpenedAgainReadsThroughItsHandlers()
    {
        MemoryDisk disk = new MemoryDisk();
        using SolFSStorage storage = disk.Create("again.st");
        Write(storage, "/r.txt", "through handlers");
        storage.Close();
        // After Close, the same instance opens again through the handlers it was constructed with,
        // not through a disk file.
        storage.Open(StorageOpenMode.somOpenExisting);
        Assert.Equal("through handlers", Read(storage, "/r.txt"));
    }

    [Fact]
    public void StorageMadeByFileNameKeepsItsNameAndReopens()
    {
        using SolFSStorage storage = new SolFSStorage(PathOf("named.st"), true, 4096, false, false, '/', "");
        Assert.Equal(PathOf("named.st"), storage.FileName);
        Write(storage, "/n.txt", "named");
        // Reopen on a storage built from a file name keeps both the name and the data written
        // before it.
        storage.Reopen();
        Assert.Equal("named", Read(storage, "/n.txt"));
        storage.Close();
        // The parameterless IsSolFSStorage checks the instance's own FileName, here after Close
        // and before Open.
        Assert.True(storage.IsSolFSStorage());
        storage.Open(StorageOpenMode.somOpenExisting);
        Assert.Equal("named", Read(storage, "/n.txt"));
    }

    [Fact]
    public void StreamReadsWritesSeeksAndSizes()
    {
        using SolFSStorage storage = Storage("s.st");
        // The bytes 0..99 make each position's value equal to its index, so slices are easy to
        // check.
        byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        using (SolFSStream stream = new SolFSStream(storage, "/s.bin", FileMode.Create))
        {
            stream.Write(data, 0, data.Length);
            Assert.Equal(100, stream.Length);
            stream.Seek(10, SeekOrigin.Begin);
            byte[] part = new byte[5];
            Assert.Equal(5, stream.Read(part, 0, 5));
            Assert.Equal(data.Skip(10).Take(5), part);
            // Truncating to 50 drops bytes 50..99. Seeking to End then lands at 50, so the next
            // Read returns 0.
            stream.SetLength(50);
            Assert.Equal(50, stream.Length);
            stream.Seek(0, SeekOrigin.End);
            Assert.Equal(0, stream.Read(part, 0, 5));
            // Moving Position to 60, past the 50-byte end, grows Length to 60 at once without any
            // write, and the gap reads back as zeros below.
            stream.Position = 60;
            Assert.Equal(60, stream.Length);
            stream.Flush();
        }
        // FileMode.Append starts at the current end, 60. One more byte makes 61 in all: bytes
        // 0..49, ten zeros, then 7.
        using (SolFSStream stream = new SolFSStream(storage, "/s.bin", FileMode.Append))
        {
            Assert.Equal(60, stream.Position);
            stream.Write(new byte[] { 7 }, 0, 1);
        }
        using (SolFSStream stream = new SolFSStream(storage, "/s.bin", FileMode.Open, FileAccess.Read))
        {
            byte[] all = new byte[stream.Length];
            stream.ReadExactly(all, 0, all.Length);
            Assert.Equal(61, all.Length);
            Assert.Equal(data.Take(50).Concat(new byte[10]).Append((byte)7), all);
        }
    }

    [Fact]
    public void NamesAreMovedRenamedAndDeleted()
    {
        using SolFSStorage storage = Storage("n.st");
        Write(storage, "/a.txt", "first");
        // A default storage matches names without regard to case, so /A.TXT finds /a.txt.
        Assert.True(storage.FileExists("/A.TXT"));
        storage.MoveFile("/a.txt", "/b.txt");
        Assert.False(storage.FileExists("/a.txt"));
        Assert.Equal("first", Read(storage, "/b.txt"));

        Write(storage, "/c.txt", "second");
        // MoveFile refuses to replace an existing target. DeleteAndRenameFile is the call that
        // removes /b.txt and renames /c.txt into its place.
        ESolFSError exists = Assert.Throws<ESolFSError>(() => storage.MoveFile("/c.txt", "/b.txt"));
        Assert.Equal(SolFSErrorCode.errFileOrDirectoryAlreadyExists, exists.ErrorCode);
        storage.DeleteAndRenameFile("/c.txt", "/b.txt");
        Assert.Equal("second", Read(storage, "/b.txt"));

        storage.DeleteFile("/b.txt");
        Assert.False(storage.FileExists("/b.txt"));
    }

    [Fact]
    public void FoldersAreCreatedCheckedAndDeleted()
    {
        using SolFSStorage storage = Storage("d.st");
        // ForceCreateDirectories makes every missing level of /x/y/z in one call, and FileExists
        // answers for folders as well as files.
        storage.ForceCreateDirectories("/x/y/z");
        Assert.True(storage.FileExists("/x/y/z"));
        storage.CreateDirectory("/x/w");
        // /x now holds y and w, so it isn't empty; the new /x/w is.
        Assert.False(storage.IsDirectoryEmpty("/x"));
        Assert.True(storage.IsDirectoryEmpty("/x/w"));
        storage.DeleteDirectory("/x/w");
        Assert.False(storage.FileExists("/x/w"));
    }

    [Fact]
    public void SearchFiltersByMaskAndAttributesAndGivesFileInfo()
    {
        using SolFSStorage storage = Storage("f.st");
        storage.ForceCreateDirectories("/d/sub");
        Write(storage, "/d/a.txt", "12345");
        Write(storage, "/d/b.log", "b");
        Write(storage, "/d/sub/c.txt", "c");

        // Results are bare names. The "*" mask in /d covers both files and the sub folder, but
        // nothing inside sub.
        Assert.Equal(new[] { "a.txt", "b.log", "sub" }, Find(storage, "/d/*", SolFSFileAttribute.attrAnyFile));
        Assert.Equal(new[] { "a.txt" }, Find(storage, "/d/*.txt", SolFSFileAttribute.attrAnyFile));
        Assert.Equal(new[] { "sub" }, Find(storage, "/d/*", SolFSFileAttribute.attrDirectory));
        // With ffRecurseSubdir, the *.txt mask also reaches /d/sub/c.txt, and attrFile leaves the
        // folder out. Names stay bare, so c.txt appears without its folder.
        Assert.Equal(new[] { "a.txt", "c.txt" }, Find(storage, "/d/*.txt", SolFSFileAttribute.attrFile, 0x6F | SolFSFindFileFlag.ffRecurseSubdir));

        // GetFileInfo fills a StorageSearch for one path. FullName holds the whole path, and
        // FileSize is 5, the UTF-8 length of "12345".
        StorageSearch info = storage.GetFileInfo("/d/a.txt", 0x6F);
        Assert.Equal("/d/a.txt", info.FullName);
        Assert.Equal(5UL, info.FileSize);
        Assert.NotEqual(0U, info.Attributes & SolFSFileAttribute.attrFile);
    }

    [Fact]
    public void LinkLeadsToItsDestination()
    {
        using SolFSStorage storage = Storage("l.st");
        Write(storage, "/target.txt", "through the link");
        // The first argument is the new link and the second its destination. Opening the link
        // reads the target's data, and an attrSymLink search in / finds only the link.
        storage.Link("/link", "/target.txt");
        Assert.Equal("/target.txt", storage.GetLinkDestination("/link"));
        Assert.Equal("through the link", Read(storage, "/link"));
        Assert.Equal(new[] { "link" }, Find(storage, "/*", SolFSFileAttribute.attrSymLink));
    }

    [Fact]
    public void AttributesAndTimesAreKept()
    {
        using SolFSStorage storage = Storage("a.st");
        Write(storage, "/f.txt", "x");
        storage.SetFileAttributes("/f.txt", SolFSFileAttribute.attrHidden | SolFSFileAttribute.attrReadOnly);
        uint attributes = storage.GetFileAttributes("/f.txt");
        // The attrFile bit set by the storage stays alongside the two flags set here, so the value
        // read back is all three ORed together.
        Assert.Equal(SolFSFileAttribute.attrFile | SolFSFileAttribute.attrHidden | SolFSFileAttribute.attrReadOnly, attributes);
        // The read-only attribute is enforced: opening the file for writing fails with
        // errFileAccessDenied instead of a .NET exception.
        ESolFSError denied = Assert.Throws<ESolFSError>(() => new SolFSStream(storage, "/f.txt", FileMode.Open, FileAccess.Write));
        Assert.Equal(SolFSErrorCode.errFileAccessDenied, denied.ErrorCode);

        // Assert.Equal on DateTime compares ticks and not Kind, so each time must round-trip
        // exactly to the second.
        DateTime created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);
        DateTime modified = new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Local);
        DateTime accessed = new DateTime(2022, 11, 12, 13, 14, 15, DateTimeKind.Local);
        storage.SetFileCreationTime("/f.txt", created);
        storage.SetFileModificationTime("/f.txt", modified);
        storage.SetFileLastAccessTime("/f.txt", accessed);
        Assert.Equal(created, storage.GetFileCreationTime("/f.txt"));
        Assert.Equal(modified, storage.GetFileModificationTime("/f.txt"));
        Assert.Equal(accessed, storage.GetFileLastAccessTime("/f.txt"));
    }

    [Fact]
    public void BuiltInEncryptionKeepsStorageAndFileDataSecret()
    {
        // The same setup creates and reopens the container, so the reopened instance also has the
        // method and password before Open.
        Action<SolFSStorage> locked = s => { s.StorageEncryption = SolFSEncryption.ecXTS_AES256_PBKDF2_HMAC_SHA256; s.StoragePassword = "storage pw"; };
        using (SolFSStorage storage = Storage("e.st", StorageOpenMode.somCreateAlways, locked))
        {
            Write(storage, "/plain.txt", "storage secret text");
            // This file has its own password and encryption on top of the storage's, and it is
            // read later only with "file pw".
            using (SolFSStream stream = new SolFSStream(storage, "/own.txt", FileMode.Create, FileAccess.Write, FileShare.Read, "file pw",
                SolFSEncryption.ecXTS_AES256_PBKDF2_HMAC_SHA256))
                stream.Write(Encoding.UTF8.GetBytes("file secret text"), 0, 16);
            Assert.Equal(SolFSEncryption.ecXTS_AES256_PBKDF2_HMAC_SHA256, storage.GetEncryption());
            storage.Close();
        }
        Assert.False(RawContains("e.st", "storage secret text"));
        // The file name not showing in the raw bytes means names are hidden as well as file data.
        Assert.False(RawContains("e.st", "own.txt"));

        using SolFSStorage again = Storage("e.st", StorageOpenMode.somOpenExisting, locked);
        Assert.True(again.CheckPassword("storage pw"));
        Assert.False(again.CheckPassword("other"));
        Assert.Equal("storage secret text", Read(again, "/plain.txt"));
        Assert.Equal(SolFSEncryption.ecXTS_AES256_PBKDF2_HMAC_SHA256, again.GetFileEncryption("/own.txt"));
        Assert.True(again.CheckFilePassword("/own.txt", "file pw"));
        Assert.False(again.CheckFilePassword("/own.txt", "other"));
        Assert.Equal("file secret text", Read(again, "/own.txt", "file pw"));
    }

    [Fact]
    public void WrongOrMissingPasswordIsRefused()
    {
        using (SolFSStorage storage = Storage("w.st", StorageOpenMode.somCreateAlways, s => { s.StorageEncryption = SolFSEncryption.ecDefault; s.StoragePassword = "right"; }))
        {
            using (SolFSStream stream = new SolFSStream(storage, "/f.txt", FileMode.Create, FileAccess.Write, FileShare.Read, "file pw"))
                stream.Write(new byte[] { 1 }, 0, 1);
            storage.Close();
        }
        // With the wrong storage password, Open itself fails with errInvalidPassword.
        using (SolFSStorage wrong = new SolFSStorage { FileName = PathOf("w.st"), StoragePassword = "wrong" })
            Assert.Equal(SolFSErrorCode.errInvalidPassword, Assert.Throws<ESolFSError>(() => wrong.Open(StorageOpenMode.somOpenExisting)).ErrorCode);
        // With no password at all, Open succeeds and the error comes only at the first access,
        // here FileExists.
        using (SolFSStorage none = Storage("w.st", StorageOpenMode.somOpenExisting))
            Assert.Equal(SolFSErrorCode.errInvalidPassword, Assert.Throws<ESolFSError>(() => none.FileExists("/f.txt")).ErrorCode);
        using SolFSStorage right = Storage("w.st", StorageOpenMode.somOpenExisting, s => s.StoragePassword = "right");
        // The storage password is right here, but the file's own password is checked when the
        // stream opens: a wrong password and an empty one both fail.
        Assert.Equal(SolFSErrorCode.errInvalidPassword, Assert.Throws<ESolFSError>(() => Read(right, "/f.txt", "bad")).ErrorCode);
        Assert.Equal(SolFSErrorCode.errInvalidPassword, Assert.Throws<ESolFSError>(() => Read(right, "/f.txt", "")).ErrorCode);
    }

    /// <summary>
    /// Installs the four handlers that ecCustom256_CustomKeyDerive uses and logs each call's name
    /// in calls. OnHashCalculate writes SHA-256 of password plus salt, OnKeyDerive fills the key,
    /// and OnDataEncrypt and OnDataDecrypt change data in place. The password is set last, along
    /// with the method.
    /// </summary>
    static void CustomCrypto(SolFSStorage storage, List<string> calls)
    {
        storage.OnHashCalculate = (SolFSStorage s, byte[] password, byte[] salt, byte[] hash, ref int result) =>
        { calls.Add("hash"); SHA256.HashData(password.Concat(salt).ToArray()).CopyTo(hash, 0); };
        // Each key byte mixes password, salt and position. For example, key[0] is password[0]*31 +
        // salt[0], kept to its low byte. Password and salt must be non-empty, or the modulo
        // divides by zero.
        storage.OnKeyDerive = (SolFSStorage s, byte[] password, byte[] salt, byte[] key, ref int result) =>
        { calls.Add("key"); for (int i = 0; i < key.Length; i++) key[i] = (byte)(password[i % password.Length] * 31 + salt[i % salt.Length] + i); };
        // XOR is its own inverse, so the same routine serves both directions as long as key and
        // salt2 are the same.
        SolFSDataCryptEvent xor = (SolFSStorage s, byte[] key, byte[] salt1, byte[] salt2, byte[] data, ref int result) =>
        { for (int i = 0; i < data.Length; i++) data[i] ^= (byte)(key[i % key.Length] ^ salt2[i % salt2.Length] ^ i); };
        storage.OnDataEncrypt = (SolFSStorage s, byte[] key, byte[] salt1, byte[] salt2, byte[] data, ref int result) => { calls.Add("encrypt"); xor(s, key, salt1, salt2, data, ref result); };
        storage.OnDataDecrypt = (SolFSStorage s, byte[] key, byte[] salt1, byte[] salt2, byte[] data, ref int result) => { calls.Add("decrypt"); xor(s, key, salt1, salt2, data, ref result); };
        storage.StorageEncryption = SolFSEncryption.ecCustom256_CustomKeyDerive;
        storage.StoragePassword = "custom pw";
    }

    [Fact]
    public void CustomEncryptionGoesThroughTheHandlers()
    {
        List<string> calls = new List<string>();
        using (SolFSStorage storage = Storage("ce.st", StorageOpenMode.somCreateAlways, s => CustomCrypto(s, calls)))
        {
            Write(storage, "/c.txt", "custom secret text");
            storage.Close();
        }
        Assert.Contains("hash", calls);
        Assert.Contains("key", calls);
        Assert.Contains("encrypt", calls);
        Assert.False(RawContains("ce.st", "custom secret text"));

        using SolFSStorage again = Storage("ce.st", StorageOpenMode.somOpenExisting, s => CustomCrypto(s, calls));
        Assert.Equal(SolFSEncryption.ecCustom256_CustomKeyDerive, again.GetEncryption());
        Assert.Equal("custom secret text", Read(again, "/c.txt"));
        Assert.Contains("decrypt", calls);
    }

    [Fact]
    public void BuiltInCompressionShrinksDataAndReportsItsSettings()
    {
        // 32 characters repeated 2000 times make 64000 bytes of repeating text.
        string text = string.Concat(Enumerable.Repeat("compress me, compress me again. ", 2000));
        using (SolFSStorage storage = Storage("z.st", StorageOpenMode.somCreateAlways, s => { s.Compression = SolFSCompression.crZLib; s.CompressionLevel = 9; }))
        {
            Write(storage, "/z.txt", text);
            // This overload picks RLE for this one file in place of the storage's zlib. The
            // trailing 4 is what GetFileCompressionPagesPerCluster reports below.
            using (SolFSStream stream = new SolFSStream(storage, "/r.bin", FileMode.Create, FileAccess.Write, FileShare.Read, "",
                SolFSEncryption.ecNoEncryption, SolFSCompression.crRLE, 0, 4))
                stream.Write(new byte[50000], 0, 50000);
            storage.Close();
        }
        // About 114000 bytes of content (64000 of text plus 50000 zeros) must fit in a container
        // under 10000 bytes.
        Assert.True(new FileInfo(PathOf("z.st")).Length < 10000);

        using SolFSStorage again = Storage("z.st", StorageOpenMode.somOpenExisting);
        Assert.Equal(text, Read(again, "/z.txt"));
        // Read decodes UTF-8, so 50000 zero bytes come back as 50000 '\0' characters.
        Assert.Equal(new string('\0', 50000), Read(again, "/r.bin"));
        Assert.Equal(SolFSCompression.crZLib, again.GetFileCompression("/z.txt"));
        Assert.Equal(9, again.GetFileCompressionLevel("/z.txt"));
        Assert.Equal(SolFSCompression.crRLE, again.GetFileCompression("/r.bin"));
        Assert.Equal(4, again.GetFileCompressionPagesPerCluster("/r.bin"));
    }

    static void CustomCompression(SolFSStorage storage, List<string> calls)
    {
        storage.OnDataCompress = (SolFSStorage s, byte[] inData, byte[] outData, out int outSize, uint level, ref int result) =>
        {
            calls.Add("compress");
            // When Brotli can't fit its output into outData, outSize is set to the whole buffer
            // length and result is left alone.
            if (!BrotliEncoder.TryCompress(inData, outData, out outSize)) outSize = outData.Length;
        };
        storage.OnDataDecompress = (SolFSStorage s, byte[] inData, byte[] outData, out int outSize, ref int result) =>
        {
            calls.Add("decompress");
            // A failed decode is reported through result as errBadCompressedData instead of being
            // thrown.
            if (!BrotliDecoder.TryDecompress(inData, outData, out outSize)) result = SolFSErrorCode.errBadCompressedData;
        };
        storage.Compression = SolFSCompression.crCustom;
    }

    [Fact]
    public void CustomCompressionGoesThroughTheHandlers()
    {
        List<string> calls = new List<string>();
        // 19 characters repeated 3000 times make 57000 bytes, which must shrink to a container
        // under 10000 bytes.
        string text = string.Concat(Enumerable.Repeat("custom compression ", 3000));
        using (SolFSStorage storage = Storage("cc.st", StorageOpenMode.somCreateAlways, s => CustomCompression(s, calls)))
        {
            Write(storage, "/c.txt", text);
            storage.Close();
        }
        Assert.Contains("compress", calls);
        Assert.True(new FileInfo(PathOf("cc.st")).Length < 10000);

        using SolFSStorage again = Storage("cc.st", StorageOpenMode.somOpenExisting, s => CustomCompression(s, calls));
        Assert.Equal(text, Read(again, "/c.txt"));
        Assert.Contains("decompress", calls);
        Assert.Equal(SolFSCompression.crCustom, again.GetFileCompression("/c.txt"));
    }

    [Fact]
    public void TagsAreKeptAndFoundByQuery()
    {
        DateTime when = new DateTime(2023, 3, 4, 5, 6, 7, DateTimeKind.Local);
        using (SolFSStorage storage = Storage("t.st"))
        {
            Write(storage, "/f.txt", "f");
            Write(storage, "/g.txt", "g");
            // Tags come in two kinds: numbered tags holding raw bytes (5 here), and named, typed
            // tags (bool, string, ANSI string, date, number). Both kinds must survive close and
            // reopen.
            storage.SetFileTag("/f.txt", 5, new byte[] { 1, 2, 3 });
            storage.SetFileTagAsBool("/f.txt", "done", true);
            storage.SetFileTagAsString("/f.txt", "title", "Report");
            storage.SetFileTagAsAnsiString("/f.txt", "code", "abc");
            storage.SetFileTagAsDateTime("/f.txt", "when", when);
            storage.SetFileTagAsNumber("/f.txt", "size", 42);
            // g.txt carries only size 7, so the query below must exclude it on the size condition
            // alone.
            storage.SetFileTagAsNumber("/g.txt", "size", 7);
            storage.Close();
        }
        using SolFSStorage again = Storage("t.st", StorageOpenMode.somOpenExisting);
        Assert.True(again.FileTagExists("/f.txt", 5));
        Assert.Equal(3, again.GetFileTagSize("/f.txt", 5));
        Assert.Equal(new byte[] { 1, 2, 3 }, again.GetFileTag("/f.txt", 5));
        Assert.True(again.GetFileTagAsBool("/f.txt", "done"));
        Assert.Equal("Report", again.GetFileTagAsString("/f.txt", "title"));
        Assert.Equal("abc", again.GetFileTagAsAnsiString("/f.txt", "code"));
        Assert.Equal(when, again.GetFileTagAsDateTime("/f.txt", "when"));
        Assert.Equal(42, again.GetFileTagAsNumber("/f.txt", "size"));
        Assert.Equal(SolFSTagDataType.tdtNumber, again.GetFileTagDataType("/f.txt", "size"));

        StorageSearch search = new StorageSearch();
        // Only f.txt matches: 42 > 10, done is true, and title 'report' matches 'Report', so
        // string comparison in queries ignores case. FindNext then finds nothing more.
        Assert.True(again.FindByQueryFirst("/", "size > 10 AND done AND title = 'report'", 0, search));
        Assert.Equal("/f.txt", search.FullName);
        Assert.False(again.FindNext(search));
        again.FindClose(search);

        again.DeleteFileTag("/f.txt", 5);
        again.DeleteFileTag("/f.txt", "title");
        Assert.False(again.FileTagExists("/f.txt", 5));
        Assert.False(again.FileTagExists("/f.txt", "title"));
    }

    [Fact]
    public void RootDataIsKeptOutsideTheTree()
    {
        using (SolFSStorage storage = Storage("r.st"))
        {
            // Root data is a stream of the container kept outside the file tree. Writing its 9
            // bytes adds no entry to the listing of /.
            using (SolFSStream root = storage.OpenRootData())
                root.Write(Encoding.UTF8.GetBytes("root data"), 0, 9);
            Assert.Empty(Find(storage, "/*", SolFSFileAttribute.attrAnyFile));
            storage.Close();
        }
        using SolFSStorage again = Storage("r.st", StorageOpenMode.somOpenExisting);
        using SolFSStream stream = again.OpenRootData();
        byte[] data = new byte[stream.Length];
        stream.ReadExactly(data, 0, data.Length);
        Assert.Equal("root data", Encoding.UTF8.GetString(data));
    }

    [Fact]
    public void FormatFixedSizeMakesAFullContainerOfThatSize()
    {
        using SolFSStorage storage = new SolFSStorage { FileName = PathOf("fx.st"), PathSeparator = '/' };
        // FormatFixedSize writes the container file at its full 64 KiB without Open. The Open that
        // follows then reports FixedSize and Size as that same 64 KiB.
        storage.FormatFixedSize(64 * 1024, 0);
        Assert.Equal(64 * 1024, new FileInfo(PathOf("fx.st")).Length);
        storage.Open(StorageOpenMode.somOpenExisting);
        Assert.True(storage.FixedSize);
        Assert.Equal(64 * 1024, storage.Size);
        using SolFSStream stream = new SolFSStream(storage, "/big.bin", FileMode.Create);
        // A 100 KiB write can't fit in a 64 KiB fixed container, so it fails with errStorageFull
        // instead of growing the file.
        ESolFSError full = Assert.Throws<ESolFSError>(() => stream.Write(new byte[100 * 1024], 0, 100 * 1024));
        Assert.Equal(SolFSErrorCode.errStorageFull, full.ErrorCode);
    }

    [Fact]
    public void CompactGivesBackReservedSpace()
    {
        using SolFSStorage storage = Storage("k.st");
        Write(storage, "/a.txt", "a");
        // Setting Size reserves space, so CurrentSize becomes 1 MiB with one tiny file inside.
        // Compact then returns true, shrinks the container under 4096 bytes, and leaves
        // CurrentSize equal to the file's length on disk.
        storage.Size = 1024 * 1024;
        Assert.Equal(1024 * 1024, storage.CurrentSize);
        Assert.True(storage.Compact());
        Assert.True(storage.CurrentSize < 4096);
        Assert.Equal(storage.CurrentSize, new FileInfo(PathOf("k.st")).Length);
    }

    [Fact]
    public void CheckAndRepairMendsACorruptedContainer()
    {
        using (SolFSStorage storage = Storage("x.st"))
        {
            Write(storage, "/x.txt", "0123456789");
            storage.Close();
        }
        byte[] raw = File.ReadAllBytes(PathOf("x.st"));
        // Replaces the '3' at offset 3 of the stored text with 'X' directly in the file. This
        // relies on the text being stored as is: if IndexOf found nothing, it would return -1 and
        // byte 2 would be changed instead.
        raw[raw.AsSpan().IndexOf(Encoding.UTF8.GetBytes("0123456789")) + 3] = (byte)'X';
        File.WriteAllBytes(PathOf("x.st"), raw);

        int progress = 0;
        using SolFSStorage repaired = new SolFSStorage { FileName = PathOf("x.st"), PathSeparator = '/' };
        // The handler is set on an instance that is never opened before CheckAndRepair runs
        // against its FileName.
        repaired.OnProgress = (SolFSStorage s, uint operation, uint done, uint total, bool canStop, ref bool stop) => progress++;
        Assert.True(repaired.IsCorrupted);
        repaired.CheckAndRepair(0);
        Assert.True(progress > 0);
        Assert.False(repaired.IsCorrupted);
        repaired.Open(StorageOpenMode.somOpenExisting);
        // The repair keeps the changed byte, so the file reads "012X456789"; its data is not
        // restored to the original.
        Assert.Equal("012X456789", Read(repaired, "/x.txt"));
        // Closed and used again, the same instance still hears its progress.
        repaired.Close();
        progress = 0;
        repaired.CheckAndRepair(0);
        Assert.True(progress > 0);
    }

    [Fact]
    public void LibraryReportsVersionAndRefusesLicenceKeys()
    {
        Assert.True(SolFSStorage.GetVersion() > 0);
        // Initialize takes a plain string and doesn't throw. SetLicenseKey is still refused with
        // errLicenseKeyNotSet afterwards.
        SolFSStorage.Initialize("tests");
        Assert.Equal(SolFSErrorCode.errLicenseKeyNotSet, Assert.Throws<ESolFSError>(() => SolFSStorage.SetLicenseKey("ANY-KEY")).ErrorCode);
    }

    [Fact]
    public void ErrorsAreReported()
    {
        using (SolFSStorage storage = Storage("err.st"))
        {
            // A missing file opened through SolFSStream throws .NET's FileNotFoundException, while
            // storage calls such as DeleteFile throw ESolFSError with errFileNotFound.
            Assert.Throws<FileNotFoundException>(() => new SolFSStream(storage, "/missing.txt", FileMode.Open));
            Assert.Equal(SolFSErrorCode.errFileNotFound, Assert.Throws<ESolFSError>(() => storage.DeleteFile("/missing.txt")).ErrorCode);
            // A search with no match returns false instead of throwing.
            Assert.False(storage.FindFirst("/*.none", SolFSFileAttribute.attrAnyFile, new StorageSearch()));
            storage.ForceCreateDirectories("/full/inner");
            // DeleteDirectory doesn't recurse: a folder that still holds inner fails with
            // errDirectoryNotEmpty.
            Assert.Equal(SolFSErrorCode.errDirectoryNotEmpty, Assert.Throws<ESolFSError>(() => storage.DeleteDirectory("/full")).ErrorCode);
            storage.Close();
        }
        using SolFSStorage again = new SolFSStorage { FileName = PathOf("err.st") };
        // somCreateNew on an existing container fails with IOException, and somOpenExisting on a
        // missing one fails with FileNotFoundException; both are .NET types, not ESolFSError.
        Assert.Throws<IOException>(() => again.Open(StorageOpenMode.somCreateNew));
        using SolFSStorage missing = new SolFSStorage { FileName = PathOf("none.st") };
        Assert.Throws<FileNotFoundException>(() => missing.Open(StorageOpenMode.somOpenExisting));
    }
}
