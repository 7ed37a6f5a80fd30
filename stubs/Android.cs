// Stand-in for Android's Android.OS.Environment and Java.IO.File, from the
// device's platform, which doesn't run here: the external storage folder is the
// one that EXTERNAL_STORAGE names, as a device sets it, else the user's home.
namespace Android.OS
{
    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE");
                if (string.IsNullOrEmpty(path)) path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                return new Java.IO.File(path);
            }
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = path;
        }

        public string AbsolutePath { get; }
    }
}
