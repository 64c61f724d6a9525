using calsaza.NET.Connection;
using calsaza.NET.Controls;
using System.Windows.Forms;

namespace calsaza.NET.Tests
{
    /// <summary>
    /// A station joined as the window joins it: one controller sized for a station at offset 0,
    /// one tank on it, run every 0.1 s.
    /// </summary>
    static class Station
    {
        public static ConnectionController NewController() => new ConnectionController(8, 6, 2, 1);

        public static Tank NewTank(ConnectionController controller) => new Tank(controller, 0, 0, 0, 0, 0, 0) { Period = 0.1 };

        public static void Run(Tank tank, int times)
        {
            for (int i = 0; i < times; i++) tank.Run();
        }

        public static bool Click(Tank tank, MouseButtons button, int x, int y) => tank.HitTest(new MouseEventArgs(button, 1, x, y, 0));

        // Points inside the parts of a tank at 0,0.
        public const int FillingValveX = 88, FillingValveY = 52;
        public const int DrainingValveX = 175, DrainingValveY = 397;
        public const int MixerX = 142, MixerY = 187;
        public const int VesselX = 75, VesselY = 330;

        /// <summary>The level word the tank hands to the PLC, big-endian at analog input byte 0.</summary>
        public static int LevelWord(ConnectionController c) => (c.PLCAnalogInputs[0] << 8) | c.PLCAnalogInputs[1];
        public static int TemperatureWord(ConnectionController c) => (c.PLCAnalogInputs[2] << 8) | c.PLCAnalogInputs[3];
    }
}
