using PCLStorage;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;

namespace Plugin.XamarinFileEncryptorDecryptor
{
    /// <summary>
    /// Interface for XamarinFileEncryptorDecryptor
    /// </summary>
    public interface IXamarinFileEncryptorDecryptor
    {
        string GetAndroidExternalStoragePath();
    }
}
