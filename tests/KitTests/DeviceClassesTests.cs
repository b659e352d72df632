using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceClasses;
using Xunit;

// Every test talks to the one stand-in device, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KitTests
{
    /// <summary>
    /// DeviceClasses through PridaZoSpectrometer.FindDevices and the real WinUsbInterface,
    /// attached to the stand-in spectrometer of stubs/.
    /// </summary>
    public class DeviceClassesTests : IDisposable
    {
        /// <summary>
        /// Each test starts from a freshly restarted device, because xUnit builds a new instance of
        /// this class per test.
        /// </summary>
        private PridaZoSpectrometer device = OpenDevice();

        public void Dispose()
        {
            this.device.Close();
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", null);
            Environment.SetEnvironmentVariable("STANDIN_FIRMWARE", null);
        }

        /// <summary>Opens the first device with its settings at their power-on values.</summary>
        internal static PridaZoSpectrometer OpenDevice()
        {
            PridaZoSpectrometer device = PridaZoSpectrometer.FindDevices()[0];
            device.Open();
            // The restart puts the settings back to their power-on values. It also closes the
            // port, so the device has to be found and opened again as a new object.
            device.SendReceiveMessage(new byte[] { 0x02, 0, 0, 0 }, new byte[16492]);  // restart, which closes the port
            device = PridaZoSpectrometer.FindDevices()[0];
            device.Open();
            return device;
        }

        private static void StartAndWait(PridaZoSpectrometer device)
        {
            device.StartExposure(1);
            int available = 0;
            // Polls until at least one spectrum is available. It fails after 5 s instead of
            // hanging.
            Assert.True(SpinWait.SpinUntil(() => { device.GetStatus(out available); return available > 0; }, 5000));
        }

        private static SpectrumData TakeSpectrum(PridaZoSpectrometer device)
        {
            StartAndWait(device);
            return device.GetSpectrumData();
        }

        private static float Coefficient(PridaZoSpectrometer device, int i)
        {
            // The device hands back the coefficient's float bits as an int. GetBytes and ToSingle
            // reinterpret those bits without converting the number.
            return BitConverter.ToSingle(BitConverter.GetBytes(device.ReadInt(0x201C + i)), 0);
        }

        internal static float LastWavelength(PridaZoSpectrometer device)
        {
            float[] c = Enumerable.Range(0, 4).Select(i => Coefficient(device, i)).ToArray();
            int n = device.ReadInt(0x2007) - 1;
            // Cubic polynomial in the pixel index, c0 + c1·n + c2·n² + c3·n³, in nested form. With
            // a count of 2048, n is 2047, the last pixel.
            return c[0] + (c[1] + (c[2] + c[3] * n) * n) * n;
        }

        [Fact]
        public void FindsOpensDescribesAndClosesTheDevice()
        {
            PridaZoSpectrometer found = PridaZoSpectrometer.FindDevices().Single();
            Assert.StartsWith(@"\\?\usb#vid_354f&pid_0101#00510001#", found.DevicePath);
            Assert.Equal("Stand-in Devices", found.Manufacturer);
            Assert.Equal("Stand-in Spectrometer (s/n: 00510001)", found.ToString());
            // Equality goes by the device, not the object. The newly found instance equals the
            // open one without being the same reference.
            Assert.True(found == this.device && !ReferenceEquals(found, this.device));
            // A set keeps only one of the two, so the hash code agrees with that equality.
            Assert.Single(new HashSet<Device> { found, this.device });
            Assert.False(found.IsOpen);

            Assert.Equal(new Version(4, 3, 2, 0), this.device.SoftwareVersion);
            Assert.Equal(new Version(1, 0, 0, 0), this.device.HardwareVersion);
            Assert.Equal(25f, this.device.ActualTemperature);
            Assert.Equal(2048, this.device.PixelCount);
            Assert.Equal(Coefficient(this.device, 0), this.device.Wavelengths[0]);
            // Compared to 3 decimals only, since the class may round the polynomial differently.
            Assert.Equal(LastWavelength(this.device), this.device.Wavelengths[2047], 3);

            this.device.Close();
            int available;
            Assert.False(this.device.IsOpen);
            // A closed device reports NotConnected rather than throwing.
            Assert.Equal(SpectrStatus.NotConnected, this.device.GetStatus(out available));
        }

        [Fact]
        public void FindDevicesKeepsOnlyTheSpectrometerProducts()
        {
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", "0101,0103,0102,0200");
            Assert.Equal(new[] { "0101", "0102" }, PridaZoSpectrometer.FindDevices().Select(d => d.DevicePath.Substring(21, 4)));
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", "none");
            Assert.Empty(PridaZoSpectrometer.FindDevices());
        }

        [Fact]
        public void ExposureSettingsReachTheDeviceWithinItsLimits()
        {
            this.device.ExposureTime = 0.02f;
            this.device.Averaging = 5;
            this.device.SensorGain = 2;
            // 0.02 s reaches the device as 20000.
            Assert.Equal(20000, this.device.ReadInt(0x1000));
            Assert.Equal(5, this.device.ReadInt(0x1001));
            Assert.Equal(2, this.device.ReadInt(0x100D));
            Assert.Equal(0.0001f, this.device.MinExposureTime);
            Assert.Equal(60f, this.device.MaxExposureTime);
            Assert.Equal(1000, this.device.MaxAveraging);
            Assert.Equal(3, this.device.MaxSensorGain);
            Assert.Contains("Invalid parameter", Assert.Throws<ArgumentException>(() => this.device.Averaging = 1001).Message);
            // A rejected value leaves the previous setting in place.
            Assert.Equal(5, this.device.Averaging);

            // Below the device's minimum the auto exposure time is sent raised to it.
            this.device.AutoExposureTime = 0.0001f;
            Assert.Equal(1000, this.device.ReadInt(0x100A));
            Assert.Equal(0.0001f, this.device.AutoExposureTime);
        }

        [Fact]
        public void AutoExposureTakesTheSettingsTheDeviceChose()
        {
            this.device.AutoExposure = true;
            this.device.AutoExposureTime = 0.1f;
            SpectrumData spectrum = TakeSpectrum(this.device);
            // 0.01 s is the power-on exposure time, so a different value shows the device chose
            // its own.
            Assert.NotEqual(0.01f, this.device.ExposureTime);
            Assert.Equal(spectrum.ExposureTime, this.device.ExposureTime);
            Assert.Equal(spectrum.Averaging, this.device.Averaging);
            // Exposure time times averaging stays within the 0.1 s auto exposure limit.
            Assert.True(this.device.ExposureTime * this.device.Averaging <= 0.1f);
            Assert.InRange(spectrum.LoadLevel, 0.7f, 0.8f);
        }

        [Fact]
        public void ExposuresRunUntilDoneOrCancelled()
        {
            int available;
            this.device.StartExposure(3);
            // The status changes at once, before the first spectrum is ready.
            Assert.Equal(SpectrStatus.TakingSpectrum, this.device.GetStatus(out available));
            Assert.True(SpinWait.SpinUntil(() => this.device.GetStatus(out available) == SpectrStatus.Idle, 5000));
            Assert.Equal(3, available);
            Assert.Equal(3, this.device.GetAllSpectrumData().Length);
            // Reading all spectra empties the device's store, so a second read returns none.
            Assert.Empty(this.device.GetAllSpectrumData());

            // -1 keeps exposing until cancelled. The sleep lets some spectra accumulate first.
            this.device.StartExposure(-1);
            Thread.Sleep(50);
            Assert.Equal(SpectrStatus.TakingSpectrum, this.device.GetStatus(out available));
            this.device.CancelExposure();
            Assert.Equal(SpectrStatus.Idle, this.device.GetStatus(out available));
            int cancelledAt = available;
            Thread.Sleep(30);
            this.device.GetStatus(out available);
            // The count has not grown 30 ms after the cancel, so no spectrum arrived after it.
            Assert.True(available > 0 && available == cancelledAt);
        }

        [Fact]
        public void SpectraAreDecodedInEachDataFormat()
        {
            SpectrumData floats = TakeSpectrum(this.device);
            Assert.Equal(0.01f, floats.ExposureTime);
            Assert.Equal(1, floats.Averaging);
            // In the power-on format the load level is the highest value over 65535.
            Assert.Equal(floats.Values.Max() / 65535f, floats.LoadLevel, 4);
            Assert.Equal(new[] { "Spectrum", "Counts", "" }, new[] { floats.Name, floats.IntensityUnit, floats.Sample });
            Assert.InRange(floats.TimeStamp, DateTime.Now.AddSeconds(-2), DateTime.Now);

            // The write code of a setting is its read code plus 0x100, so this sets the data
            // format read at 0x1014.
            this.device.WriteInt(0x1114, 1);
            float[] integers = TakeSpectrum(this.device).Values;
            // One quantisation step of the integer format: the float spectrum's span divided into
            // 65535 parts.
            float step = (floats.Values.Max() - floats.Values.Min()) / 65535f;
            Assert.All(Enumerable.Range(0, 2048), i => Assert.InRange(integers[i] - floats.Values[i], -step, step));

            this.device.WriteInt(0x1114, 2);
            StartAndWait(this.device);
            float[] pairs = this.device.GetSpectrum();
            // Format 2 gives each pair of pixels the same value, which is close to the mean of the
            // pair.
            Assert.All(Enumerable.Range(0, 1024), i => Assert.Equal(pairs[2 * i], pairs[2 * i + 1]));
            Assert.All(Enumerable.Range(0, 1024), i => Assert.InRange(pairs[2 * i] - (floats.Values[2 * i] + floats.Values[2 * i + 1]) / 2, -step, step));
        }

        [Fact]
        public void CalibrationSpectraAreKeptClearedAndRestored()
        {
            // Writing null removes the slot's spectrum, and reading it then returns null.
            this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.ReflectionStandard, null, 0);
            Assert.Null(this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.ReflectionStandard));

            SpectrumData white = TakeSpectrum(this.device);
            white.Name = "White";
            white.Sample = "Tile";
            this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.RefSpectrum, white, 0);
            SpectrumData read = this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.RefSpectrum);
            Assert.Equal("White", read.Name);
            Assert.Equal(white.Values, read.Values);

            // Factory slots need the right passcode. 1234 is refused with a message naming it.
            Assert.Contains("passcode", Assert.Throws<ArgumentException>(() =>
                this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.FactoryDark, white, 1234)).Message);
            this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum, white, 0);
            this.device.RestoreFactoryCalibration(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum);
            Assert.Equal(this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.FactoryDark).Values,
                this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum).Values);
            // Only slots that have a factory copy can be restored.
            Assert.Throws<ArgumentException>(() => this.device.RestoreFactoryCalibration(PridaZoSpectrometer.CalibrSpectra.RefSpectrum));
        }

        [Fact]
        public void DarkAndReferenceSpectraAreAppliedOrTheirAbsenceReported()
        {
            // Empties every correction slot, so each missing-spectrum error below can show.
            this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum, null, 0);
            this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.RefSpectrum, null, 0);
            this.device.WriteCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.SensitivityCal, null, 0);

            this.device.SubtractDark = true;
            Assert.Equal("Spectrum processing error: Dark spectrum missing", Assert.Throws<Exception>(() => TakeSpectrum(this.device)).Message);
            this.device.TakeDarkSpectrum();
            SpectrumData spectrum = TakeSpectrum(this.device);
            // The dark spectrum was taken under the same conditions as the spectrum, so
            // subtracting it leaves zeros.
            Assert.All(spectrum.Values, v => Assert.Equal(0f, v));
            Assert.Equal(SpectrumData.ProcessingValues.DarkSpectrum_Subtracted, spectrum.AppliedProcessing & SpectrumData.ProcessingValues.DarkSpectrum_Mask);

            this.device.SubtractDark = false;
            this.device.IntensityUnit = SpectrIntensityUnits.Transmittance;
            Assert.Equal("Spectrum processing error: Reference spectrum missing", Assert.Throws<Exception>(() => TakeSpectrum(this.device)).Message);
            this.device.TakeReferenceSpectrum();
            spectrum = TakeSpectrum(this.device);
            // The reference was taken under the same conditions, so every ratio is 1.
            Assert.All(spectrum.Values, v => Assert.Equal(1f, v, 5));
            Assert.Equal("Transmittance", spectrum.IntensityUnit);

            this.device.IntensityUnit = SpectrIntensityUnits.Calibrated;
            Assert.Equal("Spectrum processing error: Sensitivity calibration missing", Assert.Throws<Exception>(() => TakeSpectrum(this.device)).Message);
        }

        [Fact]
        public void UserDataIsStoredUpToTheDeviceMaximum()
        {
            this.device.WriteUserData(new byte[0]);
            // After an empty write there is no user data to read.
            Assert.Throws<InvalidOperationException>(() => this.device.ReadUserData());
            byte[] data = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            this.device.WriteUserData(data);
            Assert.Equal(data, this.device.ReadUserData());
            // 4096 bytes is the maximum. The refused write leaves the stored data unchanged.
            Assert.Throws<ArgumentException>(() => this.device.WriteUserData(new byte[4097]));
            Assert.Equal(data, this.device.ReadUserData());
        }

        [Fact]
        public void TriggerLedAndAuxiliarySettingsReachTheDevice()
        {
            this.device.TriggerMode = PridaZoSpectrometer.TriggerModes.HardwareTrigger;
            this.device.TriggerEdge = PridaZoSpectrometer.TriggerEdges.FallingEdge;
            // Trigger mode and edge share the one setting read at 0x1004.
            Assert.Equal(0x0102, this.device.ReadInt(0x1004));
            Assert.Equal(PridaZoSpectrometer.TriggerModes.HardwareTrigger, this.device.TriggerMode);
            this.device.UseExternalTrigger = true;
            this.device.TriggerDelay = 0.5f;
            this.device.TurnOffLeds = true;
            this.device.AuxVoltageEnable = 3;
            Assert.True(this.device.UseExternalTrigger && this.device.TurnOffLeds);
            Assert.Equal(0.5f, this.device.TriggerDelay);
            Assert.Equal(3, this.device.AuxVoltageEnable);
            Assert.Equal(0f, this.device.MinTriggerDelay);
            Assert.Equal(10f, this.device.MaxTriggerDelay);
            Assert.Throws<ArgumentException>(() => this.device.TriggerDelay = 11f);
        }

        [Fact]
        public void OlderFirmwareGetsItsOwnSlotNumbersAndTriggerEncoding()
        {
            // The firmware setting is taken up only when the device is found and opened anew.
            Environment.SetEnvironmentVariable("STANDIN_FIRMWARE", "4.1.5.0");
            this.device.Close();
            this.device = PridaZoSpectrometer.FindDevices()[0];
            this.device.Open();
            Assert.Equal(new Version(4, 1, 5, 0), this.device.SoftwareVersion);
            Assert.Equal(0, this.device.MaxSensorGain);
            Assert.Equal("Dark", this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.FactoryDark).Name);
            // The PRNU slot does not exist on this firmware.
            Assert.Throws<Exception>(() => this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.PRNUSpectrum));
            this.device.TakeDarkSpectrum();
            Assert.Equal("Dark", this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum).Name);

            this.device.TriggerMode = PridaZoSpectrometer.TriggerModes.HardwareTrigger;
            this.device.TriggerEdge = PridaZoSpectrometer.TriggerEdges.FallingEdge;
            Assert.Equal(0x06, this.device.ReadInt(0x1004));
            Assert.Equal(PridaZoSpectrometer.TriggerModes.HardwareTrigger, this.device.TriggerMode);
            // On this firmware the edge is not kept; it reads back as rising.
            Assert.Equal(PridaZoSpectrometer.TriggerEdges.RisingEdge, this.device.TriggerEdge);

            // Before the device clock can be set, spectra are stamped from its millisecond tick.
            Environment.SetEnvironmentVariable("STANDIN_FIRMWARE", "4.0.5.0");
            // Opening again makes the device report 4.0.5. On it the dark slot, readable above,
            // can no longer be read.
            this.device.Open();
            Assert.InRange(TakeSpectrum(this.device).TimeStamp, DateTime.Now.AddSeconds(-2), DateTime.Now);
            Assert.Throws<Exception>(() => this.device.ReadCalibrSpectrum(PridaZoSpectrometer.CalibrSpectra.DarkSpectrum));
        }

        [Fact]
        public void RawCommandsAndDeviceErrors()
        {
            Assert.Equal("Stand-in Spectrometer", this.device.ReadString(0x2003));
            this.device.WriteInt(0x1101, 7);
            Assert.Equal(7, this.device.ReadInt(0x1001));
            this.device.WriteTwoInts(0x4105, 0, 20000);
            Assert.Equal("Unknown command code (cmd:2099 err:0100).", Assert.Throws<ArgumentException>(() => this.device.ReadInt(0x2099)).Message);
            Assert.Contains("Invalid parameter", Assert.Throws<ArgumentException>(() => this.device.WriteTwoInts(0x4105, -1, 0)).Message);
            // A spectrum cannot be fetched before any exposure has run.
            Assert.Contains("not allowed", Assert.Throws<InvalidOperationException>(() => this.device.GetSpectrumData()).Message);
            Assert.True(this.device.IsOpen);
            // An unknown command leaves the port closed.
            this.device.SendReceiveMessage(new byte[] { 0xFF, 0, 0, 0 }, new byte[16492]);
            Assert.False(this.device.IsOpen);
        }

        [Fact]
        public void CloneCopiesTheValues()
        {
            SpectrumData spectrum = TakeSpectrum(this.device);
            SpectrumData copy = (SpectrumData)spectrum.Clone();
            // Clone copies the values array itself, so changing the copy leaves the original
            // intact.
            copy.Values[0] = -1;
            Assert.NotEqual(-1, spectrum.Values[0]);
            Assert.Equal(spectrum.TimeStamp, copy.TimeStamp);
        }
    }
}
