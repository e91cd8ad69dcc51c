/*
 * Holds host-supplied settings: the host assigns the app data folder and the recycle, move and
 * open delegates through public setters, and only this library reads them.
 */
namespace SoDbLib
{
    using System.Collections.Generic;

    public static class SoSupport
    {
        public delegate void FileRecycler(List<string> path);

        public delegate void FileMover(string src, string dest, bool copy);

        public delegate void FileOpener(string fileOrUrl);

        public static string AppDataDir { internal get; set; }
        public static FileRecycler RecycleFile { internal get; set; }

        public static FileRecycler RecycleFolder { internal get; set; }

        public static FileMover MoveFile { internal get; set; }

        public static FileOpener OpenFile { internal get; set; }
    }
}
