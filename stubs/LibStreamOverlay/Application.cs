// Stand-in for the host program's side of the plug-in API: its logger, its socket to the overlay
// clients, and the application object handed to IPlugin.Init.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LibStreamOverlay.PluginInterface;
using Newtonsoft.Json;

namespace LibStreamOverlay
{
    public class Logger
    {
        private readonly TextWriter output;

        public Logger(TextWriter output = null) { this.output = output ?? Console.Out; }

        public void Error(string message) { Write("ERROR", message); }
        public void Fatal(string message) { Write("FATAL", message); }

        private void Write(string level, string message)
        {
            lock (output) output.WriteLine($"[{level}] {message}");
        }
    }

    public class Client
    {
        private readonly StreamWriter writer;

        internal Client(TcpClient tcp)
        {
            writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }

        public void SendJSON(object value) { Send(JsonConvert.SerializeObject(value)); }

        internal void Send(string line)
        {
            lock (writer) writer.WriteLine(line);
        }
    }

    public class OpenedEventArgs : EventArgs
    {
        public OpenedEventArgs(Client client) { Client = client; }
        public Client Client { get; }
    }

    /// <summary>Listens on 127.0.0.1 and sends JSON lines to the overlay clients that connect.</summary>
    public class Socket
    {
        private readonly TcpListener listener;
        private readonly List<Client> clients = new List<Client>();

        public event EventHandler<OpenedEventArgs> OnOpened;

        public Socket(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private void Accept()
        {
            while (true)
            {
                var client = new Client(listener.AcceptTcpClient());
                lock (clients) clients.Add(client);
                OnOpened?.Invoke(this, new OpenedEventArgs(client));
            }
        }

        public void Broadcast(object value)
        {
            string line = JsonConvert.SerializeObject(value);
            Console.WriteLine("broadcast: " + line);
            lock (clients)
                clients.RemoveAll(client =>
                {
                    try { client.Send(line); return false; }
                    catch (IOException) { return true; }
                });
        }
    }

    public class Application : IApplicationInterface
    {
        public Application(Logger logger, Socket socket)
        {
            Logger = logger;
            Socket = socket;
        }

        public Logger Logger { get; }
        public Socket Socket { get; }
    }
}
