/*
 * Checks that RSA161 and RSARountines compute modular exponentiation by comparing them with
 * BigInteger.ModPow on random little-endian numbers of 21 and 64 bytes. Each engine is given y, x,
 * e and m through Init, then stepped with Update until it returns true, leaving the result in y.
 */
using System;
using System.Linq;
using System.Numerics;
using KeyManager;
using Xunit;

namespace KeyManager.Tests
{
    public class RSATests
    {
        private static byte[] RandomBytes(Random random, int length)
        {
            var bytes = new byte[length];
            random.NextBytes(bytes);
            return bytes;
        }

        private static BigInteger Number(byte[] littleEndian)
        {
            // The appended zero byte makes BigInteger read the bytes as a non-negative number.
            return new BigInteger(littleEndian.Concat(new byte[] { 0 }).ToArray());
        }

        private static void AssertModPow(int length, Func<byte[], byte[], byte[], byte[], byte[]> modPow)
        {
            // Seeding with the length makes each size repeat the same five inputs.
            var random = new Random(length);
            for (int round = 0; round < 5; round++)
            {
                byte[] m = RandomBytes(random, length);
                // Setting the top bit makes the modulus use its full length; clearing it in x
                // keeps x below m.
                m[length - 1] |= 0x80;
                byte[] x = RandomBytes(random, length);
                x[length - 1] &= 0x7F;
                byte[] e = new byte[length];
                Array.Copy(RandomBytes(random, 3), e, 3);
                // Setting bit 0 of e[2] makes the exponent at least 65536, so all three low bytes
                // are used.
                e[2] |= 1;
                byte[] expected = BigInteger.ModPow(Number(x), Number(e), Number(m)).ToByteArray();
                // Resizing pads with zeros to the full length and drops the extra sign byte that
                // ToByteArray adds when the top bit is set.
                Array.Resize(ref expected, length);

                Assert.Equal(expected, modPow(new byte[length], x, e, m));
            }
        }

        [Fact]
        public void RSA161_StepsToModPow()
        {
            AssertModPow(21, (y, x, e, m) =>
            {
                var rsa = new RSA161();
                rsa.Init(y, x, e, m, 21);
                while (!rsa.Update(y, x, e, 21)) { }
                return y;
            });
        }

        [Fact]
        public void RSARountines_StepsToModPow()
        {
            AssertModPow(64, (y, x, e, m) =>
            {
                var rsa = new RSARountines();
                rsa.Init(y, x, e, m, 64);
                while (!rsa.Update(y, x, e, 64)) { }
                return y;
            });
        }
    }
}
