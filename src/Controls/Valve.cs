/*
 * Simulates a motorised valve whose opening steps toward the PLC's open or close request and whose
 * flow is proportional to that opening. Its travel time, maximum flow and idle behaviour come from
 * application settings keyed by the valve's name, such as FillingValveMaxFlow. Run reads the two
 * request bits, picks a direction and steps PercentOpened. It then derives Opened, Closed and
 * CurrentFlowAmount and writes three status bits back.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;

namespace calsaza.NET.Controls
{
    class Valve : BaseControl
    {
        public float CurrentFlowAmount { get; internal set; }
        public bool OpenRequest { private get; set; }
        public bool CloseRequest { private get; set; }
        public bool Opened { get; private set; }
        public bool Closed { get; private set; }
        public int PercentOpened { get; private set; }

        public bool Failure { get; private set; }
        float transientTime = 0;
        /// <summary>
        /// idleState decides what happens without a single valid request: "no" drives the valve
        /// open, "nc" drives it closed, and "last" leaves it in place. Any other text behaves like
        /// "last".
        /// </summary>
        string idleState = "nc";
        float maxFlow = 1;

        public Valve(string name)
        {
            Name = name;
            transientTime = Convert.ToSingle(ConfigurationManager.AppSettings[Name + "TransientTime"], CultureInfo.InvariantCulture);
            maxFlow = Convert.ToSingle(ConfigurationManager.AppSettings[Name + "MaxFlow"], CultureInfo.InvariantCulture);
            idleState = ConfigurationManager.AppSettings[Name + "IdleState"].ToString();
            // Closed set here holds only until the first Run, which derives it from PercentOpened.
            switch (idleState)
            {
                case ("no"):
                    Closed = true;
                    break;
                case ("nc"):
                    Closed = false;
                    break;
                case ("last"):
                    break;
            }
        }

        public override void Run()
        {
            base.Run();

            bool openR = false;
            bool closeR = false;

            // While disconnected, each request falls back to its own last value, so requests set
            // by HitTest take effect.
            OpenRequest = Controller.GetBit(DigOutOffset, OpenRequest);
            CloseRequest = Controller.GetBit(DigOutOffset + 1, CloseRequest);

            if (OpenRequest && !Failure) openR = true;
            if (CloseRequest && !Failure) closeR = true;

            // No request, both requests, or a failure all hand control to idleState. Under "last"
            // with both requests, openR and closeR are both true, so the up and down steps cancel
            // unless a clamp cuts in: from 98 with a step of 3 the valve goes to 100, then to 97.
            if (((!(OpenRequest || CloseRequest))
                        || (OpenRequest && CloseRequest))
                    || (Failure))
            {
                switch (idleState)
                {
                    case ("no"):
                        openR = true;
                        closeR = false;
                        break;
                    case ("nc"):
                        closeR = true;
                        openR = false;
                        break;
                    case ("last"):
                        break;
                }
            }
            if (openR)
            {
                // The integer step is 10/transientTime per Run, at most 100. A transientTime of 3
                // gives 3 % per step, 0 a full step; above 10 it gives 0, and the valve never moves.
                PercentOpened += (int)Math.Min(100, 10 / transientTime);
                if (PercentOpened > 100) PercentOpened = 100;
            }
            if (closeR)
            {

                PercentOpened -= (int)Math.Min(100, 10 / transientTime);
                if (PercentOpened < 0) PercentOpened = 0;
            }

            Closed = PercentOpened == 0;
            Opened = PercentOpened == 100;

            // Flow is linear in the opening, so 50 % with a MaxFlow of 20 gives 10.
            CurrentFlowAmount = (float)(0.01 * PercentOpened * maxFlow);

            // Status bits are DigInOffset opened, +1 closed and +2 failure.
            Controller.SetBit(DigInOffset, Opened);
            Controller.SetBit(DigInOffset + 1, Closed);
            Controller.SetBit(DigInOffset + 2, Failure);
        }

        public override void Draw(Graphics g)
        {

            base.Draw(g);

            Rectangle r = VisualExtensionRectangle;

            Brush b1 = Brushes.Gray;
            Brush b2 = Brushes.Gray;

            // The top triangle lights only when the valve is fully open and the bottom one
            // whenever it is not fully closed, so a valve in travel shows half green. A failure
            // paints both red.
            if (Opened)
            {
                b1 = b2 = Brushes.GreenYellow;
            }
            if (!(Opened || Closed))
            {
                b2 = Brushes.GreenYellow;
            }
            if (Failure)
            {
                b1 = b2 = Brushes.Red;
            }

            g.FillRectangle(Brushes.White,
                new Rectangle(r.X + (int)(0.3 * r.Width), r.Y + (int)(0.3 * r.Height), (int)(0.5 * r.Width), (int)(0.5 * r.Height)));

            g.FillPolygon(b1, new Point[]{
                        new Point (r.X,r.Y),
                        new Point (r.X+ r.Width,r.Y),
                        new Point (r.X+(int)(r.Width/2.0),r.Y+(int)(r.Height/2.0))
                    });
            g.FillPolygon(b2, new Point[]{
                        new Point (r.X,r.Y+ r.Height),
                        new Point (r.X+ r.Width,r.Y+ r.Height),
                        new Point (r.X+(int)(r.Width/2.0),r.Y+(int)(r.Height/2.0))
                    });
            Pen p1 = new Pen(Color.Black, 2);

            g.DrawLine(p1, r.X, r.Y, r.X + r.Width, r.Y);
            g.DrawLine(p1, r.X, r.Y, r.X + r.Width, r.Y + r.Height);
            g.DrawLine(p1, r.X, r.Y + r.Height, r.X + r.Width, r.Y + r.Height);
            g.DrawLine(p1, r.X + r.Width, r.Y, r.X, r.Y + r.Height);
            p1.Dispose();
        }

        public override string GetReport()
        {
            if (Failure) return "FAILURE\r\n";
            else if (Opened) return "Opened\r\n";
            else if (Closed) return "Closed\r\n";
            else if (!(Opened || Closed)) return "Between\r\n";
            else return "Unknown\r\n";
        }

        public override bool HitTest(MouseEventArgs e)
        {
            if (isClicked(e, VisualExtensionRectangle))
            {
                if (e.Button == MouseButtons.Left)
                {
                    Failure = !Failure;
                }
                if (e.Button == MouseButtons.Middle)
                {
                    // These requests matter only while GetBit falls back; once connected, the next
                    // Run replaces them with the PLC's bits.
                    if (!OpenRequest)
                    {
                        OpenRequest = true;
                        CloseRequest = false;
                    }
                    else
                    {
                        OpenRequest = false;
                        CloseRequest = true;
                    }
                }
                return true;
            }
            else return false;
        }

        public override void Restart()
        {
            // Restart leaves the valve fully closed whatever its idle state; Closed and Opened
            // follow on the next Run.
            PercentOpened = 0;
            base.Restart();
        }
    }
}
