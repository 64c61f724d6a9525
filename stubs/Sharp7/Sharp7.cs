// STAND-IN: a small replacement for the Sharp7 S7 client, holding only the members that
// calsaza.NET calls. It does not speak the S7 protocol: it moves the bytes over TCP port 102 in a
// plain format of its own to the PLC stand-in in stubs/PlcStandIn.
// A request is: operation ('R' or 'W'), area, start (2 bytes), amount (2 bytes), then for 'W'
// the bytes themselves. The answer is the count transferred (2 bytes), then for 'R' the bytes.
using System;
using System.IO;
using System.Net.Sockets;

namespace Sharp7
{
    public static class S7Consts
    {
        /// <summary>Process inputs of the PLC.</summary>
        public const int S7AreaPE = 1;
        /// <summary>Process outputs of the PLC.</summary>
        public const int S7AreaPA = 2;
        public const int S7WLByte = 1;
    }

    public class S7Client
    {
        /// <summary>Returned when the connection is missing or broken during a transfer.</summary>
        const int ErrTransfer = 1;

        TcpClient tcp;
        NetworkStream stream;

        /// <summary>
        /// Connects to the PLC's port 102; 0 on success, otherwise the socket's error code.
        /// </summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            try
            {
                tcp = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
                tcp.Connect(address, 102);
                stream = tcp.GetStream();
                return 0;
            }
            catch (SocketException e)
            {
                Disconnect();
                return e.ErrorCode;
            }
        }

        public int Disconnect()
        {
            tcp?.Close();
            tcp = null;
            stream = null;
            return 0;
        }

        public int ReadArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer, ref int bytesRead)
        {
            return Transfer('R', area, start, amount, buffer, ref bytesRead);
        }

        public int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer, ref int bytesWritten)
        {
            return Transfer('W', area, start, amount, buffer, ref bytesWritten);
        }

        int Transfer(char operation, int area, int start, int amount, byte[] buffer, ref int count)
        {
            count = 0;
            if (stream == null) return ErrTransfer;
            try
            {
                byte[] request = new byte[6 + (operation == 'W' ? amount : 0)];
                request[0] = (byte)operation;
                request[1] = (byte)area;
                request[2] = (byte)(start >> 8);
                request[3] = (byte)start;
                request[4] = (byte)(amount >> 8);
                request[5] = (byte)amount;
                if (operation == 'W') Array.Copy(buffer, 0, request, 6, amount);
                stream.Write(request, 0, request.Length);

                byte[] answer = new byte[2];
                ReadExactly(answer, 2);
                int transferred = (answer[0] << 8) | answer[1];
                if (operation == 'R') ReadExactly(buffer, transferred);
                count = transferred;
                return 0;
            }
            catch (IOException)
            {
                return ErrTransfer;
            }
        }

        void ReadExactly(byte[] buffer, int length)
        {
            for (int done = 0; done < length;)
            {
                int n = stream.Read(buffer, done, length - done);
                if (n == 0) throw new IOException("The PLC closed the connection.");
                done += n;
            }
        }
    }
}
