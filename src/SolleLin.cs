/*
 * Declares plain data holders for user preferences and for a patch manifest that lists files with
 * their size and SHA-256 hash, plus a Transfer that bundles a stream with a status, a range and
 * two disposable objects, and releases all three together.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolleLin
{
    public sealed class Preferences
    {
        public string UserName = "";
        public string GameDir = "";
        public string Language = "tr";
        public int Width = 1280, Height = 720;
        public bool Fullscreen = true;
    }

    public sealed class PatchFile
    {
        public string path;
        public long size;
        public string sha256;
    }

    public sealed class Manifest
    {
        public string version;
        public string signature;
        public PatchFile[] files;
    }

    public sealed class Transfer : IDisposable
    {
        public Stream Stream;
        public int Status;
        public string Range;
        public IDisposable Owner;
        public IDisposable Cancellation;

        /// <summary>
        /// The nested finally blocks dispose the stream first, then Owner, then Cancellation, and
        /// each later one still runs if an earlier Dispose throws.
        /// </summary>
        public void Dispose()
        {
            try { if (Stream != null) Stream.Dispose(); }
            finally
            {
                try { if (Owner != null) Owner.Dispose(); }
                finally { if (Cancellation != null) Cancellation.Dispose(); }
            }
        }
    }
}
