/*
 * Returns the Android external storage directory as an absolute path, the one member the interface
 * requires.
 */
using System;

namespace Plugin.XamarinFileEncryptorDecryptor
{
    /// <summary>
    /// Android implementation of IXamarinFileEncryptorDecryptor
    /// </summary>
    public class XamarinFileEncryptorDecryptorImplementation : IXamarinFileEncryptorDecryptor
    {

        public string GetAndroidExternalStoragePath()
        {
            return Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        }
    }
}
