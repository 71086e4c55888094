/*
 * Encrypts and decrypts byte arrays with AES in ECB mode under one fixed 16-byte key. The three
 * public methods all route to one private routine; two of them decrypt and one encrypts.
 */
using System;
using System.Security.Cryptography;

namespace KeyManager
{
    internal static class ClassKeyManager
    {
        internal static class CryptKeys
        {
            private static readonly byte[] Klic = { 0x5A, 0x4E, 0x48, 0x41, 0x53, 0x50, 0x2D, 0x4B, 0x4D, 0x13, 0x37, 0xC4, 0x2B, 0x91, 0x6E, 0xF0 };

            public static byte[] DecryptAES_ECB(byte[] data)
            {
                return AES_ECB(data, false);
            }

            public static byte[] KryptujHWKlicAutorizacni(byte[] data)
            {
                return AES_ECB(data, true);
            }

            public static byte[] DekryptujHWKlicAutorizacni(byte[] data)
            {
                return AES_ECB(data, false);
            }

            // AES-128 v rezimu ECB pres cele 16bajtove bloky, posledni neuplny blok zustava
            private static byte[] AES_ECB(byte[] data, bool sifrovat)
            {
                // Working on a clone leaves the caller's array unchanged and carries the trailing
                // partial block through as it is; null data throws here.
                byte[] vysledek = (byte[])data.Clone();
                // Rounds the length down to whole blocks, e.g. 37 bytes give delka 32, and the
                // last 5 bytes stay plain.
                int delka = data.Length - data.Length % 16;

                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    // With no padding the output is exactly delka bytes long, so it fits back over
                    // the start of the clone.
                    aes.Padding = PaddingMode.None;
                    aes.Key = Klic;

                    using (ICryptoTransform transform = sifrovat ? aes.CreateEncryptor() : aes.CreateDecryptor())
                        Array.Copy(transform.TransformFinalBlock(data, 0, delka), vysledek, delka);
                }

                return vysledek;
            }
        }
    }
}
