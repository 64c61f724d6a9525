/*
 * Simulates a heated, stirred liquid tank and draws it. Each Run reads the heating enable bit and
 * power word from the PLC outputs and integrates the liquid mass from the filling and draining
 * valves. It advances the heater and liquid temperatures by one explicit Euler step and times how
 * long the liquid has been too hot or unstirred. It records a destroyed tank or batch through the
 * database repositories and writes a quantized, noisy level and temperature back as analog inputs.
 * Run finds the filling valve, draining valve and mixer by their position in Controls, so the
 * constructor's order must be kept.
 */
using Commons.Domain.Data;
using Kaczm.Commons.XML;
using calsaza.NET.Connection;
using calsaza.NET.DataLayer;
using calsaza.NET.Domain;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace calsaza.NET.Controls
{
    class Tank : BaseControl
    {
        private string conStr = ConfigurationManager.ConnectionStrings["calsaza"].ConnectionString;

        public float FillAmount { get; set; } = 0.001f;
        public float DrainTubeSurface { get; set; } = 0.001f;
        /// <summary>
        /// Výkon ohřívače
        /// </summary>
        public float MaxHeating { get; set; } = 5000000f;


        public bool TankDestroyed { get; set; }
        public int TankDestroyedCount { get; set; }

        public bool BatchDestroyed { get; set; }
        public int BatchDestroyedCount { get; set; }

        public double SecondsUntilOvertemperatureDestroysTank { get; set; } = 30;
        public double SecondsUntilMixingFailureDestroysBatch { get; set; } = 10;
        public bool Failure { get; private set; }
        public float TemperatureNoiseAmplitude { get; set; }
        public float TemperatureLeastStep { get; set; }
        public float LevelNoiseAmplitude { get; set; }
        public float LevelLeastStep { get; set; }

        public bool HeatingOn { get; private set; } = false;

        /// <summary>
        /// To is the ambient temperature and Tz the temperature of the inflowing liquid. Tt is the
        /// body that receives heating power P, with mass mT and specific heat cT. Tv is the liquid
        /// temperature that is displayed and sent to the sensor.
        /// </summary>
        double To = 25;
        double Tz = 15;
        double Tt = 25;
        double Tv = 25;
        double mT = 300;
        double cT = 465;

        double secondsElapsedTankDestroy = 10;
        double secondsElapsedBatchDestroy = 20;

        /// <summary>
        /// c is the liquid's specific heat. m0 is added to the liquid mass in the Tv step, so the
        /// divisor stays positive when the tank is empty.
        /// </summary>
        double c = 4180;
        double m0 = 300;

        double Ts = 0.1;
        double m = 0;

        /// <summary>
        /// bTV couples heater to liquid, bVO liquid to ambient, and bTO heater to ambient. With bTO
        /// at 0, the heater loses heat only into the liquid.
        /// </summary>
        double bTV = 50000;
        double bVO = 50000;
        double bTO = 0;

        double m_max = 2000;
        /// <summary>
        /// With m_max 2000 and S0 1, h_max is 0.001*2000/1 = 2. This is the same 2 m that full
        /// scale 27648 stands for in Run.
        /// </summary>
        double h_max { get { return 0.001 * m_max / S0; } }

        double S0 = 1;
        double h { get { return 0.001 * m / S0; } }

        double P_max = 15000000; // W
        double P;
        double Tt_max = 120;
        double Tv_max = 100;
        double Tsensor_max = 100;

        Random r = new Random();
        /// <summary>
        /// Fallback heating word used while GetWord cannot read the PLC. HitTest sets it to full
        /// scale 27648 or to 0.
        /// </summary>
        ushort origHeatingLevel = 0;

        public string No { get; private set; }
        public string Teacher { get; set; }

        public Tank(ConnectionController controller, int baseX, int baseY, int dio, int aio, int doo, int aoo)
        {
            this.baseX = baseX;
            this.baseY = baseY;
            this.dio = dio;
            this.doo = doo;
            this.aio = aio;
            this.aoo = aoo;

            DrainTubeSurface = Convert.ToSingle(ConfigurationManager.AppSettings["DrainTubeSurface"], CultureInfo.InvariantCulture);
            SecondsUntilOvertemperatureDestroysTank = Convert.ToSingle(ConfigurationManager.AppSettings["SecondsUntilOvertemperatureDestroysTank"], CultureInfo.InvariantCulture);
            SecondsUntilMixingFailureDestroysBatch = Convert.ToSingle(ConfigurationManager.AppSettings["SecondsUntilMixingFailureDestroysBatch"], CultureInfo.InvariantCulture);

            TemperatureNoiseAmplitude = Convert.ToSingle(ConfigurationManager.AppSettings["TemperatureNoiseAmplitude"], CultureInfo.InvariantCulture);
            TemperatureLeastStep = Convert.ToSingle(ConfigurationManager.AppSettings["TemperatureLeastStep"], CultureInfo.InvariantCulture);
            LevelNoiseAmplitude = Convert.ToSingle(ConfigurationManager.AppSettings["LevelNoiseAmplitude"], CultureInfo.InvariantCulture);
            LevelLeastStep = Convert.ToSingle(ConfigurationManager.AppSettings["LevelLeastStep"], CultureInfo.InvariantCulture);
            Controls = new List<BaseControl>();
            // Offsets relative to dio and doo: the filling valve uses inputs dio..dio+2 and
            // outputs doo, doo+1, and the draining valve uses dio+3..dio+5 and doo+2, doo+3. The
            // mixer uses dio+6, dio+7 and doo+4, and the tank's own heating bit is doo+5.
            Controls.AddRange(new List<BaseControl>() {
                new Valve("FillingValve"){ VisualExtensionRectangle=new Rectangle(baseX+65,baseY+30,47,45) , Controller=controller, DigInOffset = dio, DigOutOffset = doo },
                new Valve("DrainingValve"){ VisualExtensionRectangle=new Rectangle(baseX+152,baseY+375,47,45) , Controller=controller, DigInOffset = 3+dio, DigOutOffset=2+doo},
                new Mixer("Mixer"){ VisualExtensionRectangle=new Rectangle(baseX+92,baseY+107,100,160) , Controller=controller, DigInOffset=6+dio, DigOutOffset=4+doo}
            });

            VisualExtensionRectangle = new Rectangle(baseX + 70, baseY + 118, 136, 242);
            Controller = controller;
            DigOutOffset = 5 + doo;
            try
            {
                // Takes the first command-line argument that starts with "no" in any case and
                // keeps the segment after its first '=', so "No=7" gives "7". A missing argument,
                // or one without '=', throws and leaves "?".
                No = Environment.GetCommandLineArgs()
                    .Where(a => a.ToLower()
                    .StartsWith("no"))
                    .FirstOrDefault()
                    .Split(new char[] { '=' })[1];
            }
            catch
            {
                No = "?";
            }
        }

        public override void Run()
        {
            // These coefficients are reassigned on every step, so bVO is 100000 here rather than
            // the field's 50000.
            mT = 300;
            bTV = 50000;
            bVO = 100000;

            base.Run();
            HeatingOn = Controller.GetBit(DigOutOffset, HeatingOn);
            Valve filling = Controls[0] as Valve;
            Valve draining = Controls[1] as Valve;
            Mixer mixer = Controls[2] as Mixer;
            // The analog word scales to P_max, so a word of 13824 gives 15e6*13824/27648 = 7.5 MW.
            // The enable bit on the next line overrides the word. While disconnected, both fall
            // back to the HitTest state, giving full power or none.
            P = P_max * Controller.GetWord(AnOutOffset + aoo, origHeatingLevel) / 27648;
            if (!Controller.GetBit(DigOutOffset, HeatingOn)) P = 0;

            float F1 = filling.CurrentFlowAmount;
            // Inflow adds Ts times the filling flow. Outflow is the draining valve's flow, capped
            // by 4000*Ts*DrainTubeSurface*sqrt(2*9.81*h). With DrainTubeSurface 0.001 and h = 1
            // the cap is about 1.77 per step, and at h = 0 nothing drains.
            m += Ts * F1;
            m -= Math.Min(Ts * draining.CurrentFlowAmount, 4000 * Ts * DrainTubeSurface * Math.Sqrt(2 * 9.81 * h));
            if (m < 0) m = 0;
            // Overfilling clamps m and marks the tank destroyed here. Because the overtemperature
            // branch below checks !TankDestroyed, it records nothing in this case.
            if (m > m_max)
            {
                m = m_max;
                TankDestroyed = true;
            }
            if (!TankDestroyed)
            {
                // Both new temperatures are computed from the old Tt and Tv before either is
                // stored, so the two equations step together. Tv is pulled toward Tz by the inflow
                // F1 and divided by the total mass m0 + m.
                double nový_Tt = Tt
                    + (Ts / (mT * cT)) * (P - bTO * (Tt - To)
                    - bTV * (Tt - Tv));
                double nový_Tv = Tv
                    + (Ts / (m0 + m)) * ((bTV / c) * (Tt - Tv)
                    - (bVO / c) * (Tv - To)
                    + F1 * (Tz - Tv));
                Tt = nový_Tt;
                Tv = nový_Tv;
            }

            // Above 99 °C the tank timer grows faster the hotter the liquid is: at Tv = 103 it
            // adds 0.25*4, one Period per Run. Falling to 99 or below resets it.
            if (Tv > 99) secondsElapsedTankDestroy += Period * 0.25 * (Tv - 99);
            else secondsElapsedTankDestroy = 0;
            // The batch timer counts Period while the liquid is above 40 °C and the mixer is not
            // running, and resets otherwise.
            if (Tv > 40 && !mixer.Started) secondsElapsedBatchDestroy += Period;
            else secondsElapsedBatchDestroy = 0;

            try
            {
                if (secondsElapsedBatchDestroy > SecondsUntilMixingFailureDestroysBatch && !BatchDestroyed)
                {
                    // The flag is set before the insert, so a failing database write is shown once
                    // rather than on every step.
                    BatchDestroyed = true;
                    var creds = new Creds(conStr, 1, typeof(Role));
                    var batchRep = new BatchFailRep(creds);
                    batchRep.Insert(new BatchFailItm() { Identifier = Teacher, StationNo = No, Timestamp = DateTime.Now });
                }
                if (secondsElapsedTankDestroy > SecondsUntilOvertemperatureDestroysTank && !TankDestroyed)
                {
                    TankDestroyed = true;
                    var creds = new Creds(conStr, 1, typeof(Role));
                    var explRep = new ExplosionRep(creds);
                    explRep.Insert(new ExplosionItm() { Identifier = Teacher, StationNo = No, Timestamp = DateTime.Now });
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Chyba zápisu do databáze", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The level is rounded down to a multiple of LevelLeastStep, then shifted by uniform
            // noise in [-A/2, A/2) with A = LevelNoiseAmplitude. With a step of 0.01, h = 1.237
            // becomes 1.23 before the noise; temperature is treated the same way.
            double l = h - h % LevelLeastStep;
            l = l + r.NextDouble() * LevelNoiseAmplitude - 0.5 * LevelNoiseAmplitude;
            if (l < 0) l = 0;
            double T = Tv - Tv % TemperatureLeastStep;
            T = T + r.NextDouble() * TemperatureNoiseAmplitude - 0.5 * TemperatureNoiseAmplitude;
            // The full scale 27648 corresponds to a 2 m level or to Tsensor_max °C. The noisy level
            // is kept from going below 0 above; here only the upper bound is clamped.
            ushort L_raw = (ushort)(27648 * (l / 2.0));
            // With Tsensor_max 100, 50 °C gives 27648*50/100 = 13824.
            ushort T_raw = (ushort)(27648 * (T / Tsensor_max));
            if (T_raw > 27648) T_raw = 27648;
            if (L_raw > 27648) L_raw = 27648;
            // SetWord stores high byte first, so level and temperature take consecutive words two
            // bytes apart.
            Controller.SetWord(AnOutOffset + aio, L_raw);
            Controller.SetWord(AnOutOffset + 2 + aio, T_raw);

            // Emptying the tank clears the spoiled batch and its timer, so a new batch can start.
            if (h == 0)
            {
                BatchDestroyed = false;
                secondsElapsedBatchDestroy = 0;
            }
        }

        public override void Restart()
        {
            // Temperatures restart at 20 °C with an empty tank; Failure is not cleared here.
            BatchDestroyed = false;
            TankDestroyed = false;
            secondsElapsedBatchDestroy = 0;
            secondsElapsedTankDestroy = 0;
            Tv = Tt = 20;
            m = 0;
            HeatingOn = false;
            origHeatingLevel = 0;
            base.Restart();
        }

        public override void Draw(Graphics g)
        {
            Rectangle r = VisualExtensionRectangle;
            // empty is the pixel height of the liquid column, h/h_max of the rectangle. A
            // destroyed tank is drawn full.
            int empty = (int)(((float)r.Height) * (h / h_max));
            if (TankDestroyed) empty = r.Height;
            // The colour fades from blue at To to red at Tv_max: Tv = 62.5 gives red = 255*37.5/75
            // = 127, so the colour is (127, 0, 128).
            int red = (int)(255 * (((float)(Tv - To)) / (Tv_max - To)));
            if (red > 255) red = 255;
            if (red < 0) red = 0;
            Color liquidCol = Color.FromArgb(red, 0, 255 - red);
            if (BatchDestroyed) liquidCol = Color.SaddleBrown;
            if (TankDestroyed) liquidCol = Color.Black;
            g.FillRectangle(Brushes.White, r.X, r.Y, r.Width, r.Height - empty);
            g.FillRectangle(new SolidBrush(liquidCol), r.X, r.Y + (r.Height - empty), r.Width, empty);

            int dx = 35;
            int dy = 15;

            Brush b = new SolidBrush(Color.FromArgb(239, 228, 176));

            // The four corner triangles cut off the rectangle's corners to match the octagonal
            // outline drawn next.
            g.FillPolygon(b, new Point[]{
                new Point (r.X,r.Y),
                new Point (r.X+dx,r.Y),
                new Point (r.X,r.Y+dy),
            });
            g.FillPolygon(b, new Point[]{
                new Point (r.X + r.Width,r.Y),
                new Point (r.X + r.Width - dx,r.Y),
                new Point (r.X + r.Width,r.Y+dy),
            });
            g.FillPolygon(b, new Point[]{
                new Point (r.X,r.Y+ r.Height),
                new Point (r.X + dx,r.Y+ r.Height),
                new Point (r.X,r.Y+r.Height-dy),
            });
            g.FillPolygon(b, new Point[]{
                new Point (r.X + r.Width,r.Y+ r.Height),
                new Point (r.X + r.Width - dx,r.Y+ r.Height),
                new Point (r.X + r.Width,r.Y+r.Height-dy),
            });

            Pen p4 = new Pen(Color.Black, 2);

            g.DrawPolygon(p4, new Point[]{
                new Point (r.X +dx,r.Y),
                new Point (r.X + r.Width - dx,r.Y),
                new Point (r.X + r.Width,r.Y+dy),
                new Point (r.X + r.Width,r.Y + r.Height-dy),
                new Point (r.X+ r.Width - dx , r.Y +r.Height),
                new Point (r.X + dx, r.Y+r.Height),
                new Point (r.X,r.Y + r.Height-dy),
                new Point (r.X,r.Y+dy),
                new Point (r.X+dx,r.Y),
            });

            Brush b2 = Brushes.Gray;

            if (HeatingOn) b2 = Brushes.GreenYellow;
            g.FillRectangle(b2, r.X - 10, (int)(r.Y + 0.6 * r.Height), 20, (int)(0.3 * r.Height));
            g.DrawRectangle(p4, r.X - 10, (int)(r.Y + 0.6 * r.Height), 20, (int)(0.3 * r.Height));
            g.FillRectangle(b2, r.X + r.Width - 10, (int)(r.Y + 0.6 * r.Height), 22, (int)(0.3 * r.Height));
            g.DrawRectangle(p4, r.X + r.Width - 10, (int)(r.Y + 0.6 * r.Height), 22, (int)(0.3 * r.Height));

            g.DrawString(string.Format("L:{0:F3} m", h), new Font("Arial", 15, FontStyle.Bold), Brushes.Black, new PointF(r.X - 60, r.Y + 255));
            g.DrawString(string.Format("T:{0:F1} °C", Tv), new Font("Arial", 15, FontStyle.Bold), Brushes.Black, new PointF(r.X - 60, r.Y + 280));
            g.DrawString(string.Format("P:{0:F1} MW", P / 1e6), new Font("Arial", 15, FontStyle.Bold), Brushes.Black, new PointF(r.X - 60, r.Y + 305));

            g.DrawString(No, new Font("Arial", 60, FontStyle.Bold), Brushes.Black, new PointF(r.X - 85, r.Y - 95));
            base.Draw(g);
        }

        int baseX;
        int baseY;
        int dio;
        int aio;
        int doo;
        int aoo;

        public override bool HitTest(MouseEventArgs e)
        {
            base.HitTest(e);
            if (isClicked(e, VisualExtensionRectangle))
            {
                if (e.Button == MouseButtons.Left)
                {
                    Failure = !Failure;
                }
                if (e.Button == MouseButtons.Middle)
                {
                    // Toggling heating also sets the fallback power word, which Run uses only
                    // while the controller cannot read the PLC.
                    HeatingOn = !HeatingOn;
                    if (HeatingOn) origHeatingLevel = 27648;
                    else origHeatingLevel = 0;
                }
                return true;
            }
            else return false;
        }

        public override void XmlSerialize(XmlDocument doc, XmlNode xmlNode)
        {
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "FlowAmount", this.FillAmount));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "MaxLevel", (float)h_max));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "AmbientTemperature", (float)To));
            xmlNode.AppendChild(XmlUtil.CreateElement(doc, "MaxTemperature", (float)Tv_max));
            base.XmlSerialize(doc, xmlNode);
        }
    }
}
