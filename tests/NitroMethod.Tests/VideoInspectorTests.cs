/*
 * Builds tiny MP4 files in the temp folder from hand-made atoms and checks which PatchState
 * VideoInspector reports for each layout. The layouts are a plain moov, an extra free atom holding
 * an mvhd, a udta with tag text inside moov, both of those together, and bytes that are not an
 * MP4.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NitroMethod.Tests
{
    /// <summary>Builds small MP4 files atom by atom.</summary>
    internal static class Mp4
    {
        /// <summary>
        /// Each atom is a 4-byte big-endian size that counts its own 8-byte header, then the
        /// 4-character type, then the children's bytes joined. For Mvhd, 100 body bytes give size
        /// 108, written as 00 00 00 6C.
        /// </summary>
        public static byte[] Atom(string type, params byte[][] children)
        {
            byte[] body = children.SelectMany(c => c).ToArray();
            int size = 8 + body.Length;
            byte[] head = { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size };
            return head.Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        public static readonly byte[] Ftyp = Atom("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0isom"));
        /// <summary>
        /// 64 zero bytes give a size of 72; the content only has to fill space before moov.
        /// </summary>
        public static readonly byte[] Mdat = Atom("mdat", new byte[64]);
        public static readonly byte[] Mvhd = Atom("mvhd", new byte[100]);
        public static readonly byte[] NovaTags = Atom("udta", Encoding.ASCII.GetBytes("te_is_reencode Vague-infinity x RenviLix"));

        public static string Write(params byte[][] atoms)
        {
            // A GUID in "N" form gives each file its own name, so runs do not reuse or overwrite
            // an input.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
            File.WriteAllBytes(path, atoms.SelectMany(a => a).ToArray());
            return path;
        }

        public static string Clean()
        {
            return Write(Ftyp, Mdat, Atom("moov", Mvhd));
        }
    }

    public class VideoInspectorTests
    {
        [Fact]
        public void ReadsEachStateOfAVideo()
        {
            Assert.Equal(PatchState.Clean, VideoInspector.Inspect(Mp4.Clean()));
            Assert.Equal(PatchState.PatchedNitro, VideoInspector.Inspect(Mp4.Write(
                Mp4.Ftyp, Mp4.Mdat, Mp4.Atom("free", Mp4.Mvhd), Mp4.Atom("moov", Mp4.Mvhd))));
            Assert.Equal(PatchState.PatchedNova, VideoInspector.Inspect(Mp4.Write(
                Mp4.Ftyp, Mp4.Mdat, Mp4.Atom("moov", Mp4.Mvhd, Mp4.NovaTags))));
            Assert.Equal(PatchState.PatchedBoth, VideoInspector.Inspect(Mp4.Write(
                Mp4.Ftyp, Mp4.Mdat, Mp4.Atom("free", Mp4.Mvhd), Mp4.Atom("moov", Mp4.Mvhd, Mp4.NovaTags))));
            Assert.Equal(PatchState.Unreadable, VideoInspector.Inspect(Mp4.Write(Encoding.ASCII.GetBytes("this is not a video file"))));
        }
    }
}
