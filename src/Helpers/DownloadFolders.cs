using System.IO;

namespace JaldeVik.Helpers
{
    /// <summary>
    /// Where the tools save: their folders under the user's Downloads folder, and free file names
    /// in them.
    /// </summary>
    public static class DownloadFolders
    {
        /// <summary>
        /// A tool's folder under the user's Downloads folder, created when missing.
        /// </summary>
        public static string Get(string name)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The file name in the folder, or, when it is taken, the first free name_1, name_2 and so
        /// on. For example, with a.zip taken and a_1.zip taken, it picks a_2.zip. The check and the
        /// later create are separate steps, so two files with the same name can race for the same
        /// path.
        /// </summary>
        public static string UniquePath(string folder, string fileName)
        {
            var fullPath = Path.Combine(folder, fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            int counter = 1;
            while (File.Exists(fullPath))
            {
                fullPath = Path.Combine(folder, $"{name}_{counter}{ext}");
                counter++;
            }
            return fullPath;
        }
    }
}
