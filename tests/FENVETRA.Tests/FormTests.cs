/*
 * xUnit tests that drive Form1 and the signal-test window the way a user would, under an X server.
 * They fill text boxes found by control Name, press buttons with PerformClick and read the status
 * label. ShowDialog blocks the test thread, so the steps inside the test window run from a
 * one-shot Application.Idle handler raised by the modal loop, while Pump keeps messages flowing
 * during waits. Plot checks render the window to a bitmap and measure the yellow baseline row and
 * the tallest cyan column.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FENVETRA.Tests
{
    /// <summary>
    /// The main window and the test window as the program joins them, under an X server.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Searches nested controls too. Single throws unless exactly one control carries the name,
        /// so only controls whose Name is set in InitializeComponent can be found.
        /// </summary>
        private static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// The click handler runs synchronously, so the label already holds the outcome when it is
        /// read.
        /// </summary>
        private static string Connect(Form1 form, string port)
        {
            Find(form, "textBoxIp").Text = "127.0.0.1";
            Find(form, "textBoxPort").Text = port;
            ((Button)Find(form, "buttonConnect")).PerformClick();
            return Find(form, "labelStatus").Text;
        }

        /// <summary>
        /// Wall-clock wait that keeps painting, timers and cross-thread invokes running; each pass
        /// processes messages and then sleeps 10 ms.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void Connect_ReportsTheLinkOpen_AndClosingTheWindowClosesIt()
        {
            using (var sim = new TagReaderSim())
            {
                var form = new Form1();
                form.Show();
                Assert.Equal("网口连接成功", Connect(form, sim.Port.ToString()));
                // The link object exists after a successful connect, and closing the form sets it
                // back to null through the FormClosing handler.
                Assert.NotNull(form.reader.clientSocket);
                form.Close();
                Assert.Null(form.reader.clientSocket);
            }
        }

        [Fact]
        public void Connect_ReportsFailure_ForAnEmptyOrClosedPort()
        {
            using (var form = new Form1())
            {
                form.Show();
                // An empty port fails with the failure text instead of an exception. A port just
                // released by FreePort has no listener, so that connect fails too.
                Assert.Equal("网口连接失败", Connect(form, ""));
                Assert.Equal("网口连接失败", Connect(form, ReaderSim.FreePort().ToString()));
            }
        }

        [Fact]
        public void OpenCom_ReportsFailure_ForNoNameOrAPortThatCannotOpen()
        {
            using (var form = new Form1())
            {
                form.Show();
                var open = (Button)Find(form, "buttonOpenCom");
                // An empty COM name gives the plain failure text, while a missing device path
                // throws and gets the colon-and-message form.
                open.PerformClick();
                Assert.Equal("串口打开失败", Find(form, "labelStatus").Text);
                Find(form, "textBoxCom").Text = "/dev/FENVETRA-none";
                open.PerformClick();
                Assert.StartsWith("串口打开失败:", Find(form, "labelStatus").Text);
            }
        }

        /// <summary>
        /// Opens the test window with 信号测试, runs the given steps in it, then closes it.
        /// </summary>
        private static void InTestWindow(Form1 form, Action<GraphicsFrom, Button> steps)
        {
            // An exception thrown inside the modal loop is kept here and rethrown once ShowDialog
            // returns, so the test fails on its own thread.
            Exception failure = null;
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                // Idle fires again and again, so the handler removes itself first to run the steps
                // only once.
                Application.Idle -= idle;
                // The test holds no reference to the modal window and finds it among the open
                // forms.
                GraphicsFrom window = Application.OpenForms.OfType<GraphicsFrom>().Single();
                try
                {
                    // Half a second lets the window finish showing before the steps act on it.
                    Pump(500);
                    steps(window, (Button)Find(window, "buttonStart"));
                }
                catch (Exception err)
                {
                    failure = err;
                }
                // Runs even after a failure, so ShowDialog always ends and the PerformClick below
                // returns.
                window.Close();
            };
            Application.Idle += idle;
            ((Button)Find(form, "buttonGraphics")).PerformClick();
            if (failure != null)
                throw failure;
        }

        /// <summary>
        /// Scans for two seconds and returns the plot, drawn after 停止, with the height of the
        /// yellow baseline and of the tallest cyan bar.
        /// </summary>
        private static int[] Scan(Form1 form)
        {
            // The start button toggles, so the first click starts scanning and the second, two
            // seconds later, stops it before the capture.
            int[] result = null;
            InTestWindow(form, (window, start) =>
            {
                start.PerformClick();
                Pump(2000);
                start.PerformClick();
                using (var bitmap = new Bitmap(window.Width, window.Height))
                {
                    window.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    result = Measure(bitmap);
                }
            });
            return result;
        }

        /// <summary>
        /// The baseline is the first row where more than half the pixels are exactly yellow, or -1
        /// if there is none; with a width of 400 that needs 201 pixels. The bar is the largest
        /// count of exact cyan pixels in any column.
        /// </summary>
        private static int[] Measure(Bitmap bitmap)
        {
            int baseline = -1;
            int bar = 0;
            for (int y = 0; y < bitmap.Height && baseline < 0; y++)
                if (Enumerable.Range(0, bitmap.Width).Count(x => bitmap.GetPixel(x, y).ToArgb() == Color.Yellow.ToArgb()) > bitmap.Width / 2)
                    baseline = y;
            for (int x = 0; x < bitmap.Width; x++)
                bar = Math.Max(bar, Enumerable.Range(0, bitmap.Height).Count(y => bitmap.GetPixel(x, y).ToArgb() == Color.Cyan.ToArgb()));
            return new[] { baseline, bar };
        }

        [Fact]
        public void SignalTest_PlotsABarPerTagRead_AndNoneWithoutATag()
        {
            using (var empty = new ReaderSim(""))
            using (var sim = new TagReaderSim())
            using (var form = new Form1())
            {
                form.Show();
                Assert.Equal("网口连接成功", Connect(form, empty.Port.ToString()));
                // Against a reader with no tag the axis is still drawn, but no cyan pixel appears.
                int[] none = Scan(form);
                Assert.True(none[0] > 0, "no yellow baseline");
                Assert.Equal(0, none[1]);

                // Reconnects the same reader object, now to the reader that holds a tag.
                Assert.Equal("网口连接成功", Connect(form, sim.Port.ToString()));
                // With a baseline at row 330, the check below accepts a tallest bar of 119 to 122
                // pixels: (330 - 30) × 40 / 100 = 120, less 1 or plus 2.
                int[] plot = Scan(form);
                // -60 dBm is 40/100 of the height above the baseline, less its 30 px margin.
                Assert.InRange(plot[1], (plot[0] - 30) * 40 / 100 - 1, (plot[0] - 30) * 40 / 100 + 2);

                // 停止 and 开始 again while the reader thread sleeps in its pass: that thread ends
                // before the new one starts.
                InTestWindow(form, (window, start) =>
                {
                    start.PerformClick();
                    // The thread started by the first click, kept so it can be checked after the
                    // restart.
                    Thread first = window.opTagThread;
                    Pump(750);
                    // Stop and then start at once; by the time the second click returns, the first
                    // thread must have ended.
                    start.PerformClick();
                    start.PerformClick();
                    Assert.False(first.IsAlive);
                    // Stops the second thread before the window closes.
                    start.PerformClick();
                });
            }
        }
    }
}
