/*
 * Converts up to 50 six-byte passwords and 7 sixteen-byte keys to a fixed binary block and back,
 * and finds that block inside a larger parameter image made of length-prefixed records. Align
 * first shapes the arrays to 51 passwords and 8 keys, and slot 0 of each never takes part in any
 * byte layout. Serialize writes the payload, two CRC16 checksums and a marker, has CryptKeys
 * encrypt it, and puts a header flagged 0xFE in front. Deserialize reads that header and picks a
 * decryption by its flag. GetKeysPasswordStream finds the type 0x03 record that the ParamBIN
 * methods overwrite or read, and AppendHead builds such a record.
 */
using System;
using System.IO;
using System.Linq;

namespace KeyManager
{
    public class ContentDTExchange
    {
        /// <summary>
        /// Has 256 entries, one per byte value, because CRC16 indexes it with the low byte of the
        /// running CRC xored with the data byte.
        /// </summary>
        private static ushort[] CRCTABLE = new ushort[] {
            0x0000, 0x1189, 0x2312, 0x329B, 0x4624, 0x57AD, 0x6536, 0x74BF,
            0x8C48, 0x9DC1, 0xAF5A, 0xBED3, 0xCA6C, 0xDBE5, 0xE97E, 0xF8F7,
            0x1081, 0x0108, 0x3393, 0x221A, 0x56A5, 0x472C, 0x75B7, 0x643E,
            0x9CC9, 0x8D40, 0xBFDB, 0xAE52, 0xDAED, 0xCB64, 0xF9FF, 0xE876,
            0x2102, 0x308B, 0x0210, 0x1399, 0x6726, 0x76AF, 0x4434, 0x55BD,
            0xAD4A, 0xBCC3, 0x8E58, 0x9FD1, 0xEB6E, 0xFAE7, 0xC87C, 0xD9F5,
            0x3183, 0x200A, 0x1291, 0x0318, 0x77A7, 0x662E, 0x54B5, 0x453C,
            0xBDCB, 0xAC42, 0x9ED9, 0x8F50, 0xFBEF, 0xEA66, 0xD8FD, 0xC974,
            0x4204, 0x538D, 0x6116, 0x709F, 0x0420, 0x15A9, 0x2732, 0x36BB,
            0xCE4C, 0xDFC5, 0xED5E, 0xFCD7, 0x8868, 0x99E1, 0xAB7A, 0xBAF3,
            0x5285, 0x430C, 0x7197, 0x601E, 0x14A1, 0x0528, 0x37B3, 0x263A,
            0xDECD, 0xCF44, 0xFDDF, 0xEC56, 0x98E9, 0x8960, 0xBBFB, 0xAA72,
            0x6306, 0x728F, 0x4014, 0x519D, 0x2522, 0x34AB, 0x0630, 0x17B9,
            0xEF4E, 0xFEC7, 0xCC5C, 0xDDD5, 0xA96A, 0xB8E3, 0x8A78, 0x9BF1,
            0x7387, 0x620E, 0x5095, 0x411C, 0x35A3, 0x242A, 0x16B1, 0x0738,
            0xFFCF, 0xEE46, 0xDCDD, 0xCD54, 0xB9EB, 0xA862, 0x9AF9, 0x8B70,
            0x8408, 0x9581, 0xA71A, 0xB693, 0xC22C, 0xD3A5, 0xE13E, 0xF0B7,
            0x0840, 0x19C9, 0x2B52, 0x3ADB, 0x4E64, 0x5FED, 0x6D76, 0x7CFF,
            0x9489, 0x8500, 0xB79B, 0xA612, 0xD2AD, 0xC324, 0xF1BF, 0xE036,
            0x18C1, 0x0948, 0x3BD3, 0x2A5A, 0x5EE5, 0x4F6C, 0x7DF7, 0x6C7E,
            0xA50A, 0xB483, 0x8618, 0x9791, 0xE32E, 0xF2A7, 0xC03C, 0xD1B5,
            0x2942, 0x38CB, 0x0A50, 0x1BD9, 0x6F66, 0x7EEF, 0x4C74, 0x5DFD,
            0xB58B, 0xA402, 0x9699, 0x8710, 0xF3AF, 0xE226, 0xD0BD, 0xC134,
            0x39C3, 0x284A, 0x1AD1, 0x0B58, 0x7FE7, 0x6E6E, 0x5CF5, 0x4D7C,
            0xC60C, 0xD785, 0xE51E, 0xF497, 0x8028, 0x91A1, 0xA33A, 0xB2B3,
            0x4A44, 0x5BCD, 0x6956, 0x78DF, 0x0C60, 0x1DE9, 0x2F72, 0x3EFB,
            0xD68D, 0xC704, 0xF59F, 0xE416, 0x90A9, 0x8120, 0xB3BB, 0xA232,
            0x5AC5, 0x4B4C, 0x79D7, 0x685E, 0x1CE1, 0x0D68, 0x3FF3, 0x2E7A,
            0xE70E, 0xF687, 0xC41C, 0xD595, 0xA12A, 0xB0A3, 0x8238, 0x93B1,
            0x6B46, 0x7ACF, 0x4854, 0x59DD, 0x2D62, 0x3CEB, 0x0E70, 0x1FF9,
            0xF78F, 0xE606, 0xD49D, 0xC514, 0xB1AB, 0xA022, 0x92B9, 0x8330,
            0x7BC7, 0x6A4E, 0x58D5, 0x495C, 0x3DE3, 0x2C6A, 0x1EF1, 0x0F78
        };

        /// <summary>
        /// Each record is an Int32 total length that counts its own 5-byte header, followed by a
        /// type byte. Example: a 10-byte record of type 0x01, then a 521-byte record of type 0x03
        /// at offset 10, returns 15 and sets delkaObjektu to 516.
        /// </summary>
        public int GetKeysPasswordStream(ref byte[] paramBIN, ref int delkaObjektu)
        {
            int i = 0;

            while (i < paramBIN?.Length)
            {
                delkaObjektu = BitConverter.ToInt32(paramBIN, i);

                // A zero length ends the walk, because adding it to i would never move forward.
                if (delkaObjektu == 0)
                    break;

                switch (paramBIN[i + 4])
                {
                    case 0x03:
                        delkaObjektu -= 5;
                        return i + 5;
                }

                i += delkaObjektu;
            }

            // When no record is found, this returns 0 and the length of the whole array, or 0 for
            // null. Callers read 0 as absence, since a found payload always starts at offset 5 or
            // later.
            delkaObjektu = (paramBIN?.Length ?? 0);
            return 0;
        }

        /// <summary>
        /// Decodes with the ANSI code page of the current UI culture and cuts at the first NUL, so
        /// the zero padding from PasswordFill is dropped. A round trip needs the same code page on
        /// both sides.
        /// </summary>
        public static string PasswordTrim(byte[] bytes)
        {
            var encoding = System.Text.Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage);
            var passw = encoding.GetString(bytes);
            var zerolocation = passw.IndexOf('\0');
            return zerolocation >= 0 ? passw.Substring(0, zerolocation) : passw;
        }

        public static byte[] PasswordFill(string passw, int len)
        {
            var encoding = System.Text.Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage);
            var bytes = encoding.GetBytes(passw);
            // Array.Resize pads with zero bytes or truncates to exactly len bytes, so every field
            // keeps a fixed width.
            Array.Resize(ref bytes, len);
            return bytes;
        }

        /// <summary>
        /// Table-driven CRC: it starts at 0xFFFF, and for each byte it shifts right by 8 and xors
        /// in the table entry. There is no final xor, so an empty array returns 0xFFFF.
        /// </summary>
        public static ushort CRC16(byte[] CP)
        {
            ushort crc = 0xFFFF;

            for (int i = 0; i < CP.Length; i++)
                crc = (ushort)((crc >> 8) ^ (CRCTABLE[(crc ^ CP[i]) & 0xFF]));

            return crc;
        }

        /// <summary>
        /// Pads passwords to at least 51 entries, turns null entries into empty strings and cuts
        /// longer ones to 6 characters. Entries past index 50 are left as they are.
        /// </summary>
        public void Align(ref byte[][] keys, ref string[] passwords)
        {
            if (passwords == null)
                passwords = new string[] { };

            if (passwords?.Length < 51)
                Array.Resize(ref passwords, 51);

            for (int i = 0; i < passwords.Length && i < 51; i++)
            {
                if (string.IsNullOrEmpty(passwords[i]))
                    passwords[i] = string.Empty;
                else if (passwords[i].Length > 6)
                    passwords[i] = passwords[i].Substring(0, 6);
            }

            if (keys?.Length != 8)
                Array.Resize(ref keys, 8);

            // Each key is zero-padded or truncated to 16 bytes, and a null entry becomes 16 zero
            // bytes.
            for (int i = 0; i < keys.Length; i++)
                if (keys[i]?.Length != 16)
                    Array.Resize(ref keys[i], 16);
        }

        public void Deserialize(byte[] KP, ref byte[][] keys, ref string[] passwords)
        {
            Deserialize(new MemoryStream(KP), ref keys, ref passwords);
        }

        public void Deserialize(MemoryStream memStream, ref byte[][] keys, ref string[] passwords)
        {
            var reader = new BinaryReader(memStream);

            // The caller's arrays are replaced, not filled. Any input that fails the checks below
            // therefore yields default arrays.
            keys = null;
            passwords = null;

            Align(ref keys, ref passwords);

            // The input must hold at least 512 bytes and start with the 0x204400 marker.
            if (reader.BaseStream.Length >= 512 && reader.ReadUInt32() == 0x204400)
            {
                MemoryStream priv_memStream;
                int i, j;
                ushort size;
                byte[] buffer;

                priv_memStream = new MemoryStream();
                // The header is 26 bytes: a 4-byte marker, the flag mask, two 8-byte update
                // passwords, 4 ignored bytes and the flags byte.
                byte flagmask = reader.ReadByte();

                string[] updatepasswords = { PasswordTrim(reader.ReadBytes(8)), PasswordTrim(reader.ReadBytes(8)) };
                reader.ReadBytes(4);
                var flags = reader.ReadByte();

                // The arrays are only filled when HaspInfo.jeTovarniKlic is true.
                if (ZalraNexHASP.HASP.HaspInfo.jeTovarniKlic)
                {
                    if (flags == 0xFF && flagmask != 0xFC)
                    {
                        // The 0xFF path reads a length-prefixed block and AES-decrypts it when it
                        // is non-empty. It then skips 10 bytes inside the decrypted data.
                        size = reader.ReadUInt16();
                        buffer = reader.ReadBytes(size);

                        if (size != 0)
                            buffer = ClassKeyManager.CryptKeys.DecryptAES_ECB(buffer);

                        priv_memStream = new MemoryStream(buffer);
                        reader = new BinaryReader(priv_memStream);

                        reader.ReadUInt16();
                        reader.ReadBytes(8);
                    }

                    // This path matches what Serialize writes: a size word and then a 488-byte
                    // encrypted block.
                    if (flags == 0xFE)
                    {
                        reader.ReadUInt16();
                        priv_memStream = new MemoryStream(ClassKeyManager.CryptKeys.DekryptujHWKlicAutorizacni(reader.ReadBytes(488)));
                        reader = new BinaryReader(priv_memStream);
                    }

                    // If flags is neither 0xFF nor 0xFE, reading goes on at offset 26 of the outer
                    // stream.
                    long poz = reader.BaseStream.Position;

                    // 50 passwords × 6 bytes = 300 bytes, then 7 keys × 16 bytes = 112 bytes.
                    for (i = 1; i < 51; i++)
                        passwords[i] = PasswordTrim(reader.ReadBytes(6));

                    for (j = 1; j < 8; j++)
                        keys[j] = reader.ReadBytes(16);

                    // After the 0x5AA5 marker, the two CRC words are read past but not compared.
                    if (reader.ReadUInt16() == 0x5AA5)
                    {
                        reader.ReadUInt16();
                        reader.ReadUInt16();
                        reader.BaseStream.Position = poz;
                    }

                    // The update passwords become entries 51 and 52 only when at least one of them
                    // is non-empty.
                    if (!string.IsNullOrEmpty(updatepasswords[0]) || !string.IsNullOrEmpty(updatepasswords[1]))
                        passwords = passwords.Concat<string>(updatepasswords).ToArray();
                }
            }
        }

        public byte[] Serialize(ref byte[][] keys, ref string[] passwords)
        {
            BinaryWriter writer;
            MemoryStream memStream = new MemoryStream();
            int i, j;
            BinaryReader reader = new BinaryReader(memStream);
            writer = new BinaryWriter(memStream);
            ushort size = 0;
            ushort crc1 = 0;
            ushort crc2 = 0;

            Align(ref keys, ref passwords);

            for (i = 1; i < 51; i++)
                writer.Write(PasswordFill(passwords[i], 6));

            for (j = 1; j < 8; j++)
                writer.Write(keys[j]);

            // 300 + 112 = 412 bytes of payload.
            size = (ushort)memStream.Position;

            // The reader shares this stream, so the checksums cover exactly the bytes just
            // written: first the passwords, then the keys.
            memStream.Position = 0;

            crc1 = CRC16(reader.ReadBytes(300));
            crc2 = CRC16(reader.ReadBytes(112));

            writer.Write((ushort)0x5AA5);
            writer.Write(crc1);
            writer.Write(crc2);
            // 412 bytes plus the 6 bytes of marker and CRCs make 418. SetLength pads the rest with
            // zeros up to 488.
            memStream.SetLength(488);

            var zaloha = ClassKeyManager.CryptKeys.KryptujHWKlicAutorizacni(memStream.ToArray());

            memStream.Position = 0;

            // The 28-byte header is written over the start of the same stream, and the encrypted
            // block follows it. Update passwords go into the header only when Align left more than
            // 51 entries.
            writer.Write(0x204400u);
            writer.Write((byte)0);
            if (passwords.Length > 51)
            {
                writer.Write(PasswordFill(passwords[51], 8));
                writer.Write(PasswordFill(passwords[52], 8));
            }
            else
            {
                writer.Write(new byte[8]);
                writer.Write(new byte[8]);
            }

            writer.Write(new byte[4]);
            writer.Write((byte)0xFE);
            writer.Write(size);
            writer.Write(zaloha);

            return memStream.ToArray();
        }

        public void ParamBINSerialize(ref byte[] paramBIN, ref byte[][] keys, ref string[] passwords)
        {
            int delkaObjektu = 0;
            int prvniObjekt = GetKeysPasswordStream(ref paramBIN, ref delkaObjektu);

            if (prvniObjekt > 0)
            {
                byte[] keypass = Serialize(ref keys, ref passwords);
                // paramBIN keeps its length, and the copy stops at the shorter of the record
                // payload and the serialized block. Nothing is written when no 0x03 record exists.
                Array.Copy(keypass, 0, paramBIN, prvniObjekt, Math.Min(delkaObjektu, keypass.Length));
            }
        }

        public void ParamBINDeserialize(ref byte[] paramBIN, ref byte[][] keys, ref string[] passwords)
        {
            int delkaObjektu = 0;
            int prvniObjekt = GetKeysPasswordStream(ref paramBIN, ref delkaObjektu);

            // Align supplies defaults in case no record exists. When one is found, Deserialize
            // replaces them.
            Align(ref keys, ref passwords);

            if (prvniObjekt > 0)
            {
                byte[] keypass = paramBIN.Skip(prvniObjekt).Take(delkaObjektu).ToArray();
                Deserialize(keypass, ref keys, ref passwords);
            }
        }

        public byte[] AppendHead(byte[] paramBIN)
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());

            // The length includes the 5 header bytes, so GetKeysPasswordStream later finds this
            // record. Example: a 516-byte payload is stored with length 521.
            writer.Write((UInt32)(paramBIN.Length + 5));
            writer.Write((byte)0x03);
            writer.Write(paramBIN);

            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        public void SaveBIN(ref byte[] paramBIN, ref byte[][] keys, ref string[] passwords)
        {
            var memStream = new MemoryStream(paramBIN ?? new byte[] { });
            int i, j;
            BinaryReader reader = new BinaryReader(memStream);

            keys = null;
            passwords = null;

            Align(ref keys, ref passwords);
            // In this raw layout, 50 six-byte passwords start at offset 22, followed by 7
            // sixteen-byte keys. The data is not encrypted and has no header check.
            memStream.Position = 22;

            // Both loops stop when the stream runs out, and the slots left unread keep their Align
            // defaults. Near the end, ReadBytes may return fewer bytes than asked for.
            for (i = 1; i < 51 && memStream.Position < memStream.Length; i++)
                passwords[i] = PasswordTrim(reader.ReadBytes(6));

            for (j = 1; j < 8 && memStream.Position < memStream.Length; j++)
                keys[j] = reader.ReadBytes(16);
        }
    }
}
