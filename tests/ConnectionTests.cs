using calsaza.NET.Connection;
using calsaza.NET.Controls;
using PlcStandIn;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Xunit;
using static calsaza.NET.Tests.Station;

namespace calsaza.NET.Tests
{
    /// <summary>
    /// The I/O trade with the PLC: ConnectionController against the PLC stand-in on port 102 of
    /// this machine, with the offsets of App.config (digital at byte 0, analog at byte 256).
    /// </summary>
    public class ConnectionTests
    {
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void TradesIoWithThePlcAndReportsAFailedConnect()
        {
            var controller = NewController();
            var messages = new List<string>();
            controller.MessageEvent += m => { lock (messages) messages.Add(m); };

            var failed = Assert.Throws<Exception>(() => controller.Open("127.0.0.1", 0, 2));
            Assert.StartsWith("S7 library error ", failed.Message);

            var plc = new Plc();
            plc.Start(IPAddress.Loopback, 102);
            try
            {
                var tank = NewTank(controller);
                controller.Open("127.0.0.1", 0, 2);
                // Filling valve open request (bit 0) and heating (bit 5) at full power (27648).
                plc.SetOutput("PA 0 33");
                plc.SetOutput("PA 256 108");
                WaitFor(() => controller.GetWord(0, 0) == 27648 && controller.GetBit(0, false));

                Run(tank, 40);
                Assert.True(tank.HeatingOn);
                WaitFor(() => (plc.Inputs[0] & 1) == 1);
                int level = (plc.Inputs[256] << 8) | plc.Inputs[257];
                Assert.InRange(level, 300, 1200);
                WaitFor(() => (plc.Inputs[258] << 8 | plc.Inputs[259]) == TemperatureWord(controller));

                controller.Close();
                lock (messages) Assert.Equal(new[] { "Connected.", "Disconnected!!!" }, messages);
            }
            finally
            {
                controller.Close();
                plc.Stop();
            }
        }

        [Fact]
        public void AStationAtNonZeroOffsetsTradesItsOwnBitsAndWords()
        {
            // The second of two stations: digital inputs from bit 8, outputs from bit 6, analog
            // inputs from byte 4 and its output word at byte 2.
            var controller = new ConnectionController(16, 12, 4, 2);
            var tank = new Tank(controller, 0, 0, 8, 4, 6, 2) { Period = 0.1 };
            var plc = new Plc();
            plc.Start(IPAddress.Loopback, 102);
            try
            {
                controller.Open("127.0.0.1", 0, 2);
                // Its heating bit 11 (byte 1, bit 3) at full power (its word at PA 258).
                plc.SetOutput("PA 1 8");
                plc.SetOutput("PA 258 108");
                WaitFor(() => controller.GetWord(2, 0) == 27648 && controller.GetBit(11, false));

                Run(tank, 40);
                Assert.True(tank.HeatingOn);
                // Its temperature word at PE 262 rises above the ambient 25 °C (6912).
                WaitFor(() => (plc.Inputs[262] << 8 | plc.Inputs[263]) > 7400);
                Assert.Equal(0, plc.Inputs[258] << 8 | plc.Inputs[259]);
            }
            finally
            {
                controller.Close();
                plc.Stop();
            }
        }

        [Fact]
        public void BitsAndWordsFollowTheirRules()
        {
            var controller = new ConnectionController(16, 8, 2, 1);
            // Global bit 13 is byte 1, bit 5; clearing it leaves the others alone.
            controller.SetBit(0, true);
            controller.SetBit(13, true);
            Assert.Equal(new byte[] { 1, 32 }, controller.PLCDigitalInputs);
            controller.SetBit(0, false);
            Assert.Equal(new byte[] { 0, 32 }, controller.PLCDigitalInputs);

            var bytes = new byte[1];
            controller.SetBit(bytes, 0, 3, true);
            Assert.True(controller.GetBit(bytes, 0, 3));
            Assert.False(controller.GetBit(bytes, 0, 2));

            // Words are big-endian.
            controller.SetWord(2, 27648);
            Assert.Equal(new byte[] { 0, 0, 0x6C, 0x00 }, controller.PLCAnalogInputs);

            // Not connected, the reads hand back the caller's own state.
            controller.PLCDigitalOutputs[0] = 0xFF;
            controller.PLCAnalogOutputs[0] = 0xFF;
            Assert.False(controller.GetBit(0, false));
            Assert.Equal(7, controller.GetWord(0, 7));
        }
    }
}
