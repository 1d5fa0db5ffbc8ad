/*
 * Destroys files for the Secure Shredder page: each file is opened for exclusive writing,
 * overwritten with random bytes over its whole length, flushed to the disk and then deleted, so
 * its old content cannot be read back from the freed space. A file that cannot be opened (in use,
 * read-only, missing) is left as it is and reported as failed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TuneUP.Components
{
    internal static class SecureShredder
    {
        /// <summary>
        /// True when the file was overwritten and deleted; false when any step failed.
        /// </summary>
        internal static bool Shred(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long remaining = stream.Length;
                    while (remaining > 0)
                    {
                        int count = (int)Math.Min(buffer.Length, remaining);
                        RandomNumberGenerator.Fill(buffer.AsSpan(0, count));
                        stream.Write(buffer, 0, count);
                        remaining -= count;
                    }

                    stream.Flush(flushToDisk: true);
                }

                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
