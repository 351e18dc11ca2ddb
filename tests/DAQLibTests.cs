/*
 * Round-trips files through DAQLib's Encrypt and Decrypt in a temporary folder. The tests check
 * that the encrypted bytes differ from the input, that decryption restores the input bytes under
 * the source's own extension rather than the requested one, and that missing inputs give false or
 * an empty string instead of an exception.
 */
using System.IO;
using STLEncryptor;
using Xunit;

namespace Imaging.Utility.Tests
{
    public class DAQLibTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ImagingUtilityTests", "stl");

        public DAQLibTests()
        {
            // xUnit constructs the class for each test, so the recursive delete gives every test
            // an empty folder.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
        }

        [Fact]
        public void EncryptsAFileAndDecryptsItBackUnderItsOwnExtension()
        {
            string model = Path.Combine(folder, "jaw.stl");
            byte[] content = System.Text.Encoding.ASCII.GetBytes("solid jaw\nfacet normal 0 0 1\nendsolid jaw\n");
            File.WriteAllBytes(model, content);
            string encrypted = Path.Combine(folder, "jaw.enc");

            Assert.True(DAQLib.Encrypt(encrypted, model));
            Assert.NotEqual(content, File.ReadAllBytes(encrypted));

            Directory.CreateDirectory(Path.Combine(folder, "out"));
            string decrypted = DAQLib.Decrypt(encrypted, Path.Combine(folder, "out", "jaw.out"));

            // Decrypt returns the path it wrote: the requested "jaw.out" with its extension
            // replaced by the stored ".stl".
            Assert.Equal(Path.Combine(folder, "out", "jaw.stl"), decrypted);
            Assert.Equal(content, File.ReadAllBytes(decrypted));

            // a file without an extension, whose last line is longer than an extension
            string plain = Path.Combine(folder, "jaw");
            File.WriteAllBytes(plain, content);
            Assert.True(DAQLib.Encrypt(encrypted, plain));
            Assert.Equal(content, File.ReadAllBytes(DAQLib.Decrypt(encrypted, Path.Combine(folder, "out", "plain.out"))));
        }

        [Fact]
        public void MissingFilesFailWithoutThrowing()
        {
            Assert.False(DAQLib.Encrypt(Path.Combine(folder, "a.enc"), Path.Combine(folder, "missing.stl")));
            // A missing source makes Encrypt return false, and a missing encrypted file makes
            // Decrypt return an empty path.
            Assert.Equal("", DAQLib.Decrypt(Path.Combine(folder, "missing.enc"), Path.Combine(folder, "a.out")));
        }
    }
}
