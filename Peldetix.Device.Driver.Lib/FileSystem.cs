/*
 * Wraps System.IO to delete, move, copy and reset attributes on files and directory trees, and to
 * create folders one level at a time. Several helpers catch exceptions and report the outcome as a
 * bool, but the meaning of that bool differs. The FileDelete overloads, FileDeletePattern and
 * CopyFileIfNewer return true when something failed. ClearDirectory, DirectoryAttributsRW and
 * CheckAndCreateTransformerFolder return true on success. ClearDirectory and DirectoryAttributsRW
 * work depth-first, so a subdirectory is emptied or unlocked before it is deleted or changed
 * itself, and folder creation goes through CreateDirectoryRecursive, which creates missing parents
 * first.
 */
namespace Peldetix.Device.Driver.Lib;

using System;
using System.IO;


public static partial class FileSystem
{
    public static bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public static bool FileExists(string file)
    {
        return File.Exists(file);
    }

    /// <summary>
    /// Returns true only when deletion threw. It returns false when the file was deleted and also
    /// when it did not exist, so a missing file counts as success.
    /// </summary>
    public static bool FileDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                // Resetting the attributes to Normal first clears a ReadOnly flag, which would
                // otherwise make File.Delete throw.
                FileInfo fi = new(file);
                fi.Attributes = FileAttributes.Normal;
                File.Delete(file);
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries every file even after a failure; the OR keeps the error flag, so one failed deletion
    /// out of three still yields true.
    /// </summary>
    public static bool FileDelete(string[] files)
    {
        bool err = false;
        foreach (string file in files)
        {
            err |= FileDelete(file);
        }

        return err;
    }

    /// <summary>
    /// Pattern uses Directory.GetFiles wildcard syntax, for example "*.log". Exceptions from
    /// GetFiles itself, such as a missing folder, are not caught here and reach the caller.
    /// </summary>
    public static bool FileDeletePattern(string Folder, string Pattern)
    {
        return FileDelete(Directory.GetFiles(Folder, Pattern));
    }

    /// <summary>
    /// An existing target is deleted first because the two-argument File.Move throws when the
    /// destination exists. A missing source does nothing, and any exception is discarded without
    /// being reported.
    /// </summary>
    public static void FileMove(string from, string to)
    {
        try
        {
            if (File.Exists(from))
            {
                if (File.Exists(to))
                {
                    File.Delete(to);
                }

                File.Move(from, to);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clear all Files and Directory in the given directory.
    /// </summary>
    /// <param name="path">Directory to clear.</param>
    /// <returns>Returns false if an error has been occurred.</returns>
    public static bool ClearDirectory(string path)
    {
        // Stops at the first entry that cannot be removed and returns false; entries handled
        // before that point stay deleted. The directory named by path is kept and only emptied.
        try
        {
            foreach (string file in Directory.GetFiles(path))
            {
                // FileDelete returns true on failure, hence no negation here.
                if (FileDelete(file))
                {
                    return false;
                }
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                if (!ClearDirectory(dir))
                {
                    return false;
                }

                // The attributes are reset so that a read-only directory can be removed.
                // Directory.Delete without recursion succeeds only because the recursive call
                // above has already emptied the directory.
                DirectoryInfo di = new(dir);
                di.Attributes = FileAttributes.Normal;
                Directory.Delete(dir);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Assigning Normal clears ReadOnly but also drops any other attribute, such as Hidden, on
    /// entries that were read-only; entries that were not read-only are left untouched. Returns
    /// false if path does not exist or if any step throws.
    /// </summary>
    public static bool DirectoryAttributsRW(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            foreach (string file in Directory.GetFiles(path))
            {
                FileInfo fi = new(file);
                if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    fi.Attributes = FileAttributes.Normal;
                }
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                if (!DirectoryAttributsRW(dir))
                {
                    return false;
                }

                DirectoryInfo di = new(dir);
                if ((di.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    di.Attributes = FileAttributes.Normal;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void CopyDirectory(string sourcePath, string destinationPath)
    {
        CopyDirectory(sourcePath, destinationPath, true);
    }

    /// <summary>
    /// Unlike most helpers here, this one lets IO exceptions propagate. With overwrite set to
    /// false, an existing target file makes File.Copy throw.
    /// </summary>
    public static void CopyDirectory(string sourcePath, string destinationPath, bool overwrite)
    {
        // Ensures a trailing separator so that destinationPath plus a file name forms a valid
        // path; an empty destinationPath makes this index throw.
        if (destinationPath[^1] != Path.DirectorySeparatorChar)
        {
            destinationPath += Path.DirectorySeparatorChar;
        }

        if (!Directory.Exists(destinationPath))
        {
            Directory.CreateDirectory(destinationPath);
        }

        string[] files = Directory.GetFileSystemEntries(sourcePath);
        foreach (string element in files)
        {
            // Sub directories
            if (Directory.Exists(element))
            {
                // Each subdirectory recurses with the same overwrite flag into a same-named
                // folder, which is created on entry.
                CopyDirectory(element, destinationPath + Path.GetFileName(element), overwrite);
            }

            // Files in directory
            else
            {
                string file = destinationPath + Path.GetFileName(element);
                File.Copy(element, file, overwrite);
            }
        }
    }

    /// <summary>
    /// Is System.IO.Path.Combine thousends of times faster in .NET,
    /// so suppress using this method.
    /// </summary>
    /// <param name="path">Union der Pfade.</param>
    /// <returns>Gesamtpfad gem. Aufzählung mit Slash getrennt.</returns>
    [Obsolete("You can use Path.Combine()")]
    public static string BuildPath(params string[] path)
    {
        switch (path.Length)
        {
            case 0:
                return string.Empty;

            case 1:
                return path[0];

            case 2:
                return Path.Combine(path[0], path[1]);

            case 3:
                return Path.Combine(Path.Combine(path[0], path[1]), path[2]);

            case 4:
                return Path.Combine(Path.Combine(Path.Combine(path[0], path[1]), path[2]), path[3]);

            default:
                // Path.Combine("", first) yields first, so starting from an empty string is
                // correct; for example, the parts a, b, c, d, e give a/b/c/d/e with the platform
                // separator.
                string res = string.Empty;
                foreach (string v in path)
                {
                    res = Path.Combine(res, v);
                }

                return res;
        }
    }

    /// <summary>
    /// Returns true when the source is missing or when the timestamp check or the overwriting copy
    /// throws, and false otherwise.
    /// </summary>
    public static bool CopyFileIfNewer(string fromfile, string tofile)
    {
        if (!File.Exists(fromfile))
        {
            return true;
        }

        // A missing destination is copied first; the timestamp comparison below then decides
        // whether a second copy follows.
        if (!File.Exists(tofile))
        {
            File.Copy(fromfile, tofile);
        }

        try
        {
            DateTime lw1 = new FileInfo(fromfile).LastWriteTime;
            DateTime lw2 = new FileInfo(tofile).LastWriteTime;

            // Only a strictly newer source is copied; equal write times leave the target
            // untouched.
            if (lw1 > lw2)
            {
                File.Copy(fromfile, tofile, true);
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The error flag makes any call fail to compile; the body only yields version 0.0.0.0.
    /// </summary>
    [Obsolete("Enthält WinAPI Funktionen", true)]
    public static Version GetFileVersion(string fileName)
    {
        return new Version(0, 0, 0, 0);
    }

    /// <summary>
    /// Returns true at once if the folder exists. Otherwise it creates the folder level by level
    /// and reports whether it exists afterwards, or returns false if creation threw.
    /// </summary>
    public static bool CheckAndCreateTransformerFolder(string directory)
    {
        if (Directory.Exists(directory))
        {
            return true;
        }

        try
        {
            CreateDirectoryRecursive(new DirectoryInfo(directory));
        }
        catch
        {
            return false;
        }

        return Directory.Exists(directory);
    }

    /// <summary>
    /// Makes sure that path is valid.
    /// </summary>
    /// <param name="di">Directory-Info.</param>
    private static void CreateDirectoryRecursive(DirectoryInfo di)
    {
        // Recurses up to the first existing ancestor, so parents are created top-down before this
        // level.
        if (di.Parent != null && !di.Parent.Exists)
        {
            CreateDirectoryRecursive(di.Parent);
        }

        // A directory whose parent is the root is never created, and the exception aborts the
        // whole chain. For example, /data/logs succeeds only if /data already exists, because a
        // missing /data has the root as its parent.
        if (di.Parent != null && di.Parent.FullName == di.Root.FullName)
        {
            throw new DirectoryNotFoundException();
        }

        CreateDirectory(di.FullName, IntPtr.Zero);
    }

    public static bool CheckFolder(string Folder)
    {
        return CheckAndCreateTransformerFolder(Folder);
    }
}
