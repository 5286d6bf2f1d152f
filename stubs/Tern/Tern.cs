// Stand-in for CalvoTia.TE.Tern, the public class of the licensed word-processing engine (not rebuilt).
// No valid licence key exists for it, so the licence check refuses every document: ReadTerFile throws
// and nothing is read. Creating it and setting keys and flags work as usual.
using System;

namespace CalvoTia.TE
{
    public class Tern : IDisposable
    {
        private static string licenseKey;
        private static string wrsLicenseKey;

        private readonly int[] flags = new int[8];
        private int outputFormat;
        private bool disposed;

        public bool UseWindow { get; set; } = true;

        /// <summary>The loaded document in the current output format (0 plain text, 2 RTF); empty when none is loaded.</summary>
        public string Data
        {
            get { return ""; }
        }

        public static void TerSetLicenseKey(string key)
        {
            licenseKey = key;
        }

        public static void TerWrsSetLicenseKey(string key)
        {
            wrsLicenseKey = key;
        }

        public int TerSetFlags(bool set, int flags) { return SetFlags(1, set, flags); }
        public int TerSetFlags2(bool set, int flags) { return SetFlags(2, set, flags); }
        public int TerSetFlags3(bool set, int flags) { return SetFlags(3, set, flags); }
        public int TerSetFlags4(bool set, int flags) { return SetFlags(4, set, flags); }
        public int TerSetFlags5(bool set, int flags) { return SetFlags(5, set, flags); }
        public int TerSetFlags7(bool set, int flags) { return SetFlags(7, set, flags); }

        private int SetFlags(int set, bool on, int mask)
        {
            CheckDisposed();
            flags[set] = on ? flags[set] | mask : flags[set] & ~mask;
            return flags[set];
        }

        public bool ReadTerFile(string path)
        {
            CheckDisposed();
            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(wrsLicenseKey))
                throw new InvalidOperationException("Tern: no licence key is set.");
            throw new InvalidOperationException("Tern: the licence key is not valid.");
        }

        public int TerSetOutputFormat(int format)
        {
            CheckDisposed();
            int old = outputFormat;
            outputFormat = format;
            return old;
        }

        public bool TerGetPageCount(out int pages, out int possible)
        {
            CheckDisposed();
            pages = 0;
            possible = 0;
            return true;
        }

        private void CheckDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(Tern));
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
