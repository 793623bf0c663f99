/*
 * Starts socat with two pseudo-terminals whose links a and b sit in a private temp folder, so that
 * bytes written to one come out of the other. The constructor waits for both links to appear, and
 * Dispose kills socat and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Libraries.Tests
{
    /// <summary>Two linked pseudo-terminals made by socat (installed by .ci/run), like a null-modem cable.</summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;

        public string A => Path.Combine(folder, "a");
        public string B => Path.Combine(folder, "b");

        public PtyPair()
        {
            Directory.CreateDirectory(folder);
            // raw with echo=0 passes bytes through unchanged, and ignoreeof keeps socat running
            // when one side closes.
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,ignoreeof,link={A} pty,raw,echo=0,ignoreeof,link={B}") { UseShellExecute = false });
            // The wait polls for both links at most 100 times at 20 ms, about two seconds, and
            // then returns whether or not they exist.
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++)
                Thread.Sleep(20);
        }

        public void Dispose()
        {
            socat.Kill();
            // Waiting for the exit lets socat release the links before the folder is deleted.
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
