namespace FastReadout
{
    partial class MainForm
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
            this.openButton = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.deviceLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.expTimeBox = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.averagingBox = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.deviceNameLabel = new System.Windows.Forms.Label();
            this.deviceSerialNoLabel = new System.Windows.Forms.Label();
            this.stopButton = new System.Windows.Forms.Button();
            this.logBox = new System.Windows.Forms.TextBox();
            this.numSpectraBox = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.getAllAtOnceCheckBox = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.dataFormat32BitRadioButton = new System.Windows.Forms.RadioButton();
            this.dataFormat16BitRadioButton = new System.Windows.Forms.RadioButton();
            this.dataFormat16BitBinningRadioButton = new System.Windows.Forms.RadioButton();
            this.dataFormat16BitBinningLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.expTimeBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.averagingBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSpectraBox)).BeginInit();
            this.SuspendLayout();
            // 
            // openButton
            // 
            this.openButton.Location = new System.Drawing.Point(12, 12);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(94, 23);
            this.openButton.TabIndex = 0;
            this.openButton.Text = "Open Device";
            this.openButton.UseVisualStyleBackColor = true;
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // startButton
            // 
            this.startButton.Enabled = false;
            this.startButton.Location = new System.Drawing.Point(12, 412);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(94, 23);
            this.startButton.TabIndex = 1;
            this.startButton.Text = "Start";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.closeButton.Location = new System.Drawing.Point(12, 593);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(94, 23);
            this.closeButton.TabIndex = 3;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // deviceLabel
            // 
            this.deviceLabel.AutoSize = true;
            this.deviceLabel.Location = new System.Drawing.Point(10, 38);
            this.deviceLabel.Name = "deviceLabel";
            this.deviceLabel.Size = new System.Drawing.Size(82, 15);
            this.deviceLabel.TabIndex = 4;
            this.deviceLabel.Text = "Device closed.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 97);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(85, 15);
            this.label2.TabIndex = 5;
            this.label2.Text = "Exposure time:";
            // 
            // expTimeBox
            // 
            this.expTimeBox.DecimalPlaces = 3;
            this.expTimeBox.Enabled = false;
            this.expTimeBox.Location = new System.Drawing.Point(14, 115);
            this.expTimeBox.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.expTimeBox.Name = "expTimeBox";
            this.expTimeBox.Size = new System.Drawing.Size(81, 23);
            this.expTimeBox.TabIndex = 6;
            this.expTimeBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.expTimeBox.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.expTimeBox.ValueChanged += new System.EventHandler(this.expTimeBox_ValueChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(96, 117);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(23, 15);
            this.label3.TabIndex = 7;
            this.label3.Text = "ms";
            // 
            // averagingBox
            // 
            this.averagingBox.Enabled = false;
            this.averagingBox.Location = new System.Drawing.Point(14, 164);
            this.averagingBox.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.averagingBox.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.averagingBox.Name = "averagingBox";
            this.averagingBox.Size = new System.Drawing.Size(81, 23);
            this.averagingBox.TabIndex = 9;
            this.averagingBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.averagingBox.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.averagingBox.ValueChanged += new System.EventHandler(this.averagingBox_ValueChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 146);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(64, 15);
            this.label4.TabIndex = 8;
            this.label4.Text = "Averaging:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(96, 166);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(13, 15);
            this.label5.TabIndex = 10;
            this.label5.Text = "x";
            // 
            // deviceNameLabel
            // 
            this.deviceNameLabel.AutoSize = true;
            this.deviceNameLabel.Location = new System.Drawing.Point(10, 53);
            this.deviceNameLabel.Name = "deviceNameLabel";
            this.deviceNameLabel.Size = new System.Drawing.Size(47, 15);
            this.deviceNameLabel.TabIndex = 13;
            this.deviceNameLabel.Text = "[Name]";
            // 
            // deviceSerialNoLabel
            // 
            this.deviceSerialNoLabel.AutoSize = true;
            this.deviceSerialNoLabel.Location = new System.Drawing.Point(10, 67);
            this.deviceSerialNoLabel.Name = "deviceSerialNoLabel";
            this.deviceSerialNoLabel.Size = new System.Drawing.Size(32, 15);
            this.deviceSerialNoLabel.TabIndex = 14;
            this.deviceSerialNoLabel.Text = "[s/n]";
            // 
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Location = new System.Drawing.Point(12, 439);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(94, 23);
            this.stopButton.TabIndex = 15;
            this.stopButton.Text = "Stop";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Visible = false;
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // logBox
            // 
            this.logBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.logBox.Location = new System.Drawing.Point(148, 12);
            this.logBox.Multiline = true;
            this.logBox.Name = "logBox";
            this.logBox.ReadOnly = true;
            this.logBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logBox.Size = new System.Drawing.Size(455, 604);
            this.logBox.TabIndex = 16;
            // 
            // numSpectraBox
            // 
            this.numSpectraBox.Enabled = false;
            this.numSpectraBox.Location = new System.Drawing.Point(14, 213);
            this.numSpectraBox.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numSpectraBox.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numSpectraBox.Name = "numSpectraBox";
            this.numSpectraBox.Size = new System.Drawing.Size(81, 23);
            this.numSpectraBox.TabIndex = 18;
            this.numSpectraBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.numSpectraBox.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 195);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(84, 15);
            this.label1.TabIndex = 17;
            this.label1.Text = "No. of spectra:";
            // 
            // getAllAtOnceCheckBox
            // 
            this.getAllAtOnceCheckBox.Enabled = false;
            this.getAllAtOnceCheckBox.Location = new System.Drawing.Point(13, 359);
            this.getAllAtOnceCheckBox.Name = "getAllAtOnceCheckBox";
            this.getAllAtOnceCheckBox.Size = new System.Drawing.Size(135, 36);
            this.getAllAtOnceCheckBox.TabIndex = 19;
            this.getAllAtOnceCheckBox.Text = "Get all available spectra at once";
            this.getAllAtOnceCheckBox.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(10, 255);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(73, 15);
            this.label6.TabIndex = 20;
            this.label6.Text = "Data format:";
            // 
            // dataFormat32BitRadioButton
            // 
            this.dataFormat32BitRadioButton.AutoSize = true;
            this.dataFormat32BitRadioButton.Checked = true;
            this.dataFormat32BitRadioButton.Enabled = false;
            this.dataFormat32BitRadioButton.Location = new System.Drawing.Point(14, 272);
            this.dataFormat32BitRadioButton.Name = "dataFormat32BitRadioButton";
            this.dataFormat32BitRadioButton.Size = new System.Drawing.Size(81, 19);
            this.dataFormat32BitRadioButton.TabIndex = 21;
            this.dataFormat32BitRadioButton.TabStop = true;
            this.dataFormat32BitRadioButton.Text = "32 bit float";
            this.dataFormat32BitRadioButton.UseVisualStyleBackColor = true;
            this.dataFormat32BitRadioButton.Click += new System.EventHandler(this.dataFormat_Clicked);
            // 
            // dataFormat16BitRadioButton
            // 
            this.dataFormat16BitRadioButton.AutoSize = true;
            this.dataFormat16BitRadioButton.Enabled = false;
            this.dataFormat16BitRadioButton.Location = new System.Drawing.Point(14, 292);
            this.dataFormat16BitRadioButton.Name = "dataFormat16BitRadioButton";
            this.dataFormat16BitRadioButton.Size = new System.Drawing.Size(94, 19);
            this.dataFormat16BitRadioButton.TabIndex = 22;
            this.dataFormat16BitRadioButton.Text = "16 bit integer";
            this.dataFormat16BitRadioButton.UseVisualStyleBackColor = true;
            this.dataFormat16BitRadioButton.Click += new System.EventHandler(this.dataFormat_Clicked);
            // 
            // dataFormat16BitBinningRadioButton
            // 
            this.dataFormat16BitBinningRadioButton.AutoSize = true;
            this.dataFormat16BitBinningRadioButton.Enabled = false;
            this.dataFormat16BitBinningRadioButton.Location = new System.Drawing.Point(14, 312);
            this.dataFormat16BitBinningRadioButton.Name = "dataFormat16BitBinningRadioButton";
            this.dataFormat16BitBinningRadioButton.Size = new System.Drawing.Size(94, 19);
            this.dataFormat16BitBinningRadioButton.TabIndex = 23;
            this.dataFormat16BitBinningRadioButton.Text = "16 bit integer";
            this.dataFormat16BitBinningRadioButton.UseVisualStyleBackColor = true;
            this.dataFormat16BitBinningRadioButton.Click += new System.EventHandler(this.dataFormat_Clicked);
            // 
            // dataFormat16BitBinningLabel
            // 
            this.dataFormat16BitBinningLabel.AutoSize = true;
            this.dataFormat16BitBinningLabel.Enabled = false;
            this.dataFormat16BitBinningLabel.Location = new System.Drawing.Point(33, 330);
            this.dataFormat16BitBinningLabel.Name = "dataFormat16BitBinningLabel";
            this.dataFormat16BitBinningLabel.Size = new System.Drawing.Size(89, 15);
            this.dataFormat16BitBinningLabel.TabIndex = 24;
            this.dataFormat16BitBinningLabel.Text = "with 2x binning";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(615, 628);
            this.Controls.Add(this.logBox);
            this.Controls.Add(this.dataFormat16BitBinningLabel);
            this.Controls.Add(this.dataFormat16BitBinningRadioButton);
            this.Controls.Add(this.dataFormat16BitRadioButton);
            this.Controls.Add(this.dataFormat32BitRadioButton);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.getAllAtOnceCheckBox);
            this.Controls.Add(this.numSpectraBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.deviceSerialNoLabel);
            this.Controls.Add(this.deviceNameLabel);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.averagingBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.expTimeBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.deviceLabel);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.openButton);
            this.MinimumSize = new System.Drawing.Size(520, 370);
            this.Name = "MainForm";
            this.Text = "Fast Readout";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.expTimeBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.averagingBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSpectraBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button openButton;
        private System.Windows.Forms.Button startButton;
        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.Label deviceLabel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown expTimeBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown averagingBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label deviceNameLabel;
        private System.Windows.Forms.Label deviceSerialNoLabel;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.TextBox logBox;
        private System.Windows.Forms.NumericUpDown numSpectraBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox getAllAtOnceCheckBox;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.RadioButton dataFormat32BitRadioButton;
        private System.Windows.Forms.RadioButton dataFormat16BitRadioButton;
        private System.Windows.Forms.RadioButton dataFormat16BitBinningRadioButton;
        private System.Windows.Forms.Label dataFormat16BitBinningLabel;
    }
}
