namespace LBAExtract
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.btnExtract = new System.Windows.Forms.Button();
            this.txtISO = new System.Windows.Forms.TextBox();
            this.btnBrow = new System.Windows.Forms.Button();
            this.labISO = new System.Windows.Forms.Label();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnExtract
            // 
            this.btnExtract.Enabled = false;
            this.btnExtract.Location = new System.Drawing.Point(96, 60);
            this.btnExtract.Name = "btnExtract";
            this.btnExtract.Size = new System.Drawing.Size(112, 30);
            this.btnExtract.TabIndex = 0;
            this.btnExtract.Text = "导出LBA";
            this.btnExtract.UseVisualStyleBackColor = true;
            this.btnExtract.Click += new System.EventHandler(this.btnExtract_Click);
            // 
            // txtISO
            // 
            this.txtISO.Location = new System.Drawing.Point(43, 32);
            this.txtISO.Name = "txtISO";
            this.txtISO.Size = new System.Drawing.Size(198, 21);
            this.txtISO.TabIndex = 1;
            // 
            // btnBrow
            // 
            this.btnBrow.Location = new System.Drawing.Point(247, 28);
            this.btnBrow.Name = "btnBrow";
            this.btnBrow.Size = new System.Drawing.Size(58, 27);
            this.btnBrow.TabIndex = 2;
            this.btnBrow.Text = "浏览";
            this.btnBrow.UseVisualStyleBackColor = true;
            this.btnBrow.Click += new System.EventHandler(this.btnBrow_Click);
            // 
            // labISO
            // 
            this.labISO.AutoSize = true;
            this.labISO.Location = new System.Drawing.Point(9, 35);
            this.labISO.Name = "labISO";
            this.labISO.Size = new System.Drawing.Size(23, 12);
            this.labISO.TabIndex = 3;
            this.labISO.Text = "iso";
            // 
            // openFileDialog
            // 
            this.openFileDialog.FileName = "openFileDialog1";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(9, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(165, 16);
            this.label1.TabIndex = 4;
            this.label1.Text = "请打开PSPISO文件(支持拖拽)";
            // 
            // Form1
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(307, 94);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labISO);
            this.Controls.Add(this.btnBrow);
            this.Controls.Add(this.txtISO);
            this.Controls.Add(this.btnExtract);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "LBA_Extracter2.2 by calrelia";
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1DragEnter);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnExtract;
        private System.Windows.Forms.TextBox txtISO;
        private System.Windows.Forms.Button btnBrow;
        private System.Windows.Forms.Label labISO;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.Label label1;
    }
}
