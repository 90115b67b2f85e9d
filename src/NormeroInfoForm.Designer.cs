using Bee.Definition;

namespace CoursePlayer
{
    partial class NormeroInfoForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.lblNormeroName = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lblNormeroNum = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnCopy = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(28, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = GlobalResource.GetString("讲堂名：");
            // 
            // lblNormeroName
            // 
            this.lblNormeroName.AutoSize = true;
            this.lblNormeroName.Location = new System.Drawing.Point(82, 20);
            this.lblNormeroName.Name = "lblNormeroName";
            this.lblNormeroName.Size = new System.Drawing.Size(95, 12);
            this.lblNormeroName.TabIndex = 2;
            this.lblNormeroName.Text = "lblNormeroName";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(28, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 12);
            this.label3.TabIndex = 3;
            this.label3.Text = GlobalResource.GetString("讲堂码：");
            // 
            // lblNormeroNum
            // 
            this.lblNormeroNum.AutoSize = true;
            this.lblNormeroNum.Location = new System.Drawing.Point(82, 46);
            this.lblNormeroNum.Name = "lblNormeroNum";
            this.lblNormeroNum.Size = new System.Drawing.Size(89, 12);
            this.lblNormeroNum.TabIndex = 4;
            this.lblNormeroNum.Text = "lblNormeroNum";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(28, 85);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 12);
            this.label2.TabIndex = 6;
            this.label2.Text = GlobalResource.GetString("讲堂二维码：");
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(30, 112);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(341, 244);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // btnCopy
            // 
            this.btnCopy.Location = new System.Drawing.Point(198, 42);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(49, 21);
            this.btnCopy.TabIndex = 7;
            this.btnCopy.Text = GlobalResource.GetString("复制");
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(30, 380);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(341, 12);
            this.label4.TabIndex = 8;
            this.label4.Text = GlobalResource.GetString("注：先关注蜂堡未来课堂公众号，然后用微信扫码即可进入讲堂");
            // 
            // NormeroInfoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(402, 411);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblNormeroNum);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.lblNormeroName);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox1);
            this.Name = "NormeroInfoForm";
            this.Text = GlobalResource.GetString("讲堂信息");
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblNormeroName;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblNormeroNum;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnCopy;
        private System.Windows.Forms.Label label4;
    }
}
