using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using XD_BasicCommunication.IO.Ports;

namespace XD_BasicCommunication.Tests
{
    /// <summary>
    /// A socat pty pair in a temp folder: the library opens end A, the test plays the device on end B.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("xd-pty-").FullName;
        private readonly Process _socat;
        private readonly SerialPort _device;
        private LoadBearing _host;

        /// <summary>
        /// Every message of the host's error event.
        /// </summary>
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        public string HostPort => Path.Combine(_dir, "A");

        static PtyPair()
        {
            // The port's events and the timeout run on the thread pool, while the tests block
            // their own threads waiting; without spare pool threads an event can come late.
            ThreadPool.SetMinThreads(16, 16);
        }

        public PtyPair()
        {
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_dir}/A pty,raw,echo=0,link={_dir}/B");
            Assert.True(WaitUntil(() => File.Exists(HostPort) && File.Exists(Path.Combine(_dir, "B"))), "socat made no pty pair");
            _device = new SerialPort(Path.Combine(_dir, "B")) { ReadTimeout = 2000 };
            _device.Open();
        }

        /// <summary>
        /// Opens the host on end A as the program does, collecting its errors.
        /// </summary>
        public T Open<T>(T host, int dataBits = 8, Parity parity = Parity.None) where T : LoadBearing
        {
            _host = host;
            host.ErrorMessageEvent += (sender, e) => Errors.Enqueue(e.Message);
            Assert.True(host.Open(HostPort, 9600, parity, dataBits, StopBits.One));
            return host;
        }

        /// <summary>
        /// Reads what the host sent, as upper-case hex bytes joined by spaces.
        /// </summary>
        public string Request(int count)
        {
            return BitConverter.ToString(Read(count)).Replace('-', ' ');
        }

        /// <summary>
        /// Reads an ASCII frame that the host sent.
        /// </summary>
        public string AsciiRequest(int count)
        {
            return System.Text.Encoding.ASCII.GetString(Read(count));
        }

        private byte[] Read(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                read += _device.Read(data, read, count - read);
            }
            return data;
        }

        public void Reply(string hex)
        {
            byte[] data = Convert.FromHexString(hex.Replace(" ", ""));
            _device.Write(data, 0, data.Length);
        }

        public void AsciiReply(string frame)
        {
            _device.Write(frame);
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            _host?.Close();
            _device.Close();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
