/*
 * Waits for MyComicCollector.exe in the launcher's own folder to become free, and may then copy
 * every file from the "update" subfolder over the app folder and delete it from there. It then
 * starts the app. It exits at once if the exe is missing. Update mode is chosen by the first
 * argument, which also makes the app start with "-afterupdate".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            string comicApp = "MyComicCollector.exe";
            // Any trailing backslash is trimmed before exactly one is added, so later
            // concatenations like appPath + "update" always form a proper path.
            string appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location).TrimEnd('\\') + "\\";
            string updatePath = appPath + "update";

            if (!File.Exists(appPath + comicApp))
                return;

            string[] updateFiles;
            // The update list is taken once, before any waiting, so files that appear later are
            // not copied.
            if (Directory.Exists(updatePath))
                updateFiles = Directory.GetFiles(updatePath);
            else
                updateFiles = new string[] { };
            int count = 0;
            FileInfo file = new FileInfo(appPath + comicApp);
            
            if (IsFileLocked(file))
                Thread.Sleep(1000);

            if (IsFileLocked(file))
            {
                Console.WriteLine(Path.GetFileNameWithoutExtension(comicApp) + " is still working.");
                Thread.Sleep(500);
                Console.Write("Waiting");
                Thread.Sleep(1000);
                // Trace of the wait: count starts at 1, and each locked poll raises it and prints
                // a dot. When a poll finds the file locked with count at 10, it reaches 11 and
                // breaks, after nine dots. So count == 11 only on timeout, and any value above 0
                // means waiting happened.
                count = 1;
                while (IsFileLocked(file))
                {
                    if (++count == 11)
                        break;
                    Console.Write(".");
                    Thread.Sleep(1000);
                }

                if (count == 11)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Failed!");
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine("");
            }

            if (args.Length > 0 && args[0] == "xyzzyx")
            {
                try
                {
                    // count > 0 only when the wait branch ran, so "Ok!" appears only after a
                    // visible wait.
                    if (count > 0)
                    {
                        Thread.Sleep(1000);
                        Console.WriteLine("");
                        Console.WriteLine("Ok!");
                        Thread.Sleep(1000);
                        Console.WriteLine("");
                    }
                    Console.WriteLine("Updating files:");
                    for (int i = 0; i < updateFiles.Length; i++)
                    {
                        if (File.Exists(updateFiles[i]))
                        {
                            // Each file is overwritten in place, then removed from the update
                            // folder. On a missing file or an exception, the loop stops and the
                            // launch is skipped, but files already copied stay replaced.
                            File.Copy(updateFiles[i], appPath + Path.GetFileName(updateFiles[i]), true);
                            File.Delete(updateFiles[i]);
                            Console.WriteLine(Path.GetFileName(updateFiles[i]) + " - ok");
                            Thread.Sleep(500);
                        }
                        else
                        {
                            Console.WriteLine(Path.GetFileName(updateFiles[i]) + " - not found");
                            Console.WriteLine("Update failed!");
                            Thread.Sleep(2000);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine("Update failed!");
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine("");
            }

            if (File.Exists(appPath + comicApp))
            {
                Thread.Sleep(500);
                Console.Write("Starting " + comicApp);
                for (int i = 0; i < 3; i++)
                {
                    Console.Write(".");
                    Thread.Sleep(500);
                }
                // "-afterupdate" is passed whenever update mode was requested, even if the update
                // folder was empty or absent.
                if (args.Length > 0 && args[0] == "xyzzyx")
                    Process.Start(appPath + comicApp, "-afterupdate");
                else
                    Process.Start(appPath + comicApp, "");
            }
        }

        /// <summary>
        /// Reports "locked" whenever an exclusive read/write open throws IOException. A missing
        /// file throws FileNotFoundException, a subclass, so it also counts as locked. Other
        /// exceptions, such as UnauthorizedAccessException, propagate to the caller.
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // Closing at once releases the exclusive handle so the file can be overwritten or
                // started right after the check.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}
