using System;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Windows.Forms;

using BRITEZA.DBY.Entity;
using System.Timers;
using BRITEZA.DBY.Controls;
using System.Drawing;

namespace BRITEZA.DBY.AddIns
{
    /// <summary>
    /// 即时消息的提醒窗体
    /// </summary>
    public class FrmInstantMessageAlarm : FrmDialogBase
    {
        /// <summary>
        /// 每次弹出的消息
        /// </summary>
        private InstantMessage info = null;
        private InstantMessageList infoList = null;

        private Label jLabel1;
        private Label jLabel2;
        private Label jLabel3;
        private Label lblText;
        private Screen screen;
        private System.Timers.Timer timerDown;
        private System.Timers.Timer timerStay;
        private System.Timers.Timer timerUp;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="infoList"></param>
        public FrmInstantMessageAlarm(InstantMessageList infoList)
        {
            InitializeComponent();
            this.DisplayLogo = false;
            screen = Screen.AllScreens[0];
            // Places the alert at the bottom right of the first entry in Screen.AllScreens: 2 px
            // from the right edge and 199 px above the bottom of the working area. For example, a
            // 1920x1040 working area and a form 185 wide give (1733, 841).
            this.Location = new Point(screen.WorkingArea.Width - this.Width - 2, screen.WorkingArea.Height - 199);
            InstantMessageShow(infoList);
        }

        #region protected method
        /// <summary>
        /// 释放
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if( disposing && components != null)
            {
                components.Dispose();
            }
            // The timers are not in components, so they are disposed here.
            if (disposing)
            {
                timerUp.Dispose();
                timerStay.Dispose();
                timerDown.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// 窗体不显示
        /// </summary>
        private void frmInstantMessage_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Attached to the detail form's FormClosed, so closing the detail dialog hides this
            // alert.
            this.Visible = false;
        }

        private void FrmInstantMessageAlarm_Click(object sender, EventArgs e)
        {
            // Opens the modal detail view with the whole list, not just the message shown in the
            // alert.
            FrmInstantMessage frm = new FrmInstantMessage(infoList);
            frm.FormClosed += new FormClosedEventHandler(frmInstantMessage_FormClosed);
            frm.ShowDialog();
        }


        #endregion
        #region initialize component
        private  void InitializeComponent()
        {
            this.jLabel3 = new System.Windows.Forms.Label();
            this.jLabel2 = new System.Windows.Forms.Label();
            this.jLabel1 = new System.Windows.Forms.Label();
            this.lblText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // jLabel3
            // 
            this.jLabel3.BackColor = System.Drawing.Color.Transparent;
            this.jLabel3.Location = new System.Drawing.Point(25, 112);
            this.jLabel3.Name = "jLabel3";
            this.jLabel3.Size = new System.Drawing.Size(0, 12);
            this.jLabel3.TabIndex = 0;
            this.jLabel3.Click += new System.EventHandler(this.jLabel_Click);
            // 
            // jLabel2
            // 
            this.jLabel2.AutoSize = true;
            this.jLabel2.BackColor = System.Drawing.Color.Transparent;
            this.jLabel2.Location = new System.Drawing.Point(25, 82);
            this.jLabel2.Name = "jLabel2";
            this.jLabel2.Size = new System.Drawing.Size(0, 12);
            this.jLabel2.TabIndex = 0;
            this.jLabel2.Click += new System.EventHandler(this.jLabel_Click);
            // 
            // jLabel1
            // 
            this.jLabel1.AutoSize = true;
            this.jLabel1.BackColor = System.Drawing.Color.Transparent;
            this.jLabel1.Location = new System.Drawing.Point(25, 52);
            this.jLabel1.Name = "jLabel1";
            this.jLabel1.Size = new System.Drawing.Size(0, 12);
            this.jLabel1.TabIndex = 0;
            this.jLabel1.Click += new System.EventHandler(this.jLabel_Click);
            // 
            // lblText
            // 
            this.lblText.BackColor = System.Drawing.Color.Transparent;
            this.lblText.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lblText.Font = new System.Drawing.Font("宋体", 9F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblText.ForeColor = System.Drawing.Color.Navy;
            this.lblText.Location = new System.Drawing.Point(7, 29);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(156, 118);
            this.lblText.TabIndex = 3;
            this.lblText.Text = "手机MSN：让您与客户和朋友的";
            this.lblText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblText.UseCompatibleTextRendering = true;
            this.lblText.UseMnemonic = false;
            this.lblText.Click += new System.EventHandler(this.FrmInstantMessageAlarm_Click);
            // 
            // FrmInstantMessageAlarm
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(169, 156);
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.jLabel3);
            this.Controls.Add(this.jLabel2);
            this.Controls.Add(this.jLabel1);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmInstantMessageAlarm";
            this.Opacity = 0;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.Click += new System.EventHandler(this.FrmInstantMessageAlarm_Click);
            this.Controls.SetChildIndex(this.jLabel1, 0);
            this.Controls.SetChildIndex(this.jLabel2, 0);
            this.Controls.SetChildIndex(this.jLabel3, 0);
            this.Controls.SetChildIndex(this.lblText, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
            //有时候最后的Opacity不能通过Designer设置为0，必须在代码里静态设置
            Opacity = 0;

        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Every show and hide restarts from full transparency, so each fade-in begins at 0 and
            // a hidden alert comes back invisible.
            this.Opacity = 0;
        }

        #endregion

        #region public method
        /// <summary>
        /// 显示消息
        /// </summary>
        public void InstantMessageShow(InstantMessageList infoList)
        {
            if (timerUp == null)
            {
                // The timers are created once and reused, so calling InstantMessageShow again does
                // not attach a second Elapsed handler. At 100 ms per tick and 0.08 per step, a
                // fade takes about 13 ticks (0.08 × 13 = 1.04), roughly 1.3 s. The alert then
                // stays for 10 s.
                timerUp = new System.Timers.Timer(100);
                timerUp.Elapsed += new ElapsedEventHandler(timerUp_Elapsed);
            }

            if (timerStay == null)
            {
                timerStay = new System.Timers.Timer(10000);
                timerStay.Elapsed += new ElapsedEventHandler(timerStay_Elapsed);
            }
            if (timerDown == null)
            {
                timerDown = new System.Timers.Timer(100);
                timerDown.Elapsed += new ElapsedEventHandler(timerDown_Elapsed);
            }
            // An empty or null list shows nothing and starts no timer. Only the first message's
            // time and title appear in the alert.
            if (infoList.InstantMessages != null && infoList.InstantMessages.Count != 0)
            {
                info = infoList.InstantMessages[0];
                this.infoList = infoList;
                timerUp.Enabled = true;
                this.Text = info.DateAndTime;
                lblText.Text = info.Title;
                Visible = true;
                Show();
            }
        }
        #endregion

        #region private method

        private void jLabel_Click(object sender, EventArgs e)
         {
            // Same action as clicking the alert body.
            FrmInstantMessage frm = new FrmInstantMessage(infoList);
            frm.FormClosed += new FormClosedEventHandler(frmInstantMessage_FormClosed);
            frm.ShowDialog();
        }
        private void MoveDown()
        {
            if (this.Opacity > 0)
            {
                this.Opacity -= 0.08;
            }
            else
            {
                // At zero opacity the fade-out ends and the form is hidden. Hiding resets Opacity
                // to 0 again through OnVisibleChanged.
                timerDown.Stop();
                timerDown.Enabled = false;
                Visible = false;
            }
        }
        private void MoveUp()
        {
            if (screen != null)
            {
                //UI Thread-safe
                if (this.Opacity < 1)
                {
                    this.Opacity += 0.08;
                }
                else
                {
                    // Once fully opaque, fade-in stops, the stay period begins and the messages
                    // are marked read in the local file.
                    timerUp.Stop();
                    timerUp.Enabled = false;
                    timerStay.Enabled = true;
                    timerStay.Start();

                    infoList.SetReaded();
                }
            }
        }
        private void timerDown_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (InvokeRequired)
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so Opacity and
                // Visible are changed only through Invoke on the UI thread.
                Invoke(new MethodInvoker(MoveDown));
            }
            else
            {
                MoveDown();
            }
        }
        private void timerStay_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only switches timers and touches no control, so it runs without Invoke. Fade-out
            // starts only after the 10 s stay.
            timerUp.Enabled = false;
            timerDown.Enabled = true;
            timerDown.Start();
            timerStay.Stop();
            timerStay.Enabled = false;
        }
        private void timerUp_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(MoveUp));
            }
            else
            {
                MoveUp();
            }
        }
        #endregion



    }

    /// <summary>
    /// 即时消息的显示窗体
    /// </summary>
    public class FrmInstantMessage : FrmDialogBase
    {
        /// <summary>
        /// 信息列表
        /// </summary>
        private InstantMessageList instantMessageList;
        private string infoDate = string.Empty;
        private string infoTime = string.Empty;
        private string infoTitle = string.Empty;
        private DataGridView dataGridView1;
        private Panel jPanel1;
        private Label jLabel1;
        private WebBrowser webBrowser1;
        private WebBrowser webBrowser2;
        private Panel panelAd;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="instantMessageList"></param>
        public FrmInstantMessage(InstantMessageList instantMessageList)
        {
            InitializeComponent();
            this.DisplayLogo = false;
            this.instantMessageList = instantMessageList;
        }

        #region protected method
        /// <summary>
        /// 释放
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if( disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region components initialize
        private void FrmInstantMessage_Load(object sender, EventArgs e)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("发布时间");
            dataTable.Columns.Add("标题");
            dataTable.Columns.Add("info");
            dataTable.Columns.Add("Date");
            // Row 0 is read below, so the grid setup runs only when at least one message exists.
            if (instantMessageList.InstantMessages != null && instantMessageList.InstantMessages.Count != 0)
            {
                foreach (InstantMessage item in instantMessageList.InstantMessages)
                {
                    DataRow dataRow = dataTable.NewRow();
                    dataRow["发布时间"] = item.DateAndTime;
                    dataRow["标题"] = item.Title;
                    dataRow["info"] = item.Content;
                    dataRow["Date"] = item.Date;
                    dataTable.Rows.Add(dataRow);
                }
                InitDataGridView(dataGridView1, dataTable);
                dataGridView1.CurrentCell = dataGridView1.Rows[0].Cells[0];
                infoTime = dataGridView1.Rows[0].Cells["发布时间"].Value.ToString();
                infoTitle = dataGridView1.Rows[0].Cells["标题"].Value.ToString();
                // An empty Date cell keeps the previous infoDate.
                if (dataGridView1.Rows[0].Cells["Date"].Value.ToString() != "")
                {
                    infoDate = string.Format("{0}", dataGridView1.Rows[0].Cells["Date"].Value);
                }
                webBrowser1.DocumentText = dataGridView1.Rows[0].Cells["info"].Value.ToString();
                // Once the HTML is loaded, the date label is filled and the title panel redrawn.
                // It fires again each time a selection sets DocumentText.
                webBrowser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser1_DocumentCompleted);
                instantMessageList.SetReaded();
            }
            // With an ad URL, the message panel is 250 high (196 + 250 = 446, above the ad at
            // 452). Without one, it grows to 328 (196 + 328 = 524, inside the 530 client height)
            // and the ad panel is hidden.
            if (ProductInfo.GetOEM().InstantmessageAdUrl != null && ProductInfo.GetOEM().InstantmessageAdUrl != "")
            {
                this.jPanel1.Size = new Size(jPanel1.Width, 250);
                this.webBrowser1.Size = new Size(webBrowser1.Width, 205);
                panelAd.Visible = true;
                webBrowser2.Navigate(ProductInfo.GetOEM().InstantmessageAdUrl);
            }
            else
            {
                this.webBrowser1.Size = new Size(webBrowser1.Width, 270);
                jPanel1.Size = new Size(jPanel1.Width, 328);
                panelAd.Visible = false;
            }

        }
        private void gv_SelectionChanged(object sender, EventArgs e)
        {
            if (((DataGridView)sender).SelectedRows.Count != 0)
            {
                infoTime = ((DataGridView)sender).SelectedRows[0].Cells["发布时间"].Value.ToString();
                infoTitle = ((DataGridView)sender).SelectedRows[0].Cells["标题"].Value.ToString();
                if (((DataGridView)sender).SelectedRows[0].Cells["Date"].Value.ToString() != "")
                {
                    infoDate = string.Format("{0}", ((DataGridView)sender).SelectedRows[0].Cells["Date"].Value);
                }
                webBrowser1.DocumentText = ((DataGridView)sender).SelectedRows[0].Cells["info"].Value.ToString();
                jLabel1.Text = infoDate;

            }
        }
        private void InitDataGridView(DataGridView gv ,DataTable dt)
        {
            gv.AutoGenerateColumns = true;
            gv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gv.DataSource = dt;
            gv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            
            // Columns are addressed by index in the DataTable's order: time, title, info, Date. A
            // grid 595 wide gives the time column 148 px by integer division. Adding columns in a
            // different order in the Load handler breaks this.
            gv.Columns[0].Width = gv.Width / 4;
            gv.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gv.Columns[2].Visible = false;
            gv.Columns[3].Visible = false;
            gv.BorderStyle = BorderStyle.Fixed3D;
            gv.SelectionChanged += new EventHandler(gv_SelectionChanged);
            gv.Show();
        }

        private void InitializeComponent()
        {
            this.jPanel1 = new System.Windows.Forms.Panel();
            this.jLabel1 = new System.Windows.Forms.Label();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.panelAd = new System.Windows.Forms.Panel();
            this.webBrowser2 = new System.Windows.Forms.WebBrowser();
            this.jPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.panelAd.SuspendLayout();
            this.SuspendLayout();
            // 
            // jPanel1
            // 
            this.jPanel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.jPanel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.jPanel1.Controls.Add(this.jLabel1);
            this.jPanel1.Controls.Add(this.webBrowser1);
            this.jPanel1.Location = new System.Drawing.Point(7, 196);
            this.jPanel1.Name = "jPanel1";
            this.jPanel1.Size = new System.Drawing.Size(595, 250);
            this.jPanel1.TabIndex = 0;
            this.jPanel1.Paint += new System.Windows.Forms.PaintEventHandler(this.jPanel1_Paint);
            // 
            // jLabel1
            // 
            this.jLabel1.AutoSize = true;
            this.jLabel1.BackColor = System.Drawing.Color.Transparent;
            this.jLabel1.ForeColor = System.Drawing.Color.Purple;
            this.jLabel1.Location = new System.Drawing.Point(499, 27);
            this.jLabel1.Name = "jLabel1";
            this.jLabel1.Size = new System.Drawing.Size(0, 12);
            this.jLabel1.TabIndex = 1;
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.webBrowser1.Location = new System.Drawing.Point(0, 45);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(595, 205);
            this.webBrowser1.TabIndex = 0;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.BackgroundColor = System.Drawing.Color.White;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(7, 27);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.RowTemplate.Height = 23;
            this.dataGridView1.Size = new System.Drawing.Size(595, 163);
            this.dataGridView1.TabIndex = 1;
            // 
            // panelAd
            // 
            this.panelAd.Controls.Add(this.webBrowser2);
            this.panelAd.Location = new System.Drawing.Point(7, 452);
            this.panelAd.Name = "panelAd";
            this.panelAd.Size = new System.Drawing.Size(595, 66);
            this.panelAd.TabIndex = 10;
            // 
            // webBrowser2
            // 
            this.webBrowser2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser2.Location = new System.Drawing.Point(0, 0);
            this.webBrowser2.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser2.Name = "webBrowser2";
            this.webBrowser2.Size = new System.Drawing.Size(595, 66);
            this.webBrowser2.TabIndex = 0;
            // 
            // FrmInstantMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.ClientSize = new System.Drawing.Size(610, 530);
            this.Controls.Add(this.panelAd);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.jPanel1);
            this.Name = "FrmInstantMessage";
            this.Text = "即时消息窗体";
            this.Load += new System.EventHandler(this.FrmInstantMessage_Load);
            this.Controls.SetChildIndex(this.jPanel1, 0);
            this.Controls.SetChildIndex(this.dataGridView1, 0);
            this.Controls.SetChildIndex(this.panelAd, 0);
            this.jPanel1.ResumeLayout(false);
            this.jPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.panelAd.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region components event
        /// <summary>
        /// Draws the title centred on x = 299 at y = 4, cut to 35 characters plus "...". A title
        /// 120 px wide starts at 239.
        /// </summary>
        private void jPanel1_Paint(object sender, PaintEventArgs e)
        {
            Graphics graphics = jPanel1.CreateGraphics();
            graphics.Clear(jPanel1.BackColor);
            Font font = new Font("system", 10, FontStyle.Bold);
            string text = InfoTitle;
            if (text != null)
            {
                if (text.Length > 35)
                {
                    text = text.Substring(0, 35) + "...";
                }
                float stringWidth = graphics.MeasureString(text, font).Width;
                graphics.DrawString(text, font, Brushes.Purple, 299 - stringWidth / 2, 4);
            }
            font.Dispose();
            graphics.Dispose();
        }

        #endregion
        #region private webbrowser event
        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            jLabel1.Text = infoDate;
            // Forces Paint so the panel shows the current InfoTitle.
            jPanel1.Refresh();
        }
        #endregion
        #region public property
        /// <summary>
        /// 即时消息的发布时间
        /// </summary>
        public string InfoTime
        {
            get { return infoTime; }
        }

        /// <summary>
        /// 即时消息标题
        /// </summary>
        public string InfoTitle
        {
            get { return infoTitle; }
        }

        #endregion





    }

}
