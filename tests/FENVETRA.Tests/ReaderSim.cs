/*
 * Test helper that launches the Python reader simulator on a free loopback port with the given
 * arguments and waits until it accepts connections. Disposing it kills the process. The assembly
 * attribute makes the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENVETRA.Tests
{
    /// <summary>
    /// Runs stubs/uhf_reader_sim.py on a free loopback port until disposed.
    /// </summary>
    public class ReaderSim : IDisposable
    {
        public const string Epc = "E2801160600002";
        public readonly int Port;
        private readonly Process process;

        public ReaderSim(string args)
        {
            // The port is reserved only briefly by FreePort, then passed to the script on its
            // command line.
            Port = FreePort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the folder that holds the script. At the
            // filesystem root GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "uhf_reader_sim.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            // The working directory is that folder, so the relative script path resolves.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "stubs/uhf_reader_sim.py --port " + Port + " " + args)
            { UseShellExecute = false, WorkingDirectory = dir });
            // Polls up to 100 times at 100 ms, about ten seconds. The first connection that
            // succeeds is closed at once and the constructor returns.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("the reader stand-in did not start");
        }

        /// <summary>
        /// Port 0 makes the OS choose a free port, which is read back and released when the
        /// listener stops.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Each call builds a new reader on device address 1 and fails the test if connecting does
        /// not return 0.
        /// </summary>
        public iUhfReader Connect()
        {
            var reader = new iUhfReader();
            Assert.Equal(0, reader.ReaderConnectTcpServer("127.0.0.1", Port.ToString(), 1));
            return reader;
        }

        public void Dispose()
        {
            // Waits for the exit so the port is free before the next simulator starts.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The stand-in holding a tag of Epc read at -60 dBm.
    /// </summary>
    public class TagReaderSim : ReaderSim
    {
        /// <summary>
        /// Serves one tag with EPC Epc at an RSSI argument of 60.
        /// </summary>
        public TagReaderSim() : base("--epc " + Epc + " --rssi 60")
        {
        }
    }
}
