/*
 * Keeps key and certificate files in one directory, storing each byte XORed with the low byte of
 * its offset within each 4096-byte read, and undoing that on the way out. SetSafer picks the
 * directory. The PutCert overloads write entries through Copy, and the GetCert overloads read them
 * back through the same Copy. ListOfCert and DeleteCert work on the directory's file names. Most
 * methods swallow exceptions and report failure as false or an empty result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace KeyManager
{
    class PGPStorage
    {
        public const string root_name = "root";
        public const string public_ext = ".public";
        public const string private_ext = ".private";
        public const string password_ext = ".password";

        static string SaferName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\db";

        /// <summary>
        /// XOR is its own inverse, so the same routine both stores and restores. Each byte is XORed
        /// with its index in the current chunk, so a byte 0x41 at index 3 becomes 0x42.
        /// </summary>
        static private void Copy(Stream src, Stream dest, int BufferSize)
        {
            byte[] data = new byte[BufferSize];
            int ReadCounter;
            while ((ReadCounter = src.Read(data, 0, data.Length)) > 0)
            {
                for (int i = 0; i < ReadCounter; i++)
                    data[i] = (byte)(data[i] ^ i);
                dest.Write(data, 0, ReadCounter);
            }
        }

        /// <summary>
        /// The extension is replaced, so "C:\keys\store" becomes the directory
        /// "C:\keys\store.file". A failure to create it is ignored and only shows up in later
        /// calls.
        /// </summary>
        static public void SetSafer(string SaferName)
        {
            PGPStorage.SaferName = Path.ChangeExtension(SaferName, ".file");
            try { if (!Directory.Exists(PGPStorage.SaferName)) Directory.CreateDirectory(PGPStorage.SaferName); }
            catch { }
        }

        /// <summary>
        /// Rewinds the source to position 0 before copying, so it must be seekable. FileMode.Create
        /// overwrites an existing entry of the same name.
        /// </summary>
        static public bool PutCert(string CertName, Stream fileStream)
        {
            try
            {
                using (FileStream fs = new FileStream(PGPStorage.SaferName + "\\" + CertName, FileMode.Create, FileAccess.Write))
                {
                    fileStream.Position = 0;
                    Copy(fileStream, fs, 4096);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        static public bool PutCert(string CertFileName)
        {
            bool res = false;
            if (File.Exists(CertFileName))
                using (FileStream fileStream = new FileStream(CertFileName, FileMode.Open, FileAccess.Read))
                    res = PutCert(Path.GetFileName(CertFileName), fileStream);
            return res;
        }

        static public bool GetCert(string CertFileName, Stream fileStream)
        {
            try
            {
                if (!File.Exists(PGPStorage.SaferName + "\\" + CertFileName)) return false;

                using (FileStream CertStream = new FileStream(PGPStorage.SaferName + "\\" + CertFileName, FileMode.Open, FileAccess.Read))
                    Copy(CertStream, fileStream, 4096);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The output file is created before the lookup and removed again if nothing could be read.
        /// Only the file-name part of the path is used as the stored entry's name.
        /// </summary>
        static public bool GetCertToFile(string CertFileName)
        {
            bool res = false;
            using (FileStream fs = new FileStream(CertFileName, FileMode.Create))
                res = PGPStorage.GetCert(Path.GetFileName(CertFileName), fs);
            if (!res) File.Delete(CertFileName);
            return res;
        }

        /// <summary>
        /// Returns an empty string both for a missing entry and for an empty one.
        /// </summary>
        static public string GetCert(string CertFileName)
        {
            using (MemoryStream ms = new MemoryStream())
                if (GetCert(CertFileName, ms))
                    return Encoding.ASCII.GetString(ms.ToArray());
            return string.Empty;
        }

        /// <summary>
        /// For ".asc", a non-empty argument without that extension is returned as is. Otherwise an
        /// existing file with the wanted extension is read. Failing both, "alice.public" loads the
        /// stored entry "alice.public".
        /// </summary>
        static public string GetCertOrFile(string CertFileName, string extension)
        {
            if (extension == ".asc" && Path.GetExtension(CertFileName) != ".asc" && !string.IsNullOrEmpty(CertFileName))
                return CertFileName;
            else if (Path.GetExtension(CertFileName) == extension && File.Exists(CertFileName))
                return File.ReadAllText(CertFileName);
            else
                return GetCert(Path.GetFileNameWithoutExtension(CertFileName) + extension);
        }

        static public bool DeleteCert(string CertFileName)
        {
            try
            {
                string fileName = PGPStorage.SaferName + "\\" + CertFileName;
                File.Delete(fileName);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Extensions are stripped and duplicates removed, so "alice.public" and "alice.private"
        /// list as one "alice". A missing directory yields an empty array.
        /// </summary>
        static public string[] ListOfCert()
        {
            List<string> result = new List<string>();
            try
            {
                FileInfo[] fis = new DirectoryInfo(PGPStorage.SaferName).GetFiles();
                for (int i = 0; i < fis.Length; ++i)
                {
                    FileSystemInfo fi = fis[i];
                    result.Add(Path.GetFileNameWithoutExtension(fi.Name));
                }
            }
            catch { }
            return result.Distinct().ToArray();
        }
    }
}
