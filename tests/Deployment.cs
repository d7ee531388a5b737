/*
 * Points %programdata% at a new temporary folder once per test process, then lets each test serve
 * files from Root and read only its own log text. Reset clears the version store and the
 * application folder and records the current length of each log, so SystemLog and DownloadingLog
 * return only what was written after that call.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Eldetec.StudioUpdater.Core.FileStorage;

namespace EldetecStudioUpdater.Tests
{
    /// <summary>
    /// Serves a deployment folder (stubs/deployment, copied beside the tests) on the port that its
    /// deploymentProvider names, answering 404 with a body for a missing file, and gives each test
    /// an empty store under a fresh %programdata%.
    /// </summary>
    internal static class Deployment
    {
        public const string Url = "http://localhost:8765/";
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "deployment");
        public static readonly string ApplicationFolder = Path.GetFullPath("Application");
        /// <summary>
        /// Shared by every test: Reset sets it back to Sample, and a test may point it at a changed
        /// copy of the deployment before running its check.
        /// </summary>
        public static string Root = Sample;
        private static readonly HttpListener Listener = new HttpListener();
        private static int systemLogStart, downloadingLogStart;

        static Deployment()
        {
            // Runs once, before any member is first used, so a folder named by a new GUID stands
            // for %programdata% for the whole test process.
            Environment.SetEnvironmentVariable("programdata", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Listener.Prefixes.Add(Url);
            Listener.Start();
            // The serving loop runs on the thread pool, is never awaited and never ends, so it
            // lasts as long as the process.
            Task.Run(Serve);
        }

        public static string VersionFolder => FoldersHelper.VersionsStorageFolderPath + "1.0.0.3/";

        public static void Reset()
        {
            Root = Sample;
            foreach (var folder in new[] { FoldersHelper.VersionsStorageFolderPath, ApplicationFolder })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }

            // The logs are kept, not deleted; remembering how long each one is now lets SystemLog
            // and DownloadingLog cut off everything written before this point.
            systemLogStart = Log("system").Length;
            downloadingLogStart = Log("downloading").Length;
        }

        public static string SystemLog => Log("system").Substring(systemLogStart);

        public static string DownloadingLog => Log("downloading").Substring(downloadingLogStart);

        private static string Log(string name)
        {
            var path = FoldersHelper.ProgramDataFolderPath + "Logs/" + name + "_log.txt";
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            // FileShare.ReadWrite lets the log be opened while the logger still has it open for
            // writing; a stricter share mode could make the open fail.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static async Task Serve()
        {
            while (true)
            {
                var context = await Listener.GetContextAsync();
                // The leading slash is trimmed because Path.Combine would drop Root for a rooted
                // second part, and unescaping turns a request path such as /Application%20Files/x
                // into the folder name 'Application Files/x' under Root.
                var path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                var found = File.Exists(path);
                // A missing file still gets a body, for example 'No such file:
                // /Missing.application'; FailuresAreLoggedAndTheCheckReturnsFalse expects that
                // text in the system log.
                var body = found ? File.ReadAllBytes(path) : Encoding.UTF8.GetBytes("No such file: " + context.Request.Url.AbsolutePath);
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
