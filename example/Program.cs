/*
 * Encrypts FILE from FOLDER with PASSWORD into FILE.enc there, keeping the plain file, then
 * decrypts FILE.enc and prints its text.
 */
using System;
using System.Threading.Tasks;
using Plugin.XamarinFileEncryptorDecryptor;

namespace Example
{
    class Program
    {
        // Usage: Example.exe FOLDER FILE PASSWORD
        static async Task Main(string[] args)
        {
            // Fewer than three arguments throw IndexOutOfRangeException.
            string folder = args[0], fileName = args[1], password = args[2];

            await XamEncDec.EncryptFileAsNewFile(false, false, folder, "", fileName, password, fileName + ".enc");
            Console.WriteLine(await XamEncDec.DecryptFileAsString(false, folder, "", fileName + ".enc", password));
        }
    }
}
