// STAND-IN for the Siemens S7 PLC (a device). It is only the memory of the PLC's input (PE) and
// output (PA) areas, served to the Sharp7 stand-in (stubs/Sharp7) on 127.0.0.1 port 102. It
// computes nothing: it prints the input bytes whenever the simulator changes them, and its user
// sets the output bytes at the console, as the student's PLC program would.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PlcStandIn
{
    public class Plc
    {
        public const int AreaSize = 1024;
        // The area codes of S7Consts in stubs/Sharp7.
        const int AreaPE = 1;
        const int AreaPA = 2;

        public readonly byte[] Inputs = new byte[AreaSize];
        public readonly byte[] Outputs = new byte[AreaSize];
        public TextWriter Log { get; set; } = TextWriter.Null;

        TcpListener listener;

        public void Start(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte[] head = new byte[6];
                while (ReadExactly(stream, head))
                {
                    bool write = head[0] == 'W';
                    int start = (head[2] << 8) | head[3];
                    byte[] data = new byte[(head[4] << 8) | head[5]];
                    if (write && !ReadExactly(stream, data)) return;
                    byte[] area = head[1] == AreaPE ? Inputs : head[1] == AreaPA ? Outputs : null;
                    bool fits = area != null && start + data.Length <= AreaSize;
                    bool changed = false;
                    lock (this)
                    {
                        for (int i = 0; fits && i < data.Length; i++)
                        {
                            if (!write) data[i] = area[start + i];
                            else if (area[start + i] != data[i])
                            {
                                area[start + i] = data[i];
                                changed = true;
                            }
                        }
                    }
                    if (changed) Log.WriteLine("{0} {1}: {2}", area == Inputs ? "PE" : "PA", start, BitConverter.ToString(data).Replace('-', ' '));
                    int count = fits ? data.Length : 0;
                    stream.Write(new byte[] { (byte)(count >> 8), (byte)count }, 0, 2);
                    if (!write) stream.Write(data, 0, count);
                }
            }
        }

        static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            try
            {
                for (int done = 0; done < buffer.Length;)
                {
                    int n = stream.Read(buffer, done, buffer.Length - done);
                    if (n == 0) return false;
                    done += n;
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets an output byte from a line such as "PA 0 33"; false when the line is not one.
        /// </summary>
        public bool SetOutput(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 3 || words[0].ToUpperInvariant() != "PA"
                || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0 || index >= AreaSize
                || !byte.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte value)) return false;
            lock (this) Outputs[index] = value;
            return true;
        }
    }

    static class Program
    {
        static void Main()
        {
            Plc plc = new Plc { Log = Console.Out };
            plc.Start(IPAddress.Loopback, 102);
            Console.WriteLine("PLC stand-in listening on 127.0.0.1:102. Set an output byte with: PA <byte> <value>");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!plc.SetOutput(line)) Console.WriteLine("Usage: PA <byte 0-{0}> <value 0-255>", Plc.AreaSize - 1);
            }
            // Without a console to read from it goes on serving.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
