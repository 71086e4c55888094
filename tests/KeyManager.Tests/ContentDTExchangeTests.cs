/*
 * xUnit tests of the ContentDTExchange block format. They check that keys and passwords survive a
 * round trip, and that decoding gives only empty arrays unless the static HASP factory-key flag is
 * set and the whole block is given. Further tests find the block inside a larger ParamBIN after
 * another object, read a raw dump through SaveBIN, and cover CRC16, Align and password padding.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using KeyManager;
using Xunit;
using ZalraNexHASP;

namespace KeyManager.Tests
{
    /// <summary>
    /// Tests sharing this collection name do not run in parallel, which matters because they change
    /// the static jeTovarniKlic flag.
    /// </summary>
    [Collection("HASP")]
    public class ContentDTExchangeTests
    {
        private readonly ContentDTExchange exchange = new ContentDTExchange();

        private static byte[][] Keys()
        {
            // A fixed seed makes every call return the same keys, so results can be compared with
            // a fresh Keys() call; key 0 stays all zeros.
            var random = new Random(7);
            var keys = new byte[8][];
            keys[0] = new byte[16];
            for (int j = 1; j < 8; j++)
            {
                keys[j] = new byte[16];
                random.NextBytes(keys[j]);
            }
            return keys;
        }

        private static string[] Passwords()
        {
            return Enumerable.Range(0, 53).Select(i => i == 0 ? string.Empty : "h" + i).ToArray();
        }

        private static void WithFactoryKey(Action action)
        {
            HASP.HaspInfo.jeTovarniKlic = true;
            try
            {
                action();
            }
            finally
            {
                // Resetting the flag in finally keeps a failing action from leaving it set for
                // later tests.
                HASP.HaspInfo.jeTovarniKlic = false;
            }
        }

        private static void AssertEmpty(byte[][] keys, string[] passwords)
        {
            // An empty result has eight all-zero 16-byte keys and 51 empty passwords.
            Assert.Equal(8, keys.Length);
            Assert.All(keys, k => Assert.Equal(new byte[16], k));
            Assert.Equal(51, passwords.Length);
            Assert.All(passwords, p => Assert.Equal(string.Empty, p));
        }

        [Fact]
        public void Serialize_ThenDeserialize_WithFactoryKey_GivesKeysAndPasswordsBack()
        {
            byte[][] keys = Keys();
            string[] passwords = Passwords();
            byte[][] outKeys = null;
            string[] outPasswords = null;

            byte[] block = exchange.Serialize(ref keys, ref passwords);
            WithFactoryKey(() => exchange.Deserialize(block, ref outKeys, ref outPasswords));

            Assert.Equal(Keys(), outKeys);
            Assert.Equal(Passwords(), outPasswords);
            // Bytes 28 to 33 of the block must not equal the plain zero-padded "h1".
            Assert.NotEqual(ContentDTExchange.PasswordFill("h1", 6), block.Skip(28).Take(6));
        }

        [Fact]
        public void Deserialize_WithoutFactoryKeyOrWholeBlock_GivesOnlyEmptyArrays()
        {
            byte[][] keys = Keys();
            string[] passwords = Passwords();
            byte[] block = exchange.Serialize(ref keys, ref passwords);

            // Without the factory flag, the same ref arrays are overwritten with empty ones.
            exchange.Deserialize(block, ref keys, ref passwords);
            AssertEmpty(keys, passwords);

            // Cutting the block to 511 bytes also yields empty arrays, even with the flag set.
            WithFactoryKey(() => exchange.Deserialize(block.Take(511).ToArray(), ref keys, ref passwords));
            AssertEmpty(keys, passwords);
        }

        [Fact]
        public void ParamBINSerialize_ThenDeserialize_FindsBlockAfterOtherObject()
        {
            // A nine-byte object whose first four bytes hold 9, its own length in little-endian,
            // placed ahead of an empty keys object.
            byte[] other = { 9, 0, 0, 0, 0x01, 1, 2, 3, 4 };
            byte[] paramBIN = other.Concat(exchange.AppendHead(new byte[516])).ToArray();
            byte[][] keys = Keys();
            string[] passwords = Passwords();
            byte[][] outKeys = null;
            string[] outPasswords = null;

            exchange.ParamBINSerialize(ref paramBIN, ref keys, ref passwords);
            WithFactoryKey(() => exchange.ParamBINDeserialize(ref paramBIN, ref outKeys, ref outPasswords));

            // Serializing in place must leave the preceding object untouched.
            Assert.Equal(other, paramBIN.Take(9));
            Assert.Equal(Keys(), outKeys);
            Assert.Equal(Passwords(), outPasswords);
        }

        [Fact]
        public void ParamBINDeserialize_WithoutKeysObject_LeavesKeysAndPasswordsEmpty()
        {
            byte[] paramBIN = { 9, 0, 0, 0, 0x01, 1, 2, 3, 4 };
            byte[][] keys = null;
            string[] passwords = null;
            int delka = 0;

            WithFactoryKey(() => exchange.ParamBINDeserialize(ref paramBIN, ref keys, ref passwords));

            AssertEmpty(keys, passwords);
            // When no keys object is found, the method returns 0 and delka ends at 9, the length
            // of the array that was scanned.
            Assert.Equal(0, exchange.GetKeysPasswordStream(ref paramBIN, ref delka));
            Assert.Equal(9, delka);
        }

        [Fact]
        public void SaveBIN_ReadsPasswordsAndKeysFromOffset22()
        {
            var dump = new MemoryStream();
            // Dump layout: 22 zero bytes, then 50 passwords of 6 bytes each, then 7 keys of 16
            // bytes each, 434 bytes in all.
            dump.Write(new byte[22], 0, 22);
            for (int i = 1; i < 51; i++)
                dump.Write(ContentDTExchange.PasswordFill(Passwords()[i], 6), 0, 6);
            for (int j = 1; j < 8; j++)
                dump.Write(Keys()[j], 0, 16);
            byte[] paramBIN = dump.ToArray();
            byte[][] keys = null;
            string[] passwords = null;

            exchange.SaveBIN(ref paramBIN, ref keys, ref passwords);

            Assert.Equal(Keys(), keys);
            Assert.Equal(Passwords().Take(51), passwords);
        }

        [Fact]
        public void CRC16_AlignAndPasswordFill_FollowTheBlockRules()
        {
            // The check value for the standard input "123456789".
            Assert.Equal(0x6F91, ContentDTExchange.CRC16(Encoding.ASCII.GetBytes("123456789")));

            byte[][] keys = { new byte[3] };
            string[] passwords = { null, "1234567890" };
            // Align pads keys to eight 16-byte arrays and passwords to 51 entries, turns null into
            // an empty string and cuts "1234567890" to six characters.
            exchange.Align(ref keys, ref passwords);

            Assert.Equal(8, keys.Length);
            Assert.All(keys, k => Assert.Equal(16, k.Length));
            Assert.Equal(51, passwords.Length);
            Assert.Equal(string.Empty, passwords[0]);
            Assert.Equal("123456", passwords[1]);

            // PasswordFill pads with zero bytes to six bytes, and PasswordTrim strips them off
            // again.
            byte[] filled = ContentDTExchange.PasswordFill("abc", 6);
            Assert.Equal(new byte[] { 0x61, 0x62, 0x63, 0, 0, 0 }, filled);
            Assert.Equal("abc", ContentDTExchange.PasswordTrim(filled));
        }
    }
}
