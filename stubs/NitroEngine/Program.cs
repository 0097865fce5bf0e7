// Stand-in for NitroEngine.exe, the separate engine program that Nitro Method runs (see the README).
// It holds no licence key: "license" always answers "missing", and "install" always fails.
// "process" does real work on the file: it moves the last top-level moov atom to the end of the
// file, leaving the old one in place under another name, so the media data never moves and the
// chunk offsets stay valid.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NitroEngine
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "license" && args.Length == 1)
            {
                Console.WriteLine("missing " + Machine());
                return 0;
            }
            if (command == "install" && args.Length == 2) return 1;
            if (command == "process" && args.Length == 4 && (args[1] == "nitro" || args[1] == "nova"))
            {
                try
                {
                    return Process(args[1] == "nova", args[2], args[3]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
            Console.Error.WriteLine("usage: NitroEngine license | install LEASE | process nitro|nova INPUT OUTPUT");
            return 2;
        }

        /// <summary>This device's code: the first 16 hex digits of SHA-256 of the machine and user names.</summary>
        private static string Machine()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        private static int Process(bool nova, string input, string output)
        {
            Console.WriteLine("preparing");
            byte[] data = File.ReadAllBytes(input);
            long moov = -1, moovSize = 0, headerSize = 0;
            for (long position = 0; position + 8 <= data.Length; )
            {
                long size = BigEndian(data, position, 4), header = 8;
                if (size == 1 && position + 16 <= data.Length)
                {
                    size = BigEndian(data, position + 8, 8);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = data.Length - position;
                }
                if (size < header || position + size > data.Length) break;
                if (Encoding.ASCII.GetString(data, (int)position + 4, 4) == "moov")
                {
                    moov = position;
                    moovSize = size;
                    headerSize = header;
                }
                position += size;
            }
            if (moov < 0)
            {
                Console.Error.WriteLine("no moov atom in " + input);
                return 1;
            }

            // The copy that goes to the end: the same children, plus Nova's tags.
            MemoryStream copy = new MemoryStream();
            copy.Write(new byte[8], 0, 8);
            copy.Write(data, (int)(moov + headerSize), (int)(moovSize - headerSize));
            if (nova)
            {
                Console.WriteLine("audio");
                byte[] tags = Encoding.ASCII.GetBytes("te_is_reencode\0Vague-infinity x RenviLix\0");
                WriteHeader(copy, 8 + tags.Length, "udta");
                copy.Write(tags, 0, tags.Length);
            }
            copy.Position = 0;
            WriteHeader(copy, copy.Length, "moov");
            Encoding.ASCII.GetBytes(nova ? "skip" : "free", 0, 4, data, (int)moov + 4);

            using (FileStream file = new FileStream(output, FileMode.Create, FileAccess.Write))
            {
                for (int done = 0; done < data.Length; )
                {
                    int count = Math.Min(1 << 20, data.Length - done);
                    file.Write(data, done, count);
                    done += count;
                    Console.WriteLine("processing " + (long)done * 100 / data.Length);
                }
                Console.WriteLine("saving");
                copy.WriteTo(file);
            }
            return 0;
        }

        private static long BigEndian(byte[] data, long at, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[at + i];
            return value;
        }

        private static void WriteHeader(Stream stream, long size, string type)
        {
            byte[] header = { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size };
            stream.Write(header, 0, 4);
            stream.Write(Encoding.ASCII.GetBytes(type), 0, 4);
        }
    }
}
