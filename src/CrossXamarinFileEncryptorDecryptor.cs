using System;

namespace Plugin.XamarinFileEncryptorDecryptor
{
    public static class CrossXamarinFileEncryptorDecryptor
    {
        static Lazy<IXamarinFileEncryptorDecryptor> implementation = new Lazy<IXamarinFileEncryptorDecryptor>(() => CreateXamarinFileEncryptorDecryptor(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Whether an implementation is available on the current platform
        /// </summary>
        public static bool IsSupported
        {
            get { return implementation.Value == null ? false : true; }
        }

        /// <summary>
        /// Current implementation to use
        /// </summary>
        public static IXamarinFileEncryptorDecryptor Current
        {
            get
            {
                var ret = implementation.Value;
                if (ret == null)
                {
                    throw NotImplementedInReferenceAssembly();
                }
                return ret;
            }
        }

        static IXamarinFileEncryptorDecryptor CreateXamarinFileEncryptorDecryptor()
        {
#if PORTABLE
			return null;
#else
            return new XamarinFileEncryptorDecryptorImplementation();
#endif
        }

        internal static Exception NotImplementedInReferenceAssembly() => new NotImplementedException("This functionality is not implemented in the portable version of this assembly.  You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.");
    }
}
