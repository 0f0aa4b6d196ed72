/*
 * Shows a small fixed dialog that starts Program.RunAsync once, when the form is first shown, and
 * mirrors its progress reports in a bar and a status label. Success and failure both close the
 * form, which ends the message loop and the process.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Updater
{
    public class UpdaterForm : Form
    {
        public UpdaterForm()
        {
            InitializeComponent();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!Program.UpgradeStarted) UpgradeAsync();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Ends the message loop started by Application.Run so Main can return.
            Application.ExitThread();
        }

        /// <summary>
        /// Being async void, this method catches every exception itself, shows it in a message box,
        /// then closes the form.
        /// </summary>
        private async void UpgradeAsync()
        {
            Program.UpgradeStarted = true;

            // Created on the UI thread, so Progress posts ApplyReport back to that thread and
            // controls can be updated from background reports.
            var progress = new Progress<UpdateReport>(ApplyReport);
            try
            {
                await Program.RunAsync(progress);
                Close();
            }
            catch (Exception ex)
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                lblStatus.Text = "更新失败，请稍后重试。";
                MessageBox.Show("更新失败：\r\n" + ex.Message, "自动更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private void ApplyReport(UpdateReport report)
        {
            if (report.Percent < 0)
            {
                progressBar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                // Values outside the bar's range are clamped; 130 shows as 100 and -5 cannot occur
                // here since negatives take the marquee branch.
                progressBar.Value = Math.Max(0, Math.Min(100, report.Percent));
            }
            if (!string.IsNullOrEmpty(report.Stage))
                lblStatus.Text = report.Stage;
        }

        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private ProgressBar progressBar;
        private Label lblStatus;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();

            this.lblTitle.AutoSize = false;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitle.Font = new System.Drawing.Font("微软雅黑", 10F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.FromArgb(51, 51, 51);
            this.lblTitle.Height = 40;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblTitle.Text = "正在自动更新";

            this.progressBar.Location = new System.Drawing.Point(20, 44);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(380, 22);
            this.progressBar.TabIndex = 1;

            this.lblStatus.AutoSize = false;
            this.lblStatus.ForeColor = System.Drawing.Color.FromArgb(120, 120, 120);
            this.lblStatus.Location = new System.Drawing.Point(20, 76);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(380, 20);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblStatus.Text = "正在连接服务，获取更新包…";

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(420, 116);
            this.ControlBox = false;
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdaterForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "自动更新";
            this.ResumeLayout(false);
        }
    }

    public struct UpdateReport
    {
        public string Stage;
        public int Percent;
    }
}
