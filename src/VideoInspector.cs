/*
 * Classifies an MP4 by walking its top-level atoms once, reading little more than headers apart
 * from the moov payload. While it walks, Inspect keeps three flags: a free atom whose payload
 * starts with an mvhd header, a moov seen after such a free atom, and a moov containing both of
 * two ASCII markers. Result turns those flags into a PatchState. A bad first atom, or any
 * exception, gives Unreadable.
 */
using System.IO;
using System.Text;

namespace NitroMethod
{
    /// <summary>
    /// The state of a video file.
    /// </summary>
    internal enum PatchState
    {
        Unreadable,   // not an MP4 we can understand
        Clean,        // not processed before
        PatchedNitro, // processed with the Nitro method
        PatchedNova,  // processed with Nova
        /// <summary>
        /// The free/mvhd-then-moov structure and both moov markers were all found.
        /// </summary>
        PatchedBoth,
    }

    /// <summary>
    /// Only reads file structure — no decoding, no engine needed.
    ///
    /// The Nitro method is recognised by a "free" atom holding an "mvhd" header
    /// followed later by a "moov" atom; Nova by its tags inside "moov".
    /// </summary>
    internal static class VideoInspector
    {
        // Never load a moov atom larger than this.
        private const long MaxMoovBytes = 256L * 1024 * 1024;

        public static PatchState Inspect(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file be opened while another process has it open
                // for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess))
                {
                    long size = stream.Length;
                    long position = 0;
                    bool movedMoov = false;   // a free atom holding an mvhd header
                    bool moovAfter = false;   // a moov atom after that free atom
                    bool novaTags = false;
                    int guard = 0;
                    byte[] header = new byte[16];

                    // Needs at least a full 8-byte header left, so trailing bytes shorter than
                    // that end the walk quietly.
                    while (position + 8 <= size)
                    {
                        if (++guard > 100000) break;   // a healthy file has a handful of atoms
                        stream.Position = position;
                        if (!ReadExactly(stream, header, 8)) break;
                        // Big-endian size followed by a 4-byte ASCII type. The bytes 00 00 00 20
                        // 'f' 't' 'y' 'p' give declared = 32 and name "ftyp", so the next atom
                        // starts 32 bytes further on.
                        long declared = ReadUInt32(header, 0);
                        string name = Encoding.ASCII.GetString(header, 4, 4);
                        long headerSize = 8;

                        if (declared == 1)
                        {
                            if (!ReadExactly(stream, header, 8)) break;
                            // A 64-bit size of 2^63 or more turns negative when cast to long, so
                            // the check below rejects it.
                            declared = (long)ReadUInt64(header, 0);
                            headerSize = 16;
                        }
                        else if (declared == 0)
                        {
                            // A size of 0 means the atom runs to the end of the file.
                            declared = size - position;
                        }

                        // Sizes smaller than the header, or that run past the end of the file,
                        // stop the walk. This also guarantees that position advances by at least 8
                        // bytes on each pass.
                        if (declared < headerSize || position + declared > size)
                        {
                            // A bad first atom means the file is not understood. A bad atom later
                            // still reports the flags gathered up to that point.
                            return position == 0 ? PatchState.Unreadable : Result(movedMoov, moovAfter, novaTags);
                        }

                        if (name == "free" && declared >= headerSize + 8)
                        {
                            stream.Position = position + headerSize;
                            // Checks the type field of an atom header at the start of the free
                            // payload. The 8-byte minimum above guarantees that those bytes lie
                            // inside the atom.
                            if (ReadExactly(stream, header, 8) &&
                                Encoding.ASCII.GetString(header, 4, 4) == "mvhd")
                            {
                                movedMoov = true;
                            }
                        }
                        else if (name == "moov")
                        {
                            // Set only when a qualifying free atom came earlier. A moov placed
                            // before the free atom does not count.
                            if (movedMoov) moovAfter = true;
                            long moovSize = declared - headerSize;
                            // An empty moov, or one over MaxMoovBytes, is not loaded, and such a
                            // file never reports Nova.
                            if (moovSize > 0 && moovSize <= MaxMoovBytes)
                            {
                                byte[] body = new byte[moovSize];
                                stream.Position = position + headerSize;
                                if (ReadExactly(stream, body, body.Length) &&
                                    Contains(body, "te_is_reencode") &&
                                    Contains(body, "Vague-infinity x RenviLix"))
                                {
                                    novaTags = true;
                                }
                            }
                        }
                        else if (position == 0 && name != "ftyp" && name != "free" &&
                                 name != "mdat" && name != "moov" && name != "skip" && name != "wide")
                        {
                            return PatchState.Unreadable;
                        }

                        position += declared;
                    }
                    return Result(movedMoov, moovAfter, novaTags);
                }
            }
            catch
            {
                return PatchState.Unreadable;
            }
        }

        private static PatchState Result(bool movedMoov, bool moovAfter, bool novaTags)
        {
            // Nitro needs both the free atom and a later moov. A free atom with no moov after it
            // counts as Clean.
            bool nitro = movedMoov && moovAfter;
            if (novaTags && nitro) return PatchState.PatchedBoth;
            if (novaTags) return PatchState.PatchedNova;
            if (nitro) return PatchState.PatchedNitro;
            return PatchState.Clean;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes are
        /// in. It returns false if the stream ends first.
        /// </summary>
        private static bool ReadExactly(Stream s, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = s.Read(buffer, done, count - done);
                if (read <= 0) return false;
                done += read;
            }
            return true;
        }

        private static uint ReadUInt32(byte[] b, int i)
        {
            return ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3];
        }

        private static ulong ReadUInt64(byte[] b, int i)
        {
            return ((ulong)ReadUInt32(b, i) << 32) | ReadUInt32(b, i + 4);
        }

        private static bool Contains(byte[] haystack, string ascii)
        {
            byte[] needle = Encoding.ASCII.GetBytes(ascii);
            // When the haystack is shorter than the needle, last is negative and the loop never
            // runs. With a 10-byte haystack and a 4-byte needle, start positions 0 to 6 are tried.
            int last = haystack.Length - needle.Length;
            for (int i = 0; i <= last; i++)
            {
                if (haystack[i] != needle[0]) continue;
                int j = 1;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return true;
            }
            return false;
        }
    }
}
