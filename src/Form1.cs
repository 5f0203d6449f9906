/*
 * Main window that owns the one reader link for the whole program. The connect button opens it
 * over TCP from the IP and port boxes, and the open button opens it on a serial port from the COM
 * and baud boxes. Both read the device address box and write the outcome into the status label.
 * The signal-test button opens the test window modally and hands it this form, so that window
 * works on the same reader. Closing the form closes both kinds of link.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FENVETRA
{
    /// <summary>
    /// Main window: opens the reader link over the network or a serial port and starts the
    /// signal-strength test window on it.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Public because the test window reaches it through fatherForm; one instance serves every
        /// connection attempt for the life of the form.
        /// </summary>
        public iUhfReader reader = new iUhfReader();
        private Label labelIp;
        private TextBox textBoxIp;
        private Label labelPort;
        private TextBox textBoxPort;
        private Button buttonConnect;
        private Label labelCom;
        private TextBox textBoxCom;
        private Label labelBaud;
        private TextBox textBoxBaud;
        private Button buttonOpenCom;
        private Label labelAddr;
        private TextBox textBoxAddr;
        private Label labelStatus;
        private Button buttonGraphics;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Text that is not an integer, such as "" or "abc", falls back to address 1; "0" or "-5"
        /// parse and pass through unchanged.
        /// </summary>
        private int GetDeviceAddr()
        {
            int addr;
            return int.TryParse(textBoxAddr.Text, out addr) ? addr : 1;
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            // A return of 0 is success and any other value is failure; the tests see -1 for an
            // empty, non-numeric or closed port.
            if (reader.ReaderConnectTcpServer(textBoxIp.Text, textBoxPort.Text, GetDeviceAddr()) == 0)
                labelStatus.Text = "网口连接成功";
            else
                labelStatus.Text = "网口连接失败";
        }

        private void buttonOpenCom_Click(object sender, EventArgs e)
        {
            // Opening a port that does not exist throws, so the message follows a colon; an empty
            // name returns non-zero without throwing.
            try
            {
                if (reader.ReaderOpenCom(textBoxCom.Text, textBoxBaud.Text, GetDeviceAddr()) == 0)
                    labelStatus.Text = "串口打开成功";
                else
                    labelStatus.Text = "串口打开失败";
            }
            catch (Exception err)
            {
                labelStatus.Text = "串口打开失败:" + err.Message;
            }
        }

        private void buttonGraphics_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks until the window closes, and the using block then disposes it.
            using (GraphicsFrom graphicsFrom = new GraphicsFrom())
            {
                graphicsFrom.fatherForm = this;
                graphicsFrom.ShowDialog(this);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both links are closed whichever was opened; the tests see clientSocket null after
            // Close.
            reader.ReaderCloseTcpServer();
            reader.ReaderCloseCom();
        }

        private void InitializeComponent()
        {
            labelIp = new Label();
            textBoxIp = new TextBox();
            labelPort = new Label();
            textBoxPort = new TextBox();
            buttonConnect = new Button();
            labelCom = new Label();
            textBoxCom = new TextBox();
            labelBaud = new Label();
            textBoxBaud = new TextBox();
            buttonOpenCom = new Button();
            labelAddr = new Label();
            textBoxAddr = new TextBox();
            labelStatus = new Label();
            buttonGraphics = new Button();
            this.SuspendLayout();
            labelIp.Location = new Point(12, 15);
            labelIp.Size = new Size(60, 20);
            labelIp.Text = "IP地址";
            textBoxIp.Location = new Point(75, 12);
            textBoxIp.Name = "textBoxIp";
            textBoxIp.Size = new Size(120, 21);
            labelPort.Location = new Point(205, 15);
            labelPort.Size = new Size(40, 20);
            labelPort.Text = "端口";
            textBoxPort.Location = new Point(250, 12);
            textBoxPort.Name = "textBoxPort";
            textBoxPort.Size = new Size(60, 21);
            textBoxPort.Text = "502";
            buttonConnect.Location = new Point(320, 10);
            buttonConnect.Name = "buttonConnect";
            buttonConnect.Size = new Size(90, 23);
            buttonConnect.Text = "连接";
            buttonConnect.UseVisualStyleBackColor = true;
            buttonConnect.Click += buttonConnect_Click;
            labelCom.Location = new Point(12, 45);
            labelCom.Size = new Size(60, 20);
            labelCom.Text = "串口";
            textBoxCom.Location = new Point(75, 42);
            textBoxCom.Name = "textBoxCom";
            textBoxCom.Size = new Size(120, 21);
            labelBaud.Location = new Point(205, 45);
            labelBaud.Size = new Size(40, 20);
            labelBaud.Text = "波特率";
            textBoxBaud.Location = new Point(250, 42);
            textBoxBaud.Name = "textBoxBaud";
            textBoxBaud.Size = new Size(60, 21);
            textBoxBaud.Text = "115200";
            buttonOpenCom.Location = new Point(320, 40);
            buttonOpenCom.Name = "buttonOpenCom";
            buttonOpenCom.Size = new Size(90, 23);
            buttonOpenCom.Text = "打开串口";
            buttonOpenCom.UseVisualStyleBackColor = true;
            buttonOpenCom.Click += buttonOpenCom_Click;
            labelAddr.Location = new Point(12, 75);
            labelAddr.Size = new Size(60, 20);
            labelAddr.Text = "设备地址";
            textBoxAddr.Location = new Point(75, 72);
            textBoxAddr.Name = "textBoxAddr";
            textBoxAddr.Size = new Size(60, 21);
            textBoxAddr.Text = "1";
            buttonGraphics.Location = new Point(320, 70);
            buttonGraphics.Name = "buttonGraphics";
            buttonGraphics.Size = new Size(90, 23);
            buttonGraphics.Text = "信号测试";
            buttonGraphics.UseVisualStyleBackColor = true;
            buttonGraphics.Click += buttonGraphics_Click;
            labelStatus.Location = new Point(12, 105);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(400, 40);
            labelStatus.Text = "未连接";
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(424, 150);
            Controls.Add(labelIp);
            Controls.Add(textBoxIp);
            Controls.Add(labelPort);
            Controls.Add(textBoxPort);
            Controls.Add(buttonConnect);
            Controls.Add(labelCom);
            Controls.Add(textBoxCom);
            Controls.Add(labelBaud);
            Controls.Add(textBoxBaud);
            Controls.Add(buttonOpenCom);
            Controls.Add(labelAddr);
            Controls.Add(textBoxAddr);
            Controls.Add(buttonGraphics);
            Controls.Add(labelStatus);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "FENVETRA";
            FormClosing += Form1_FormClosing;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
