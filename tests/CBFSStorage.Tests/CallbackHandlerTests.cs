/*
 * Constructing a callback-backed SolFSStorage with only the create handler must throw ESolFSError
 * whose message names OnFileWrite, even though the open, close, flush, size and read handlers are
 * null as well.
 */
using CBFS_Storage;
using Xunit;

public class CallbackHandlerTests
{
    [Fact]
    public void MissingIoHandlerIsNamedBeforeAnyNativeCall()
    {
        SolFSFileCreateEvent create = (SolFSStorage sender, string name, ref uint file, bool overwrite, ref int result) => { };
        ESolFSError error = Assert.Throws<ESolFSError>(() => new SolFSStorage("cb.st", true, 4096, false, false, '/', "", create,
            null, null, null, null, null, null, null, null));
        Assert.Equal("Event handler for OnFileWrite not defined", error.Message);
    }
}
