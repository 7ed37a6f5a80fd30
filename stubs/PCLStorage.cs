// Stand-in for PCLStorage, which NuGet here does not serve: only the members
// that src/XamEncDec.cs calls, doing the work on this machine's disk.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption
    {
        OpenIfExists,
        ReplaceExisting
    }

    public interface IFile
    {
        string Path { get; }
    }

    public interface IFolder
    {
        string Path { get; }

        Task<IFolder> CreateFolderAsync(string name, CreationCollisionOption option);

        Task<IFile> GetFileAsync(string name);

        Task<IFile> CreateFileAsync(string name, CreationCollisionOption option);
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public IFolder LocalStorage
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                Directory.CreateDirectory(path);
                return new DiskFolder(path);
            }
        }

        public IFolder RoamingStorage
        {
            get { return new DiskFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)); }
        }

        public Task<IFolder> GetFolderFromPathAsync(string path)
        {
            return Task.FromResult<IFolder>(Directory.Exists(path) ? new DiskFolder(path) : null);
        }
    }

    class DiskFolder : IFolder
    {
        public DiskFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<IFolder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            return Task.FromResult<IFolder>(new DiskFolder(Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName));
        }

        public Task<IFile> GetFileAsync(string name)
        {
            // Gives a file even for a name that doesn't exist, whereas PCLStorage throws a
            // file-not-found exception.
            return Task.FromResult<IFile>(new DiskFile(System.IO.Path.Combine(Path, name)));
        }

        public Task<IFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            string path = System.IO.Path.Combine(Path, name);
            // The option is ignored and an existing file is emptied, whereas PCLStorage with
            // OpenIfExists keeps its content.
            File.Create(path).Dispose();
            return Task.FromResult<IFile>(new DiskFile(path));
        }
    }

    class DiskFile : IFile
    {
        public DiskFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
