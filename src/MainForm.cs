/*
 * Builds the station window and drives the simulation from a 100 ms timer. Each tick runs the tank
 * against the shared ConnectionController, refreshes the report text and asks for a repaint, and
 * the repaint draws the tank. The buttons open and close the PLC connection using addresses from
 * the application settings, restart the tank, and save its state as XML. The controller's messages
 * are added to the list box, and mouse clicks are passed on to the tank.
 */
using calsaza.NET.Connection;
using calsaza.NET.Controls;
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace calsaza.NET
{
    /// <summary>
    /// The station window: the tank drawing on the left, the controls, the parts' report and the
    /// PLC messages on the right.
    /// </summary>
    class MainForm : Form
    {
        // One station at offset 0: digital inputs 0-7, digital outputs 0-5, two analog input words
        // and one analog output word.
        readonly ConnectionController controller = new ConnectionController(8, 6, 2, 1);
        readonly Tank tank;
        readonly Timer timer = new Timer { Interval = 100 };
        readonly TextBox report = new TextBox { Multiline = true, ReadOnly = true, Location = new Point(300, 120), Size = new Size(280, 200) };
        readonly ListBox messages = new ListBox { Location = new Point(300, 330), Size = new Size(280, 140) };
        readonly Button connect = new Button { Text = "Connect", Location = new Point(300, 50), Width = 90 };
        readonly Button disconnect = new Button { Text = "Disconnect", Location = new Point(395, 50), Width = 90, Enabled = false };

        public MainForm()
        {
            Text = "calsaza.NET";
            ClientSize = new Size(600, 490);
            DoubleBuffered = true;

            // Period gets the tick length in seconds: an Interval of 100 ms gives 0.1.
            tank = new Tank(controller, 30, 10, 0, 0, 0, 0) { Period = timer.Interval / 1000.0 };

            TextBox teacher = new TextBox { Location = new Point(360, 15), Width = 220 };
            teacher.TextChanged += (s, e) => tank.Teacher = teacher.Text;
            Button restart = new Button { Text = "Restart", Location = new Point(300, 85), Width = 90 };
            restart.Click += (s, e) => tank.Restart();
            Button save = new Button { Text = "Save", Location = new Point(395, 85), Width = 90 };
            save.Click += (s, e) => Save();
            connect.Click += (s, e) => Connect();
            disconnect.Click += (s, e) => Disconnect();
            Controls.AddRange(new Control[] { new Label { Text = "Teacher:", Location = new Point(300, 18), Width = 60 }, teacher, connect, disconnect, restart, save, report, messages });

            // BeginInvoke queues ShowMessage on the form's UI thread, so the list box is touched
            // only there whichever thread raises the event, and the raiser does not wait.
            controller.MessageEvent += message => BeginInvoke((Action)(() => ShowMessage(message)));
            timer.Tick += (s, e) =>
            {
                // Run comes first, so the report and the repaint show the state after this tick.
                // Invalidate only requests the repaint, which OnPaint then performs.
                tank.Run();
                report.Text = tank.GetReport();
                Invalidate();
            };
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            tank.Draw(e.Graphics);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Right clicks and any other buttons are ignored.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle) tank.HitTest(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timer stops before the connection closes, so no later tick runs the tank on a
            // closed controller.
            timer.Stop();
            controller.Close();
            base.OnFormClosing(e);
        }

        void Connect()
        {
            try
            {
                // Open reports failure by throwing. The buttons swap only when it returns, and on
                // failure the exception's message goes to the list. A missing rack or slot setting
                // converts to 0.
                controller.Open(ConfigurationManager.AppSettings["PLCAddress"],
                    Convert.ToInt32(ConfigurationManager.AppSettings["PLCRack"]),
                    Convert.ToInt32(ConfigurationManager.AppSettings["PLCSlot"]));
                connect.Enabled = false;
                disconnect.Enabled = true;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        void ShowMessage(string message)
        {
            // Items.Add returns the new item's index, and making it the top index scrolls the
            // newest message into view.
            messages.TopIndex = messages.Items.Add(message);
        }

        void Disconnect()
        {
            controller.Close();
            connect.Enabled = true;
            disconnect.Enabled = false;
        }

        void Save()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "XML (*.xml)|*.xml", FileName = "station.xml" })
            {
                // Cancelling saves nothing. Otherwise the tank writes its state under a Tank root
                // element, and Save replaces any file of that name.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.AppendChild(doc.CreateElement("Tank"));
                tank.XmlSerialize(doc, root);
                doc.Save(dialog.FileName);
            }
        }
    }
}
