/*
 * Simulates a mixer motor that the PLC switches with one output bit and that reports its state
 * through two input bits. Run copies the PLC's start request into Started unless a failure is set,
 * then publishes Started and Failure. Draw paints the mixer and drives a blade animation whose
 * speed ramps up while Started. HitTest lets a mouse click toggle the failure or the running
 * state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace calsaza.NET.Controls
{
    class Mixer : BaseControl
    {
        public bool StartRequest { private get; set; }
        public bool Started { get; private set; }
        public bool Failure { get; private set; }

        bool isGrowing = true;
        float size = 0.0f;
        float dif = 0;

        public Mixer(string name)
        {
            Name = name;
            size = 0.5f;
            dif = 0.0f;
        }

        public override void Run()
        {
            base.Run();

            // When the connection is not open, GetBit returns its fallback, the current Started,
            // so the mixer keeps its last state instead of stopping.
            StartRequest = Controller.GetBit(DigOutOffset, Started);

            // While Failure is set, Started stays at the value it had when the failure began,
            // whatever the PLC requests.
            if (!Failure)
            {
                if (StartRequest)
                {
                    Started = true;
                }
                else
                {
                    Started = false;
                }
            }

            // Bit DigInOffset reports running and DigInOffset+1 reports failure.
            Controller.SetBit(DigInOffset, Started);
            Controller.SetBit(DigInOffset + 1, Failure);
        }

        public override void Draw(Graphics g)
        {

            base.Draw(g);
            Rectangle r = VisualExtensionRectangle;
            Brush b = Brushes.Gray;
            if (Started) b = Brushes.GreenYellow;
            if (Failure) b = Brushes.Red;
            Pen p = new Pen(Color.Black, 2);

            g.DrawLine(p, (int)(r.X + 0.5 * r.Width), r.Y, (int)(r.X + 0.5 * r.Width), (int)(r.Y + 0.9 * r.Height));

            // The two blades are ellipses of width size*r.Width. One ends at the shaft and the
            // other starts there, so changing size makes them look as if they turn.
            g.FillEllipse(b, (int)(r.X + (0.5 - size) * r.Width), (int)(r.Y + r.Height * 0.8), (int)(size * r.Width), (int)(0.2 * r.Height));
            g.DrawEllipse(p, (int)(r.X + (0.5 - size) * r.Width), (int)(r.Y + r.Height * 0.8), (int)(size * r.Width), (int)(0.2 * r.Height));
            g.FillEllipse(b, (int)(r.X + 0.5 * r.Width), (int)(r.Y + r.Height * 0.8), (int)(size * r.Width), (int)(0.2 * r.Height));
            g.DrawEllipse(p, (int)(r.X + 0.5 * r.Width), (int)(r.Y + r.Height * 0.8), (int)(size * r.Width), (int)(0.2 * r.Height));
            p.Dispose();

            if (!Failure)
            {
                if (Started)
                {
                    // Speed rises by 0.0005 per Draw until it reaches about 0.1, which takes
                    // roughly 200 frames from standstill. It falls ten times faster when stopped,
                    // in about 20 frames.
                    if (dif < 0.1) dif += 0.0005f;
                }
                else
                {
                    if(dif >=0)
                        dif -= 0.005f;
                    if (dif < 0) dif = 0;
                }

                if (isGrowing) size += dif;
                else size -= dif;
                // size swings between 0 and 0.5. Each bound is clamped and reverses the direction.
                if (size > 0.5f && isGrowing)
                {
                    isGrowing = false;
                    size = 0.5f;
                }
                if (size < 0 && !isGrowing)
                {
                    isGrowing = true;
                    size = 0.0f;
                }
            }
        }

        public override string GetReport()
        {
            if (Failure) return "FAILURE\r\n";
            else if (Started) return "Started\r\n";
            else return "Stop\r\n";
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
                    // The next Run overwrites this toggle from StartRequest unless Failure is set.
                    Started = !Started;
                }
                return true;
            }
            else return false;
        }

        public override void Restart()
        {
            // Failure is not cleared here.
            Started = false;
            StartRequest = false;
            base.Restart();
        }
    }
}
