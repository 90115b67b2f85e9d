namespace CoursePlayer
{
    partial class LoginFormByQr
    {
        private System.ComponentModel.IContainer components;

        // 声明QRCode和状态标签
        private System.Windows.Forms.PictureBox picQRCode;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnRefresh;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            picQRCode = new System.Windows.Forms.PictureBox();
            lblStatus = new System.Windows.Forms.Label();
            btnRefresh = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(picQRCode)).BeginInit();
            SuspendLayout();
            // 
            // picQRCode
            // 
            picQRCode.Location = new System.Drawing.Point(50, 46);
            picQRCode.Name = "picQRCode";
            picQRCode.Size = new System.Drawing.Size(200, 185);
            picQRCode.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            picQRCode.TabIndex = 2;
            picQRCode.TabStop = false;
            // 
            // lblStatus
            // 
            lblStatus.Location = new System.Drawing.Point(50, 249);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(200, 12);
            lblStatus.TabIndex = 1;
            lblStatus.Text = GlobalResource.GetString("正在获取二维码...");
            lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnRefresh
            // 
            btnRefresh.Location = new System.Drawing.Point(113, 293);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new System.Drawing.Size(75, 21);
            btnRefresh.TabIndex = 0;
            btnRefresh.Text = GlobalResource.GetString("刷新");
            btnRefresh.Click += btnRefresh_Click;
            // 
            // LoginFormByQr
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(300, 337);
            Controls.Add(btnRefresh);
            Controls.Add(lblStatus);
            Controls.Add(picQRCode);
            Name = "LoginFormByQr";
            Text = GlobalResource.GetString("二维码登录");
            ((System.ComponentModel.ISupportInitialize)(picQRCode)).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
