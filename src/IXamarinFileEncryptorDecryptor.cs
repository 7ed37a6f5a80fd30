namespace Plugin.XamarinFileEncryptorDecryptor
{
    /// <summary>
    /// Interface for XamarinFileEncryptorDecryptor
    /// </summary>
    public interface IXamarinFileEncryptorDecryptor
    {
        /// <summary>
        /// Absolute path of the external storage directory on Android.
        /// </summary>
        string GetAndroidExternalStoragePath();
    }
}
