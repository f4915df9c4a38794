/*
 * Builds a zip archive on disk through SharpZipLib's ZipOutputStream, and extracts archives back
 * into a directory. Each Add overload ends in AddFile, which writes one entry per file.
 * Directories are walked recursively, an optional AddToArchiveCondition can skip files, and
 * FileAdded fires after each written entry. Reparse-point files are first copied to temporary
 * files, which are tracked in TempFilePaths and deleted by Finish, Dispose or the finalizer.
 * Finish must run for the archive to be complete, while the static Decompress methods need no
 * instance.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using Obrinex.Common.I18n;
using ICSharpCode.SharpZipLib.Zip;

namespace Obrinex.Common.IO
{
/// <summary>
/// Returns false for a file path that should be left out of the archive.
/// </summary>
public delegate bool ZipCondition(string file_path);

public class Zip : IDisposable
{
    public event EventHandler FileAdded;

    public HashSet<string>   TempFilePaths          { get; set; } = new HashSet<string>();
    public ZipCondition      AddToArchiveCondition  { get; set; }

    public Zip(string zip_file_path, bool overwrite)
    {
        // Any other or missing extension is replaced by .zip, compared ignoring case, so "backup"
        // and "backup.tar" both become ".zip" files.
        if (!Path.GetExtension(zip_file_path).Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
            zip_file_path = Path.ChangeExtension(zip_file_path, ".zip");

        this.zip_file_path = zip_file_path;
        if (File.Exists(this.zip_file_path))
        {
            // An existing archive is replaced only when overwrite is true. The old file is deleted
            // before the new one is created.
            if (!overwrite)
                throw new Exception(Unix.Catalog.GetString("Archive file already exists."));
            
            File.Delete(this.zip_file_path);
        }

        zip_fstream     = File.Create(zip_file_path);
        // IsStreamOwner makes the zip stream close the file stream when the zip stream itself is
        // closed.
        zip_output_stream = new ZipOutputStream(zip_fstream) { IsStreamOwner = true };
        // Every archive starts at compression level 3 until CompressionLevel is changed.
        CompressionLevel = 3;
    }

    /// <summary>
    /// Without the flag, an existing archive file makes the constructor throw.
    /// </summary>
    public Zip(string zip_fname)
        :this(zip_fname, false)
    {}
    
    ~Zip()
    {
        // When Finish has already run, the temporary files are gone. Otherwise the finalizer
        // removes them, without closing the archive.
        if (IsDisposed)
            return;

        foreach (var path in TempFilePaths)
            File.Delete(path);
    }

    public void Dispose()
    {
        // Dispose and Finish do the same work, and a second call of either does nothing.
        Finish();
    }
    
    public void Add(string path)
    {
        // The target is the last path part. "/data/in" puts its content under "in/", and a file
        // keeps its own name at the archive root.
        Add(path, Path.GetFileName(path));
    }

    public void Add(List<string> paths)
    {
        foreach (var path in paths)
            Add(path);
    }

    public void Add(FileInfo file)
    {
        Add(file.FullName);
    }

    public void Add(List<FileInfo> files)
    {
        foreach (var file in files)
            Add(file);
    }

    public void Add(string path, string target)
    {
        // Directories recurse through AddDirectoryContent and files become single entries. A path
        // that is neither throws FileNotFoundException.
        if (Directory.Exists(path))
        {
            AddDirectoryContent(path, target);
        }
        else if (File.Exists(path))
        {
            AddFile(path, target);
        }
        else
        {
            throw new FileNotFoundException(Unix.Catalog.GetString("Cannot find file or directory:") + " " + path);
        }
    }
    
    public void AddDirectoryContent(string dir_path)
    {
        AddDirectoryContent(dir_path, string.Empty);
    }
    
    public void AddDirectoryContent(string dir_path, string target)
    {
        if (!Directory.Exists(dir_path))
        {
            throw new FileNotFoundException(Unix.Catalog.GetString("Cannot find directory:") + " " + dir_path);
        }
        else
        {
            // Subdirectories are added before files at each level. An empty directory produces no
            // entry, since only files are written.
            foreach (string subdir in Directory.GetDirectories(dir_path, "*", SearchOption.TopDirectoryOnly))
            {
                // With target "pkg", the file /data/in/sub/a.txt becomes the entry
                // "pkg/sub/a.txt". With an empty target it becomes "sub/a.txt".
                if (string.IsNullOrEmpty(target))
                    Add(subdir, Path.GetFileName(subdir));
                else
                    Add(subdir, Path.Combine(target, Path.GetFileName(subdir)));
            }
            
            foreach (string path in Directory.GetFiles(dir_path, "*", SearchOption.TopDirectoryOnly))
            {
                if (string.IsNullOrEmpty(target))
                    Add(path, Path.GetFileName(path));
                else
                    Add(path, Path.Combine(target, Path.GetFileName(path)));
            }
        }
    }
    
    private void AddFile(string file_path, string target_name)
    {
        if (zip_fstream == null)
        {
            throw new Exception(Unix.Catalog.GetString("Cannot add file to closed archive file."));
        }

        // The condition sees the original path, before any temporary copy replaces it. A false
        // result skips the file without raising FileAdded.
        if (AddToArchiveCondition != null && !AddToArchiveCondition.Invoke(file_path))
        {
            return;
        }

        // resolve link path
        {
            var finfo = new FileInfo(file_path);
            // A reparse point, such as a symbolic link, is copied to a uniquely named temporary
            // file, and the entry reads from that copy.
            if (finfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                file_path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                File.Copy(finfo.FullName, file_path, overwrite: true);
                TempFilePaths.Add(file_path);
            }
        }
    
        // Entry names use forward slashes, so the backslashes that Path.Combine produces on
        // Windows become "pkg/sub/a.txt".
        file_path   = file_path.Replace(@"\", "/");
        target_name = target_name.Replace(@"\", "/");
    
        var entry = new ZipEntry(FileIOHelper.ConvertToValidPathName(target_name));
        var info = new FileInfo(file_path);
        // The entry keeps the source file's last write time and size.
        entry.DateTime    = info.LastWriteTime;
        entry.Size        = info.Length;

        zip_output_stream.PutNextEntry(entry);
        using (FileStream fstream = File.OpenRead(file_path))
            fstream.CopyTo(zip_output_stream);

        // The entry is closed before FileAdded fires, so handlers see it completely written.
        zip_output_stream.CloseEntry();
        FileAdded?.Invoke(this, EventArgs.Empty);
    }

    public void Finish()
    {
        lock (this)
        {
            if (IsDisposed)
                return;
            
            IsDisposed = true;
            // Suppressing the finalizer keeps it from deleting the temporary files a second time.
            GC.SuppressFinalize(this);
        
            // Finish writes the archive's central directory. Closing the file stream without it
            // would leave an incomplete archive.
            zip_output_stream?.Finish();
            zip_output_stream?.Flush();
            zip_fstream?.Close();

            foreach (var path in TempFilePaths)
                File.Delete(path);
        }
    }

    public static void Decompress(string zip_file_path, string output_dir_path, string dir_name)
    {
        string dir_path = Path.Combine(output_dir_path, dir_name);

        // Any existing dir_name folder is removed with all its content first, so extraction always
        // starts in an empty folder.
        if (Directory.Exists(dir_path))
            Directory.Delete(dir_path, recursive: true);
        
        Directory.CreateDirectory(dir_path);
        Decompress(zip_file_path, dir_path);
    }
    
    public static void Decompress(string zip_file_path, string output_dir_path)
    {
        ZipFile file = new ZipFile(File.OpenRead(zip_file_path));

        // An empty output path means the current directory. The trailing separator keeps the
        // prefix check below from accepting a sibling such as "out2" for "out".
        string base_path = Path.GetFullPath(string.IsNullOrEmpty(output_dir_path) ? Directory.GetCurrentDirectory() : output_dir_path);
        if (!base_path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            base_path += Path.DirectorySeparatorChar;

        foreach (ZipEntry entry in file)
        {
            string entry_name = entry.Name;

            // Directory entries are skipped. Folders are created from each file's own path
            // instead.
            if (entry.IsFile)
            {
                string entry_out_path = Path.GetFullPath(Path.Combine(base_path, entry_name));
                // An entry whose resolved path leaves base_path, e.g. "../x.txt", closes the
                // archive and throws before that entry is written. Entries extracted earlier stay
                // on disk.
                if (!entry_out_path.StartsWith(base_path, StringComparison.Ordinal))
                {
                    file.Close();
                    throw new Exception(Unix.Catalog.GetString("Archive entry is outside of the output directory:") + " " + entry_name);
                }
                // Create output directory if it does not exist.
                FileInfo fi = new FileInfo(entry_out_path);
                
                if (!fi.Directory.Exists)
                    fi.Directory.Create();
                
                Stream s = file.GetInputStream(entry);
                // File.Create overwrites an existing file of the same name.
                using (FileStream fstream = File.Create(entry_out_path))
                    s.CopyTo(fstream);
            }
        }

        file.Close();
    }

    private static string ConvertZipEntryEncoding(string zip_entry_name)
    {
        byte[] baseBytes        = Encoding.UTF8.GetBytes(zip_entry_name);
        Encoding sourceEncoding = Encoding.Default;
        byte[] targetBytes      = Encoding.Convert(Encoding.UTF8, sourceEncoding, baseBytes);
        char[] chars            = new char[sourceEncoding.GetCharCount(targetBytes, 0, targetBytes.Length)];
        sourceEncoding.GetChars(targetBytes, 0, targetBytes.Length, chars, 0);

        return new string(chars);
    }

    readonly ZipOutputStream zip_output_stream;
    readonly string zip_file_path;
    readonly FileStream zip_fstream;
    private bool IsDisposed { get; set; }

    /// <summary>
    /// Reads and writes the level on the output stream, and a change applies to entries added after
    /// it.
    /// </summary>
    public int CompressionLevel
    {
        get
        {
            return zip_output_stream.GetLevel();
        }
        set
        {
            if (zip_output_stream != null)
                zip_output_stream.SetLevel(value);
        }
    }
}
}
