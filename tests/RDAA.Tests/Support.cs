using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using talratec.rdaa.configuration;
using talratec.rdaa.log;
using talratec.rdaa.network;
using talratec.rdaa.rddc;
using talratec.rdaa.shield;
using talratec.rdaa.stm;
using Xunit;

// The service keeps process-wide state (RDAA.m_CancelSignaled, fixed device paths and ports).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talratec.rdaa.tests
{
    public class CapturingLogger : ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public void Log(string format, params object[] arguments)
        {
            // Format runs only with arguments. A line with literal braces and no arguments is kept
            // as written; string.Format would throw on it.
            string line = arguments.Length == 0 ? format : string.Format(format, arguments);
            Lines.Enqueue(line);
            // Also written to the console so that ConsoleText and WaitConsole see logger output.
            Console.WriteLine(line);
        }

        public bool Has(string part) => Lines.Any(l => l.Contains(part));
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            // One last check after the deadline, so a condition that turned true during the final
            // 50 ms sleep still counts.
            return condition();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick. The listener is stopped again, so nothing listens on
            // the returned port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The dispatcher's side of the RDDC link, on 127.0.0.1: reads the plain hello, then every
    /// frame is encrypted with the private key and the adapter's uid.
    /// </summary>
    public class FakeRddc : IDisposable
    {
        private class Link
        {
            public TcpClient Client;
            public string Uid;
            public ICryptoTransform Encryptor;
            public ICryptoTransform Decryptor;
        }

        private readonly TcpListener listener;
        private readonly string key;
        private readonly ConcurrentDictionary<string, Link> links = new ConcurrentDictionary<string, Link>();
        private readonly List<string> received = new List<string>();
        public bool AnswerHeartbeats = true;
        public int Port { get; }

        public FakeRddc(string key, int port = 0)
        {
            this.key = key;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>
        /// Everything received, as "uid message"; the hello is "hello uid address".
        /// </summary>
        public string[] Received
        {
            // A copy under the lock lets callers enumerate while the reader tasks add lines.
            get { lock (received) return received.ToArray(); }
        }

        public string WaitFor(string part, int milliseconds = 15000)
        {
            string found = null;
            // found stays null if the wait runs out. The earliest line containing part wins.
            Wait.Until(() => (found = Received.FirstOrDefault(m => m.Contains(part))) != null, milliseconds);
            return found;
        }

        public void Send(string uid, string message)
        {
            // Throws KeyNotFoundException until the uid's hello has arrived, and again after
            // Close.
            Link link = links[uid];
            byte[] plain = Encoding.UTF8.GetBytes(message);
            byte[] payload;
            // The reader task also sends, to answer heartbeats. Both locks keep the shared
            // transform and the frame writes of two threads from interleaving.
            lock (link) payload = link.Encryptor.TransformFinalBlock(plain, 0, plain.Length);
            byte[] frame = new byte[payload.Length + 2];
            // The two-byte length is little-endian and must fit in 16 bits. A 300-byte payload
            // gives 0x2C, 0x01.
            frame[0] = (byte)(payload.Length & 0xFF);
            frame[1] = (byte)(payload.Length >> 8);
            Buffer.BlockCopy(payload, 0, frame, 2, payload.Length);
            lock (link) link.Client.GetStream().Write(frame, 0, frame.Length);
        }

        public void Close(string uid)
        {
            // TryRemove makes a second Close on the same uid do nothing.
            if (links.TryRemove(uid, out Link link)) link.Client.Close();
        }

        /// <summary>
        /// Stopping the listener makes the accept throw, which ends this loop.
        /// </summary>
        private async Task Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // Each connection is read on its own task, so several links can be open at
                    // once.
                    _ = Task.Run(() => Read(client));
                }
            }
            catch (Exception) { }
        }

        private void Read(TcpClient client)
        {
            Link link = new Link { Client = client };
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte[] header = ReadExactly(stream, 2);
                    byte[] payload = ReadExactly(stream, header[0] + (header[1] << 8));
                    string message;
                    // The first frame on a connection is the plain hello "hello uid address". Its
                    // uid together with the key gives this link its own cipher.
                    if (link.Uid == null)
                    {
                        message = Encoding.UTF8.GetString(payload);
                        link.Uid = message.Split(' ')[1];
                        RijndaelManaged cipher = RDAA.CreateRijndaelManaged(key, link.Uid);
                        link.Encryptor = cipher.CreateEncryptor();
                        link.Decryptor = cipher.CreateDecryptor();
                        // The link becomes reachable by Send only after its hello.
                        links[link.Uid] = link;
                        // The hello is stored without the uid prefix other lines get.
                        lock (received) received.Add(message);
                        continue;
                    }
                    message = Encoding.UTF8.GetString(link.Decryptor.TransformFinalBlock(payload, 0, payload.Length));
                    lock (received) received.Add(link.Uid + " " + message);
                    if (AnswerHeartbeats && message.StartsWith("heartbeat "))
                    {
                        Send(link.Uid, "heartbeat " + link.Uid + " ok");
                    }
                }
            }
            catch (Exception) { }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public void Dispose()
        {
            listener.Stop();
            // Closing the remaining links lets the program see the connection end.
            foreach (Link link in links.Values) link.Client.Close();
        }
    }

    /// <summary>
    /// The RDBA web service's side, on 127.0.0.1: hands out a token, records every request.
    /// </summary>
    public class FakeRdba : IDisposable
    {
        public class Request
        {
            public string Method;
            public string Path;
            public string Authorization;
            public string Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Request> requests = new List<Request>();
        public string Token = "token-1";
        public string VideoSources = "[]";
        /// <summary>
        /// How many of the next requests are answered 500.
        /// </summary>
        public int FailNext = 0;
        public string Address { get; }

        public FakeRdba()
        {
            Address = string.Format("http://127.0.0.1:{0}", Wait.FreePort());
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public Request[] Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        private async Task Serve()
        {
            try
            {
                while (true)
                {
                    // Requests are handled one at a time, so FailNext is only ever changed on this
                    // loop.
                    HttpListenerContext context = await listener.GetContextAsync();
                    Request request = new Request
                    {
                        Method = context.Request.HttpMethod,
                        Path = context.Request.Url.AbsolutePath,
                        Authorization = context.Request.Headers["Authorization"],
                        Body = new StreamReader(context.Request.InputStream).ReadToEnd(),
                    };
                    lock (requests) requests.Add(request);
                    string answer = "{}";
                    // Failures come first and hit any path, /token included.
                    if (FailNext > 0)
                    {
                        FailNext--;
                        context.Response.StatusCode = 500;
                    }
                    else if (request.Path == "/token")
                    {
                        // The token call checks no credentials. The refresh token is "refresh-" +
                        // Token, which RdbaTests relies on.
                        answer = "{\"access_token\":\"" + Token + "\",\"refresh_token\":\"refresh-" + Token + "\"}";
                    }
                    else if (request.Authorization != "Bearer " + Token)
                    {
                        context.Response.StatusCode = 401;
                    }
                    else if (request.Path.StartsWith("/videosources/"))
                    {
                        answer = VideoSources;
                    }
                    // Paths with no case of their own get "{}".
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class TeeWriter : TextWriter
    {
        private readonly TextWriter first;
        private readonly TextWriter second;

        public TeeWriter(TextWriter first, TextWriter second)
        {
            this.first = first;
            this.second = second;
        }

        public override Encoding Encoding => first.Encoding;

        public override void Write(char value)
        {
            // Locks on the second writer, the object ConsoleText also locks. A read therefore
            // never sees half a write.
            lock (second)
            {
                first.Write(value);
                second.Write(value);
            }
        }

        public override void Write(string value)
        {
            lock (second)
            {
                first.Write(value);
                second.Write(value);
            }
        }
    }

    /// <summary>
    /// The program's own parts joined as RDAA.Main joins them, with the STM driver stand-in
    /// (installed by stubs/devices/install), a fake RDBA and a fake RDDC.
    /// </summary>
    public class Adapter : IDisposable
    {
        /// <summary>
        /// The same key goes to FakeRddc and to RDAA_PRIVATE_KEY, so both ends derive the same
        /// cipher.
        /// </summary>
        public const string Key = "test-private-key";
        public const string HeadUID = "headuid0";
        public readonly FakeRdba Rdba = new FakeRdba();
        public readonly FakeRddc Rddc = new FakeRddc(Key);
        public readonly CapturingLogger Logger = new CapturingLogger();
        /// <summary>
        /// Each Adapter gets a fresh directory, and RDA_STUB_DIR points the stubs at it.
        /// </summary>
        public readonly string StubDir = Directory.CreateTempSubdirectory("rdaa-test").FullName;
        public readonly string ListFilePath;
        public readonly ShieldsController Controller;
        public readonly STMDriverModule Driver;
        /// <summary>
        /// The console in place at construction, put back by Dispose.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter consoleCopy = new StringWriter();

        /// <summary>
        /// shields: the driver stand-in's shield lines, ";"-separated, each
        /// "address chipID rdvi rdviBeta shieldVersion shieldRevision".
        /// </summary>
        public Adapter(string shields = "1 chip1 330 0 30 2", bool multiShield = false, string driverVersion = "2.16")
        {
            // A signal left set by an earlier test would end this one at once. The field
            // initializers have already made the fakes, so their address and port can be written
            // below.
            RDAA.m_CancelSignaled.Reset();
            Console.SetOut(new TeeWriter(console, consoleCopy));
            Environment.SetEnvironmentVariable("RDA_STUB_DIR", StubDir);
            Environment.SetEnvironmentVariable("RDA_STUB_SHIELDS", shields);
            Environment.SetEnvironmentVariable("RDA_STUB_DRIVER_VERSION", driverVersion);
            Environment.SetEnvironmentVariable("grant_type", "password");
            Environment.SetEnvironmentVariable("client_id", "rdaa");
            Environment.SetEnvironmentVariable("username_auth", "rdaa_service");
            Environment.SetEnvironmentVariable("password_auth", "secret");
            Environment.SetEnvironmentVariable("RDBA_HOST_ADDRESS", Rdba.Address);
            // Milliseconds; RdbaTests expects two failures to take at least 400.
            Environment.SetEnvironmentVariable("RETRY_TIMEOUT", "200");
            Environment.SetEnvironmentVariable("RDDC_HOST_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("RDDC_HOST_PORT", Rddc.Port.ToString());
            Environment.SetEnvironmentVariable("RDAA_PRIVATE_KEY", Key);

            ListFilePath = Path.Combine(StubDir, "rda_hardware.json");
            ShieldListFile shieldListFile = new ShieldListFile(StubDir, ListFilePath);
            // The file exists before the controller writes to it.
            shieldListFile.CreateFile();
            Controller = new ShieldsController(Logger, new LogToDisplay(), HeadUID, shieldListFile,
                new RDBAService(new EnvAuthConfiguration(), Logger), new RDDCConnectionFactory(), true, multiShield);
            Driver = new STMDriverModule(Controller);
            // Driver and controller refer to each other, so the driver is handed over after it is
            // built.
            Controller.SetSTMDriverModule(Driver);
        }

        /// <summary>
        /// Starts the driver and waits until every shield's link has said hello.
        /// </summary>
        public void Start(int shieldCount = 1)
        {
            Driver.Start();
            // Counts every hello so far, so shieldCount is the total expected, not new ones.
            Assert.True(Wait.Until(() => Rddc.Received.Count(m => m.StartsWith("hello ")) >= shieldCount, 30000), "no hello at RDDC");
        }

        /// <summary>
        /// Writes one event line to the driver stand-in's FIFO.
        /// </summary>
        public void Event(string line)
        {
            // Each line is newline-terminated so the driver reads it as one event.
            File.AppendAllText(Path.Combine(StubDir, "stm_events"), line + "\n");
        }

        public string[] Commands()
        {
            string log = Path.Combine(StubDir, "stm_commands.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>
        /// What the program wrote to the console since the adapter was made (the shield loggers write there).
        /// </summary>
        public string ConsoleText
        {
            get { lock (consoleCopy) return consoleCopy.ToString(); }
        }

        public bool WaitConsole(string part, int milliseconds = 10000)
        {
            return Wait.Until(() => ConsoleText.Contains(part), milliseconds);
        }

        public static bool DriverRunning()
        {
            // Any process whose /proc cmdline contains the name counts. Entries that vanish or
            // can't be read are skipped.
            return Directory.GetDirectories("/proc").Any(d =>
            {
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains("RDA_STM_Driver"); }
                catch (Exception) { return false; }
            });
        }

        public bool WaitCommand(string command, int milliseconds = 10000)
        {
            return Wait.Until(() => Commands().Contains(command), milliseconds);
        }

        public void Dispose()
        {
            // Exit runs first, while both fakes still answer. The console goes back last, so
            // teardown output is still captured.
            Controller.Exit();
            Rddc.Dispose();
            Rdba.Dispose();
            EndBackgroundLoops();
            Console.SetOut(console);
        }

        /// <summary>
        /// Heartbeat and video loops end when the cancel signal is set; they look at it once a second.
        /// </summary>
        public static void EndBackgroundLoops()
        {
            RDAA.m_CancelSignaled.Set();
            // Longer than the one-second check, so every loop sees the signal before it is reset
            // for the next test.
            Thread.Sleep(1200);
            RDAA.m_CancelSignaled.Reset();
        }
    }
}
