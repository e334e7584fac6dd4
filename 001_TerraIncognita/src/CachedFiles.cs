/*
 * Keeps downloaded data as files under a configurable root folder, reached through static methods
 * that forward to one private instance. Reads join a relative name to the root and, if no file is
 * there, take the first same-named file in an immediate subfolder; opening is retried up to three
 * times, a second apart. Saves create the needed folders. When the target folder differs from the
 * last one saved to, a save may start one background thread that moves the oldest files of a
 * folder holding over 10000 into numbered subfolders, which is why lookups search subfolders.
 * Deleting runs asynchronously and first stops and waits for that mover. While no root is set,
 * each public method returns null or false or does nothing.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing;

namespace TerraIncognita
{
    public class CachedFiles
    {
        /// <summary>
        /// Null or empty disables the cache. The value is read on each call, so changing it
        /// redirects later reads and saves.
        /// </summary>
        internal static string PathRoot
        {
            get { return m_cacheFolder; }
            set { m_cacheFolder = value; }
        }

        /// <summary>
        /// True only when every name resolves, directly or in a subfolder; an empty list gives true
        /// once a root is set. Each element of the caller's array is overwritten with the
        /// root-joined path, not the subfolder path actually found, and the loop stops at the first
        /// miss.
        /// </summary>
        public static bool IsCachedFile(params string[] filename)
        {
            if (m_cacheFolder == null || m_cacheFolder.Length == 0)
                return false;

            for (int i = 0; i < filename.Length; i++)
            {
                filename[i] = Path.Combine(m_cacheFolder, filename[i]);
                string cachedFile = m_instance.FindFile(filename[i]);
                if (cachedFile == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        ///   open cached file and return the filecontent, the result is null if nothing was/could be read
        /// </summary>
        public static byte[] GetCachedFile(string filename)
        {
            // Any failure while reading is swallowed and gives null. Once the file is opened, the
            // stream is closed in every case.
            FileStream file = m_instance.OpenFileStream(filename);
            if (file == null)
                return null;
            try
            {
                byte[] imgBuf = new byte[file.Length];
                file.Read(imgBuf, 0, (int)file.Length); // read complete file
                return imgBuf;
            }
            catch (Exception) { }
            finally
            {
                file.Close();
            }
            return null;
        }

        public static Bitmap GetCachedBitmap(string filename)
        {
            FileStream file = m_instance.OpenFileStream(filename);
            if (file == null)
                return null;
            try
            {
                // A decoded image that is not a Bitmap gives null. An image read from a stream
                // needs the stream as long as it lives, so a copy that does not is returned.
                using (Image image = Image.FromStream(file))
                    return image is Bitmap ? new Bitmap(image) : null;
            }
            catch (Exception) { }
            finally
            {
                file.Close();
            }
            return null;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file, and FileShare.None makes concurrent opens
        /// fail with IOException, which OpenFileStream retries. The file always goes to the
        /// root-joined path, so a name already moved into a numbered subfolder is written again at
        /// the top, where FindFile looks first. Write errors reach the caller.
        /// </summary>
        public static void SaveCacheFile(string filename, byte[] imgBuf)
        {
            string cachedFileName = m_instance.PrepareSave(filename);
            if (cachedFileName == null)
                return;
            FileStream file = new FileStream(cachedFileName, FileMode.Create, FileAccess.Write, FileShare.None);
            file.Write(imgBuf, 0, imgBuf.Length);
            file.Close();
        }

        public static void SaveCacheBitmap(string filename, Bitmap bmp)
        {
            string cachedFileName = m_instance.PrepareSave(filename);
            if (cachedFileName == null)
                return;
            bmp.Save(cachedFileName);
        }

        /// <summary>
        ///  search for a existing cahce file, also search in subdirs for filename
        /// </summary>
        private string FindFile(string filePath)
        {
            // Looks one level deep only. It tries the exact path first, then each immediate
            // subfolder of its directory in the order Directory.GetDirectories returns, and the
            // first match wins.
            if (File.Exists(filePath))
                return filePath;
            string justFilename = Path.GetFileName(filePath);
            string dirname = Path.GetDirectoryName(filePath);
            if (Directory.Exists(dirname))
            {
                foreach (string subdir in Directory.GetDirectories(dirname))
                {
                    string findFilename = Path.Combine(subdir, justFilename);
                    if (File.Exists(findFilename))
                        return findFilename;
                }
            }

            return null;
        }

        /// <summary>
        /// search and open file for read access, range of RelativeFileName must start with m_cacheFolder
        /// </summary>
        private FileStream OpenFileStream(string relFileName)
        {
            if (m_cacheFolder == null || m_cacheFolder.Length == 0) return null;
            string filename = m_instance.FindFile(Path.Combine(m_cacheFolder, relFileName));
            if (filename == null)
                return null;

            FileStream f;
            // Only IOException is retried, as when another stream holds the file without sharing.
            // Each failure waits one second, so a file that stays locked costs about three seconds
            // before null. Other exceptions reach the caller.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    f = File.OpenRead(filename);
                }
                catch (IOException)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                return f;
            }

            return null;
        }

        int messageId = -1;
        /// <summary>
        /// The folder of the previous save. The 10000-file count runs only when a save goes to a
        /// different folder, so repeated saves into one folder list it once.
        /// </summary>
        private string m_lastPath = null;

        /// <summary>
        /// Make sure: range of RelativeFileName must start with m_cacheFolder; cache folder content must be organised with with maximum of 10000 files in a folder
        /// </summary>
        private string PrepareSave(string relFileName)
        {
            if (m_cacheFolder == null || m_cacheFolder.Length == 0) return null;
            try
            {
                if (!Directory.Exists(m_cacheFolder))
                    Directory.CreateDirectory(m_cacheFolder);
                string filepath = Path.Combine(m_cacheFolder, relFileName);
                string dir = Path.GetDirectoryName(filepath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // never mind, a new cache file was saved - check if folder is organised with 10k files
                if (m_lastPath != dir)
                {
                    // The lock and IsWorking keep to one mover at a time. While one runs, the
                    // count is skipped, yet m_lastPath is still updated, so that folder is counted
                    // again only after a save elsewhere.
                    lock (this)
                        if (!Move10kFiles.IsWorking)
                        {
                            string[] existingFiles = Directory.GetFiles(dir);
                            // Example: 10001 files start a mover, which sends the oldest 10000 to
                            // a numbered subfolder and leaves the newest one.
                            if (existingFiles.Length > 10000) // yes! we have to move files
                            {
                                Move10kFiles obj = new Move10kFiles(existingFiles);
                                obj.StartOnBackground();
                            }
                        }
                    m_lastPath = dir;
                }

                return filepath;
            }
            catch (Exception e)
            {
                // Errors are shown in the status bar and give null, so the calling save writes
                // nothing.
                FormMainUI.StatusText(messageId, "Cache: " + e.Message);
            }
            return null;
        }

        delegate void delegateDeleteCacheBackground(string folder);
        /// <summary>
        /// An empty path deletes the whole root; otherwise the named subfolder under it is deleted.
        /// The call returns at once, and the deletion runs on a thread-pool thread through the
        /// delegate's BeginInvoke.
        /// </summary>
        public static void DeleteCache(string path)
        {
            if (!Directory.Exists(PathRoot))
                return;
            string folder = PathRoot;
            if (!String.IsNullOrEmpty(path))
                folder = Path.Combine(PathRoot, path);
            if (Directory.Exists(folder))
            {
                delegateDeleteCacheBackground del = new delegateDeleteCacheBackground(m_instance.DeleteCacheBackground);
                del.BeginInvoke(folder, null, null);
            }
        }

        /// <summary>
        /// Asks a running mover to stop and polls every 100 ms until it clears IsWorking, so no
        /// files are being moved while the folder is removed. It then deletes recursively, ignoring
        /// any error, and clears its status message.
        /// </summary>
        private void DeleteCacheBackground(string folder)
        {
            int msgID = FormMainUI.StatusText("deleting cache files ...");
            if (Move10kFiles.IsWorking)
                Move10kFiles.Break = true;
            while (Move10kFiles.IsWorking)
                Thread.Sleep(100);
            try
            {
                Directory.Delete(folder, true);
            }
            catch { }
            FormMainUI.StatusText(msgID);
        }

        private static CachedFiles m_instance = new CachedFiles();
        private static string m_cacheFolder = null;

        /// <summary>
        /// move max 10k files of folder
        /// </summary>
        private class Move10kFiles
        {
            /// <summary>
            /// Static flags shared by the saving, moving and deleting threads. IsWorking allows one
            /// mover at a time, and Break asks it to stop.
            /// </summary>
            public static bool IsWorking = false;
            public static bool Break = false;

            private string[] m_files;

            public Move10kFiles(string[] files)
            {
                this.m_files = files;
            }

            public void StartOnBackground()
            {
                IsWorking = true;
                Break = false;
                Thread t = new Thread(Start);
                t.IsBackground = true;
                t.Priority = ThreadPriority.BelowNormal;
                t.Start();
            }

            /// <summary>
            /// Example with 25000 files: while startNr + 10000 &lt; 25000, files 0–9999 and then
            /// 10000–19999, oldest first, go to the next two free folders, and the newest 5000
            /// stay.
            /// </summary>
            private void Start()
            {
                string parentPath = Path.GetDirectoryName(m_files[0]);
                DateTime[] date = new DateTime[m_files.Length];
                for (int i = 0; i < m_files.Length; i++)
                {
                    date[i] = File.GetCreationTime(m_files[i]);
                }
                // sort by date, file age
                Array.Sort(date, m_files);

                int startNr = 0;
                int i63 = 1;
                while (startNr + 10000 < m_files.Length)
                {
                    // Eight-digit names, so counter 1 gives 00000001. A folder that already exists
                    // is skipped, so earlier batches are never added to.
                    string newPath = Path.Combine(parentPath, i63.ToString("d08"));
                    if (!Directory.Exists(newPath))
                    {
                        Directory.CreateDirectory(newPath);
                        MoveFiles(newPath, startNr, startNr + 10000);
                        startNr += 10000;
                        if (Break) break;
                    }
                    i63++;
                }
                IsWorking = false;
            }

            private void MoveFiles(string newPath, int startNr, int endNr)
            {
                int msgID = FormMainUI.StatusText("Moving 10k files to " + newPath);
                for (int i = startNr; i < endNr; i++)
                {
                    string newFilePath = Path.GetFileName(m_files[i]);
                    newFilePath = Path.Combine(newPath, newFilePath);
                    // A file gone meanwhile, or still open, stays where it is.
                    try
                    {
                        File.Move(m_files[i], newFilePath);
                    }
                    catch (IOException)
                    {
                    }
                    if (Break) break;
                }
                FormMainUI.StatusText(msgID);
            }
        }
    }
}
