/*
 * Plots tag read results from a reader as a live chart on a fixed-size form. Start launches a
 * background thread, GetSnrData, which loops while bScanTag is set. Each pass reads one tag EPC
 * and the device info, then pushes one sample into the shared hflldata buffer. A 100 ms UI timer
 * drains that buffer into dataInfor_Tmp_List and calls Refresh. Paint first runs DrawXY, which
 * sets the plot origin and scale fields (iX, iY, Linelen, pixelTotal); DrawData relies on these,
 * so DrawXY must run first in every paint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace FENVETRA
{
    public class GraphicsFrom : Form
    {
        /// <summary>
        /// Full-scale value for negated signal readings; DrawData turns a reading of -30 into a bar
        /// 70% of pixelTotal high, and -100 into no bar.
        /// </summary>
        private int fMaxValus = 100;
        private Graphics g;
        private bool bDraw_Mouse;
        private bool bMouseLine;
        private int xMouse;
        private int yMouse;
        private int xx0_Mouse;
        private int yy0_yMouse;
        private int xxW_Mouse;
        private int yyH_Mouse;
        private float rRate;
        /// <summary>
        /// Stays 0 after start, stop or close until the next paint sets it to 1; the timer and
        /// DrawMouseLine do nothing while it is 0.
        /// </summary>
        private int iType;
        /// <summary>
        /// iX, iY, Linelen and pixelTotal are written by DrawXY on each paint: bar left edge,
        /// baseline y, most samples that fit (one pixel column each), and full-scale bar height.
        /// </summary>
        private int iX;
        private int iY;
        private int Linelen;
        private int pixelTotal;
        private int iTop;
        private int xPos = 10;
        private int ypos = 400;
        private int h = 400;
        private int w = 600;
        private bool bDrawLine;
        /// <summary>
        /// Set by DrawData when the samples outgrow the chart, so the next tick repaints the
        /// emptied chart without fetching; Paint clears it again.
        /// </summary>
        private bool bBrushGraphics;
        private Font myFont = new Font("宋体", 12f, FontStyle.Regular);
        private Brush bush = new SolidBrush(Color.LightGreen);
        /// <summary>
        /// UI-thread copy of the samples; getData appends to it, so it grows across ticks until
        /// start, close or overflow clears it.
        /// </summary>
        private List<dataInfor> dataInfor_Tmp_List = new List<dataInfor>();
        public Thread opTagThread;
        private bool bScanTag;
        public Form1 fatherForm;
        /// <summary>
        /// Attempt and success counts, reset on each start; they reach hflldata cast to ushort, so
        /// they wrap past 65535.
        /// </summary>
        private int testNum;
        private int testOkNum;
        private IContainer components = null;
        private StatusStrip statusStripInfo;
        private Timer timerRefreshTick;
        private Button buttonStart;

        public GraphicsFrom()
        {
            InitializeComponent();

            // Double buffering keeps the full redraw every 100 ms from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
        }

        private void Graphics_Paint(object sender, PaintEventArgs e)
        {
            // DrawData and DrawMouseLine draw through this field, so they must only be called from
            // inside Paint.
            g = e.Graphics;
            g.FillRectangle(Brushes.Black, xPos, ypos, w, h);
            // With ypos 20, the frame top is at y 25; if h is 200, the bottom edge argument is 200
            // and the axis sits at y 195.
            DrawXY(ref g, xPos + 5, ypos + 5, h - 20 + ypos, w + xPos);
            int count = dataInfor_Tmp_List.Count;
            if (count > 0)
            {
                DrawData(count);
                DrawMouseLine(xx0_Mouse, yy0_yMouse, xxW_Mouse, yyH_Mouse);
            }

            if (bBrushGraphics)
                bBrushGraphics = false;
            if (bMouseLine)
                bMouseLine = false;
            // The first paint after a start or stop switches iType to 1, which enables the timer.
            if (iType != 0)
                return;
            iType = 1;
        }

        /// <summary>
        /// Draws the frame, 10 px ticks on every edge and a grid every 50 px starting 30 px in. The
        /// middle grid line in each direction is drawn as a row of short dashes instead of a dotted
        /// line. The first horizontal grid line is drawn yellow and becomes the bar baseline.
        /// </summary>
        public void DrawXY(ref Graphics g, int xx, int yy, int Height, int Width)
        {
            Pen pen1 = new Pen(Color.White, 2f);
            iTop = yy;
            g.DrawLine(pen1, xx, Height - 5, Width - 5, Height - 5);
            g.DrawLine(pen1, xx, Height - 5, xx, yy);
            g.DrawLine(pen1, xx, yy, Width - 5, yy);
            g.DrawLine(pen1, Width - 5, Height - 5, Width - 5, yy);
            int num1 = 1;
            int num2 = 1;
            // Index of the middle vertical grid line; with Width 810 it is 800/50/2 = 8, the line
            // at index 380.
            int num3 = (Width - 10)/50/2;
            Pen pen2 = new Pen(Color.White, 1f);
            for (int index = 0; index < Width - 10; index += 10)
            {
                ++num1;
                // num1 is incremented before this test, so the first major line falls at index 30
                // and the next ones every 50 px after it.
                if (num1 > 0 && num1%5 == 0)
                {
                    if (num3 == num2)
                    {
                        for (int index2 = 0; index2 < Height - yy - 15; index2 += 5)
                            g.DrawLine(pen2, xx + 10 + index - 2, Height - 10 - 2 - index2, xx + 10 + index + 2,
                                Height - 10 - 2 - index2);
                    }
                    else
                    {
                        Pen pen3 = new Pen(Color.White, 1f);
                        pen3.DashStyle = DashStyle.Custom;
                        pen3.DashPattern = new float[2] {1f, 5f};
                        g.DrawLine(pen3, xx + 10 + index, Height - 10, xx + 10 + index, yy + 10);
                        pen3.Dispose();
                    }

                    ++num2;
                }

                g.DrawLine(pen2, xx + 10 + index, Height - 5, xx + 10 + index, Height - 10);
            }

            for (int index = 0; index < Width - 10; index += 10)
                g.DrawLine(pen2, xx + 10 + index, yy, xx + 10 + index, yy + 5);
            num3 = (Height - 10)/50/2;
            num1 = 1;
            num2 = 1;
            for (int index = 0; index < Height - 5; index += 10)
            {
                ++num1;
                if (num1 > 0 && num1%5 == 0)
                {
                    // With Height 200 this row is at y 155, so pixelTotal is 125 and a full-scale
                    // bar reaches y 30, just inside the frame top at 25.
                    if (num2 == 1)
                    {
                        Pen pen3 = new Pen(Color.Yellow, 2f);
                        g.DrawLine(pen3, xx, Height - 5 - 10 - index, Width - 5, Height - 5 - 10 - index);
                        pen3.Dispose();
                        iX = xx + 2;
                        iY = Height - 5 - 10 - index;
                        Linelen = Width - 25;
                        pixelTotal = iY - 30;
                    }
                    else if (num3 == num2)
                    {
                        for (int index2 = 0; index2 < Width - 15; index2 += 5)
                            g.DrawLine(pen2, xx + 5 + index2, Height - 5 - 10 - index - 2, xx + 5 + index2,
                                Height - 5 - 10 - index + 2);
                    }
                    else
                    {
                        Pen pen3 = new Pen(Color.White, 1f);
                        pen3.DashStyle = DashStyle.Custom;
                        pen3.DashPattern = new float[2] {1f, 5f};
                        g.DrawLine(pen3, xx + 5, Height - 5 - 10 - index, Width - 10, Height - 5 - 10 - index);
                        pen3.Dispose();
                    }

                    ++num2;
                }

                g.DrawLine(pen2, xx, Height - 5 - 10 - index, xx + 5, Height - 5 - 10 - index);
            }

            for (int index = 0; index < Height - 5; index += 10)
                g.DrawLine(pen2, Width - 5, Height - 5 - 10 - index, Width - 5 - 5, Height - 5 - 10 - index);
            pen1.Dispose();
            pen2.Dispose();
        }

        /// <summary>
        /// Only keeps a crosshair that a click has already turned on, because the condition needs
        /// bDraw_Mouse to be set; leaving the chart clears it, and a new click is then needed.
        /// </summary>
        private void GraphicsForm_MouseMove(object sender, MouseEventArgs e)
        {
            int x = e.X;
            int y = e.Y;
            if (bDraw_Mouse && x >= xPos + 5 && y >= ypos + 5 && x <= xPos + w &&
                !(y > ypos + h))
            {
                xx0_Mouse = xPos + 5;
                yy0_yMouse = ypos + 5;
                xxW_Mouse = xPos + w - 5;
                yyH_Mouse = ypos + h - 5;
                bDraw_Mouse = true;
                bMouseLine = true;
                xMouse = x;
                yMouse = y;
            }
            else
            {
                bDraw_Mouse = false;
                xMouse = 0;
                yMouse = 0;
                xx0_Mouse = 0;
                yy0_yMouse = 0;
                xxW_Mouse = 0;
                yyH_Mouse = 0;
            }
        }

        private void GraphicsForm_MouseClick(object sender, MouseEventArgs e)
        {
            int x = e.X;
            int y = e.Y;
            // A single left click inside the chart turns the crosshair on, and a single right
            // click anywhere clears it; other clicks change nothing.
            if (e.Button == MouseButtons.Left && e.Clicks == 1)
            {
                if (x >= xPos + 5 && y >= ypos + 5 && x <= xPos + w && !(y > ypos + h))
                {
                    xx0_Mouse = xPos + 5;
                    yy0_yMouse = ypos + 5;
                    xxW_Mouse = xPos + w - 5;
                    yyH_Mouse = ypos + h - 5;
                    bDraw_Mouse = true;
                    bMouseLine = true;
                    xMouse = x;
                    yMouse = y;
                }
            }
            else
            {
                if (e.Button != MouseButtons.Right || e.Clicks != 1)
                    return;
                bDraw_Mouse = false;
                xMouse = 0;
                yMouse = 0;
                xx0_Mouse = 0;
                yy0_yMouse = 0;
                xxW_Mouse = 0;
                yyH_Mouse = 0;
            }
        }

        /// <summary>
        /// Draws one pixel column per sample at iX + index, and only for negative readings. The
        /// status line is overwritten for each sample, so only the last one stays visible. Once the
        /// count passes Linelen, the whole list is dropped, not just the overflow.
        /// </summary>
        public void DrawData(int iCtns)
        {
            string text = "";
            for (int index = 0; index < iCtns; ++index)
            {
                if (index < Linelen)
                {
                    int id1 = dataInfor_Tmp_List[index].id1;
                    int id2 = dataInfor_Tmp_List[index].id2;
                    int id3 = dataInfor_Tmp_List[index].id3;
                    int id4 = dataInfor_Tmp_List[index].id4;
                    string str5 = dataInfor_Tmp_List[index].str5;
                    if (id1 < 0)
                    {
                        Pen pen = new Pen(Color.Cyan, 2f);
                        int num2 = id1*-1;
                        int num3 = fMaxValus - num2;
                        int num4 = pixelTotal*num3/fMaxValus;
                        g.DrawLine(pen, iX + index, iY, iX + index, iY - num4);
                        pen.Dispose();
                    }

                    float num5 = 0.0f;
                    if (id4 > 0)
                        num5 = (float) ((double) id3*100.0/id4);
                    // Blanks the status band first so the new text does not overlay the old.
                    g.FillRectangle(Brushes.Black, 30, h - 20 + ypos, w - 30, 18);
                    if (str5.Length == 0)
                        str5 += "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX";
                    text = string.Format("信号强度:{0}dBm,多标签次数:{1},成功次数:{2},测试次数:{3},成功率:{4},epc:{5}", id1,
                        id2, id3, id4, num5.ToString("0.00"), str5);
                    g.DrawString(text, myFont, bush, 30f, h - 20 + ypos);
                }
                else
                {
                    dataInfor_Tmp_List.Clear();
                    bBrushGraphics = true;
                }
            }
        }

        public void DrawMouseLine(int x0, int y0, int Width, int Height)
        {
            // Draws only after a first paint, with an active crosshair and chart bounds set by a
            // click or move inside the chart.
            if (iType == 0 || !bDraw_Mouse || x0 <= 0 || y0 <= 0 || Width <= 0 || Height <= 0 || g == null ||
                xMouse <= 0 || yMouse <= 0)
                return;
            Pen pen = new Pen(Color.Red, 1f);
            g.DrawLine(pen, x0, yMouse, Width, yMouse);
            g.DrawLine(pen, xMouse, y0, xMouse, Height);
            pen.Dispose();
        }

        /// <summary>
        /// Sizes the chart from the form: the width minus 135 leaves room for the button, and both
        /// sizes are rounded down to hundreds, so a width of 1049 gives 914 and then 900.
        /// </summary>
        private void Graphics_Load(object sender, EventArgs e)
        {
            xPos = 10;
            ypos = 20;
            w = Width;
            if (w > 0)
            {
                w -= 135;
                w /= 100;
                w *= 100;
            }

            h = Height;
            if (h <= 0)
                return;
            h -= 20;
            h /= 100;
            h *= 100;
        }

        private void Graphics_FormClosing(object sender, FormClosingEventArgs e)
        {
            iType = 0;
            bScanTag = false;
            // Gives the worker time to finish its current pass (about 510 ms) and see the cleared
            // flag.
            Thread.Sleep(500);
            timerRefreshTick.Stop();
            dataInfor_Tmp_List.Clear();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Does nothing before the first paint after start.
            if (iType != 1 || bDrawLine)
                return;
            if (bBrushGraphics)
            {
                Refresh();
            }
            else
            {
                // Moves any new samples into the local list and empties the shared buffer; it
                // repaints only when there is new data or a pending crosshair change.
                hflldata.getHfllDataInstance().getData(ref dataInfor_Tmp_List);
                if (dataInfor_Tmp_List.Count > 0)
                    Refresh();
                else if (bMouseLine)
                    Refresh();
            }
        }

        /// <summary>
        /// Runs on the worker thread and pushes exactly one sample per pass, including failed
        /// reads. The RSSI is queried only after a successful read. Any other case reports 0, which
        /// DrawData does not plot.
        /// </summary>
        private void GetSnrData()
        {
            READER_UHF_TAG epcInfo = new READER_UHF_TAG();
            READER_DEVICE_INFO deviceInfo = new READER_DEVICE_INFO();
            int _ltime = 0;
            while (bScanTag)
            {
                ++testNum;
                string s5 = "";
                int num = fatherForm.reader.ReadUHFTagEpc(ref epcInfo);
                if (num == 0)
                {
                    ++testOkNum;
                    s5 = epcInfo.epc;
                }

                Thread.Sleep(500);
                deviceInfo.rssi = 0;
                if (num == 0)
                {
                    if (!fatherForm.reader.GetDeviceInfo(ref deviceInfo))
                        deviceInfo.rssi = 0;
                    else if (deviceInfo.errCode == 3)
                        ++_ltime;
                }

                hflldata.getHfllDataInstance().AddData(deviceInfo.rssi, (ushort) _ltime, (ushort) testOkNum,
                    (ushort) testNum, s5);
                Thread.Sleep(10);
            }

            if (opTagThread != null)
                opTagThread.Abort();
            opTagThread = null;
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            // The button caption doubles as the run state.
            if (buttonStart.Text == "开始")
            {
                // Waits for the thread of the last run to end its pass, so that only one thread
                // reads and it cannot abort the new one.
                if (opTagThread != null)
                    opTagThread.Join();
                // Resets the chart and sets iType to 0 so the timer waits for the repaint below.
                dataInfor_Tmp_List.Clear();
                iType = 0;
                bDrawLine = false;
                // Repaints the cleared plot now, which sets iType to 1 for the timer.
                Refresh();
                timerRefreshTick.Interval = 100;
                timerRefreshTick.Enabled = true;
                timerRefreshTick.Start();
                // The counters are reset before bScanTag is set and the thread starts, so the new
                // run never sees the old counts.
                testNum = 0;
                testOkNum = 0;
                bScanTag = true;
                buttonStart.Text = "停止";
                opTagThread = new Thread(GetSnrData);
                opTagThread.IsBackground = true;
                opTagThread.Start();
            }
            else
            {
                // Stops the worker loop and sets iType to 0; the repaint below then sets it to 1
                // again, while the timer stays stopped.
                bScanTag = false;
                buttonStart.Text = "开始";
                iType = 0;
                Thread.Sleep(100);
                timerRefreshTick.Stop();
                Refresh();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            // The font and brush belong to this form, so they are released with it.
            if (disposing)
            {
                myFont.Dispose();
                bush.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires every event handler; the timer is owned by components, so Dispose releases it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            statusStripInfo = new StatusStrip();
            timerRefreshTick = new Timer(components);
            buttonStart = new Button();
            this.SuspendLayout();
            statusStripInfo.Location = new Point(0, 220);
            statusStripInfo.Name = "statusStripInfo";
            statusStripInfo.Size = new Size(1033, 22);
            statusStripInfo.TabIndex = 0;
            statusStripInfo.Text = "statusStrip1";
            timerRefreshTick.Tick += timer1_Tick;
            buttonStart.Location = new Point(946, 12);
            buttonStart.Name = "buttonStart";
            buttonStart.Size = new Size(75, 23);
            buttonStart.TabIndex = 1;
            buttonStart.Text = "开始";
            buttonStart.UseVisualStyleBackColor = true;
            buttonStart.Click += buttonStart_Click;
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1033, 242);
            Controls.Add(buttonStart);
            Controls.Add(statusStripInfo);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "GraphicsFrom";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "GraphicsFrom";
            FormClosing += Graphics_FormClosing;
            Load += Graphics_Load;
            Paint += Graphics_Paint;
            MouseClick += GraphicsForm_MouseClick;
            MouseMove += GraphicsForm_MouseMove;
            ResumeLayout(false);
            PerformLayout();
        }
}
}
