/*
 * Zips the directory named by the second argument into the archive path given first, replacing any
 * existing archive, and returns 0 on success or 1 on missing arguments or a missing directory.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ConsoleApplication
{
    class Program
    {

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("wrong number of arguments. Usage: ZIPTOOL archive.zip directory-path");
                return 1;
            }
            var archive = args[0];
            var directory = args[1];

            if (!Directory.Exists(directory))
            {
                Console.WriteLine("{0} is not a valid file or directory.", directory);
                return 1;
            }
            if (File.Exists(archive))
            {
                // The old archive is removed first, since CreateFromDirectory throws if the
                // destination file already exists.
                File.Delete(archive);
            }
            ZipFile.CreateFromDirectory(directory, archive);

            return 0;
        }
    }
}
