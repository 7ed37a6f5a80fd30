/*
 * Runs XamEncDec's encrypt and decrypt calls and checks their results, then the folder rules and
 * failure paths they rest on. xUnit makes a new instance for each test, so each test gets its own
 * temp folder, which Dispose deletes. Encrypted output is judged by decrypting it again, by the
 * plain length in its first four bytes and by its size. Failing input is expected to give false,
 * an empty string or a message, and to leave existing files alone.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.XamarinFileEncryptorDecryptor.Tests
{
    public class XamEncDecTests : IDisposable
    {
        /// <summary>
        /// Pure ASCII, so Text.Length, 38, is also its byte count, which the length checks below
        /// rely on.
        /// </summary>
        const string Text = "Plain text of a file: 38 bytes in all.";
        const string Password = "s3cret";
        const string ResourceName = "Plugin.XamarinFileEncryptorDecryptor.Tests.sample.txt";
        /// <summary>
        /// The test assembly itself, which is expected to embed sample.txt under ResourceName with
        /// exactly ResourceText, trailing newline included.
        /// </summary>
        static readonly Assembly Resources = typeof(XamEncDecTests).Assembly;
        const string ResourceText = "A resource that an app embeds.\n";

        /// <summary>
        /// A new GUID-named folder under the system temp path, so tests never share files.
        /// </summary>
        readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(tmp, true);
        }

        /// <summary>
        /// Rewrites plain.txt in tmp with Text and returns the bare name, since the calls below
        /// take the folder and file name apart.
        /// </summary>
        string Plain()
        {
            File.WriteAllText(Path.Combine(tmp, "plain.txt"), Text);
            return "plain.txt";
        }

        // One test a job of ../shared/JOBS.md

        [Fact]
        public async Task EncryptFileAsNewFileWritesTheEncryptedForm()
        {
            // False keeps plain.txt, and the empty subfolder name puts plain.enc straight into
            // tmp, as TheFolderRuleChoosesWhereFilesGo checks.
            Assert.True(await XamEncDec.EncryptFileAsNewFile(false, false, tmp, "", Plain(), Password, "plain.enc"));

            byte[] encrypted = File.ReadAllBytes(Path.Combine(tmp, "plain.enc"));
            // The first four bytes, read in this machine's byte order, must hold the plain length,
            // 38.
            Assert.Equal(Text.Length, BitConverter.ToInt32(encrypted, 0));
            // Four bytes of length plus 64 more make 68 bytes in all for the 38-byte text.
            Assert.Equal(4 + 16 + 48, encrypted.Length);
            Assert.DoesNotContain("Plain text", Encoding.UTF8.GetString(encrypted));
        }

        [Fact]
        public async Task EncryptFileAsBase64StringGivesTheEncryptedForm()
        {
            string base64 = await XamEncDec.EncryptFileAsBase64String(false, false, tmp, "", Plain(), Password);

            Assert.Equal(Text.Length, BitConverter.ToInt32(Convert.FromBase64String(base64), 0));
        }

        [Fact]
        public async Task EncryptResourceFileAsBase64StringRoundTrips()
        {
            string base64 = await XamEncDec.EncryptResourceFileAsBase64String(Resources, ResourceName, Password);

            // The static encryptedString must keep the last result; xUnit runs one class's tests
            // one after another, so nothing changes it in between.
            Assert.Equal(base64, XamEncDec.encryptedString);
            Assert.Equal(ResourceText, await XamEncDec.DecryptEncryptedStringAsString(base64, Password));
        }

        [Fact]
        public async Task EncryptResourceFileAsNewFileRoundTrips()
        {
            Assert.True(await XamEncDec.EncryptResourceFileAsNewFile(Resources, ResourceName, false, tmp, "", "res.enc", Password));

            Assert.Equal(ResourceText, await XamEncDec.DecryptFileAsString(false, tmp, "", "res.enc", Password));
        }

        [Fact]
        public async Task DecryptEncryptedStringAsStringGivesThePlainText()
        {
            string base64 = await XamEncDec.EncryptFileAsBase64String(false, false, tmp, "", Plain(), Password);

            Assert.Equal(Text, await XamEncDec.DecryptEncryptedStringAsString(base64, Password));
        }

        [Fact]
        public async Task DecryptEncryptedStringAsNewFileWritesThePlainBytes()
        {
            string base64 = await XamEncDec.EncryptFileAsBase64String(false, false, tmp, "", Plain(), Password);

            Assert.True(await XamEncDec.DecryptEncryptedStringAsNewFile(false, tmp, "", base64, "out.txt", Password));
            Assert.Equal(Text, File.ReadAllText(Path.Combine(tmp, "out.txt")));
        }

        [Fact]
        public async Task DecryptFileAsStringGivesThePlainText()
        {
            await XamEncDec.EncryptFileAsNewFile(false, false, tmp, "", Plain(), Password, "plain.enc");

            Assert.Equal(Text, await XamEncDec.DecryptFileAsString(false, tmp, "", "plain.enc", Password));
        }

        [Fact]
        public async Task DecryptFileAsNewFileWritesThePlainBytes()
        {
            await XamEncDec.EncryptFileAsNewFile(false, false, tmp, "", Plain(), Password, "plain.enc");

            Assert.True(await XamEncDec.DecryptFileAsNewFile(false, tmp, "", "plain.enc", Password, "out.txt"));
            Assert.Equal(Text, File.ReadAllText(Path.Combine(tmp, "out.txt")));
        }

        [Fact]
        public void StoragePathsAreTheAppFolders()
        {
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), XamEncDec.GetLocalPath());
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), XamEncDec.GetRoamingPath());
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), XamEncDec.GetDocumentsPath());
        }

        [Fact]
        public async Task CreateFolderAndCreateFolder2MakeTheFolder()
        {
            await XamEncDec.CreateFolder(false, tmp, "made");
            Assert.True(Directory.Exists(Path.Combine(tmp, "made")));

            // CreateFolder2 takes only a name and makes it under the local path, so a GUID keeps
            // it apart and finally removes it.
            string name = Guid.NewGuid().ToString();
            string local = Path.Combine(XamEncDec.GetLocalPath(), name);
            XamEncDec.CreateFolder2(name);
            try
            {
                Assert.True(Directory.Exists(local));
            }
            finally
            {
                Directory.Delete(local);
            }
        }

        [Fact]
        public void CurrentGivesTheExternalStoragePath()
        {
            // The Android stub takes external storage from this variable, so Current must report
            // tmp.
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", tmp);

            Assert.True(CrossXamarinFileEncryptorDecryptor.IsSupported);
            Assert.Equal(tmp, CrossXamarinFileEncryptorDecryptor.Current.GetAndroidExternalStoragePath());
        }

        // The rules and error paths that the jobs rest on

        [Theory]
        [InlineData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17 })]
        [InlineData(new byte[] { 0, 255, 128, 10, 13, 0, 0, 254 })]
        [InlineData(new byte[0])]
        public async Task FilesRoundTripWhateverTheirLength(byte[] plain)
        {
            // The data covers 17 bytes, 8 bytes with zeros, 255 and codes 10 and 13, and an empty
            // file; each must come back byte for byte.
            File.WriteAllBytes(Path.Combine(tmp, "plain.bin"), plain);

            await XamEncDec.EncryptFileAsNewFile(false, false, tmp, "", "plain.bin", Password, "plain.enc");
            Assert.True(await XamEncDec.DecryptFileAsNewFile(false, tmp, "", "plain.enc", Password, "out.bin"));
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(tmp, "out.bin")));
        }

        [Fact]
        public async Task AWrongPasswordDoesNotGiveTheTextBack()
        {
            string base64 = await XamEncDec.EncryptFileAsBase64String(false, false, tmp, "", Plain(), Password);

            // The call must return rather than throw, and what it returns must differ from Text.
            Assert.NotEqual(Text, await XamEncDec.DecryptEncryptedStringAsString(base64, "wrong"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DeleteOriginalFileDecidesWhetherThePlainFileStays(bool deleteOriginalFile)
        {
            // True must delete plain.txt after encrypting, false must keep it.
            await XamEncDec.EncryptFileAsNewFile(deleteOriginalFile, false, tmp, "", Plain(), Password, "plain.enc");
            Assert.Equal(!deleteOriginalFile, File.Exists(Path.Combine(tmp, "plain.txt")));

            // Plain() writes plain.txt again first, so this check does not depend on the one
            // above.
            await XamEncDec.EncryptFileAsBase64String(deleteOriginalFile, false, tmp, "", Plain(), Password);
            Assert.Equal(!deleteOriginalFile, File.Exists(Path.Combine(tmp, "plain.txt")));
        }

        [Fact]
        public async Task TheFolderRuleChoosesWhereFilesGo()
        {
            // An empty subfolder name writes into the given folder, a name writes into that
            // subfolder of it.
            await XamEncDec.EncryptResourceFileAsNewFile(Resources, ResourceName, false, tmp, "", "res.enc", Password);
            Assert.True(File.Exists(Path.Combine(tmp, "res.enc")));

            await XamEncDec.EncryptResourceFileAsNewFile(Resources, ResourceName, false, tmp, "sub", "res.enc", Password);
            Assert.True(File.Exists(Path.Combine(tmp, "sub", "res.enc")));

            string name = Guid.NewGuid() + ".enc";
            string local = Path.Combine(XamEncDec.GetLocalPath(), name);
            try
            {
                // A folder that does not exist sends the file to the local path instead.
                await XamEncDec.EncryptResourceFileAsNewFile(Resources, ResourceName, false, Path.Combine(tmp, "missing"), "", name, Password);
                Assert.True(File.Exists(local));
                File.Delete(local);

                // True sends it to the local path even though tmp exists.
                await XamEncDec.EncryptResourceFileAsNewFile(Resources, ResourceName, true, tmp, "", name, Password);
                Assert.True(File.Exists(local));
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public async Task AMissingFileGivesFalseOrEmpty()
        {
            // plain.enc and plain.txt now exist, so the failing calls below can be checked not to
            // overwrite them.
            await XamEncDec.EncryptFileAsNewFile(false, false, tmp, "", Plain(), Password, "plain.enc");
            await XamEncDec.DecryptFileAsString(false, tmp, "", "plain.enc", Password);

            // A missing source file gives false from the new-file calls and an empty string from
            // the string calls.
            Assert.False(await XamEncDec.EncryptFileAsNewFile(false, false, tmp, "", "none.txt", Password, "plain.enc"));
            Assert.False(await XamEncDec.DecryptFileAsNewFile(false, tmp, "", "none.txt", Password, "plain.txt"));
            Assert.Equal("", await XamEncDec.EncryptFileAsBase64String(false, false, tmp, "", "none.txt", Password));
            Assert.Equal("", await XamEncDec.DecryptFileAsString(false, tmp, "", "none.txt", Password));

            // An existing new file stays as it was
            Assert.Equal(Text, File.ReadAllText(Path.Combine(tmp, "plain.txt")));
            Assert.Equal(Text, await XamEncDec.DecryptFileAsString(false, tmp, "", "plain.enc", Password));
        }

        [Fact]
        public async Task AMissingResourceGivesTheErrorMessage()
        {
            // A missing resource gives back a non-empty error message, which is not Base64,
            // instead of an encrypted string.
            string message = await XamEncDec.EncryptResourceFileAsBase64String(Resources, "none.txt", Password);
            Assert.NotEqual("", message);
            Assert.Throws<FormatException>(() => Convert.FromBase64String(message));

            // The target here is plain.txt, just written by Plain(); the call must give false,
            // store the same message and leave the file untouched.
            Assert.False(await XamEncDec.EncryptResourceFileAsNewFile(Resources, "none.txt", false, tmp, "", Plain(), Password));
            Assert.Equal(message, XamEncDec.encryptedString);
            Assert.Equal(Text, File.ReadAllText(Path.Combine(tmp, "plain.txt")));
        }

        [Fact]
        public async Task InputThatIsNotBase64GivesFalseAndTheMessage()
        {
            // Text that is not Base64 must give false, leave a message in decryptedString and
            // leave plain.txt, the target name, as it was.
            Assert.False(await XamEncDec.DecryptEncryptedStringAsNewFile(false, tmp, "", "not base64!", Plain(), Password));
            Assert.NotEqual("", XamEncDec.decryptedString);
            Assert.Equal(Text, File.ReadAllText(Path.Combine(tmp, "plain.txt")));
        }
    }
}
