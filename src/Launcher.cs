/*
 * Extracts an embedded zip resource into a per-user folder named after a hash of that resource,
 * then runs an executable from that folder and returns its exit code. Extraction runs under a
 * named mutex into a temporary folder, which is renamed into place only after a marker file is
 * written inside it. A present marker therefore means a complete install, and later runs with the
 * same payload skip extraction. Any exception is shown in a message box and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    private static int Main()
    {
        try
        {
            string localAppData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);

            string rootDir = Path.Combine(localAppData, "TELLAREL.RO-runtime");
            Directory.CreateDirectory(rootDir);

            string version;
            using (Stream payload =
                Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (SHA256 sha = SHA256.Create())
            {
                // The version is the first 20 hex characters of the payload's SHA-256, so a
                // changed payload extracts into a new folder while identical payloads share one.
                version = BitConverter.ToString(sha.ComputeHash(payload))
                    .Replace("-", "")
                    .Substring(0, 20);
            }

            string installDir = Path.Combine(rootDir, version);
            string readyFile = Path.Combine(installDir, ".ready");

            // The mutex is scoped to the session by "Local\\" and to this version, so concurrent
            // launches of the same payload take turns at the check-and-extract step.
            using (Mutex mutex = new Mutex(false, "Local\\TELLAREL.RO-extract-" + version))
            {
                try
                {
                    // An abandoned mutex is still acquired, so a holder that crashed does not
                    // block this run; its half-written temp folder is never reused because each
                    // run picks a new GUID.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }

                try
                {
                    if (!File.Exists(readyFile))
                    {
                        // Partial output goes to a uniquely named sibling folder so installDir
                        // never holds an incomplete extraction.
                        string tempDir = Path.Combine(
                            rootDir,
                            version + "-" + Guid.NewGuid().ToString("N"));

                        Directory.CreateDirectory(tempDir);

                        using (Stream payload =
                            Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                        using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                string destination = Path.GetFullPath(
                                    Path.Combine(tempDir, entry.FullName));

                                // Rejects any entry whose resolved path lands outside tempDir,
                                // such as one named "../x.dll".
                                if (!destination.StartsWith(
                                        tempDir + Path.DirectorySeparatorChar,
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new IOException("Arhivă invalidă.");
                                }

                                // Entries whose names end in "/" are directory entries and carry
                                // no file data.
                                if (entry.FullName.EndsWith("/"))
                                {
                                    Directory.CreateDirectory(destination);
                                    continue;
                                }

                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                entry.ExtractToFile(destination);
                            }
                        }

                        File.WriteAllText(Path.Combine(tempDir, ".ready"), version);

                        // The move publishes the folder with its marker already inside.
                        Directory.Move(tempDir, installDir);
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            string exePath = Path.Combine(installDir, "TELLAREL.RO.exe");

            ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
            startInfo.WorkingDirectory = installDir;
            startInfo.UseShellExecute = false;

            using (Process process = Process.Start(startInfo))
            {
                // The launcher waits for the child to exit so it can pass on the child's exit
                // code.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Aplicația nu a putut porni.\n\n" + ex.Message,
                "TELLAREL.RO",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return 1;
        }
    }
}
