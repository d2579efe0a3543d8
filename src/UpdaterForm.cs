/*
 * Shows a small borderless updater window that reports progress from UpdaterManager and launches
 * the client when the update is done. The constructor publishes the form as Instance and wires
 * four UpdaterManager callbacks. The timer then drives UpdaterManager.Cycle on the UI thread, and
 * those callbacks write the status label and call SetProgress. The close and minimise buttons are
 * panels that each hold an oversized sprite image, and the mouse handlers slide that image to show
 * the button's state.
 */
using Microsoft.WindowsAPICodePack.Taskbar;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher
{
    public class UpdaterForm : Form
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed form.
        /// </summary>
        public static UpdaterForm Instance { get; private set; }

        #region designer
        private Label t_stats;
        private Panel btn_close;
        private PictureBox picture_close;
        private Panel btn_min;
        private PictureBox picture_min;
        private System.ComponentModel.IContainer components = null;
        private Timer tickRateTime;
        private PictureBox picture_progress;

        #endregion

        #region main

        public UpdaterForm()
        {
            Instance = this;

            InitializeComponent();

            t_stats.Text = "Initialization updating...";

            UpdaterManager.OnCurrentVersionParsed = OnCurrentVersionParsed;
            UpdaterManager.OnFinishLaunch = OnFinishLaunch;
            UpdaterManager.OnStartUpdating = OnStartUpdating;
            UpdaterManager.OnProgressUpdating = OnProgressUpdating;
        }

        private void OnProgressUpdating(int procent, bool status)
        {
            SetProgress(procent, status);
        }

        private void OnStartUpdating()
        {
            SetProgress(0, true);
            t_stats.Text = "Download " + (UpdaterManager.HasSelfUpdate ? "self " : "") + "update...";
        }

        private void OnFinishLaunch()
        {
            t_stats.Text = "Wait run client...";

            // Runs a hidden cmd that force-kills this launcher by its own process id, then changes
            // into the folder for UpdaterManager.CurrentVersion and starts the client from there.
            var pr = new Process();
            pr.StartInfo.Arguments = string.Format("/C taskkill /f /pid {0} & chdir \"{1}/Tefor/v.{2}\" & start Tefor.exe", Process.GetCurrentProcess().Id, Bootstrap.DirectoryRoot, UpdaterManager.CurrentVersion);
            pr.StartInfo.FileName = "cmd";
            pr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pr.Start();
        }

        private void OnCurrentVersionParsed(int version)
        {
            t_stats.Text = string.Format("Current version v.{0}, parsing remote version...", version);
        }

        #endregion

        #region custom form

        /// <summary>
        /// Each button sprite column is 30 px wide inside a 30x30 panel, and X selects the state: 0
        /// is normal, -30 is hover and -60 is pressed. A panel forwards the shift to its first
        /// child, the sprite.
        /// </summary>
        private void ToolBtn_MouseDown(object sender, MouseEventArgs e)
        {
            Control con = (Control)sender;

            if (sender is Panel)
            {
                con = con.Controls[0];
            }

            con.Location = new Point(-60, con.Location.Y);
        }

        private void ToolBtn_MouseHover(object sender, EventArgs e)
        {
            Control con = (Control)sender;

            if (sender is Panel)
            {
                con = con.Controls[0];
            }

            con.Location = new Point(-30, con.Location.Y);
        }

        private void ToolBtn_MouseUnHover(object sender, EventArgs e)
        {
            Control con = (Control)sender;

            if (sender is Panel)
            {
                con = con.Controls[0];
            }

            con.Location = new Point(0, con.Location.Y);
        }

        private void ToolBtn_MouseUp(object sender, MouseEventArgs e)
        {
            Control con = (Control)sender;

            if (sender is Panel)
            {
                con = con.Controls[0];
            }

            con.Location = new Point(-30, con.Location.Y);
        }

        /// <summary>
        /// Clears mouse capture before passing a constructed window message to WndProc, so a press
        /// on the form's background is handed to the window rather than kept by the form.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            Capture = false;
            Message msg = Message.Create(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
            WndProc(ref msg);
        }

        private void ToolBtnClose_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void ToolBtnMin_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }
        #endregion

        #region updating

        /// <summary>
        /// The Windows Forms timer fires on the UI thread, so UpdaterManager callbacks raised from
        /// Cycle can touch controls directly.
        /// </summary>
        private void TickRateTime_Tick(object sender, EventArgs e)
        {
            UpdaterManager.Cycle();
        }

        internal void SetProgress(int procent, bool state)
        {
            // Fix percent > 100%
            procent = procent > 100 ? 100 : procent;

            // Update windows api taskbar form progress
            TaskbarManager.Instance.SetProgressState(state ? TaskbarProgressBarState.Normal : TaskbarProgressBarState.Error, Handle);
            TaskbarManager.Instance.SetProgressValue(procent, 100, Handle);

            // A full bar is 356 px wide, so 50 percent gives 178 px.
            picture_progress.Width = (int)(356 * (procent / 100.0f));
        }

        #endregion
        #region other
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// The timer is enabled here with no Interval set, so ticking starts as soon as the form is
        /// built. The progress bar starts at zero width.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterForm));
            this.t_stats = new System.Windows.Forms.Label();
            this.btn_close = new System.Windows.Forms.Panel();
            this.picture_close = new System.Windows.Forms.PictureBox();
            this.btn_min = new System.Windows.Forms.Panel();
            this.picture_min = new System.Windows.Forms.PictureBox();
            this.tickRateTime = new System.Windows.Forms.Timer(this.components);
            this.picture_progress = new System.Windows.Forms.PictureBox();
            this.btn_close.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picture_close)).BeginInit();
            this.btn_min.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picture_min)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picture_progress)).BeginInit();
            this.SuspendLayout();
            // 
            // t_stats
            // 
            this.t_stats.AutoSize = true;
            this.t_stats.BackColor = System.Drawing.Color.Transparent;
            this.t_stats.Font = new System.Drawing.Font("Consolas", 9F);
            this.t_stats.ForeColor = System.Drawing.Color.White;
            this.t_stats.Location = new System.Drawing.Point(19, 37);
            this.t_stats.Name = "t_stats";
            this.t_stats.Size = new System.Drawing.Size(161, 14);
            this.t_stats.TabIndex = 0;
            this.t_stats.Text = "Wait start updating...";
            // 
            // btn_close
            // 
            this.btn_close.BackColor = System.Drawing.Color.Transparent;
            this.btn_close.Controls.Add(this.picture_close);
            this.btn_close.Location = new System.Drawing.Point(362, 0);
            this.btn_close.Name = "btn_close";
            this.btn_close.Size = new System.Drawing.Size(30, 30);
            this.btn_close.TabIndex = 1;
            this.btn_close.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseDown);
            this.btn_close.MouseEnter += new System.EventHandler(this.ToolBtn_MouseHover);
            this.btn_close.MouseLeave += new System.EventHandler(this.ToolBtn_MouseUnHover);
            this.btn_close.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseUp);
            // 
            // picture_close
            // 
            this.picture_close.BackgroundImage = global::Launcher.Properties.Resources.tools_sprite;
            this.picture_close.Location = new System.Drawing.Point(0, 0);
            this.picture_close.Name = "picture_close";
            this.picture_close.Size = new System.Drawing.Size(90, 90);
            this.picture_close.TabIndex = 0;
            this.picture_close.TabStop = false;
            this.picture_close.Click += new System.EventHandler(this.ToolBtnClose_Click);
            this.picture_close.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseDown);
            this.picture_close.MouseEnter += new System.EventHandler(this.ToolBtn_MouseHover);
            this.picture_close.MouseLeave += new System.EventHandler(this.ToolBtn_MouseUnHover);
            this.picture_close.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseUp);
            // 
            // btn_min
            // 
            this.btn_min.BackColor = System.Drawing.Color.Transparent;
            this.btn_min.Controls.Add(this.picture_min);
            this.btn_min.Location = new System.Drawing.Point(332, 0);
            this.btn_min.Name = "btn_min";
            this.btn_min.Size = new System.Drawing.Size(30, 30);
            this.btn_min.TabIndex = 1;
            this.btn_min.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseDown);
            this.btn_min.MouseEnter += new System.EventHandler(this.ToolBtn_MouseHover);
            this.btn_min.MouseLeave += new System.EventHandler(this.ToolBtn_MouseUnHover);
            this.btn_min.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseUp);
            // 
            // picture_min
            // 
            this.picture_min.BackgroundImage = global::Launcher.Properties.Resources.tools_sprite;
            this.picture_min.Location = new System.Drawing.Point(0, -60);
            this.picture_min.Name = "picture_min";
            this.picture_min.Size = new System.Drawing.Size(90, 90);
            this.picture_min.TabIndex = 1;
            this.picture_min.TabStop = false;
            this.picture_min.Click += new System.EventHandler(this.ToolBtnMin_Click);
            this.picture_min.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseDown);
            this.picture_min.MouseEnter += new System.EventHandler(this.ToolBtn_MouseHover);
            this.picture_min.MouseLeave += new System.EventHandler(this.ToolBtn_MouseUnHover);
            this.picture_min.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ToolBtn_MouseUp);
            // 
            // tickRateTime
            // 
            this.tickRateTime.Enabled = true;
            this.tickRateTime.Tick += new System.EventHandler(this.TickRateTime_Tick);
            // 
            // picture_progress
            // 
            this.picture_progress.BackgroundImage = global::Launcher.Properties.Resources.UpdateFormProgressBar;
            this.picture_progress.Location = new System.Drawing.Point(18, 58);
            this.picture_progress.Name = "picture_progress";
            this.picture_progress.Size = new System.Drawing.Size(0, 16);
            this.picture_progress.TabIndex = 2;
            this.picture_progress.TabStop = false;
            // 
            // UpdaterForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(392, 92);
            this.Controls.Add(this.picture_progress);
            this.Controls.Add(this.btn_min);
            this.Controls.Add(this.btn_close);
            this.Controls.Add(this.t_stats);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdaterForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Tefor Launcher";
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
            this.btn_close.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picture_close)).EndInit();
            this.btn_min.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picture_min)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picture_progress)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
