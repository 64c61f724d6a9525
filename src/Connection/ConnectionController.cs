using Sharp7;
using System;
using System.Configuration;
using System.Threading;

namespace calsaza.NET.Connection
{
    public delegate void MessageDelegate(string message);

    /// <summary>
    /// Holds the I/O images exchanged with the controller and cycles them on a background thread.
    /// The simulation reads the controller's outputs and writes its inputs.
    /// </summary>
    class ConnectionController
    {
        public byte[] PLCDigitalOutputs;
        public byte[] PLCDigitalInputs;
        public byte[] PLCAnalogOutputs;
        public byte[] PLCAnalogInputs;

        Thread workerThread;
        S7Client client;

        public event MessageDelegate MessageEvent;

        bool isOpened = false;

        bool waitForClose = false;

        /// <summary>
        /// Only byte alignment for digital I/Os and only word alignment for analog I/Os
        /// </summary>
        public ConnectionController(int digIn, int digOut, int anIn, int anOut)
        {
            // The digital sizes are in bits and are rounded up to whole bytes (for example, 10
            // bits need 2 bytes); the analog sizes are in 16-bit words.
            int digLen = (int)Math.Ceiling((float)digIn / 8);
            PLCDigitalInputs = new byte[digLen];
            digLen = (int)Math.Ceiling((float)digOut / 8);
            PLCDigitalOutputs = new byte[digLen];
            PLCAnalogInputs = new byte[2 * anIn];
            PLCAnalogOutputs = new byte[2 * anOut];
        }

        /// <summary>
        /// Open communiacation with desired rack and slot
        /// </summary>
        /// <param name="ipAddress">192.168.x.y </param>
        /// <param name="rack">Rack of the PLC</param>
        /// <param name="slot">Slot where PLC sits</param>
        /// <exception cref="Exception"></exception>
        public void Open(string ipAddress, int rack, int slot)
        {

            client = new S7Client();
            int Result = client.ConnectTo(ipAddress, rack, slot);
            if (Result != 0)
            {
                client = null;
                throw new Exception("S7 library error " + Result);
            }
            // The flag must be cleared before the thread starts, or a previous Close would stop
            // the new loop at once.
            waitForClose = false;
            workerThread = new Thread(workerFunction);
            workerThread.Start();
            isOpened = true;
        }

        /// <summary>
        /// Close the communication again. :(
        /// </summary>
        public void Close()
        {
            waitForClose = true;
            // Join waits at most 2.5 s, so a thread stuck in a slow exchange may still be running
            // when Disconnect is called.
            workerThread?.Join(2500);
            isOpened = false;
            client?.Disconnect();
        }

        private void workerFunction()
        {
            int PLCDigInOffset = Convert.ToInt32(ConfigurationManager.AppSettings["PLCDigInOffset"]);
            int PLCAnInOffset = Convert.ToInt32(ConfigurationManager.AppSettings["PLCAnInOffset"]);
            int PLCDigOutOffset = Convert.ToInt32(ConfigurationManager.AppSettings["PLCDigOutOffset"]);
            int PLCAnOutOffset = Convert.ToInt32(ConfigurationManager.AppSettings["PLCAnOutOffset"]);
            DateTime d;
            int Result = 0;
            int s = 0;
            MessageEvent?.Invoke("Connected.");
            int k = 0;
            while (!waitForClose)
            {
                d = DateTime.Now;
                // The simulated sensors are written to the controller's input area (PE), and its
                // output area (PA) is read back. The success check compares the transferred byte
                // count, not Result.
                Result = client.WriteArea(S7Consts.S7AreaPE, 0, PLCDigInOffset, PLCDigitalInputs.Length, S7Consts.S7WLByte, PLCDigitalInputs, ref s);
                if (s != PLCDigitalInputs.Length) MessageEvent?.Invoke("PLC Digital Inputs read failed.");
                Result = client.WriteArea(S7Consts.S7AreaPE, 0, PLCAnInOffset, PLCAnalogInputs.Length, S7Consts.S7WLByte, PLCAnalogInputs, ref s);
                if (s != PLCAnalogInputs.Length) MessageEvent?.Invoke("PLC Analog Inputs read failed.");
                Result = client.ReadArea(S7Consts.S7AreaPA, 0, PLCDigOutOffset, PLCDigitalOutputs.Length, S7Consts.S7WLByte, PLCDigitalOutputs, ref s);
                if (s != PLCDigitalOutputs.Length) MessageEvent?.Invoke("PLC Digital Outputs write failed.");
                Result = client.ReadArea(S7Consts.S7AreaPA, 0, PLCAnOutOffset, PLCAnalogOutputs.Length, S7Consts.S7WLByte, PLCAnalogOutputs, ref s);
                if (s != PLCAnalogOutputs.Length) MessageEvent?.Invoke("PLC Analog Outputs write failed.");

                // Busy-waits in 1 ms sleeps so that each exchange cycle starts about 250 ms after
                // the previous one began.
                while (d.AddMilliseconds(250) > DateTime.Now)
                {
                    Thread.Sleep(1);
                }

                // About every 42 cycles, roughly 10 s, a heartbeat message is sent.
                if (k > 40)
                {
                    MessageEvent?.Invoke("Still alive...");
                    k = 0;
                }

                k++;
            }
            MessageEvent?.Invoke("Disconnected!!!");
        }

        /// <summary>
        /// Retrieves digital output request from an IO array.
        /// </summary>
        /// <param name="byteOffset">Byte offset in the IO array</param>
        /// <param name="bitOffset">Bit offset in the byte at computed position</param>
        public bool GetBit(byte[] array, int byteOffset, int bitOffset)
        {
            // Tests the bit against its own mask; for example, bit 3 uses mask 8.
            return ((array[byteOffset] & (1 << bitOffset)) == (1 << bitOffset));
        }

        /// <summary>
        /// Retrieves digital output request from the IO array.
        /// </summary>
        /// <param name="bo">Global bit offset from bit 0, byte 0.</param>
        public bool GetBit(int bo, bool defaultVal)
        {
            // Until Open succeeds, callers get their own default back, so the simulation can run
            // without a controller.
            if (!isOpened) return defaultVal;
            byte[] array = PLCDigitalOutputs;
            // A global bit offset of 13 gives byte 1, bit 5.
            byte byteOffset = (byte)(bo / 8);
            byte bitOffset = (byte)(bo % 8);
            return ((array[byteOffset] & (1 << bitOffset)) == (1 << bitOffset));
        }

        /// <summary>
        /// Sets the provided bit in a provided IO array.
        /// <see cref="PLCDigitalOutputs"/>
        /// <see cref="PLCDigitalInputs"/>
        /// <see cref="PLCAnalogInputs"/>
        /// <see cref="PLCAnalogOutputs"/>
        /// </summary>
        /// <param name="byteOffset">Byte offset in the array</param>
        /// <param name="bitOffset">Bit offset in the byte at computed position</param>
        /// <param name="value">True for bit's ON state, false for bi's OFF state.</param>
        public void SetBit(byte[] array, int byteOffset, int bitOffset, bool value)
        {
            if (value) array[byteOffset] |= (byte)(1 << bitOffset);
            else array[byteOffset] &= (byte)(255 - (1 << bitOffset));
        }

        /// <summary>
        /// Sets the provided bit in PLCDigitalInputs array.
        /// <see cref="PLCDigitalOutputs"/>
        /// <see cref="PLCDigitalInputs"/>
        /// <see cref="PLCAnalogInputs"/>
        /// <see cref="PLCAnalogOutputs"/>
        /// </summary>
        /// <param name="bo">Global bit offset from bit 0, byte 0.</param>
        /// <param name="value">True for bit's ON state, false for bi's OFF state.</param>
        public void SetBit(int bo, bool value)
        {
            byte[] array = PLCDigitalInputs;
            byte byteOffset = (byte)(bo / 8);
            byte bitOffset = (byte)(bo % 8);
            if (value) array[byteOffset] |= (byte)(1 << bitOffset);
            else array[byteOffset] &= (byte)(255 - (1 << bitOffset));
        }

        /// <summary>
        /// Sets the provided word in the PLCAnalogInputs array.
        /// <see cref="PLCDigitalOutputs"/>
        /// <see cref="PLCDigitalInputs"/>
        /// <see cref="PLCAnalogInputs"/>
        /// <see cref="PLCAnalogOutputs"/>
        /// </summary>
        /// <param name="byteOffset">Provides position of word in PLCAnalogInputs. Does not correspond to the "bit position" of word</param>
        /// <param name="value">Value to be set</param>
        public void SetWord(int byteOffset, ushort value)
        {
            // Words are stored big-endian, high byte first, to match the controller's byte order;
            // 27648 (0x6C00) is stored as bytes 0x6C and 0x00.
            PLCAnalogInputs[byteOffset + 1] = (byte)(value & 0xff);
            PLCAnalogInputs[byteOffset] = (byte)((value & 0xff00) >> 8);
        }

        /// <summary>
        /// Reads a big-endian word from the controller's analog outputs. While disconnected it
        /// returns the default.
        /// </summary>
        public ushort GetWord(int byteOffset, ushort defaultVal)
        {
            if (!isOpened) return defaultVal;
            byte lsB = PLCAnalogOutputs[byteOffset + 1];
            ushort msB = PLCAnalogOutputs[byteOffset];
            return (ushort)(lsB + (msB << 8));
        }
    }
}
