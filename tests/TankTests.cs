/*
 * Drives a tank without a PLC through Run steps, HitTest clicks, the PLC analog input words and
 * the text report. Controls holds the filling valve, the draining valve and the mixer, in the
 * order the report lists them.
 */
using calsaza.NET.Controls;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static calsaza.NET.Tests.Station;

namespace calsaza.NET.Tests
{
    /// <summary>
    /// The station without a PLC, as the window drives it: Run on a timer, Draw, clicks, Restart
    /// and the report.
    /// </summary>
    public class TankTests
    {
        /// <summary>
        /// Splitting on both CR and LF leaves empty strings between them, which are dropped.
        /// </summary>
        static string[] ReportLines(Tank tank) => tank.GetReport().Split('\r', '\n').Where(l => l != "").ToArray();

        [Fact]
        public void DrawsVesselLiquidAndStationNumber()
        {
            var tank = NewTank(NewController());
            (tank.Controls[0] as Valve).OpenRequest = true;
            Run(tank, 300);

            using (var bitmap = new Bitmap(300, 480))
            using (var g = Graphics.FromImage(bitmap))
            {
                // On a gray background, the white pixel checked below can only come from the
                // drawing.
                g.Clear(Color.Gray);
                tank.Draw(g);
                Assert.Equal("?", tank.No);
                // After 300 steps with the valve open, the liquid paints the vessel pure blue.
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), bitmap.GetPixel(100, 350).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(120, 140).ToArgb());
            }
        }

        [Fact]
        public void SimulatesFillingAndCoolingWithoutPlc()
        {
            var controller = NewController();
            var tank = NewTank(controller);
            var filling = tank.Controls[0] as Valve;
            // The empty tank's noisy level stays near 0 on every step.
            for (int i = 0; i < 20; i++)
            {
                tank.Run();
                // The bound of 100 allows for noise around the empty level.
                Assert.True(LevelWord(controller) < 100);
            }
            filling.OpenRequest = true;

            Run(tank, 20);
            // 60 after 20 steps is 3 percent per step, the rate seen again in the valve fallback
            // test.
            Assert.Equal(60, filling.PercentOpened);
            int level = LevelWord(controller);
            Run(tank, 100);
            Assert.True(filling.Opened);
            Assert.True(LevelWord(controller) > level + 1000);
            // Feed at 15 °C cools the liquid below the ambient 25 °C (6912 on the 0-100 °C scale).
            Assert.True(TemperatureWord(controller) < 6800);
        }

        [Fact]
        public void MouseOperatesAndBreaksParts()
        {
            var controller = NewController();
            var tank = NewTank(controller);

            // A middle click on a valve requests opening, and a left click on a part marks it
            // failed.
            Click(tank, MouseButtons.Middle, FillingValveX, FillingValveY);
            Assert.True(Click(tank, MouseButtons.Middle, VesselX, VesselY));
            Click(tank, MouseButtons.Left, DrainingValveX, DrainingValveY);
            int temperature = TemperatureWord(controller);
            Run(tank, 40);

            Assert.True((tank.Controls[0] as Valve).Opened);
            Assert.True(tank.HeatingOn);
            // With heating on, the temperature word rises more than 500 in 40 steps.
            Assert.True(TemperatureWord(controller) > temperature + 500);
            Assert.True((tank.Controls[1] as Valve).Failure);
        }

        [Fact]
        public void RestartEmptiesTheTankAndClearsTheDestroyedState()
        {
            var controller = NewController();
            var tank = NewTank(controller);
            (tank.Controls[0] as Valve).OpenRequest = true;
            // 1100 steps with filling open are enough to destroy the tank.
            Run(tank, 1100);
            Assert.True(tank.TankDestroyed);

            tank.Restart();
            Assert.False(tank.TankDestroyed);
            Assert.Equal(0, (tank.Controls[0] as Valve).PercentOpened);
            Run(tank, 1);
            // One step after Restart, the level word is back near empty.
            Assert.True(LevelWord(controller) < 100);
        }

        [Fact]
        public void ReportsEachPartsState()
        {
            var tank = NewTank(NewController());
            Click(tank, MouseButtons.Left, MixerX, MixerY);
            Click(tank, MouseButtons.Middle, FillingValveX, FillingValveY);
            Run(tank, 1);

            // Each part gives its name, then its state, then "---"; the filling valve is still
            // "Between" after one opening step.
            Assert.Equal(new[] { "FillingValve", "Between", "---", "DrainingValve", "Closed", "---", "Mixer", "FAILURE", "---" }, ReportLines(tank));
        }

        [Fact]
        public void ValveFallsBackToItsIdleStateOnAnInvalidCommandOrFault()
        {
            var tank = NewTank(NewController());
            var filling = tank.Controls[0] as Valve;
            filling.OpenRequest = true;
            Run(tank, 40);

            // OpenRequest is still set, so both requests are on; the valve moves toward closed,
            // 100 to 97 in one step.
            filling.CloseRequest = true;
            Run(tank, 1);
            Assert.Equal(97, filling.PercentOpened);

            filling.CloseRequest = false;
            // With only OpenRequest left, the valve reopens to 100.
            Run(tank, 1);
            Assert.Equal(100, filling.PercentOpened);
            Click(tank, MouseButtons.Left, FillingValveX, FillingValveY);
            Run(tank, 2);
            // Once broken, the valve closes by 3 per step: 100, 97, 94.
            Assert.Equal(94, filling.PercentOpened);
            Assert.Equal("FAILURE", ReportLines(tank)[1]);
        }
    }
}
