/*
 * Recursive folder helpers that delete a folder tree or copy one into another. Every file-system
 * exception is caught and reported as false instead of being thrown.
 */
using System;
using System.IO;

namespace Telemetry.Utils.CommonUtils.IO
{
    public static class DirectoryUtils
    {
        // Удаление папки со всем содержимым; true, если папки больше нет
        public static bool DeleteDirectory(string path)
        {
            try
            {
                // A folder that never existed also gives true. The second Exists check confirms
                // that the recursive delete really removed the folder.
                if (Directory.Exists(path)) Directory.Delete(path, true);
                return !Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Копирование всех файлов и подпапок source в уже созданную папку destination
        public static bool CopyDirectories(string source, string destination)
        {
            try
            {
                foreach (var file in Directory.GetFiles(source))
                {
                    // A file of the same name in destination is overwritten.
                    File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
                }

                foreach (var directory in Directory.GetDirectories(source))
                {
                    // CreateDirectory leaves an existing subfolder as it is, so the copy merges
                    // into existing trees. Each subfolder is copied by a recursive call with the
                    // new full path, and a failure deep down ends the whole copy with false.
                    var target = Directory.CreateDirectory(Path.Combine(destination, Path.GetFileName(directory)));
                    if (!CopyDirectories(directory, target.FullName)) return false;
                }

                return true;
            }
            catch (Exception)
            {
                // A missing source makes GetFiles throw and lands here. Files already copied
                // before a failure stay in destination.
                return false;
            }
        }
    }
}
