/*
 * Drives one spectrometer through a timed run: the first device found is opened, its exposure and
 * averaging limits are copied into the input boxes, and a requested number of spectra is then
 * collected while the transfer time of each read is measured. startButton_Click runs the whole
 * acquisition loop on the UI thread and calls Application.DoEvents while no data is ready, which
 * is how a Stop click can set stopButtonClicked mid-run. Log lines collect in logBuffer through
 * appendLog, stamped with time since the run's stopwatch started, and updateLog moves them into
 * the text box. The InProgress setter switches the settings controls and resets the stop flag, and
 * updatingUI keeps the value-changed handlers quiet while device values are being loaded. The
 * data-format code read at open is written back to the device when the form closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DeviceClasses;

namespace FastReadout
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The device parameter numbers used to read the data-output format and to write it; they
        /// are passed to ReadInt and WriteInt as they stand.
        /// </summary>
        const int DataOutReadParam = 4116;
        const int DataOutWriteParam = 4372;

        Spectrometer spectr;
        /// <summary>
        /// Holds log lines until updateLog moves them into logBox, so the text box is appended in
        /// batches rather than once per line.
        /// </summary>
        StringBuilder logBuffer = new StringBuilder(100000);
        /// <summary>
        /// True while openButton_Click loads device values into the boxes, so the ValueChanged
        /// handlers return early instead of writing those same values back to the device.
        /// </summary>
        bool updatingUI;
        /// <summary>
        /// Format code read at open (0, 1 or 2, matching the three radio buttons in order),
        /// restored to the device in MainForm_FormClosed; it stays 0 when the device is not read.
        /// </summary>
        int dataFormat = 0;
        /// <summary>
        /// Non-null only during a run; appendLog adds time stamps only while it is set.
        /// </summary>
        Stopwatch stopWatch;
        bool inProgress;
        /// <summary>
        /// Set by stopButton_Click, polled in the acquisition loop after DoEvents, and reset by
        /// every InProgress assignment.
        /// </summary>
        bool stopButtonClicked;

        /// <summary>
        /// Indexed by the integer value of a SpectrStatus when building an error message, so its
        /// order has to follow that enum's numbering.
        /// </summary>
        string[] statusStr = new string[] {
            "Idle", "Waiting for trigger", "Taking spectrum", "Waiting for temperature",
            "?","?","?","?","Powered Off", "Sleep Mode","" };

        public MainForm()
        {
            InitializeComponent();
            // The designer's "[Name]" and "[s/n]" placeholders stay hidden until a device has
            // opened.
            deviceNameLabel.Text = "";
            deviceSerialNoLabel.Text = "";
        }

        private void openButton_Click(object sender, EventArgs e)
        {
            Spectrometer[] devices = PridaZoSpectrometer.FindDevices();
            if (devices.Length == 0)
            {
                deviceLabel.Text = "No device found.";
            }
            else
            {
                spectr = devices[0];
                // Every Value or limit assignment below can raise ValueChanged, so the guard must
                // be on before them.
                updatingUI = true;
                try
                {
                    spectr.Open();
                    // The device values are scaled by 1000 for the millisecond box, e.g. 0.05
                    // becomes 50.000. Maximum and Minimum are set before Value so the new value
                    // falls inside the range.
                    expTimeBox.Maximum = (decimal)(spectr.MaxExposureTime * 1000);
                    expTimeBox.Minimum = (decimal)(spectr.MinExposureTime * 1000);
                    expTimeBox.Value = (decimal)(spectr.ExposureTime * 1000);
                    averagingBox.Maximum = spectr.MaxAveraging;
                    averagingBox.Value = spectr.Averaging;
                    if (spectr is PridaZoSpectrometer)
                    {
                        (spectr as PridaZoSpectrometer).AutoExposure = false;
                        if ((spectr as PridaZoSpectrometer).SoftwareVersion >= new Version(4, 2, 0, 0))
                        {
                            dataFormat = (spectr as PridaZoSpectrometer).ReadInt(DataOutReadParam);
                            // A code outside 0–2 leaves the radio selection as it was.
                            switch (dataFormat)
                            {
                                case 0: dataFormat32BitRadioButton.Checked = true; break;
                                case 1: dataFormat16BitRadioButton.Checked = true; break;
                                case 2: dataFormat16BitBinningRadioButton.Checked = true; break;
                            }
                        }
                    }
                    deviceLabel.Text = "Device found:";
                    deviceNameLabel.Text = spectr.DeviceName;
                    deviceSerialNoLabel.Text = "s/n: " + spectr.SerialNumber;
                    openButton.Enabled = false;
                    // Going through the setter enables Start and the settings controls for this
                    // device.
                    InProgress = false;
                }
                catch (Exception exc)
                {
                    deviceLabel.Text = exc.Message;
                    MessageBox.Show(exc.Message, "Cannot open spectrometer",
                           MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Reached after success or failure alike, because the catch does not rethrow.
                updatingUI = false;
            }
        }

        private void expTimeBox_ValueChanged(object sender, EventArgs e)
        {
            if (updatingUI) return;
            try
            {
                // Milliseconds back to device units: 250 in the box becomes 0.25.
                spectr.ExposureTime = (float)expTimeBox.Value * 0.001f;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Cannot set exposure time",
                                           MessageBoxButtons.OK, MessageBoxIcon.Error);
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
                MessageBox.Show(exc.Message, "Cannot set averaging",
                                           MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared Click handler of all three format buttons; it writes the code of whichever one is
        /// checked. The buttons are enabled only for a PridaZoSpectrometer at version 4.2 or later,
        /// per the InProgress setter.
        /// </summary>
        private void dataFormat_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (dataFormat32BitRadioButton.Checked)
                    (spectr as PridaZoSpectrometer).WriteInt(DataOutWriteParam, 0);
                else if (dataFormat16BitRadioButton.Checked)
                    (spectr as PridaZoSpectrometer).WriteInt(DataOutWriteParam, 1);
                else if (dataFormat16BitBinningRadioButton.Checked)
                    (spectr as PridaZoSpectrometer).WriteInt(DataOutWriteParam, 2);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Cannot set data format",
                                           MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        private void startButton_Click(object sender, EventArgs e)
        {
            ClearLog();
            InProgress = true;
            int numSpect = (int)numSpectraBox.Value;
            int numLeft = numSpect;
            double maxPeriod = 0;
            double minPeriod = double.MaxValue;
            double sumPeriod = 0;
            bool badTiming = false;
            stopWatch = Stopwatch.StartNew();
            appendLog("Starting.");

            try
            {
                // All spectra are requested with one call; the loop below drains them as the
                // device reports them.
                spectr.StartExposure(numLeft);
                appendLog("Taking " + numLeft + " spectra.");
                while (numLeft > 0)
                {
                    // The check box is disabled during the run, so the read mode stays the same on
                    // every pass.
                    if (getAllAtOnceCheckBox.Checked)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        SpectrumData[] data = (spectr as PridaZoSpectrometer).GetAllSpectrumData();
                        // Measures one call, which may return several spectra.
                        double t = elapsedTime_ms(sw.ElapsedTicks);
                        if (data.Length == 0)  // not ready yet
                        {
                            updateLog();
                            Application.DoEvents();
                            if (stopButtonClicked)
                            {
                                spectr.CancelExposure();
                                appendLog("Exposure cancelled by user.");
                                return;
                            }
                            continue;
                        }
                        else // got spectra
                        {
                            bool dropped = false;
                            for (int i = 0; i < data.Length; i++)
                            {
                                // Bit 15 of ExposureSettings marks a dropped spectrum; one such
                                // flag sets badTiming for the final summary line.
                                if ((data[i].ExposureSettings & (1 << 15)) != 0)
                                {
                                    dropped = true;
                                    badTiming = true;
                                }
                            }
                            // A call returning 4 spectra in 2 ms logs 0.5 ms each; min and max
                            // track these per-call averages, while sumPeriod adds 0.5 × 4 = 2 ms
                            // back.
                            t /= data.Length; // time per spectrum
                            if (data.Length == 1)
                                appendLog("1  new spectrum read in " + t.ToString("0.00") + " ms" + (dropped ? " (spectrum dropped)." : "."));
                            else
                                appendLog(data.Length.ToString() + " new spectra read in " + t.ToString("0.00")
                                    + " ms/spectrum" + (dropped ? " (spectrum dropped)." : "."));
                            if (t > maxPeriod)
                                maxPeriod = t;
                            if (t < minPeriod)
                                minPeriod = t;
                            sumPeriod += t * data.Length;
                            numLeft -= data.Length;
                        }
                    }
                    else
                    {
                        SpectrStatus status;
                        int availCount;

                        status = spectr.GetStatus(out availCount);
                        // A non-acquiring status is an error only if the queued spectra cannot
                        // cover what is still missing: with numLeft 5 and availCount 5, an idle
                        // device is accepted.
                        if (status != SpectrStatus.TakingSpectrum &&
                            status != SpectrStatus.WaitingForTrigger && numLeft - availCount > 0)
                            throw new Exception("Spectrometer should be taking spectra, but status is: " +
                              statusStr[(int)status]);
                        // The Stop button is hidden once more than one spectrum is queued; the
                        // next InProgress assignment shows it again.
                        if (availCount > 1)
                            stopButton.Visible = false;
                        if (availCount == 0)  // not ready yet
                        {
                            updateLog();
                            Application.DoEvents();
                            if (stopButtonClicked)
                            {
                                spectr.CancelExposure();
                                appendLog("Exposure cancelled by user.");
                                return;
                            }
                            continue;
                        }
                        else // got spectra
                        {
                            appendLog(availCount.ToString() + ((availCount == 1) ?
                                " new spectrum available." : " new spectra available."));
                            for (int i = 0; i < availCount; i++)
                            {
                                Stopwatch sw = Stopwatch.StartNew();
                                SpectrumData data = spectr.GetSpectrumData();
                                double t = elapsedTime_ms(sw.ElapsedTicks);
                                bool dropped = (data.ExposureSettings & (1 << 15)) != 0;
                                if (dropped)
                                    badTiming = true;
                                // The trailing number is the device object's stopWatchTicks
                                // converted to milliseconds.
                                appendLog("Spectrum read in " + t.ToString("0.00") + " ms" +
                                    (dropped ? " (spectrum dropped)." : ".") + "   " +
                                    elapsedTime_ms((spectr as PridaZoSpectrometer).stopWatchTicks).ToString("0.00"));
                                if (t > maxPeriod)
                                    maxPeriod = t;
                                if (t < minPeriod)
                                    minPeriod = t;
                                // Per-spectrum times add up here, so the average printed later is
                                // sumPeriod / numSpect.
                                sumPeriod += t;
                                numLeft--;
                            }
                        }
                    }
                }

                // done
                double totalTime = elapsedTime_ms(stopWatch.ElapsedTicks);
                appendLog("All spectra received from device.");
                // Clearing the stopwatch first makes the summary lines below print without time
                // stamps.
                stopWatch = null;
                appendLog("");
                appendLog(numSpect + " spectra taken in " + totalTime.ToString("0.00") + " ms (" + (totalTime / numSpect).ToString("0.00") + " ms per spectrum).");
                appendLog("Spectrum transfer time: avg:" + (sumPeriod / numSpect).ToString("0.00") + "  min:" +
                    minPeriod.ToString("0.00") + "  max:" + maxPeriod.ToString("0.00") + " ms.");
                appendLog(badTiming ? "Spectra were not taken continously, because the device buffer went full." : "All spectra were taken continuously.");
            }
            catch (Exception exc)
            {
                appendLog("ERROR: " + exc.Message);
                MessageBox.Show(exc.Message, "Error During Measurement",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success, error and cancellation (a return inside try still reaches
                // finally), so the log is flushed and the controls are re-enabled in every case.
                updateLog();
                InProgress = false;
            }
        }

        double elapsedTime_ms(long ticks)
        {
            // Converts stopwatch ticks to milliseconds; ticks equal to half of Stopwatch.Frequency
            // give 500 ms.
            return (double)ticks / Stopwatch.Frequency*1000;
        }

        private bool InProgress
        {
            get
            {
                return inProgress;
            }
            // Each assignment also re-enables Stop and clears stopButtonClicked, so a click left
            // over from an earlier run cannot cancel the next one.
            set
            {
                inProgress = value;
                startButton.Enabled = !inProgress;
                stopButton.Visible = inProgress;
                stopButton.Enabled = true;
                stopButtonClicked = false;
                expTimeBox.Enabled = !inProgress;
                averagingBox.Enabled = !inProgress;
                numSpectraBox.Enabled = !inProgress;
                if (spectr is PridaZoSpectrometer && (spectr as PridaZoSpectrometer).SoftwareVersion >= new Version(4, 2, 0, 0))
                {
                    dataFormat32BitRadioButton.Enabled = !inProgress;
                    dataFormat16BitRadioButton.Enabled = !inProgress;
                    dataFormat16BitBinningRadioButton.Enabled = !inProgress;
                    dataFormat16BitBinningLabel.Enabled = !inProgress;
                    getAllAtOnceCheckBox.Enabled = !inProgress;
                }
            }
        }

        private void appendLog(string text)
        {
            // Stamps use the format "00000.00", e.g. 1234.5 ms is written as "01234.50 ms: ".
            if (stopWatch == null) // time is not known
                logBuffer.AppendLine(text);
            else
                logBuffer.AppendLine((elapsedTime_ms(stopWatch.ElapsedTicks)).ToString("00000.00") + " ms: " + text);
        }

        private void updateLog()
        {
            // Called before DoEvents while polling, so log lines show up while the run is still
            // waiting.
            logBox.AppendText(logBuffer.ToString());
            logBuffer.Clear();
        }

        private void ClearLog()
        {
            logBox.Clear();
            logBuffer.Clear();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Refuses to close during a run; because the loop pumps messages, a Close request
            // could otherwise be handled in the middle of the loop.
            if (inProgress)
                e.Cancel = true;
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (spectr != null)
            {
                try
                {
                    // Restores the format read at open; a failure here is ignored so that Close
                    // still runs.
                    if (spectr is PridaZoSpectrometer)
                        (spectr as PridaZoSpectrometer).WriteInt(DataOutWriteParam, dataFormat);
                }
                catch (Exception) { }
                spectr.Close();
            }
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
			// Only sets a flag; the loop calls CancelExposure at its next not-ready poll. Update
			// repaints the disabled button at once because the UI thread stays busy in that loop.
			stopButtonClicked = true;
            stopButton.Enabled = false;
            stopButton.Update();
        }
    }
}
