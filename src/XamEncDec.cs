/*
 * Encrypts and decrypts files, embedded assembly resources and Base64 strings with AES under a
 * password, reading and writing through PCLStorage folders. Each file operation picks a root
 * folder, optionally opens or creates a subfolder under it, and reads the whole input into a byte
 * array. That array goes to EncryptByteArray or DecryptByteArray, which share one layout: a 4-byte
 * plaintext length, a 16-byte salt, then the ciphertext. Results come back as return values and
 * also through the public static fields, which receive exception messages too. Those fields are
 * shared by all callers and hold only the latest call's outcome.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PCLStorage;
using System.Linq;
using System.Reflection;

namespace Plugin.XamarinFileEncryptorDecryptor
{
    public class XamEncDec
    {
        /// <summary>
        /// Set by the encrypt-to-file methods: reset to false on entry, and true only after the
        /// encrypted bytes have been written.
        /// </summary>
        public static bool isFileEncrypted = false;
        /// <summary>
        /// Holds the Base64 output of the string-returning encrypt methods, or an exception message
        /// when an encrypt method catches a failure.
        /// </summary>
        public static string encryptedString;
        /// <summary>
        /// Holds decrypted text, or an exception message or folder path left by the decrypt-to-file
        /// and folder helpers. Read it before the next call overwrites it.
        /// </summary>
        public static string decryptedString;
        public static bool isFileCreated = false;

        /// <summary>
        /// Encrypts an existing file into newFileName in the same folder, and returns false without
        /// writing when the source is not on disk. Exceptions from folder lookup, reading or
        /// encrypting reach the caller; only a failed write or delete is caught.
        /// </summary>
        public static async Task<bool> EncryptFileAsNewFile(bool deleteOriginalFile, bool isLocal, string path, string folderName, string fileName, string password, string newFileName)
        {
            isFileEncrypted = false;

            // Root selection, repeated in the other file methods: isLocal picks app local storage.
            // Otherwise a non-empty path is opened, falling back to local storage if the lookup
            // gives null. An empty path also means local storage.
            IFolder rootFolder;
            if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
            else
            {
                if (path != "")
                {
                    rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                    if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                }
                else rootFolder = FileSystem.Current.LocalStorage;
            }

            IFolder folder;
            // A non-empty folderName is opened under the root and created first if absent; an
            // empty one means the root itself.
            if (folderName != "")
            {
                folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
            }
            else
            {
                folder = rootFolder;
            }

            IFile file = await folder.GetFileAsync(fileName);

            // Checks the resolved path through System.IO so the rest runs only for a file actually
            // present.
            if (File.Exists(file.Path))
            {
                // The whole file is loaded into memory before encrypting, so memory use grows with
                // file size.
                Stream stream = new FileStream(file.Path, FileMode.Open);

                byte[] stream2ByteArray = ToByteArray(stream);
                stream.Close();

                byte[] encryptedByteArray = await EncryptByteArray(stream2ByteArray, password);
                // ReplaceExisting overwrites any file already named newFileName.
                IFile newFile = await folder.CreateFileAsync(newFileName, PCLStorage.CreationCollisionOption.ReplaceExisting);

                try
                {
                    File.WriteAllBytes(newFile.Path, encryptedByteArray);
                    isFileEncrypted = true;

                    // The original is removed only after the encrypted copy is written, so a
                    // failed write leaves it in place.
                    if (deleteOriginalFile ) File.Delete(file.Path);
                }
                catch (Exception ex)
                {
                    isFileEncrypted = false;
                    // The message goes into encryptedString; callers look there after a false
                    // result.
                    encryptedString = ex.Message;
                }
            }

            return isFileEncrypted;
        }

        /// <summary>
        /// Same steps as EncryptFileAsNewFile, but returns the encrypted bytes as Base64 instead of
        /// writing a file. Returns an empty string when the file does not exist.
        /// </summary>
        public static async Task<string> EncryptFileAsBase64String(bool deleteOriginalFile, bool isLocal, string path, string folderName, string fileName, string password)
        {
            encryptedString = "";

            IFolder rootFolder;
            if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
            else
            {
                if (path != "")
                {
                    rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                    if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                }
                else rootFolder = FileSystem.Current.LocalStorage;
            }

            IFolder folder;
            if (folderName != "")
            {
                folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
            }
            else
            {
                folder = rootFolder;
            }

            IFile file = await folder.GetFileAsync(fileName);

            if (File.Exists(file.Path))
            {
                Stream stream = new FileStream(file.Path, FileMode.Open);

                byte[] stream2ByteArray = ToByteArray(stream);
                stream.Close();

                byte[] encryptedByteArray = await EncryptByteArray(stream2ByteArray, password);
                encryptedString = Convert.ToBase64String(encryptedByteArray);

                if (deleteOriginalFile ) File.Delete(file.Path);
            }

            return encryptedString;
        }

        /// <summary>
        /// Encrypts an embedded resource and returns Base64. On any failure the returned string is
        /// the exception message, including an unknown resourceName, for which
        /// GetManifestResourceStream returns null and reading then throws.
        /// </summary>
        public static async Task<string> EncryptResourceFileAsBase64String(Assembly assembly, string resourceName, string password)
        {
            encryptedString = "";

            try
            {
                Stream stream = assembly.GetManifestResourceStream(resourceName);
                byte[] stream2ByteArray = ToByteArray(stream);

                byte[] encryptedByteArray = await EncryptByteArray(stream2ByteArray, password);
                encryptedString = Convert.ToBase64String(encryptedByteArray);

                stream.Close();
            }
            catch (Exception ex)
            {
                encryptedString = ex.Message;
            }

            return encryptedString;
        }

        /// <summary>
        /// Encrypts an embedded resource into newFileName. Every step sits inside one try, so any
        /// failure returns false and leaves the message in encryptedString.
        /// </summary>
        public static async Task<bool> EncryptResourceFileAsNewFile(Assembly assembly, string resourceName, bool isLocal, string path, string folderName, string newFileName, string password)
        {
            isFileEncrypted = false;

            try
            {
                IFolder rootFolder;
                if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
                else
                {
                    if (path != "")
                    {
                        rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                        if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                    }
                    else rootFolder = FileSystem.Current.LocalStorage;
                }

                IFolder folder;
                if (folderName != "")
                {
                    folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                }
                else
                {
                    folder = rootFolder;
                }

                Stream stream = assembly.GetManifestResourceStream(resourceName);
                byte[] stream2ByteArray = ToByteArray(stream);

                byte[] encryptedByteArray = await EncryptByteArray(stream2ByteArray, password);
                IFile newFile = await folder.CreateFileAsync(newFileName, PCLStorage.CreationCollisionOption.ReplaceExisting);

                File.WriteAllBytes(newFile.Path, encryptedByteArray);
                isFileEncrypted = true;

                stream.Close();

                return isFileEncrypted;
            }
            catch (Exception ex)
            {
                isFileEncrypted = false;
                encryptedString = ex.Message;

                return isFileEncrypted;
            }
        }

        /// <summary>
        /// Decodes Base64, decrypts, and reads the plaintext as text; StreamReader honours a byte
        /// order mark and otherwise uses UTF-8. Malformed Base64 or a too-short payload throws to
        /// the caller, as there is no try here.
        /// </summary>
        public static async Task<string> DecryptEncryptedStringAsString(string encryptedString, string password)
        {
            decryptedString = "";

            var getBackEncryptedByteArray = Convert.FromBase64String(encryptedString);
            byte[] decryptedByteArray = await DecryptByteArray(getBackEncryptedByteArray, password);

            Stream newStream = new MemoryStream(decryptedByteArray);
            using (var reader = new StreamReader(newStream))
            {
                decryptedString = reader.ReadToEnd();
            }

            newStream.Close();

            return decryptedString;
        }

        /// <summary>
        /// Decrypts a Base64 string made by the encrypt methods into newFileName. Any failure
        /// returns false with the message in decryptedString.
        /// </summary>
        public static async Task<bool> DecryptEncryptedStringAsNewFile(bool isLocal, string path, string folderName, string encryptedString, string newFileName, string password)
        {
            isFileCreated = false;
            decryptedString = "";

            try
            {
                IFolder rootFolder;
                if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
                else
                {
                    if (path != "")
                    {
                        rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                        if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                    }
                    else rootFolder = FileSystem.Current.LocalStorage;
                }

                IFolder folder;
                if (folderName != "")
                {
                    // When a subfolder is used and the call succeeds, decryptedString is left
                    // holding the root folder's path.
                    decryptedString = rootFolder.Path;
                    folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                }
                else
                {
                    folder = rootFolder;
                }

                var getBackEncryptedByteArray = Convert.FromBase64String(encryptedString);
                byte[] decryptedByteArray = await DecryptByteArray(getBackEncryptedByteArray, password);
                IFile newFile = await folder.CreateFileAsync(newFileName, PCLStorage.CreationCollisionOption.ReplaceExisting);

                File.WriteAllBytes(newFile.Path, decryptedByteArray);
                isFileCreated = true;
            }
            catch (Exception ex)
            {
                isFileCreated = false;
                decryptedString = ex.Message;
            }

            return isFileCreated;
        }

        /// <summary>
        /// Reads and decrypts a file and returns its contents as text. Returns an empty string when
        /// the file is absent.
        /// </summary>
        public static async Task<string> DecryptFileAsString(bool isLocal, string path, string folderName, string fileName, string password)
        {
            decryptedString = "";

            IFolder rootFolder;
            if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
            else
            {
                if (path != "")
                {
                    rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                    if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                }
                else rootFolder = FileSystem.Current.LocalStorage;
            }

            IFolder folder;
            if (folderName != "")
            {
                folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
            }
            else
            {
                folder = rootFolder;
            }

            IFile file = await folder.GetFileAsync(fileName);

            if (File.Exists(file.Path))
            {
                Stream stream = new FileStream(file.Path, FileMode.Open);

                byte[] stream2ByteArray = ToByteArray(stream);
                stream.Close();
                byte[] decryptedByteArray = await DecryptByteArray(stream2ByteArray, password);

                Stream newStream = new MemoryStream(decryptedByteArray);
                using (var reader = new StreamReader(newStream))
                {
                    decryptedString = reader.ReadToEnd();
                }

                newStream.Close();
            }

            return decryptedString;
        }

        /// <summary>
        /// Decrypts a file into newFileName beside it and returns false when the source is absent.
        /// Only a failed write is caught, with its message stored in decryptedString.
        /// </summary>
        public static async Task<bool> DecryptFileAsNewFile(bool isLocal, string path, string folderName, string fileName, string password, string newFileName)
        {
            isFileCreated = false;

            IFolder rootFolder;
            if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
            else
            {
                if (path != "")
                {
                    rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                    if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                }
                else rootFolder = FileSystem.Current.LocalStorage;
            }

            IFolder folder;
            if (folderName != "")
            {
                folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
            }
            else
            {
                folder = rootFolder;
            }

            IFile file = await folder.GetFileAsync(fileName);

            if (File.Exists(file.Path))
            {
                Stream stream = new FileStream(file.Path, FileMode.Open);
                byte[] stream2ByteArray = ToByteArray(stream);
                stream.Close();
                byte[] decryptedByteArray = await DecryptByteArray(stream2ByteArray, password);
                IFile newFile = await folder.CreateFileAsync(newFileName, PCLStorage.CreationCollisionOption.ReplaceExisting);

                try
                {
                    File.WriteAllBytes(newFile.Path, decryptedByteArray);
                    isFileCreated = true;
                }
                catch (Exception ex)
                {
                    isFileCreated = false;
                    decryptedString = ex.Message;
                }
            }

            return isFileCreated;
        }

        public static string GetLocalPath()
        {
            return FileSystem.Current.LocalStorage.Path;
        }

        /// <summary>
        /// Returns an empty string on platforms where PCLStorage exposes no roaming storage.
        /// </summary>
        public static string GetRoamingPath()
        {
            string RoamingPath = "";

            if (FileSystem.Current.RoamingStorage != null) RoamingPath = FileSystem.Current.RoamingStorage.Path;

            return RoamingPath;
        }                

        /// <summary>
        /// Personal special folder of the current platform, taken from System.Environment rather
        /// than PCLStorage.
        /// </summary>
        public static string GetDocumentsPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Makes sure a folder exists, using the same root and subfolder rules as the file methods,
        /// and returns nothing. A creation failure is stored in decryptedString, while a failed
        /// root lookup throws.
        /// </summary>
        public static async Task CreateFolder( bool isLocal, string path, string folderName ) {

            decryptedString = "";

            IFolder rootFolder;
            if (isLocal) rootFolder = FileSystem.Current.LocalStorage;
            else
            {
                if (path != "")
                {
                    rootFolder = await FileSystem.Current.GetFolderFromPathAsync(path);
                    if (rootFolder == null) rootFolder = FileSystem.Current.LocalStorage;
                }
                else rootFolder = FileSystem.Current.LocalStorage;
            }

            try
            {
                IFolder folder;
                if (folderName != "")
                {
                    folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                }
                else
                {
                    folder = rootFolder;
                }
            }
            catch ( Exception ex ) {
                decryptedString = ex.Message;
            }

            return;
        }

        /// <summary>
        /// Synchronous variant that works only under local storage. It joins the path with "/",
        /// creates the directory only when it does not already exist, and stores any error message
        /// in decryptedString.
        /// </summary>
        public static void CreateFolder2(string folderName)
        {
            decryptedString = "";

            IFolder rootFolder;
            rootFolder = FileSystem.Current.LocalStorage;

            if ( !System.IO.Directory.Exists( rootFolder.Path + "/" + folderName ) ) {
                try {
                    System.IO.Directory.CreateDirectory( rootFolder.Path + "/" + folderName );
                    return;
                }
                catch ( Exception ex ) {
                    decryptedString = ex.Message;
                    return;
                }
            }
        }


        /// <summary>
        /// Needs a seekable stream, since it rewinds to position 0 and sizes the buffer from
        /// Length.
        /// </summary>
        private static byte[] ToByteArray(Stream stream)
        {
            stream.Position = 0;
            byte[] buffer = new byte[stream.Length];

            // Read can return fewer bytes than requested, so the loop keeps filling the remaining
            // space until Length bytes are copied.
            for (int totalBytesCopied = 0; totalBytesCopied < stream.Length;)
                totalBytesCopied += stream.Read(buffer, totalBytesCopied, System.Convert.ToInt32(stream.Length) - totalBytesCopied);
            return buffer;
        }

        /// <summary>
        /// Produces length(4) + salt(16) + ciphertext. For example, a 20-byte input is padded by
        /// AES's default PKCS7 padding to 32 bytes of ciphertext, giving 4 + 16 + 32 = 52 bytes.
        /// </summary>
        private static async Task<byte[]> EncryptByteArray(byte[] byteArrayInput, string password)
        {
            // A fresh 16-byte GUID serves as the PBKDF2 salt, so the same password and input give
            // different output on each call. The salt is stored in the output so decryption can
            // derive the same key again.
            byte[] ivSeed = Guid.NewGuid().ToByteArray();
            var rfc = new Rfc2898DeriveBytes(password, ivSeed);
            // The first 16 derived bytes form an AES-128 key and the next 16 the IV;
            // DecryptByteArray must request them in the same order and sizes.
            byte[] Key = rfc.GetBytes(16);
            byte[] IV = rfc.GetBytes(16);

            byte[] encrypted;
            using (var mstream = new MemoryStream())
            using (var aesProvider = new AesCryptoServiceProvider())
            using (var cryptoStream = new CryptoStream(mstream, aesProvider.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
            {
                cryptoStream.Write(byteArrayInput, 0, byteArrayInput.Length);
                // FlushFinalBlock writes the padded last block, which must happen before mstream
                // is read or the tail would be missing.
                cryptoStream.FlushFinalBlock();

                encrypted = mstream.ToArray();
            }

            // BitConverter uses the machine's byte order, and DecryptByteArray reads it back the
            // same way.
            byte[] messageLength = BitConverter.GetBytes(byteArrayInput.Length);
            // The salt is prepended first and the length second, which puts the length at the
            // front: [length][salt][ciphertext].
            encrypted = Prepend(encrypted, ivSeed);
            encrypted = Prepend(encrypted, messageLength);

            return encrypted;
        }

        /// <summary>
        /// Reverses EncryptByteArray's layout. Padding is None, so the decryptor keeps the padding
        /// bytes and the stored length trims them; a wrong password therefore raises no padding
        /// error and yields arbitrary bytes. An input under 20 bytes makes Shift throw.
        /// </summary>
        private static async Task<byte[]> DecryptByteArray(byte[] bytesToDecrypt, string password)
        {
            var (messageLengthAs32Bits, bytesWithIv) = Shift(bytesToDecrypt, 4);
            var length = BitConverter.ToInt32(messageLengthAs32Bits, 0);

            var (ivSeed, encrypted) = Shift(bytesWithIv, 16);

            var rfc = new Rfc2898DeriveBytes(password, ivSeed);
            byte[] Key = rfc.GetBytes(16);
            byte[] IV = rfc.GetBytes(16);

            using (var mStream = new MemoryStream(encrypted))
            using (var aesProvider = new AesCryptoServiceProvider() { Padding = PaddingMode.None })
            using (var cryptoStream = new CryptoStream(mStream, aesProvider.CreateDecryptor(Key, IV), CryptoStreamMode.Read))
            {
                // Sized to the ciphertext, which for EncryptByteArray output is at least length
                // bytes because padding only adds.
                byte[] decrypted = new byte[encrypted.Length];
                int totalBytesRead = 0, bytesRead;
                // Reads until length plaintext bytes are gathered or the stream ends, since Read
                // may return fewer bytes than asked. In the 52-byte example it stops after 20
                // bytes.
                while (totalBytesRead < length && (bytesRead = cryptoStream.Read(decrypted, totalBytesRead, length - totalBytesRead)) > 0)
                    totalBytesRead += bytesRead;
                // Take trims to length, dropping the padding and any unused buffer space.
                return decrypted.Take(length).ToArray();
            }
        }

        /// <summary>
        /// Splits bytes into its first size bytes and the rest, both as new arrays. Throws when
        /// bytes is shorter than size, because the remainder length would be negative.
        /// </summary>
        private static (byte[], byte[]) Shift(byte[] bytes, int size)
        {
            var head = new byte[size];
            var rest = new byte[bytes.Length - size];
            Array.Copy(bytes, 0, head, 0, head.Length);
            Array.Copy(bytes, head.Length, rest, 0, rest.Length);

            return (head, rest);
        }

        /// <summary>
        /// Returns a new array with bytesToPrepend first and bytes after it; neither input is
        /// modified.
        /// </summary>
        private static byte[] Prepend(byte[] bytes, byte[] bytesToPrepend)
        {
            var bytesToReturn = new byte[bytes.Length + bytesToPrepend.Length];
            bytesToPrepend.CopyTo(bytesToReturn, 0);
            bytes.CopyTo(bytesToReturn, bytesToPrepend.Length);
            return bytesToReturn;
        }

    }
}
