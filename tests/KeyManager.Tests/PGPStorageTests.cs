/*
 * xUnit tests of PGPStorage as a certificate store rooted at a temporary path set through
 * SetSafer. They store certificates from a stream and from a file, check that the file on disk
 * differs from the text, and list, read and delete entries. They also resolve a certificate from
 * literal text, from a file path, or from a stored name.
 */
using System;
using System.IO;
using System.Text;
using KeyManager;
using Xunit;

namespace KeyManager.Tests
{
    public class PGPStorageTests
    {
        private const string Text = "-----BEGIN PGP PUBLIC KEY BLOCK-----\nmQENBFtest\n";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own store under a
        /// fresh GUID path.
        /// </summary>
        private readonly string safer = Path.Combine(Path.GetTempPath(), "pgp" + Guid.NewGuid().ToString("N"));

        public PGPStorageTests()
        {
            PGPStorage.SetSafer(safer);
        }

        [Fact]
        public void PutCert_FromStream_IsStoredHiddenListedReadAndDeleted()
        {
            Assert.True(PGPStorage.PutCert(PGPStorage.root_name + PGPStorage.public_ext, new MemoryStream(Encoding.ASCII.GetBytes(Text))));

            // The certificate lands as root.public in a folder named safer plus ".file".
            string stored = File.ReadAllText(Path.Combine(safer + ".file", "root.public"));
            Assert.NotEqual(Text, stored);
            // Listing gives names without their extension.
            Assert.Equal(new[] { "root" }, PGPStorage.ListOfCert());
            Assert.Equal(Text, PGPStorage.GetCert("root.public"));

            Assert.True(PGPStorage.DeleteCert("root.public"));
            // After deletion, the string overload returns an empty string and the stream overload
            // returns false.
            Assert.Equal(string.Empty, PGPStorage.GetCert("root.public"));
            Assert.False(PGPStorage.GetCert("root.public", new MemoryStream()));
        }

        [Fact]
        public void PutCert_FromFile_ComesBackByGetCertToFile()
        {
            string name = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".asc");
            File.WriteAllText(name, Text);

            Assert.True(PGPStorage.PutCert(name));
            File.Delete(name);
            // The certificate is written back to the same path it was stored from.
            Assert.True(PGPStorage.GetCertToFile(name));
            Assert.Equal(Text, File.ReadAllText(name));
            File.Delete(name);

            // Once the source file is gone, storing it again fails.
            Assert.False(PGPStorage.PutCert(name));
            Assert.False(PGPStorage.GetCertToFile("missing.asc"));
            // A failed lookup creates no file in the working directory.
            Assert.False(File.Exists("missing.asc"));
        }

        [Fact]
        public void GetCertOrFile_TakesTextFileOrStoredCert()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".asc");
            File.WriteAllText(file, Text);
            PGPStorage.PutCert("user.private", new MemoryStream(Encoding.ASCII.GetBytes(Text + "private")));

            // Certificate text is returned as it is, and a path to a file returns that file's
            // contents.
            Assert.Equal(Text, PGPStorage.GetCertOrFile(Text, ".asc"));
            Assert.Equal(Text, PGPStorage.GetCertOrFile(file, ".asc"));
            // With private_ext, the lookup finds the entry stored as user.private; an unknown name
            // gives an empty string.
            Assert.Equal(Text + "private", PGPStorage.GetCertOrFile("user.asc", PGPStorage.private_ext));
            Assert.Equal(string.Empty, PGPStorage.GetCertOrFile("nobody.asc", PGPStorage.private_ext));
            File.Delete(file);
        }
    }
}
