/*
 * Writes a keys-and-passwords block to the file named by the first argument and reads it back.
 * Seven random 16-byte keys and the given passwords are serialized, prefixed by AppendHead and
 * saved. The file is then parsed with ParamBINDeserialize and its non-empty passwords are printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace KeyManager.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // A file name and at least one password are required; with fewer arguments the program
            // prints usage and exits with 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe FILE PASSWORD...");
                return 1;
            }

            var exchange = new ContentDTExchange();
            byte[][] keys = new byte[8][];
            // Slot 0 is an empty string and at most 50 passwords follow it, e.g. arguments out.bin
            // a b give {"", "a", "b"}.
            string[] passwords = new[] { string.Empty }.Concat(args.Skip(1).Take(50)).ToArray();

            // Only keys 1 to 7 get random bytes; keys[0] stays null.
            using (var rng = new RNGCryptoServiceProvider())
                for (int j = 1; j < 8; j++)
                {
                    keys[j] = new byte[16];
                    rng.GetBytes(keys[j]);
                }

            byte[] block = exchange.Serialize(ref keys, ref passwords);
            File.WriteAllBytes(args[0], exchange.AppendHead(block));
            Console.WriteLine("{0}: {1} bytes, CRC16 0x{2:X4}", args[0], new FileInfo(args[0]).Length, ContentDTExchange.CRC16(block));

            byte[] paramBIN = File.ReadAllBytes(args[0]);
            byte[][] readKeys = null;
            string[] readPasswords = null;
            exchange.ParamBINDeserialize(ref paramBIN, ref readKeys, ref readPasswords);
            Console.WriteLine("Passwords read back: " + string.Join(" ", readPasswords.Where(p => p.Length > 0)));

            return 0;
        }
    }
}
