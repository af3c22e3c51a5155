/*
 * Round-trips a small file through filecrypt in a temporary folder deleted on Dispose: the
 * encrypted copy must be recognised as encrypted, the plain file must not, and decryption must
 * give back the original text.
 */
using System.IO;
using Xunit;

namespace GarvaNex.Tests
{
    public class FileCryptTests : System.IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("garvanex").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void EncryptedFile_IsRecognisedAndDecryptsToTheOriginal()
        {
            string plain = Path.Combine(dir, "layout.tmp"), enc = Path.Combine(dir, "layout.cld");
            File.WriteAllText(plain, "<Canvas/>");
            Assert.True(filecrypt.EncryptFile(plain, enc));
            Assert.True(filecrypt.IsEncrypted(enc));
            Assert.False(filecrypt.IsEncrypted(plain));
            Assert.Equal("<Canvas/>", new StreamReader(filecrypt.DecryptFile(enc)).ReadToEnd());
            // A failed encryption is reported, not taken for a saved file
            Assert.False(filecrypt.EncryptFile(Path.Combine(dir, "missing.tmp"), Path.Combine(dir, "out.cld")));
        }
    }
}
