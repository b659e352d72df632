/*
 * Drives the FastReadout and SimpleSpectrometer main forms end to end on a separate STA thread,
 * reading their private control fields by reflection and clicking buttons as a user would.
 * RunWindow runs each scenario and rethrows any failure on the test thread. Get and Click reach
 * the private fields. WhenDialogOpens polls from the UI thread, so a second window can be answered
 * while the click that opened it is still blocking. STANDIN_DEVICES is process-wide state that one
 * test changes and Dispose clears.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AuxControls;
using DeviceClasses;
using Xunit;

namespace KitTests
{
    /// <summary>
    /// FastReadout and SimpleSpectrometer, driven through their own controls in a
    /// window of their own thread.
    /// </summary>
    public class FormTests : IDisposable
    {
        public void Dispose()
        {
            // xUnit disposes the class after each test, so this clears the variable even when an
            // assert fails between setting it to "none" and resetting it.
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", null);
        }

        private static void RunWindow(Action action)
        {
            Exception error = null;
            // The exception is caught on the window thread, because an unhandled one there would
            // not reach the test runner.
            Thread thread = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
            thread.IsBackground = true;
            // STA is required for Windows Forms controls and modal dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Fails after 60 s instead of hanging the run. A background thread does not keep the
            // process alive if it never ends.
            Assert.True(thread.Join(60000), "The window still runs, perhaps showing a message box.");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static T Get<T>(Form form, string name)
        {
            // Reads a private instance field. A wrong name makes GetField return null and GetValue
            // throw, and a wrong type makes the cast throw.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Click(Form form, string button)
        {
            Get<Button>(form, button).PerformClick();
        }

        /// <summary>Acts on the first other window that opens, e.g. a file dialog.</summary>
        private static void WhenDialogOpens(Form form, Action<Form> action)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The timer ticks on the UI thread, so it only runs while messages are pumped, for
                // example inside a modal dialog's loop.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (dialog == null)
                    return;
                // Stopped before acting, so the action runs only once.
                timer.Stop();
                action(dialog);
            };
            timer.Start();
        }

        [Fact]
        public void FastReadoutTakesSpectraOneByOneAndAllAtOnce()
        {
            PridaZoSpectrometer device = DeviceClassesTests.OpenDevice();
            // Written before the form opens the device. After the form has set 0x1014 to 1, the
            // reopened device is expected to report 2 at 0x1014.
            device.WriteInt(0x1114, 2);
            device.Close();
            RunWindow(() =>
            {
                FastReadout.MainForm form = new FastReadout.MainForm();
                form.Show();
                Environment.SetEnvironmentVariable("STANDIN_DEVICES", "none");
                Click(form, "openButton");
                Assert.Equal("No device found.", Get<Label>(form, "deviceLabel").Text);
                // With the variable cleared, the second open finds the device.
                Environment.SetEnvironmentVariable("STANDIN_DEVICES", null);
                Click(form, "openButton");
                Assert.Equal("s/n: 00510001", Get<Label>(form, "deviceSerialNoLabel").Text);
                Assert.True(Get<RadioButton>(form, "dataFormat16BitBinningRadioButton").Checked);
                PridaZoSpectrometer opened = Get<PridaZoSpectrometer>(form, "spectr");

                Get<NumericUpDown>(form, "expTimeBox").Value = 2m;
                Get<NumericUpDown>(form, "averagingBox").Value = 3m;
                Get<NumericUpDown>(form, "numSpectraBox").Value = 5m;
                // The boxes push their values to the open device: 2 in the exposure box is read
                // back as 2000, and averaging 3 as 3.
                Assert.Equal(new[] { 2000, 3 }, new[] { opened.ReadInt(0x1000), opened.ReadInt(0x1001) });
                Click(form, "startButton");
                string log = Get<TextBox>(form, "logBox").Text;
                Assert.Equal(5, Regex.Matches(log, "Spectrum read in").Count);
                Assert.Contains("5 spectra taken in", log);
                Assert.Contains("All spectra were taken continuously.", log);

                Get<RadioButton>(form, "dataFormat16BitRadioButton").PerformClick();
                Assert.Equal(1, opened.ReadInt(0x1014));
                Get<CheckBox>(form, "getAllAtOnceCheckBox").Checked = true;
                Click(form, "startButton");
                log = Get<TextBox>(form, "logBox").Text;
                // Each match reads like "2 new spectra read in". The leading counts are summed,
                // e.g. 2 + 3 = 5, the requested number.
                Assert.Equal(5, Regex.Matches(log, @"(\d+) +new spectr(um|a) read in").Cast<Match>().Sum(m => int.Parse(m.Groups[1].Value)));
                Assert.Contains("Spectrum transfer time: avg:", log);

                Click(form, "closeButton");
                Assert.True(form.IsDisposed);
                Assert.False(opened.IsOpen);
            });
            device.Open();
            Assert.Equal(2, device.ReadInt(0x1014));
            device.Close();
        }

        [Fact]
        public void FastReadoutStopsARunAndStaysOpenDuringIt()
        {
            RunWindow(() =>
            {
                FastReadout.MainForm form = new FastReadout.MainForm();
                form.Show();
                Click(form, "openButton");
                Get<NumericUpDown>(form, "numSpectraBox").Value = 10000m;
                Get<CheckBox>(form, "getAllAtOnceCheckBox").Checked = true;
                bool openDuringRun = false;
                // The tick fires only if the start click keeps pumping messages during the
                // 10000-spectrum run.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    form.Close();
                    // Close during a run must leave the form undisposed and visible.
                    openDuringRun = !form.IsDisposed && form.Visible;
                    Click(form, "stopButton");
                };
                timer.Start();
                Click(form, "startButton");
                Assert.True(openDuringRun);
                Assert.Contains("Exposure cancelled by user.", Get<TextBox>(form, "logBox").Text);
                Assert.Equal(SpectrStatus.Idle, Get<Spectrometer>(form, "spectr").GetStatus());
                Assert.True(Get<Button>(form, "startButton").Enabled);
                form.Close();
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void SimpleSpectrometerDrawsAndSavesASpectrum()
        {
            // Any old file is removed first, so the checks after the run read only this run's
            // output. File.Delete does not throw when the file is absent.
            string file = Path.Combine(Path.GetTempPath(), "SimpleSpectrometerTest.spz");
            File.Delete(file);
            RunWindow(() =>
            {
                SimpleSpectrometer.MainForm form = new SimpleSpectrometer.MainForm();
                form.Show();
                Click(form, "openButton");
                Assert.Equal("Idle", Get<Label>(form, "statusLabel").Text);
                Get<NumericUpDown>(form, "expTimeBox").Value = 100m;
                Get<NumericUpDown>(form, "averagingBox").Value = 2m;
                Click(form, "takeSpectrumButton");
                Label status = Get<Label>(form, "statusLabel");
                // DoEvents lets the form process its updates while waiting up to 5 s, first for
                // the busy status and then for Save to become enabled.
                Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return status.Text == "Taking spectrum"; }, 5000));
                Button save = Get<Button>(form, "saveButton");
                Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return save.Enabled; }, 5000));
                Assert.Equal("Idle", status.Text);

                Spectrometer device = Get<Spectrometer>(form, "spectr");
                SpectrumData spectrum = Get<SpectrumData>(form, "spectrum");
                Diagram diagram = Get<Diagram>(form, "spectrumDiagram");
                // An exposure of 100 in the box is stored as 0.1.
                Assert.Equal(new[] { 0.1f, 2f }, new[] { spectrum.ExposureTime, spectrum.Averaging });
                Assert.Single(diagram.Layers);
                // The axes span the first and last of the 2048 wavelengths, with Y running from 0
                // to 4 % above the peak, e.g. a peak of 1000 gives 1040.
                Assert.Equal(new[] { device.Wavelengths[0], device.Wavelengths[2047], 0f, spectrum.Values.Max() * 1.04f },
                    new[] { diagram.MinX, diagram.MaxX, diagram.MinY, diagram.MaxY });

                // Registered before the click because PerformClick on Save blocks until the dialog
                // closes. The editable combo box takes the path and "Save" confirms it.
                WhenDialogOpens(form, dialog =>
                {
                    dialog.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    dialog.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
                });
                save.PerformClick();

                Click(form, "closeButton");
                Assert.True(form.IsDisposed);
                Assert.False(device.IsOpen);
            });
            // Read only after the window thread has finished, so the file has been written and
            // closed.
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(new[] { "SPECTRUM DATA FILE", "SpectrumCount:\t1", "PixelCount:\t2048" }, lines.Take(3));
            Assert.Contains("DeviceName:\tStand-in Spectrometer", lines);
            Assert.Contains("ExposureTime:\t0.1", lines);
            Assert.Equal("Wavelength\tSpectrum", lines[17]);
            // 18 header lines, the last being the column titles at index 17, followed by one line
            // per pixel. The first pixel line starts at wavelength 200.
            Assert.Equal(18 + 2048, lines.Length);
            Assert.StartsWith("200\t", lines[18]);
        }
    }
}
