/*
 * Builds a container file and exercises it once: it makes a folder, writes a file through a stream
 * and reads it back, lists the folder, sets a string tag and finds the file by a query on that
 * tag. The container is closed explicitly before the using block disposes the storage object.
 */
using System;
using System.IO;
using System.Text;
using CBFS_Storage;

// The library's one short example: a container file with a folder, a text file, a listing and a tag.
class Program
{
    static void Main(string[] args)
    {
        // The first argument names the container; with none, example.st goes in the temp folder.
        string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example.st");
        using (SolFSStorage storage = new SolFSStorage())
        {
            storage.FileName = path;
            storage.PathSeparator = '/';
            storage.Open(StorageOpenMode.somCreateAlways);
            Console.WriteLine("created container " + path);

            storage.CreateDirectory("/docs");
            Console.WriteLine("created folder /docs");

            // This writing stream is disposed at the end of its block, before the same file is
            // opened again for reading.
            using (SolFSStream stream = new SolFSStream(storage, "/docs/hello.txt", FileMode.Create))
            {
                byte[] text = Encoding.UTF8.GetBytes("Hello from the container");
                stream.Write(text, 0, text.Length);
            }
            Console.WriteLine("wrote /docs/hello.txt");

            using (SolFSStream stream = new SolFSStream(storage, "/docs/hello.txt", FileMode.Open, FileAccess.Read))
            {
                // The buffer is sized from the stream's length, so the whole file is read in one
                // call.
                byte[] buffer = new byte[stream.Length];
                stream.ReadExactly(buffer, 0, buffer.Length);
                Console.WriteLine("read back: " + Encoding.UTF8.GetString(buffer));
            }

            StorageSearch search = new StorageSearch();
            Console.WriteLine("listing of /docs:");
            // FindClose is reached only when FindFirst matched something, and the do-while prints
            // that first match before asking FindNext for more.
            if (storage.FindFirst("/docs/*", SolFSFileAttribute.attrAnyFile, search))
            {
                do
                {
                    Console.WriteLine("  " + search.FileName + " " + search.FileSize + " bytes");
                } while (storage.FindNext(search));
                storage.FindClose(search);
            }

            storage.SetFileTagAsString("/docs/hello.txt", "author", "example");
            Console.WriteLine("tag author = " + storage.GetFileTagAsString("/docs/hello.txt", "author"));

            // The stand-in's query language is described at the top of stubs/cbfsstorage/cbfsstorage.c.
            StorageSearch found = new StorageSearch();
            // Searches from the root down through subfolders and prints only the first hit.
            if (storage.FindByQueryFirst("/", "author = 'example'", SolFSFindByQueryFlag.fqfRecurseSubdirectories, found))
            {
                Console.WriteLine("query author = 'example' found " + found.FullName);
                storage.FindClose(found);
            }

            storage.Close();
            Console.WriteLine("closed");
        }
    }
}
