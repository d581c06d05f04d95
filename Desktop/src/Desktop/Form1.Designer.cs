namespace Desktop
{
    partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.includedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tAPToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.SNAPToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.tAPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sNAToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveSnapshotToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.machineToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.spectrum48KToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.spectrum128KPlus2AToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.runToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pauseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stepToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.debuggerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.HighSpeedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fastLoadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.playTapeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.TZXToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.machineToolStripMenuItem,
            this.viewToolStripMenuItem,
            this.optionsToolStripMenuItem,
            this.playTapeToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(5, 2, 0, 2);
            this.menuStrip1.Size = new System.Drawing.Size(738, 28);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.saveSnapshotToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(46, 24);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.includedToolStripMenuItem,
            this.tAPToolStripMenuItem,
            this.sNAToolStripMenuItem});
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.openToolStripMenuItem.Text = "Open";
            // 
            // includedToolStripMenuItem
            // 
            this.includedToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tAPToolStripMenuItem1,
            this.SNAPToolStripMenuItem1,
            this.TZXToolStripMenuItem1});
            this.includedToolStripMenuItem.Name = "includedToolStripMenuItem";
            this.includedToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.includedToolStripMenuItem.Text = "Included";
            // 
            // tAPToolStripMenuItem1
            // 
            this.tAPToolStripMenuItem1.Name = "tAPToolStripMenuItem1";
            this.tAPToolStripMenuItem1.Size = new System.Drawing.Size(224, 26);
            this.tAPToolStripMenuItem1.Text = "TAP";
            // 
            // SNAPToolStripMenuItem1
            // 
            this.SNAPToolStripMenuItem1.Name = "SNAPToolStripMenuItem1";
            this.SNAPToolStripMenuItem1.Size = new System.Drawing.Size(224, 26);
            this.SNAPToolStripMenuItem1.Text = "SNA";
            // 
            // tAPToolStripMenuItem
            // 
            this.tAPToolStripMenuItem.Name = "tAPToolStripMenuItem";
            this.tAPToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.tAPToolStripMenuItem.Text = "TAP";
            this.tAPToolStripMenuItem.Click += new System.EventHandler(this.loadTAPToolStripMenuItem_Click);
            // 
            // sNAToolStripMenuItem
            // 
            this.sNAToolStripMenuItem.Name = "sNAToolStripMenuItem";
            this.sNAToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.sNAToolStripMenuItem.Text = "SNA";
            this.sNAToolStripMenuItem.Click += new System.EventHandler(this.openSNAToolStripMenuItem_Click);
            // 
            // saveSnapshotToolStripMenuItem
            // 
            this.saveSnapshotToolStripMenuItem.Name = "saveSnapshotToolStripMenuItem";
            this.saveSnapshotToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.saveSnapshotToolStripMenuItem.Text = "Save Snapshot";
            this.saveSnapshotToolStripMenuItem.Click += new System.EventHandler(this.SaveSNAMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // machineToolStripMenuItem
            // 
            this.machineToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.spectrum48KToolStripMenuItem,
            this.spectrum128KPlus2AToolStripMenuItem,
            this.runToolStripMenuItem,
            this.pauseToolStripMenuItem,
            this.stepToolStripMenuItem,
            this.resetToolStripMenuItem});
            this.machineToolStripMenuItem.Name = "machineToolStripMenuItem";
            this.machineToolStripMenuItem.Size = new System.Drawing.Size(79, 24);
            this.machineToolStripMenuItem.Text = "Machine";
            // 
            // spectrum48KToolStripMenuItem
            // 
            this.spectrum48KToolStripMenuItem.Checked = true;
            this.spectrum48KToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.spectrum48KToolStripMenuItem.Name = "spectrum48KToolStripMenuItem";
            this.spectrum48KToolStripMenuItem.Size = new System.Drawing.Size(157, 26);
            this.spectrum48KToolStripMenuItem.Text = "48K";
            this.spectrum48KToolStripMenuItem.Click += new System.EventHandler(this.spectrum48KToolStripMenuItem_Click);
            // 
            // spectrum128KPlus2AToolStripMenuItem
            // 
            this.spectrum128KPlus2AToolStripMenuItem.Name = "spectrum128KPlus2AToolStripMenuItem";
            this.spectrum128KPlus2AToolStripMenuItem.Size = new System.Drawing.Size(157, 26);
            this.spectrum128KPlus2AToolStripMenuItem.Text = "128K +2A";
            this.spectrum128KPlus2AToolStripMenuItem.Click += new System.EventHandler(this.spectrum128KPlus2AToolStripMenuItem_Click);
            // 
            // runToolStripMenuItem
            // 
            this.runToolStripMenuItem.Name = "runToolStripMenuItem";
            this.runToolStripMenuItem.Size = new System.Drawing.Size(157, 26);
            this.runToolStripMenuItem.Text = "Run";
            this.runToolStripMenuItem.Click += new System.EventHandler(this.btnRun_Click);
            // 
            // pauseToolStripMenuItem
            // 
            this.pauseToolStripMenuItem.Name = "pauseToolStripMenuItem";
            this.pauseToolStripMenuItem.Size = new System.Drawing.Size(157, 26);
            this.pauseToolStripMenuItem.Text = "Pause";
            this.pauseToolStripMenuItem.Click += new System.EventHandler(this.btnPause_Click);
            // 
            // stepToolStripMenuItem
            // 
            this.stepToolStripMenuItem.Name = "stepToolStripMenuItem";
            this.stepToolStripMenuItem.Size = new System.Drawing.Size(157, 26);
            this.stepToolStripMenuItem.Text = "Step";
            this.stepToolStripMenuItem.Click += new System.EventHandler(this.btnStep_Click);
            // 
            // resetToolStripMenuItem
            // 
            this.resetToolStripMenuItem.Name = "resetToolStripMenuItem";
            this.resetToolStripMenuItem.Size = new System.Drawing.Size(157, 26);
            this.resetToolStripMenuItem.Text = "Reset";
            this.resetToolStripMenuItem.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.debuggerToolStripMenuItem});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(55, 24);
            this.viewToolStripMenuItem.Text = "View";
            // 
            // debuggerToolStripMenuItem
            // 
            this.debuggerToolStripMenuItem.Name = "debuggerToolStripMenuItem";
            this.debuggerToolStripMenuItem.Size = new System.Drawing.Size(224, 26);
            this.debuggerToolStripMenuItem.Text = "Debugger";
            this.debuggerToolStripMenuItem.Click += new System.EventHandler(this.openDebuggerToolStripMenuItem_Click);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.HighSpeedToolStripMenuItem,
            this.fastLoadToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(75, 24);
            this.optionsToolStripMenuItem.Text = "Options";
            // 
            // HighSpeedToolStripMenuItem
            // 
            this.HighSpeedToolStripMenuItem.Name = "HighSpeedToolStripMenuItem";
            this.HighSpeedToolStripMenuItem.Size = new System.Drawing.Size(175, 26);
            this.HighSpeedToolStripMenuItem.Text = "High Speed";
            this.HighSpeedToolStripMenuItem.Click += new System.EventHandler(this.btnHighSpeedToggle_Click);
            // 
            // fastLoadToolStripMenuItem
            // 
            this.fastLoadToolStripMenuItem.Checked = true;
            this.fastLoadToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.fastLoadToolStripMenuItem.Name = "fastLoadToolStripMenuItem";
            this.fastLoadToolStripMenuItem.Size = new System.Drawing.Size(175, 26);
            this.fastLoadToolStripMenuItem.Text = "Fast Loading";
            this.fastLoadToolStripMenuItem.Click += new System.EventHandler(this.fastLoadToolStripMenuItem_Click);
            // 
            // playTapeToolStripMenuItem
            // 
            this.playTapeToolStripMenuItem.Name = "playTapeToolStripMenuItem";
            this.playTapeToolStripMenuItem.Size = new System.Drawing.Size(85, 24);
            this.playTapeToolStripMenuItem.Text = "Play Tape";
            this.playTapeToolStripMenuItem.Click += new System.EventHandler(this.playTapeToolStripMenuItem_Click);
            // 
            // TZXToolStripMenuItem1
            // 
            this.TZXToolStripMenuItem1.Name = "TZXToolStripMenuItem1";
            this.TZXToolStripMenuItem1.Size = new System.Drawing.Size(224, 26);
            this.TZXToolStripMenuItem1.Text = "TZX";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(738, 608);
            this.Controls.Add(this.menuStrip1);
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Form1";
            this.Text = "Welrano Sinclair ZX Spectrum 48K - 2026";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tAPToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sNAToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem debuggerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem machineToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem runToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pauseToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stepToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem resetToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem HighSpeedToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem includedToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tAPToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem SNAPToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem saveSnapshotToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem playTapeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fastLoadToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem spectrum48KToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem spectrum128KPlus2AToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem TZXToolStripMenuItem1;
    }
}
