/*
 * Drives a single spectrometer from the form, using the fields spectr, spectrum and spectrumDate
 * as shared state. The open handler picks the first device found, opens it and copies its limits
 * and settings into the input boxes. The take-spectrum handler starts one exposure and starts
 * readoutTimer, whose tick polls the status, fetches and draws each available spectrum, and stops
 * itself once the device is idle. The save handler writes the last fetched spectrum and its
 * metadata as tab-separated text. Controls are enabled only as each step succeeds, so a spectrum
 * cannot be taken before a device is open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using AuxControls;
using DeviceClasses;

#pragma warning disable CA1416
#pragma warning disable CS8602

namespace SimpleSpectrometer
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Indexed directly by the numeric SpectrStatus value in readoutTimer_Tick, so entries must
		/// stay in status order; the "?" entries keep the later names at their positions.
		/// </summary>
		private string[] statusStr = new string[] { "Idle", "Waiting for trigger", "Taking spectrum",
			"Waiting for temperature", "?", "?", "?", "?", "PoweredOff", "SleepMode", "" };
		private Spectrometer spectr;
		private SpectrumData spectrum;
		private DateTime spectrumDate;
		/// <summary>
		/// Set while openButton_Click loads device values into the boxes, so the ValueChanged
		/// handlers don't send those same values back to the device.
		/// </summary>
		private bool updatingUI = false;

		public MainForm()
		{
			InitializeComponent();
			statusLabel.Text = "";
			deviceNameLabel.Text = "";
			deviceSerialNoLabel.Text = "";
		}
		private void openButton_Click(object sender, EventArgs e)
		{
			Spectrometer[] devices  = DeviceClasses.PridaZoSpectrometer.FindDevices();
			if (devices.Length == 0)
			{
				deviceLabel.Text = "No device found.";
				return;
			}
			// Only the first device returned is used, even when several are connected.
			spectr = devices[0];
			updatingUI = true;
			try
			{
				spectr.Open();
				if (spectr is PridaZoSpectrometer)
					(spectr as PridaZoSpectrometer).AutoExposure = false;
				// The device works in seconds and the boxes in milliseconds, so 0.5 s becomes 500.
				// The limits are set before Value so that the new value falls inside the range.
				expTimeBox.Maximum = (decimal)(spectr.MaxExposureTime * 1000);
				expTimeBox.Minimum = (decimal)(spectr.MinExposureTime * 1000);
				expTimeBox.Value = (decimal)(spectr.ExposureTime * 1000);
				averagingBox.Maximum = spectr.MaxAveraging;
				averagingBox.Value = spectr.Averaging;
				// Called directly to refresh the status label and the Take Spectrum button once;
				// the timer itself is not running yet.
				readoutTimer_Tick(this, EventArgs.Empty); // Updates status
				deviceLabel.Text = "Device found:";
				deviceNameLabel.Text = spectr.DeviceName;
				deviceSerialNoLabel.Text = "s/n: " + spectr.SerialNumber;
				// Reached only if every call above succeeded; after an exception the input
				// controls stay disabled.
				openButton.Enabled = false;
				expTimeBox.Enabled = true;
				averagingBox.Enabled = true;
				takeSpectrumButton.Enabled = true;
			}
			catch (Exception exc)
			{
				deviceLabel.Text = exc.Message;
				MessageBox.Show(exc.Message, "Cannot open spectrometer", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			updatingUI = false;
		}

		private void expTimeBox_ValueChanged(object sender, EventArgs e)
		{
			if (updatingUI) return;
			try
			{
				// Converts milliseconds back to seconds, for example 250 ms becomes 0.25 s.
				spectr.ExposureTime = (float)expTimeBox.Value * 0.001f;
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, "Cannot set exposure time", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void averagingBox_ValueChanged(object sender, EventArgs e)
		{
			if (updatingUI) return;
			try
			{
				spectr.Averaging = (int)averagingBox.Value;
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, "Cannot set averaging", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void takeSpectrumButton_Click(object sender, EventArgs e)
		{
			try
			{
				spectr.StartExposure(1);
				// From here the tick handler polls the device every 50 ms until it reports Idle.
				readoutTimer.Enabled = true;
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, "Cannot start exposure", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void readoutTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				int spectrumAvail;
				SpectrStatus status = spectr.GetStatus(out spectrumAvail);
				// Allowing a new exposure only while Idle stops a second start during a running
				// exposure.
				takeSpectrumButton.Enabled = status == SpectrStatus.Idle;
				statusLabel.Text = statusStr[(int)status];
				// Each available spectrum is fetched and drawn in turn, so only the last one
				// remains in spectrum for saving.
				for (int i = 0; i < spectrumAvail; i++)
				{
					spectrum = spectr.GetSpectrumData();
					spectrumDate = DateTime.Now;
					displaySpectrum();
					saveButton.Enabled = true;
				}
				// The timer stops itself once the device is idle; the catch below stops it too, so
				// a failing device is not polled again.
				if (status == SpectrStatus.Idle) readoutTimer.Enabled = false;
			}
			catch (Exception exc)
			{
				readoutTimer.Enabled = false;
				MessageBox.Show(exc.Message, "Cannot read spectrum from device", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void displaySpectrum()
		{
			int pixelCount = spectrum.PixelCount;
			spectrumDiagram.Layers.Clear();
			// Plots Wavelengths against Values, so both arrays are expected to hold PixelCount
			// elements.
			spectrumDiagram.Layers.Add(new Diagram.SinglePrecDataLayer(spectr.Wavelengths, spectrum.Values,
				System.Drawing.Color.DarkRed, Diagram.CurveStyle.Lines));
			spectrumDiagram.MinX = spectr.Wavelengths[0];
			spectrumDiagram.MaxX = spectr.Wavelengths[pixelCount - 1];
			float min = float.MaxValue, max = float.MinValue;
			for (int i = 0; i < pixelCount; i++)
			{
				if (spectrum.Values[i] < min)
					min = spectrum.Values[i];
				if (spectrum.Values[i] > max)
					max = spectrum.Values[i];
			}

			// Setting MaxY to max times 1.04 adds 4% headroom above the peak, for example 1000
			// becomes 1040.
			spectrumDiagram.MinY = Math.Min(min, 0); // We need to include the zero in the range
			spectrumDiagram.MaxY = max * 1.04f;
			spectrumDiagram.Invalidate(); // Repaint the diagram
		}

		private void saveButton_Click(object sender, EventArgs e)
		{
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				dlg.Title = "Save Spectrum File";
				dlg.Filter = "Spectrum files(*.spz, *.spc)|*.spz;*.spc|All files|*.*";
				dlg.DefaultExt = "spz";
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					Cursor.Current = Cursors.WaitCursor;
					try
					{
						// Open file for writing
						using (FileStream stream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write))
						{
							using (StreamWriter writer = new StreamWriter(stream))
							{
								// The file has a device header, a blank line, the spectrum
								// metadata, another blank line, then a two-column table. Numbers
								// use the invariant culture so the decimal point is always '.',
								// while Date uses the current culture.
								writer.WriteLine("SPECTRUM DATA FILE");
								writer.WriteLine("SpectrumCount:\t1");
								writer.WriteLine("PixelCount:\t" + spectrum.PixelCount.ToString());
								writer.WriteLine("WavelengthUnit:\tnm");
								writer.WriteLine("DeviceName:\t" + spectr.DeviceName);
								writer.WriteLine("DeviceManufacturer:\t" + spectr.Manufacturer);
								writer.WriteLine("DeviceSerialNo:\t" + spectr.SerialNumber);
								writer.WriteLine();
								writer.WriteLine("Name:\t" + "Spectrum");
								writer.WriteLine("Date:\t" + spectrumDate.ToString());
								writer.WriteLine("ExposureTime:\t" + spectrum.ExposureTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
								writer.WriteLine("Averaging:\t" + spectrum.Averaging.ToString());
								writer.WriteLine("LoadLevel:\t" + spectrum.LoadLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));
								writer.WriteLine("Temperature:\t" + spectrum.SensorTemperature.ToString(System.Globalization.CultureInfo.InvariantCulture));
								writer.WriteLine("ExposureSettings:\t" + spectrum.ExposureSettings.ToString());
								writer.WriteLine("AppliedProcessing:\t" + ((int)spectrum.AppliedProcessing).ToString());
								writer.WriteLine();
								writer.WriteLine("Wavelength\tSpectrum");
								for (int i = 0; i < spectrum.PixelCount; i++)
								{
									writer.Write(spectr.Wavelengths[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
									writer.Write('\t');
									writer.Write(spectrum.Values[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
									writer.WriteLine();
								}
							}
						}
					}
					catch (Exception exc)
					{
						MessageBox.Show(exc.Message, "Cannot Save File", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					// Runs after both a successful save and a caught failure, so the wait cursor
					// never stays on.
					Cursor.Current = Cursors.Default;
				}
			}
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			// spectr is null only when no device was ever found; a device is closed before the
			// form closes.
			if (spectr != null) spectr.Close();
			this.Close();
		}
	}
}
