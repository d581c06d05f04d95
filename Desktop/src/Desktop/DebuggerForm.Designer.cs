namespace Desktop;

partial class DebuggerForm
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
        components = new System.ComponentModel.Container();
        lblAF = new System.Windows.Forms.Label();
        lblBC = new System.Windows.Forms.Label();
        lblDE = new System.Windows.Forms.Label();
        lblHL = new System.Windows.Forms.Label();
        lblPC = new System.Windows.Forms.Label();
        lblSP = new System.Windows.Forms.Label();
        lblFlags = new System.Windows.Forms.Label();
        lblTStates = new System.Windows.Forms.Label();
        txtMemoryStart = new System.Windows.Forms.TextBox();
        btnRefreshMemory = new System.Windows.Forms.Button();
        txtMemoryView = new System.Windows.Forms.RichTextBox();
        lstDisassembly = new System.Windows.Forms.ListBox();
        lstStack = new System.Windows.Forms.ListBox();
        label1 = new System.Windows.Forms.Label();
        txtBreakpoint = new System.Windows.Forms.TextBox();
        label2 = new System.Windows.Forms.Label();
        lblIX = new System.Windows.Forms.Label();
        lblIY = new System.Windows.Forms.Label();
        lblIff1 = new System.Windows.Forms.Label();
        lblIff2 = new System.Windows.Forms.Label();
        lblIE = new System.Windows.Forms.Label();
        btnSetBreakpoint = new System.Windows.Forms.Button();
        uiUpdateTimer = new System.Windows.Forms.Timer(components);
        lblFrames = new System.Windows.Forms.Label();
        lblFPS = new System.Windows.Forms.Label();
        lblFrameTime = new System.Windows.Forms.Label();
        richTextBox1 = new System.Windows.Forms.RichTextBox();
        SuspendLayout();
        // 
        // lblAF
        // 
        lblAF.AutoSize = true;
        lblAF.Location = new System.Drawing.Point(10, 7);
        lblAF.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblAF.Name = "lblAF";
        lblAF.Size = new System.Drawing.Size(26, 20);
        lblAF.TabIndex = 0;
        lblAF.Text = "AF";
        // 
        // lblBC
        // 
        lblBC.AutoSize = true;
        lblBC.Location = new System.Drawing.Point(9, 48);
        lblBC.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblBC.Name = "lblBC";
        lblBC.Size = new System.Drawing.Size(27, 20);
        lblBC.TabIndex = 1;
        lblBC.Text = "BC";
        // 
        // lblDE
        // 
        lblDE.AutoSize = true;
        lblDE.Location = new System.Drawing.Point(10, 100);
        lblDE.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblDE.Name = "lblDE";
        lblDE.Size = new System.Drawing.Size(28, 20);
        lblDE.TabIndex = 2;
        lblDE.Text = "DE";
        // 
        // lblHL
        // 
        lblHL.AutoSize = true;
        lblHL.Location = new System.Drawing.Point(10, 150);
        lblHL.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblHL.Name = "lblHL";
        lblHL.Size = new System.Drawing.Size(27, 20);
        lblHL.TabIndex = 3;
        lblHL.Text = "HL";
        // 
        // lblPC
        // 
        lblPC.AutoSize = true;
        lblPC.Location = new System.Drawing.Point(9, 200);
        lblPC.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblPC.Name = "lblPC";
        lblPC.Size = new System.Drawing.Size(26, 20);
        lblPC.TabIndex = 4;
        lblPC.Text = "PC";
        // 
        // lblSP
        // 
        lblSP.AutoSize = true;
        lblSP.Location = new System.Drawing.Point(9, 252);
        lblSP.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblSP.Name = "lblSP";
        lblSP.Size = new System.Drawing.Size(25, 20);
        lblSP.TabIndex = 6;
        lblSP.Text = "SP";
        // 
        // lblFlags
        // 
        lblFlags.AutoSize = true;
        lblFlags.Location = new System.Drawing.Point(88, 52);
        lblFlags.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblFlags.Name = "lblFlags";
        lblFlags.Size = new System.Drawing.Size(43, 20);
        lblFlags.TabIndex = 7;
        lblFlags.Text = "Flags";
        // 
        // lblTStates
        // 
        lblTStates.AutoSize = true;
        lblTStates.Location = new System.Drawing.Point(88, 7);
        lblTStates.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblTStates.Name = "lblTStates";
        lblTStates.Size = new System.Drawing.Size(63, 20);
        lblTStates.TabIndex = 8;
        lblTStates.Text = "T-States";
        // 
        // txtMemoryStart
        // 
        txtMemoryStart.Location = new System.Drawing.Point(300, 21);
        txtMemoryStart.Margin = new System.Windows.Forms.Padding(2);
        txtMemoryStart.Name = "txtMemoryStart";
        txtMemoryStart.Size = new System.Drawing.Size(121, 27);
        txtMemoryStart.TabIndex = 9;
        txtMemoryStart.Text = "Memory Start";
        txtMemoryStart.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        txtMemoryStart.TextChanged += btnRefreshMemory_Click;
        // 
        // btnRefreshMemory
        // 
        btnRefreshMemory.Location = new System.Drawing.Point(425, 21);
        btnRefreshMemory.Margin = new System.Windows.Forms.Padding(2);
        btnRefreshMemory.Name = "btnRefreshMemory";
        btnRefreshMemory.Size = new System.Drawing.Size(90, 27);
        btnRefreshMemory.TabIndex = 14;
        btnRefreshMemory.Text = "Refresh Memory";
        btnRefreshMemory.UseVisualStyleBackColor = true;
        btnRefreshMemory.Click += btnRefreshMemory_Click;
        // 
        // txtMemoryView
        // 
        txtMemoryView.Location = new System.Drawing.Point(88, 80);
        txtMemoryView.Margin = new System.Windows.Forms.Padding(2);
        txtMemoryView.Name = "txtMemoryView";
        txtMemoryView.Size = new System.Drawing.Size(443, 895);
        txtMemoryView.TabIndex = 15;
        txtMemoryView.Text = "Memory View Window";
        // 
        // lstDisassembly
        // 
        lstDisassembly.FormattingEnabled = true;
        lstDisassembly.Location = new System.Drawing.Point(567, 8);
        lstDisassembly.Margin = new System.Windows.Forms.Padding(2);
        lstDisassembly.Name = "lstDisassembly";
        lstDisassembly.Size = new System.Drawing.Size(252, 264);
        lstDisassembly.TabIndex = 16;
        // 
        // lstStack
        // 
        lstStack.FormattingEnabled = true;
        lstStack.Location = new System.Drawing.Point(823, 8);
        lstStack.Margin = new System.Windows.Forms.Padding(2);
        lstStack.Name = "lstStack";
        lstStack.Size = new System.Drawing.Size(130, 264);
        lstStack.TabIndex = 17;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(568, 298);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(81, 20);
        label1.TabIndex = 19;
        label1.Text = "Breakpoint";
        // 
        // txtBreakpoint
        // 
        txtBreakpoint.Location = new System.Drawing.Point(655, 295);
        txtBreakpoint.Name = "txtBreakpoint";
        txtBreakpoint.Size = new System.Drawing.Size(125, 27);
        txtBreakpoint.TabIndex = 20;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(233, 21);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(62, 20);
        label2.TabIndex = 21;
        label2.Text = "Address";
        // 
        // lblIX
        // 
        lblIX.AutoSize = true;
        lblIX.Location = new System.Drawing.Point(9, 298);
        lblIX.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblIX.Name = "lblIX";
        lblIX.Size = new System.Drawing.Size(22, 20);
        lblIX.TabIndex = 22;
        lblIX.Text = "IX";
        // 
        // lblIY
        // 
        lblIY.AutoSize = true;
        lblIY.Location = new System.Drawing.Point(10, 344);
        lblIY.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblIY.Name = "lblIY";
        lblIY.Size = new System.Drawing.Size(21, 20);
        lblIY.TabIndex = 23;
        lblIY.Text = "IY";
        // 
        // lblIff1
        // 
        lblIff1.AutoSize = true;
        lblIff1.Location = new System.Drawing.Point(567, 411);
        lblIff1.Name = "lblIff1";
        lblIff1.Size = new System.Drawing.Size(35, 20);
        lblIff1.TabIndex = 24;
        lblIff1.Text = "IFF1";
        // 
        // lblIff2
        // 
        lblIff2.AutoSize = true;
        lblIff2.Location = new System.Drawing.Point(567, 458);
        lblIff2.Name = "lblIff2";
        lblIff2.Size = new System.Drawing.Size(35, 20);
        lblIff2.TabIndex = 25;
        lblIff2.Text = "IFF2";
        // 
        // lblIE
        // 
        lblIE.AutoSize = true;
        lblIE.Location = new System.Drawing.Point(568, 370);
        lblIE.Name = "lblIE";
        lblIE.Size = new System.Drawing.Size(109, 20);
        lblIE.TabIndex = 26;
        lblIE.Text = "Interrupt Mode";
        // 
        // btnSetBreakpoint
        // 
        btnSetBreakpoint.Location = new System.Drawing.Point(651, 327);
        btnSetBreakpoint.Margin = new System.Windows.Forms.Padding(2);
        btnSetBreakpoint.Name = "btnSetBreakpoint";
        btnSetBreakpoint.Size = new System.Drawing.Size(132, 27);
        btnSetBreakpoint.TabIndex = 27;
        btnSetBreakpoint.Text = "Set Breakpoint";
        btnSetBreakpoint.UseVisualStyleBackColor = true;
        btnSetBreakpoint.Click += btnSetBreakpoint_Click;
        // 
        // uiUpdateTimer
        // 
        uiUpdateTimer.Enabled = true;
        uiUpdateTimer.Interval = 1;
        uiUpdateTimer.Tick += uiUpdateTimer_Tick;
        // 
        // lblFrames
        // 
        lblFrames.AutoSize = true;
        lblFrames.Location = new System.Drawing.Point(568, 651);
        lblFrames.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblFrames.Name = "lblFrames";
        lblFrames.Size = new System.Drawing.Size(124, 20);
        lblFrames.TabIndex = 28;
        lblFrames.Text = "Frames Rendered";
        // 
        // lblFPS
        // 
        lblFPS.AutoSize = true;
        lblFPS.Location = new System.Drawing.Point(660, 728);
        lblFPS.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblFPS.Name = "lblFPS";
        lblFPS.Size = new System.Drawing.Size(32, 20);
        lblFPS.TabIndex = 29;
        lblFPS.Text = "FPS";
        // 
        // lblFrameTime
        // 
        lblFrameTime.AutoSize = true;
        lblFrameTime.Location = new System.Drawing.Point(605, 687);
        lblFrameTime.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
        lblFrameTime.Name = "lblFrameTime";
        lblFrameTime.Size = new System.Drawing.Size(87, 20);
        lblFrameTime.TabIndex = 30;
        lblFrameTime.Text = "Frame Time";
        // 
        // richTextBox1
        // 
        richTextBox1.Enabled = false;
        richTextBox1.Location = new System.Drawing.Point(568, 500);
        richTextBox1.Name = "richTextBox1";
        richTextBox1.ReadOnly = true;
        richTextBox1.Size = new System.Drawing.Size(304, 113);
        richTextBox1.TabIndex = 32;
        richTextBox1.Text = "ZX Spectrum 48K Memory Map:\n0x0000 - 0x3FFF: ROM (16KB)\n0x4000 - 0x57FF: Display File (Screen Pixels)\n0x5800 - 0x5AFF: Colour Attributes\n0x5B00 - 0xFFFF: General Purpose RAM";
        // 
        // DebuggerForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(965, 990);
        Controls.Add(richTextBox1);
        Controls.Add(lblFrameTime);
        Controls.Add(lblFPS);
        Controls.Add(lblFrames);
        Controls.Add(btnSetBreakpoint);
        Controls.Add(lblIE);
        Controls.Add(lblIff2);
        Controls.Add(lblIff1);
        Controls.Add(lblIY);
        Controls.Add(lblIX);
        Controls.Add(label2);
        Controls.Add(txtBreakpoint);
        Controls.Add(label1);
        Controls.Add(lstStack);
        Controls.Add(lstDisassembly);
        Controls.Add(txtMemoryView);
        Controls.Add(btnRefreshMemory);
        Controls.Add(txtMemoryStart);
        Controls.Add(lblTStates);
        Controls.Add(lblFlags);
        Controls.Add(lblSP);
        Controls.Add(lblPC);
        Controls.Add(lblHL);
        Controls.Add(lblDE);
        Controls.Add(lblBC);
        Controls.Add(lblAF);
        Margin = new System.Windows.Forms.Padding(2);
        Name = "DebuggerForm";
        Text = "Debugger";
        ResumeLayout(false);
        PerformLayout();
    }

    private System.Windows.Forms.Label lblAF;
    private System.Windows.Forms.Label lblBC;
    private System.Windows.Forms.Label lblDE;
    private System.Windows.Forms.Label lblHL;
    private System.Windows.Forms.Label lblPC;
    private System.Windows.Forms.Label lblSP;
    private System.Windows.Forms.Label lblFlags;
    private System.Windows.Forms.Label lblTStates;
    private System.Windows.Forms.TextBox txtMemoryStart;
    private System.Windows.Forms.Button btnRefreshMemory;
    private System.Windows.Forms.RichTextBox txtMemoryView;
    private System.Windows.Forms.ListBox lstStack;
    public System.Windows.Forms.ListBox lstDisassembly;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtBreakpoint;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label lblIX;
    private System.Windows.Forms.Label lblIY;
    private System.Windows.Forms.Label lblIff1;
    private System.Windows.Forms.Label lblIff2;
    private System.Windows.Forms.Label lblIE;
    private System.Windows.Forms.Button btnSetBreakpoint;
    private System.Windows.Forms.Timer uiUpdateTimer;
    private System.Windows.Forms.Label lblFrames;
    private System.Windows.Forms.Label lblFPS;
    private System.Windows.Forms.Label lblFrameTime;
    private System.Windows.Forms.RichTextBox richTextBox1;
}
