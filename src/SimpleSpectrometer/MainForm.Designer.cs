namespace SimpleSpectrometer
{
	partial class MainForm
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
			this.components = new System.ComponentModel.Container();
			this.openButton = new System.Windows.Forms.Button();
			this.takeSpectrumButton = new System.Windows.Forms.Button();
			this.saveButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.deviceLabel = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.expTimeBox = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.averagingBox = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.spectrumDiagram = new AuxControls.Diagram();
			this.deviceNameLabel = new System.Windows.Forms.Label();
			this.deviceSerialNoLabel = new System.Windows.Forms.Label();
			this.readoutTimer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.expTimeBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.averagingBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.spectrumDiagram)).BeginInit();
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
			// takeSpectrumButton
			// 
			this.takeSpectrumButton.Enabled = false;
			this.takeSpectrumButton.Location = new System.Drawing.Point(12, 199);
			this.takeSpectrumButton.Name = "takeSpectrumButton";
			this.takeSpectrumButton.Size = new System.Drawing.Size(94, 23);
			this.takeSpectrumButton.TabIndex = 1;
			this.takeSpectrumButton.Text = "Take Spectrum";
			this.takeSpectrumButton.UseVisualStyleBackColor = true;
			this.takeSpectrumButton.Click += new System.EventHandler(this.takeSpectrumButton_Click);
			// 
			// saveButton
			// 
			this.saveButton.Enabled = false;
			this.saveButton.Location = new System.Drawing.Point(12, 260);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(94, 23);
			this.saveButton.TabIndex = 2;
			this.saveButton.Text = "Save to File";
			this.saveButton.UseVisualStyleBackColor = true;
			this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.closeButton.Location = new System.Drawing.Point(12, 335);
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
			this.expTimeBox.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
			this.expTimeBox.Name = "expTimeBox";
			this.expTimeBox.Size = new System.Drawing.Size(81, 23);
			this.expTimeBox.TabIndex = 6;
			this.expTimeBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.expTimeBox.Value = new decimal(new int[] { 1000, 0, 0, 0 });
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
			this.averagingBox.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
			this.averagingBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.averagingBox.Name = "averagingBox";
			this.averagingBox.Size = new System.Drawing.Size(81, 23);
			this.averagingBox.TabIndex = 9;
			this.averagingBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.averagingBox.Value = new decimal(new int[] { 1, 0, 0, 0 });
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
			// statusLabel
			// 
			this.statusLabel.AutoSize = true;
			this.statusLabel.Location = new System.Drawing.Point(10, 225);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(47, 15);
			this.statusLabel.TabIndex = 11;
			this.statusLabel.Text = "[Status]";
			// 
			// spectrumDiagram
			// 
			this.spectrumDiagram.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.spectrumDiagram.AxisLabelX = "Wavelength [nm]";
			this.spectrumDiagram.AxisLabelY = "Intensity";
			this.spectrumDiagram.BorderBottom = 40;
			this.spectrumDiagram.BorderLeft = 40;
			this.spectrumDiagram.BorderRight = 10;
			this.spectrumDiagram.BorderTop = 10;
			this.spectrumDiagram.DiagramColor = System.Drawing.Color.White;
			this.spectrumDiagram.ForeColor = System.Drawing.SystemColors.ControlText;
			this.spectrumDiagram.GridColor = System.Drawing.Color.LightGray;
			this.spectrumDiagram.Location = new System.Drawing.Point(117, 3);
			this.spectrumDiagram.LogX = false;
			this.spectrumDiagram.LogY = false;
			this.spectrumDiagram.MaxX = 1F;
			this.spectrumDiagram.MaxY = 1F;
			this.spectrumDiagram.MinX = -1F;
			this.spectrumDiagram.MinY = -1F;
			this.spectrumDiagram.Name = "spectrumDiagram";
			this.spectrumDiagram.SelectionColor = System.Drawing.Color.FromArgb(((int)(((byte)(212)))), ((int)(((byte)(212)))), ((int)(((byte)(212)))));
			this.spectrumDiagram.ShowGrid = true;
			this.spectrumDiagram.Size = new System.Drawing.Size(496, 365);
			this.spectrumDiagram.TabIndex = 12;
			this.spectrumDiagram.TabStop = false;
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
			// readoutTimer
			// 
			this.readoutTimer.Interval = 50;
			this.readoutTimer.Tick += new System.EventHandler(this.readoutTimer_Tick);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(615, 370);
			this.Controls.Add(this.deviceSerialNoLabel);
			this.Controls.Add(this.deviceNameLabel);
			this.Controls.Add(this.spectrumDiagram);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.averagingBox);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.expTimeBox);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.deviceLabel);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.saveButton);
			this.Controls.Add(this.takeSpectrumButton);
			this.Controls.Add(this.openButton);
			this.MinimumSize = new System.Drawing.Size(520, 370);
			this.Name = "MainForm";
			this.Text = "Simple Spectrometer";
			((System.ComponentModel.ISupportInitialize)(this.expTimeBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.averagingBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.spectrumDiagram)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button openButton;
		private System.Windows.Forms.Button takeSpectrumButton;
		private System.Windows.Forms.Button saveButton;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.Label deviceLabel;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown expTimeBox;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown averagingBox;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label statusLabel;
		private AuxControls.Diagram spectrumDiagram;
		private System.Windows.Forms.Label deviceNameLabel;
		private System.Windows.Forms.Label deviceSerialNoLabel;
		private System.Windows.Forms.Timer readoutTimer;
	}
}
