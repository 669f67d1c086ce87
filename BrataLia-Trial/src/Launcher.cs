/*
 * Starts, reuses or stops a local studio server on loopback port 4553, with this one executable
 * acting as both launcher and host. A plain launch takes a session-local mutex and checks the
 * health endpoint. If a server answers, it re-verifies the installed files against an embedded
 * SHA-256 manifest; otherwise it starts itself again with --host and polls until the server
 * answers. It then asks the server to open a window, sending the token from Data\session.key. With
 * --host the process verifies files and hands control to StudioHost.Run; with --stop it posts the
 * token to the quit endpoint and waits for health checks to fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class Launcher
{
    private const string Address = "http://127.0.0.1:4553";
    private static string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Sends GET when body is null, otherwise POST with a UTF-8 JSON body, and returns the whole
    /// response text; network errors and non-success statuses surface as exceptions. The window
    /// route may wait 60 s and quit 15 s, while every other route gets 1.2 s so health polling
    /// fails fast.
    /// </summary>
    private static string Request(string route, string body = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address + route);
        request.Proxy = null;
        request.Timeout = route == "/api/window" ? 60000 : route == "/api/quit" ? 15000 : 1200;
        if (body != null)
        {
            request.Method = "POST"; request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        }
        using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }
    /// <summary>
    /// A reply without the app marker counts as not alive, so another service on the same port is
    /// never mistaken for the studio; any exception also means not alive.
    /// </summary>
    private static bool Alive()
    {
        try { return Request("/api/health").Contains("\"app\":\"bratalia-trial\""); }
        catch { return false; }
    }
    /// <summary>
    /// Each manifest line is 64 hex digits, one skipped character, then a path relative to
    /// directory. Digests are compared ignoring case because BitConverter yields uppercase hex. A
    /// missing file throws from File.OpenRead and a mismatch throws InvalidDataException, both
    /// ending the launch.
    /// </summary>
    private static void VerifyFiles(string directory)
    {
        using (Stream manifestStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("studio-files"))
        using (StreamReader manifest = new StreamReader(manifestStream))
        using (SHA256 sha = SHA256.Create())
        {
            string line;
            while ((line = manifest.ReadLine()) != null)
            {
                string relative = line.Substring(65), path = Path.Combine(directory, relative);
                using (FileStream file = File.OpenRead(path))
                {
                    string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    if (!String.Equals(actual, line.Substring(0, 64), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("A BrataLia program file has changed. Run the installer again to repair the studio.");
                }
            }
        }
    }
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (Array.IndexOf(args, "--host") >= 0)
            {
                VerifyFiles(root);
                return StudioHost.Run(root);
            }
            if (Array.IndexOf(args, "--stop") >= 0)
            {
                string keyFile = Path.Combine(root, "Data", "session.key");
                if (!File.Exists(keyFile) || !Alive()) return 0;
                Request("/api/quit", "{\"token\":\"" + File.ReadAllText(keyFile).Trim() + "\"}");
                // Waits up to 30 × 120 ms, about 3.6 s, for the server to stop answering, and
                // returns 0 either way.
                for (int i = 0; i < 30 && Alive(); i++) Thread.Sleep(120);
                return 0;
            }

            // Serialises concurrent launches in this session so only one of them can start a host;
            // if the mutex isn't obtained within 20 s the launch returns 1.
            using (Mutex mutex = new Mutex(false, "Local\\BrataLia-Trial-Launch"))
            {
                if (!mutex.WaitOne(20000)) return 1;
                try
                {
                    // A running server is reused, but its files are still checked so a changed
                    // install is reported.
                    if (Alive()) VerifyFiles(root);
                    else
                    {
                        ProcessStartInfo host = new ProcessStartInfo(Path.Combine(root, "BrataLia-Trial.exe"), "--host");
                        host.WorkingDirectory = root; host.UseShellExecute = false; host.CreateNoWindow = true;
                        host.EnvironmentVariables["BRATALIA_PORT"] = "4553";
                        Process child = Process.Start(host);
                        // Polls up to 2400 times at 250 ms, about 10 minutes, and stops early if
                        // the host process exits.
                        for (int i = 0; i < 2400 && !Alive(); i++)
                        {
                            if (child.HasExited) break;
                            Thread.Sleep(250);
                        }
                        if (!Alive()) throw new Exception("Could not start the studio on 127.0.0.1:4553. Check whether another application is using that port.");
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }

            if (Array.IndexOf(args, "--no-browser") < 0)
            {
                string keyFile = Path.Combine(root, "Data", "session.key");
                Request("/api/window", "{\"token\":\"" + File.ReadAllText(keyFile).Trim() + "\"}");
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Runs with --stop or --no-browser stay silent and report failure only through exit
            // code 1.
            if (Array.IndexOf(args, "--stop") < 0 && Array.IndexOf(args, "--no-browser") < 0)
                MessageBox.Show(exception.Message, "BrataLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
