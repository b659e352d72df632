using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;


namespace DeviceClasses
{
    public class PridaZoSpectrometer : Spectrometer, IPridaZoProtocol, IAutoExposure, ICalibrationSpectra
    {
        protected CommunicationInterface port;
        protected int pixelCount;
        protected float[] wavelengths;
        protected System.Version softwareVersion;
        protected float exposureTime;
        protected float minExposureTime;
        protected float maxExposureTime;
        private const int SpectrumHeaderNameMaxLength = 24;


        public static PridaZoSpectrometer[] FindDevices()
        {
            List<PridaZoSpectrometer> devCollection = new List<PridaZoSpectrometer>();

            string[] DevicePathList = WinUsbInterface.FindInterfaces();
            try
            {
                foreach (string devicePath in DevicePathList)
                {
                    // Only device paths with this USB prefix are considered, and the narrower 0103
                    // prefix is excluded. The match is case-sensitive.
                    if (devicePath.StartsWith(@"\\?\usb#vid_354f&pid_01"))
                    {
                        if (!devicePath.StartsWith(@"\\?\usb#vid_354f&pid_0103"))
                        {
                            PridaZoSpectrometer dev = new PridaZoSpectrometer(devicePath);
                            // Devices whose interface could not be used are left out instead of
                            // failing the search.
                            if (dev.IsAvailable) devCollection.Add(dev);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("FindDevices error: " + ex.Message);
            }

            return devCollection.ToArray();
        }

        // supported commands
        protected enum Cmd
        {
            Reset = 0x0000,  // code specific reset
            StandBy = 0x0001,  // send device into StandBy
            StartExposure = 0x0004,
            CancelExposure = 0x0005,
            GetExposureTime = 0x1000,  // Get exposure time in µs
            SetExposureTime = 0x1100,  // Set exposure time in µs
            GetMinExposureTime = 0x1200,  // Get minimum usable exposure time
            GetMaxExposureTime = 0x1300,  // Get maximum usable exposure time
            GetAveraging = 0x1001,  // Get number of spectra to average
            SetAveraging = 0x1101,  // Set number of spectra to average
            GetMaxAveraging = 0x1301,  // Get maximum possible number of spectra to average
            GetSensorGain = 0x100D,  // Get the gain of the sensor. New >= 4.2.7
            SetSensorGain = 0x110D,  // Set the gain of the sensor. New >= 4.2.7
            GetMaxSensorGain = 0x130D,  // Get the range of the sensor gain. New >= 4.2.7
            GetDeviceID = 0x2000,  // Fixed, unique 32-bit device identifier
            GetSerialNumber = 0x2001,  // Serial number in 32-bit hexadecimal
            GetManufacturer = 0x2002,  // Manufacturer name in text
            GetModelName = 0x2003,  // Model name in text
            GetHardwareVersion = 0x2004,  // Hardware version in text
            GetSoftwareVersion = 0x2005,  // Software version in text
            GetPixelCount = 0x2007,  // Number of pixels in spectrometer sensor
            GetStatus = 0x3000,  // Get state machine status
            GetTemperature = 0x3001,  // Get detector temperature
            GetSysTick = 0x3003,  // Get current system time in ms
            GetSpectrum = 0x4000,  // Get latest spectrum in selected binary format
            GetWavelengths = 0x4001,  // Get array of wavelengths for each pixel in spectrum
            GetWavelengthCoefficients = 0x4005,  // Get wavelength calibration coefficients
            GetUserData = 0x4003,  // Get from user data area in EEPROM
            SetUserData = 0x4103,  // Erase and program EEPROM user area
            GetTriggerInConfiguration = 0x1004,  // Get the trigger input configuration
            SetTriggerInConfiguration = 0x1104,  // Set the trigger input configuration
            GetTriggerInDelay = 0x1005,  // Get the trigger input delay in µs
            SetTriggerInDelay = 0x1105,  // Set the trigger input delay in µs
            MinTriggerInDelay = 0x1205,  // Get minimum configurable trigger input delay in µs
            MaxTriggerInDelay = 0x1305,  // Get maximum configurable trigger input delay in µs
            GetTriggerInEnable = 0x1006,  // Select a trigger input to use for trigger
            SetTriggerInEnable = 0x1106,  // Select a trigger input to use for trigger
            GetTurnOffLeds = 0x1008,  // Get the status of turning off the leds during exposure
            SetTurnOffLeds = 0x1108,  // Turn off the leds during exposure
        };

        // supported commands
        protected enum Cmd2
        {
            TakeDarkSpectrum = 0x0006,  // no longer supported
            TakeReferenceSpectrum = 0x0007,  // no longer supported
            RestoreFactoryDarkSpectrum = 0x0008,
            RestoreFactorySensitivityCal = 0x0009,
            GetAllAvailableSpectra = 0x000A,  // status, then each available spectrum in a transfer of its own
            GetAutoExposureTime = 0x100A,  // get auto exposure target level in µs
            SetAutoExposureTime = 0x110A,  // set auto exposure target level in µs
            GetMinAutoExposureTime = 0x120A,  // get minimum possible value for auto exposure in µs
            GetAutoExposureEnable = 0x1009,  // get whether auto exposure is enabled
            SetAutoExposureEnable = 0x1109,  // set whether auto exposure is enabled
            GetSubtractDark = 0x100E,  // Returns if internally dark spectra is subtracted from all spectra
            SetSubtractDark = 0x110E,  // Enables or disables internal subtraction of dark spectra
            GetIntensityUnit = 0x100F,  // Returns the physical unit of the measured intensity (counts, etc.)
            SetIntensityUnit = 0x110F,  // Sets the physical unit of the measured intensity (counts, etc.)
            GetWavelengthCoeff0 = 0x201C,  // get 0-order factor of wavelength calculation polynomial
            GetUserDataMaxSize = 0x2014,  // get maximum possible user data size
            GetSupplyVoltage = 0x3008,  // get the measured supply voltage
            EnterBootloader = 0x00FF,  // code specific reset
            GetDateTime = 0x4005,  // get system time in Unix Time
            SetDateTime = 0x4105,  // set system time in Unix Time
            GetOffsetSpectrum = 0x4006,  // get saved offset spectrum by index
            SetOffsetSpectrum = 0x4106,  // set lower offset spectrum by index with passcode
            GetAuxVoltageEnable = 0x1002,  // get whether auxiliary voltage is enabled
            SetAuxVoltageEnable = 0x1102,  // set whether auxiliary voltage is enabled
        };


        private enum DeviceType
        {
            Unknown = -1,
            Default = 0,
        }

        private static Guid DeviceInterfaceGuid = new Guid("{34EC51E0-5052-462B-A5A7-5DC0AF784A71}");

        /// <summary>
        /// This is the epoch for the day counts in the device date field.
        /// </summary>
        private DateTime date0 = new DateTime(1970, 1, 1);  // start date of Unix Time
        private Version minFirmwareDateTime = new Version(4, 0, 7, 1);  // minimum device firmware version with GetDateTime and SetDateTime
        private Version minFirmwareCalibrSpectra = new Version(4, 1, 3, 0);  // minimum device firmware version with calibration spectra
        private Version minFirmwareNewTriggering = new Version(4, 1, 7, 0);  // minimum device firmware version with new triggering commands
        protected Version minFirmwareSensorGain = new Version(4, 2, 7, 0);  // minimum device firmware version with additional sensor gain
        private Version minFirmwareEvalSpectrum0 = new Version(4, 3, 1, 2);  // minimum device firmware version with evaluation reference spectrum 0
        private int[] devPID = { 0x0200 };  // possible product IDs
        private string deviceName = "";
        private string manufacturer = "";
        private string serialNumber = "";
        protected bool autoExposure = false;
        protected float autoExposureTime = 0.2f;
        private float minAutoExposureTime = 0;
        protected int averaging = 1;
        protected int maxAveraging = 1;
        protected int sensorGain = 0;
        protected int maxSensorGain = 0;
        private DateTime nextTimeUpdate = DateTime.MinValue;  // time when the device's time shall be updated
        protected bool subtractDark = false;
        protected SpectrIntensityUnits intensityUnit = SpectrIntensityUnits.Counts;
        protected int triggerInConf = 0;
        /// <summary>
        /// Stopwatch ticks that the last reply took to arrive, measured around the read in
        /// SendReceiveMessage.
        /// </summary>
        public long stopWatchTicks;
        /// <summary>
        /// This one buffer receives every reply. Its contents are valid only until the next command
        /// is sent.
        /// </summary>
        protected byte[] replyBuffer = new byte[16384 + 108];  // buffer must be large enough to receive a complete reply report, usually depending on the spectrum size
        private string[] ProcErrMessages = { "", "Pixel count mismatch", "Dark spectrum missing", "Reference spectrum missing", "Sensitivity calibration missing" };

        public PridaZoSpectrometer(string devicePath)
        {
            // The constructor only queries USB descriptor strings. No command is sent until Open.
            port = new WinUsbInterface(devicePath);
            this.IsAvailable = (port as WinUsbInterface).IsAvailable;
            this.manufacturer = (port as WinUsbInterface).Manufacturer;
            this.deviceName = (port as WinUsbInterface).Product;
            this.serialNumber = (port as WinUsbInterface).SerialNumber;
        }

        // properties

        public bool IsAvailable { get; }

        /// <summary>
        /// Open the device
        /// </summary>
        public override void Open()
        {
            // Reopening closes first, which also sends StandBy to the device.
            if (this.IsOpen) this.Close();
            port.Open();
            try
            {
                // Reset is sent first so that the device leaves sleep mode before any other query
                // is made.
                this.Write((int)Cmd.Reset);  // exit sleep mode
                // The firmware version is read before everything else because several later reads
                // and commands depend on it.
                this.softwareVersion = this.ReadVersion((int)Cmd.GetSoftwareVersion);
                this.pixelCount = this.ReadInt((int)Cmd.GetPixelCount);
                // Four coefficients are read from consecutive command codes that start at
                // GetWavelengthCoeff0.
                int numCoeff = 4;
                float[] coeff = new float[numCoeff];
                for (int i = 0; i < numCoeff; i++)
                    coeff[i] = this.ReadFloat((int)Cmd2.GetWavelengthCoeff0 + i);
                this.wavelengths = new float[this.PixelCount];
                for (int i = 0; i < this.pixelCount; i++)
                    this.wavelengths[i] = coeff[0] + (coeff[1] + (coeff[2] + coeff[3] * i) * i) * i;
                // The device reports exposure times in µs, and this class stores them in seconds.
                this.minExposureTime = this.ReadInt((int)Cmd.GetMinExposureTime) * 1e-6f;
                this.maxExposureTime = (float)Math.Floor(this.ReadInt((int)Cmd.GetMaxExposureTime) * 1e-6f);  // Round down to the next second, because the device's values may be a bit unrealistic
                this.exposureTime = this.ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
                this.maxAveraging = this.ReadInt((int)Cmd.GetMaxAveraging);
                this.averaging = this.ReadInt((int)Cmd.GetAveraging);
                // Gain commands exist only from the sensor-gain firmware version on. Older devices
                // keep gain and maximum gain at 0.
                if (this.softwareVersion >= this.minFirmwareSensorGain)
                {
                    this.maxSensorGain = this.ReadInt((int)Cmd.GetMaxSensorGain);
                    this.sensorGain = this.ReadInt((int)Cmd.GetSensorGain);
                }
                this.autoExposure = this.ReadInt((int)Cmd2.GetAutoExposureEnable) != 0;
                this.autoExposureTime = this.ReadInt((int)Cmd2.GetAutoExposureTime) * 1e-6f;
                this.minAutoExposureTime = this.ReadInt((int)Cmd2.GetMinAutoExposureTime) * 1e-6f;
                this.subtractDark = this.ReadInt((int)Cmd2.GetSubtractDark) != 0;
                this.intensityUnit = (SpectrIntensityUnits)this.ReadInt((int)Cmd2.GetIntensityUnit);
                this.triggerInConf = this.ReadInt((int)Cmd.GetTriggerInConfiguration);

                // if the software time of the device is not set set the correct time now
                this.UpdateTimeInDevice();

                // check voltage supply
                float v = this.ReadFloat((int)Cmd2.GetSupplyVoltage);
                // Any exception here, including a supply voltage outside 4.3 to 5.6 V, closes the
                // port again and is rethrown, so a failed Open leaves the device closed.
                if (v < 4.3) throw new Exception("Supply voltage is too low (" + v.ToString("0.00") + " V).");
                if (v > 5.6) throw new Exception("Supply voltage is too high (" + v.ToString("0.00") + " V).");
            }
            catch
            {
                port.Close();
                throw;
            }
        }

        public override void Close()
        {
            if (port.IsOpen)
            {
                // A failed StandBy is only logged, so the port is still closed even if the device
                // does not answer.
                try
                {
                    this.Write((int)Cmd.StandBy);  // enter sleep mode
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message + " while closing device.");
                }
                port.Close();
            }
        }

        /// <summary>
        /// True if device is already open
        /// </summary>
        public override bool IsOpen { get { return port.IsOpen; } }

        /// <summary>
        /// The device path of the instrument
        /// </summary>
        public override string DevicePath { get { return port.DevicePath; } }

        /// <summary>
        /// The human readable name of the instrument
        /// </summary>
        public override string DeviceName { get { return this.deviceName; } }

        public override string Manufacturer { get { return this.manufacturer; } }

        public override string SerialNumber { get { return this.serialNumber; } }

        /// <summary>
        /// Current detector temperature in deg.C
        /// </summary>
        public override float ActualTemperature { get { return this.ReadFloat((int)Cmd.GetTemperature); } }

        /// <summary>
        /// Number of pixels of the detector
        /// </summary>
        public override int PixelCount { get { return this.pixelCount; } }

        /// <summary>
        /// Convenient access to wavelength calibration
        /// </summary>
        public override float[] Wavelengths { get { return this.wavelengths; } }

        /// <summary>
        /// Device software version
        /// </summary>
        public virtual System.Version SoftwareVersion { get { return this.softwareVersion; } }

        /// <summary>
        /// Device hardware version
        /// </summary>
        public virtual System.Version HardwareVersion { get { return this.ReadVersion((int)Cmd.GetHardwareVersion); } }

        /// <summary>
        /// True if auto exposure mode is enabled
        /// </summary>
        public virtual bool AutoExposure
        {
            get
            {
                return this.autoExposure;
            }
            set
            {
                this.WriteInt((int)Cmd2.SetAutoExposureEnable, value ? 1 : 0);
                this.autoExposure = value;
            }
        }

        /// <summary>
        /// Exposure time of spectra in auto exposure mode
        /// </summary>
        public virtual float AutoExposureTime
        {
            get
            {
                return this.autoExposureTime;
            }
            set
            {
                float t = value;
                // Values below the device minimum are raised to it before sending. The property
                // still keeps the value the caller asked for.
                if (t < this.minAutoExposureTime) t = this.minAutoExposureTime;  // auto-expore time is currently not checked in firmware, a too small auto exposure time would cause maximum exposure
                // Seconds are converted to whole µs. Convert.ToUInt32 rounds and throws
                // OverflowException for negative values or values that do not fit 32 bits.
                this.WriteInt((int)Cmd2.SetAutoExposureTime, (int)System.Convert.ToUInt32(t * 1e6f));
                this.autoExposureTime = value;
            }
        }

        /// <summary>
        /// Exposure time of next spectra
        /// </summary>
        public override float ExposureTime
        {
            get
            {
                return this.exposureTime;
            }
            set
            {
                // This has the same µs conversion and overflow behaviour as AutoExposureTime. No
                // range check against Min or MaxExposureTime is made here.
                this.WriteInt((int)Cmd.SetExposureTime, (int)System.Convert.ToUInt32(value * 1e6f));
                this.exposureTime = value;
            }
        }

        /// <summary>
        /// Minimum possible exposure time
        /// </summary>
        public override float MinExposureTime { get { return this.minExposureTime; } }

        /// <summary>
        /// Maximum possible exposure time
        /// </summary>
        public override float MaxExposureTime { get { return this.maxExposureTime; } }

        /// <summary>
        /// Number of spectra to average into one result spectrum
        /// </summary>
        public override int Averaging
        {
            get
            {
                return this.averaging;
            }
            set
            {
                // The command is skipped when the value is unchanged, so the cache must stay in
                // sync with the device.
                if (value != this.averaging)
                {
                    this.WriteInt((int)Cmd.SetAveraging, value);
                    this.averaging = value;
                }
            }
        }

        /// <summary>
        /// Maximum possible number of spectra to be averaged into one result spectrum 0...MaxAveraging-1
        /// </summary>
        public override int MaxAveraging { get { return this.maxAveraging; } }

        /// <summary>
        /// Sensor gain
        /// </summary>
        public virtual int SensorGain
        {
            get
            {
                return this.sensorGain;
            }
            set
            {
                this.WriteInt((int)Cmd.SetSensorGain, value);
                this.sensorGain = value;
            }
        }

        /// <summary>
        /// Maximum possible value for SensorGain. Minimum value is always 0.
        /// </summary>
        public virtual int MaxSensorGain { get { return this.maxSensorGain; } }

        /// <summary>
        /// Take NumSpectra exposures determined by exposure time and averaging
        /// NumSpectra = -1: take continuous exposures again and again.
        /// </summary>
        /// <param name="NumSpectra"></param>
        public override void StartExposure(int NumSpectra)
        {
            this.UpdateTimeInDevice();
            // A NumSpectra of -1 requests continuous exposures. The device clock is updated first
            // so that the stamps of the new spectra are current.
            this.WriteInt((int)Cmd.StartExposure, NumSpectra);
        }

        /// <summary>
        /// Take a dark spectrum at current exposure settings. It is added to the saved averaged dark, offset or PRNU spectrum, depending on the current setting.
        /// Command is no longer supported. Use Setting property SubtractDark instead.
        /// </summary>
        public virtual void TakeDarkSpectrum()
        {
            this.UpdateTimeInDevice();
            this.Write((int)Cmd2.TakeDarkSpectrum);
        }

        /// <summary>
        /// Take a reference spectrum at current exposure settings into averaged reference spectrum
        /// Command is no longer supported. Use Setting property IntensityUnit instead.
        /// </summary>
        public virtual void TakeReferenceSpectrum()
        {
            this.UpdateTimeInDevice();
            this.Write((int)Cmd2.TakeReferenceSpectrum);
        }

        // write the PC time difference (in Unix Time) into the device
        private void UpdateTimeInDevice()
        {
            // Firmware older than the date-time version has no SetDateTime, so nothing is sent to
            // it.
            if (this.softwareVersion >= this.minFirmwareDateTime)
            {
                DateTime t = DateTime.Now;  // get the time now
                // nextTimeUpdate starts at MinValue, so the first call always writes the time.
                // After that, writes happen at most once a minute.
                if (t > this.nextTimeUpdate)  // at first call of this function and then every minute
                {
                    // Time is sent in 0.1 ms units since local midnight. For example, 12:00:00
                    // gives 432,000,000, and a full day stays below 864,000,000, which fits in an
                    // int.
                    int time = (int)(t.TimeOfDay.TotalMilliseconds * 10);  // in units of 0.1 ms
                    int date = (int)((t.Date - this.date0).TotalDays);  // in days since 1-Jan-1970
                    this.WriteTwoInts((int)Cmd2.SetDateTime, time, date);
                    this.nextTimeUpdate = t + TimeSpan.FromMinutes(1);
                }
            }
        }

        /// <summary>
        /// Cancel an ongoing exposure
        /// </summary>
        public override void CancelExposure()
        {
            this.Write((int)Cmd.CancelExposure);
            // After a cancel in auto exposure mode, the cached values are refreshed because the
            // device may have changed them.
            if (autoExposure)  // read new exposure time in case of auto exposure mode
            {
                averaging = this.ReadInt((int)Cmd.GetAveraging);
                exposureTime = this.ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }
        }

        /// <summary>
        /// Get the current device state, whether ready or taking a spectrum
        /// </summary>
        /// <param name="AvailableSpectra">Number of available results that can be fetched by GetSpectrumData()</param>
        /// <returns></returns>
        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            // A closed port is reported as NotConnected instead of throwing, so the status can be
            // polled before Open.
            if (!this.IsOpen)
            {
                AvailableSpectra = 0;
                return SpectrStatus.NotConnected;
            }

            int status = this.ReadInt((int)Cmd.GetStatus);
            // The status reply packs the state in bits 0 to 7 and the number of fetchable spectra
            // in bits 8 to 23.
            AvailableSpectra = (status >> 8) & 0xFFFF;  // number of available spectra
            status = status & 0xFF;  // status byte
            if (status < 0) throw new Exception("Device status " + status + " indicates an error.");
            return (SpectrStatus)status;
        }

        /// <summary>
        /// Fetch the latest spectrum including all properties
        /// </summary>
        /// <returns></returns>
        public override SpectrumData GetSpectrumData()
        {
            int length = ReadBulk((int)Cmd.GetSpectrum);
            SpectrumData spd = ConvertSpectrumFromDevice(replyBuffer, length);
            // In auto exposure mode the device chooses averaging and exposure itself, so the
            // cached values are refreshed after each spectrum.
            if (autoExposure)  // read new exposure time in case of auto exposure mode
            {
                averaging = this.ReadInt((int)Cmd.GetAveraging);
                exposureTime = this.ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }
            return spd;
        }

        /// <summary>
        /// Fetch all spectra available in the device with one request. Each spectrum then arrives
        /// as a separate transfer without a new command.
        /// </summary>
        /// <returns>The spectra, oldest first; empty if none is available yet.</returns>
        public virtual SpectrumData[] GetAllSpectrumData()
        {
            int status = this.ReadInt((int)Cmd2.GetAllAvailableSpectra);
            // The reply packs the state and the number of spectra as GetStatus does.
            int numSpectra = (status >> 8) & 0xFFFF;
            status = status & 0xFF;
            if (status < 0) throw new Exception("Device status " + status + " indicates an error.");
            SpectrumData[] spectra = new SpectrumData[numSpectra];
            for (int i = 0; i < numSpectra; i++)
            {
                int length = this.port.Read(this.replyBuffer, this.replyBuffer.Length);
                spectra[i] = this.ConvertSpectrumFromDevice(this.replyBuffer, length);
            }
            // The cached settings are refreshed only when spectra arrived, as in GetSpectrumData.
            if (this.autoExposure && numSpectra > 0)  // read new exposure time in case of auto exposure mode
            {
                this.averaging = this.ReadInt((int)Cmd.GetAveraging);
                this.exposureTime = this.ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }
            return spectra;
        }

        protected SpectrumData ConvertSpectrumFromDevice(byte[] buffer, int length)
        {
            // 68 bytes is the 4-byte command field plus the 64-byte header. Anything shorter
            // cannot hold a header, so it is rejected before marshalling.
            if (length < 68)
                throw new Exception("Only " + length + " bytes in received spectrum.");

            SpectrumHeader header;
            // The buffer is pinned only while the header is copied out and is released right
            // after, so the GC can move it again.
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            // The reply starts with the 4-byte command and status field, so the 64-byte packed
            // header begins at offset 4. The name field therefore starts at buffer offset 36 and
            // the pixel data at offset 68.
            header = (SpectrumHeader)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + 4, typeof(SpectrumHeader));  // skip 4-Byte command
            handle.Free();
            // The header must match the pixel count read at Open. Otherwise the copies below would
            // overrun or underfill the values array.
            if (header.PixelCount != pixelCount)
                throw new Exception("Unexpected PixelCount in received spectrum.");
            if (header.VersionNumber != 0)
                throw new NotSupportedException("Spectrum data version " + header.VersionNumber + " not supported.");

            SpectrumData spd = new SpectrumData();
            float[] values = new float[pixelCount];
            spd.Values = values;
            spd.ExposureTime = header.ExposureTime * 1e-6f;
            spd.Averaging = (int)header.Averaging;
            spd.LoadLevel = header.LoadLevel;
            spd.SensorTemperature = header.SensorTemperature;
            spd.ExposureSettings = header.ExposureSettings;
            if ((header.ExposureSettings & 0x8000) != 0) Debug.WriteLine("Spectrum dropped in device.");
            spd.AppliedProcessing = (SpectrumData.ProcessingValues)header.AppliedProcessing;
            spd.DarkAvg = header.DarkAvg;
            spd.ReadoutNoise = header.ReadoutNoise;

            // The name field holds up to three zero-terminated ASCII strings: name, intensity unit
            // and sample. Each part is taken only if its terminator is found inside the field,
            // before offset 60. A missing terminator leaves that part and all later parts unset.
            int posEndName = Array.IndexOf(buffer, (byte)0, 36);
            if ((posEndName >= 0) && (posEndName < 36 + SpectrumHeaderNameMaxLength))
            {
                spd.Name = Encoding.ASCII.GetString(buffer, 36, posEndName - 36);  // convert chars without last one (0).
                posEndName++;
                int posEndUnit = Array.IndexOf(buffer, (byte)0, posEndName);
                if ((posEndUnit >= 0) && (posEndUnit < 36 + SpectrumHeaderNameMaxLength))
                {
                    spd.IntensityUnit = Encoding.ASCII.GetString(buffer, posEndName, posEndUnit - posEndName);
                    posEndUnit++;
                    int posEndSample = Array.IndexOf(buffer, (byte)0, posEndUnit);
                    if ((posEndSample >= 0) && (posEndSample < 36 + SpectrumHeaderNameMaxLength))
                    {
                        spd.Sample = Encoding.ASCII.GetString(buffer, posEndUnit, posEndSample - posEndUnit);
                    }
                }
            }

            switch (header.DataFormat)
            {
                case 0:  // 4-byte floating point
                    // Format 0 is 68 bytes of command and header plus 4 bytes per pixel. For
                    // example, 2048 pixels give 4 * (17 + 2048) = 8260 bytes.
                    if (length != 4 * (17 + pixelCount))
                        throw new Exception("Unexpected number of bytes " + length + " in received spectrum.");
                    Buffer.BlockCopy(buffer, 68, values, 0, pixelCount * 4);
                    break;

                case 1:  // 2-byte integer with floating point offset+coef at beginning 
                    // Format 1 is 68 bytes of command and header, an 8-byte float offset and
                    // coefficient, then 2 bytes per pixel. For example, 2048 pixels give 76 + 4096
                    // = 4172 bytes.
                    if (length != 76 + pixelCount * 2)
                        throw new Exception("Unexpected number of bytes " + length + " in received spectrum.");
                    float offset = BitConverter.ToSingle(buffer, 68);
                    float coef = BitConverter.ToSingle(buffer, 72);
                    int j = 76;
                    for (int i = 0; i < pixelCount; i++)
                        values[i] = offset + coef * (buffer[j++] + (buffer[j++] << 8));
                    break;

                case 2:  // 2-byte integer per pixel pair with floating point offset+coef at beginning 
                    // Format 2 sends one 16-bit value for each pixel pair, so the data is
                    // pixelCount / 2 * 2 = pixelCount bytes after the 76-byte prefix. This assumes
                    // pixelCount is even, because values[i + 1] is written for every pair.
                    if (length != 76 + pixelCount)
                        throw new Exception("Unexpected number of bytes " + length + " in received spectrum.");
                    offset = BitConverter.ToSingle(buffer, 68);
                    coef = BitConverter.ToSingle(buffer, 72);
                    j = 76;
                    for (int i = 0; i < pixelCount; i += 2)  // fill value for 2nd sensor pixel of 2-pixel-binning sensors
                    {
                        float v = offset + coef * (buffer[j++] + (buffer[j++] << 8));
                        values[i] = v;
                        values[i + 1] = v;
                    }
                    break;

                default:
                    throw new NotSupportedException("Data format " + header.DataFormat + " not supported.");
            }

            // Newer firmware stamps its own date and time, which UpdateTimeInDevice keeps in step
            // with the PC, so the stamp is read directly from the header.
            if (this.softwareVersion >= this.minFirmwareDateTime)
                spd.TimeStamp = date0 + TimeSpan.FromDays(header.Date) + TimeSpan.FromMilliseconds(header.Time * 0.1);   // if device time was updated by PC
            else
                spd.TimeStamp = DateTime.Now + TimeSpan.FromMilliseconds(header.Time - this.ReadInt((int)Cmd.GetSysTick));  // based on the device system time (accuracy better than 100 ms)

            return spd;
        }

        protected byte[] ConvertSpectrumToDevice(SpectrumData spd)
        {
            // This is the 64-byte header without the 4-byte command field, because WriteBulk adds
            // that field in front. The data is always format 0, so each pixel takes 4 bytes.
            byte[] bytes = new byte[64 + spd.PixelCount * 4];

            SpectrumHeader header;
            header.ExposureTime = Convert.ToUInt32(spd.ExposureTime * 1e6f);
            header.Averaging = (uint)spd.Averaging;
            header.LoadLevel = spd.LoadLevel;
            header.SensorTemperature = spd.SensorTemperature;
            header.PixelCount = (ushort)spd.PixelCount;
            header.DataFormat = 0;
            header.VersionNumber = 0;
            header.ExposureSettings = (ushort)spd.ExposureSettings;
            header.AppliedProcessing = (ushort)spd.AppliedProcessing;
            header.DarkAvg = spd.DarkAvg;
            header.ReadoutNoise = spd.ReadoutNoise;

            // Name, unit and sample share one 24-byte field, zero-separated in the same way
            // ConvertSpectrumFromDevice reads them. The combined text is cut to 23 characters so a
            // final zero always fits. Cutting can drop the sample or unit, or split them.
            string s = spd.Name + '\0' + spd.IntensityUnit + '\0' + spd.Sample;  // combine into one string with separator character
            if (s.Length > SpectrumHeaderNameMaxLength - 1)
                s = s.Substring(0, SpectrumHeaderNameMaxLength - 1);
            header.Name = s + '\0';
            // Time and date use the same units as the device header: 0.1 ms since midnight and
            // whole days since 1970-01-01.
            header.Time = (uint)(spd.TimeStamp.TimeOfDay.TotalMilliseconds * 10);
            header.Date = (uint)(spd.TimeStamp.Date - this.date0).TotalDays;

            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // Passing true for fDeleteOld matches the marshalled string field. The array was
            // freshly allocated, so only zeros are in it.
            Marshal.StructureToPtr(header, handle.AddrOfPinnedObject(), true);
            handle.Free();

            // Values must hold at least PixelCount floats. BlockCopy copies a byte count, so the
            // count is PixelCount * 4.
            Buffer.BlockCopy(spd.Values, 0, bytes, 64, spd.PixelCount * 4);  // data format is fixed to 4-byte floating point

            return bytes;
        }

        /// <summary>
        /// Fetch latest spectrum
        /// </summary>
        /// <returns></returns>
        public override float[] GetSpectrum()
        {
            return GetSpectrumData().Values;
        }

        // read one of the factory calibration spectra, return null if is empty, optional for index DarkSpectrum = 5, RefSpectrum = 7
        public virtual SpectrumData ReadCalibrSpectrum(CalibrSpectra index)
        {
            if (this.softwareVersion < this.minFirmwareCalibrSpectra)
                throw new Exception("Currently not supported by the device. Please update the firmware.");

            if ((index == CalibrSpectra.EvalSpectrum0) && (this.softwareVersion < this.minFirmwareEvalSpectrum0))
                throw new Exception("Currently not supported by the device. Please update the firmware.");

            // Firmware older than the sensor-gain version has no separate high-gain offset or PRNU
            // slot. Its slots are numbered two lower, so DarkSpectrum 5 maps to device slot 3.
            // Indices 1 and 2 have no equivalent there and are rejected.
            if (this.softwareVersion < this.minFirmwareSensorGain)
            {
                if (index > CalibrSpectra.PRNUSpectrum)
                    index = (CalibrSpectra)((int)index - 2);
                else if (index != CalibrSpectra.OffsetSpectrum_LowGain)
                    throw new Exception("Currently not supported by the device. Please update the firmware.");
            }

            // The slot index is added to the base command code, so each calibration spectrum has
            // its own command number.
            int length = this.ReadBulk((int)Cmd2.GetOffsetSpectrum + (int)index);
            // 4 bytes is only the command and status field with no header, which is how an empty
            // slot is reported.
            if (length == 4)  // an empty spectrum has a length of 4 bytes, filled ones are larger
            {
                return null;  // not an error, is just empty
            }
            return ConvertSpectrumFromDevice(replyBuffer, length);
        }

        // write one of the calibration spectra, save current spectrum to the factory memory
        // index: may be OffsetSpectrum_LowGain = 0, OffsetSpectrum_HighGain = 1, PRNUSpectrum = 2, DarkSpectrum = 5, SensitivityCal = 6, RefSpectrum = 7, ReflectionStandard = 8, EvalSpectrum0 = 9.
        // passcode: required for the protected factory spectra
        public virtual void WriteCalibrSpectrum(CalibrSpectra index, SpectrumData spd, int passcode)
        {
            // The protection decision uses the index as passed, before any old-firmware remapping.
            // Indices 0 to 4 need the passcode and are sent with it as an extra parameter.
            bool protect = index <= CalibrSpectra.FactorySensCal;

            if (this.softwareVersion < this.minFirmwareCalibrSpectra)
                throw new Exception("Currently not supported by the device. Please update the firmware.");

            if ((index == CalibrSpectra.EvalSpectrum0) && (this.softwareVersion < this.minFirmwareEvalSpectrum0))
                throw new Exception("Currently not supported by the device. Please update the firmware.");

            if (this.softwareVersion < this.minFirmwareSensorGain)
            {
                if (index > CalibrSpectra.PRNUSpectrum)
                    index = (CalibrSpectra)((int)index - 2);
                else if (index != CalibrSpectra.OffsetSpectrum_LowGain)
                    throw new Exception("Currently not supported by the device. Please update the firmware.");
            }

            // An empty payload clears the slot on the device.
            byte[] msg = (spd == null) ? new byte[0] : this.ConvertSpectrumToDevice(spd);  // if null is passed, clear the spectrum
            if (protect)
                this.WriteBulk((int)Cmd2.SetOffsetSpectrum + (int)index, passcode, msg);
            else
                this.WriteBulk((int)Cmd2.SetOffsetSpectrum + (int)index, msg);     
        }

        // restore factory calibration
        // index may be DarkSpectrum = 5 or SensitivityCal = 6
        public virtual void RestoreFactoryCalibration(CalibrSpectra index)
        {
            if (index == CalibrSpectra.DarkSpectrum)
                this.Write((int)Cmd2.RestoreFactoryDarkSpectrum);
            else if (index == CalibrSpectra.SensitivityCal)
                this.Write((int)Cmd2.RestoreFactorySensitivityCal);
            else
                throw new ArgumentException();  // can not restore the other spectra
        }

        // read the user data (like nonlinearity correction) from the firmware
        public virtual byte[] ReadUserData()
        {
            // 4 is subtracted for the command and status field, so a 4-byte reply gives zero data
            // bytes.
            int length = this.ReadBulk((int)Cmd.GetUserData) - 4;  // receive byte length without the command and status
            if (length == 0)
            {
                // empty user flash reports a length of zero.
                throw new InvalidOperationException("No user data stored in device.");
            }
            byte[] data = new byte[length];
            Array.Copy(this.replyBuffer, 4, data, 0, length);
            return data;
        }

        // write any data to the device user memory (like nonlinearity correction)
        public virtual void WriteUserData(byte[] data)
        {
            // The size limit is read from the device on every call rather than cached at Open.
            int flashsize = this.ReadInt((int)Cmd2.GetUserDataMaxSize);
            if (data.Length > flashsize) throw new ArgumentException("User data exceeds the maximum size of " + flashsize + " bytes.");
            this.WriteBulk((int)Cmd.SetUserData, data);
        }

        /// <summary>
        /// True if dark spectrum shall be subtracted internally from all spectra
        /// </summary>
        public virtual bool SubtractDark
        {
            get
            {
                return this.subtractDark;
            }
            set
            {
                this.WriteInt((int)Cmd2.SetSubtractDark, value ? 1 : 0);
                this.subtractDark = value;
            }
        }

        /// <summary>
        /// Intensity calculation (Counts, Reflectance, Transmittance, Absorbance, Calibrated)
        /// </summary>
        public virtual SpectrIntensityUnits IntensityUnit
        {
            get
            {
                return this.intensityUnit;
            }
            set
            {
                this.WriteInt((int)Cmd2.SetIntensityUnit, (int)value);
                this.intensityUnit = value;
            }
        }

        // if true no LEDs are active while taking a spectrum
        public virtual bool TurnOffLeds
        {
            get
            {
                return this.ReadInt((int)Cmd.GetTurnOffLeds) != 0;
            }
            set
            {
                this.WriteInt((int)Cmd.SetTurnOffLeds, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Auxiliary voltage supply enable bits
        /// bit 0: 1 -> enable power for main board extensions
        /// bit 1: 1 -> enable power for optional USB peripheral controller (Slave), deactivates DevUsbVbusDetectV02
        /// bit 6: 1 -> enable beep sound on main board when taking a sample in spectroscopy mode
        /// bit 7: 1 -> detect VBUS to power down onboard peripheral chips
        /// </summary>
        public virtual int AuxVoltageEnable
        {
            get
            {
                return this.ReadInt((int)Cmd2.GetAuxVoltageEnable);
            }
            set
            {
                this.WriteInt((int)Cmd2.SetAuxVoltageEnable, value);
            }
        }

        // convert trigger configuration between old and new firmware commands
        public virtual TriggerModes TriggerMode
        {
            get
            {
                // Older firmware encodes the hardware trigger as bits 1 and 2 both set. Any other
                // value is reported as FreeRunningTriggerEnd.
                if (this.softwareVersion < this.minFirmwareNewTriggering)
                    return ((this.triggerInConf & 0x06) == 0x06) ? TriggerModes.HardwareTrigger : TriggerModes.FreeRunningTriggerEnd;
                else
                    return (TriggerModes)(this.triggerInConf & 0xFF);
            }
            set
            {
                // Only the low byte holds the mode. The edge in bits 8 to 15 and the higher bits
                // are kept as they are.
                int v = this.triggerInConf & ~0xFF;
                if (this.softwareVersion < this.minFirmwareNewTriggering)
                    v = v | ((value == TriggerModes.HardwareTrigger) ? (0x04 | 0x02) : 0);
                else
                    v = v | (int)value; 
                this.WriteInt((int)Cmd.SetTriggerInConfiguration, v);
                this.triggerInConf = v;
            }
        }

        // convert trigger configuration between old and new firmware commands 
        public virtual TriggerEdges TriggerEdge
        {
            get
            {
                if (this.softwareVersion < this.minFirmwareNewTriggering)
                    return TriggerEdges.RisingEdge;
                else
                    return (TriggerEdges)((this.triggerInConf >> 8) & 0xFF);
            }
            set
            {
                // On older firmware the edge cannot be configured, so the setter does nothing and
                // the getter always reports RisingEdge.
                if (this.softwareVersion < this.minFirmwareNewTriggering) return;  // fixed to rising edge for old software version
                // The edge lives in bits 8 to 15 of the trigger configuration. The mode byte is
                // kept.
                int v = this.triggerInConf & ~0xFF00;
                v = v | ((int)value << 8);
                this.WriteInt((int)Cmd.SetTriggerInConfiguration, v);
                this.triggerInConf = v;
            }
        }

        public bool UseExternalTrigger
        {
            get
            {
                return this.ReadInt((int)Cmd.GetTriggerInEnable) != 0;
            }
            set
            {
                this.WriteInt((int)Cmd.SetTriggerInEnable, value ? 1 : 0);
            }
        }

        public float TriggerDelay
        {
            get
            {
                // The reply is treated as unsigned so that delays above 2^31 µs do not turn
                // negative.
                return (uint)this.ReadInt((int)Cmd.GetTriggerInDelay) * 1e-6f;  // convert from µs to seconds
            }
            set
            {
                // Negative or too large delays make Convert.ToUInt32 throw before anything is
                // sent.
                this.WriteInt((int)Cmd.SetTriggerInDelay, (int)Convert.ToUInt32(value * 1e6f));  // convert from seconds to µs
            }
        }

        public float MaxTriggerDelay
        {
            get
            {
                // The reported maximum is capped before it is converted to seconds.
                return Math.Min((uint)this.ReadInt((int)Cmd.MaxTriggerInDelay), 0xFFFFFC00u) * 1e-6f;  // convert from µs to seconds
            }
        }

        public float MinTriggerDelay
        {
            get
            {
                return (uint)this.ReadInt((int)Cmd.MinTriggerInDelay) * 1e-6f;  // convert from µs to seconds
            }
        }


        // ############################### communication helper functions ################################################
        protected void Write(int cmd)
        {
            // A command is a 4-byte little-endian word. Plain reads and writes without parameters
            // use only its low 16 bits.
            this.SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, this.replyBuffer);
        }

        public void WriteInt(int cmd, int value)
        {
            byte[] bytes = new byte[8];
            this.CopyIntToByteArray(cmd, bytes, 0);
            this.CopyIntToByteArray(value, bytes, 4);
            this.SendReceiveMessage(bytes, this.replyBuffer);
        }

        public void WriteTwoInts(int cmd, int value1, int value2)
        {
            byte[] bytes = new byte[12];
            this.CopyIntToByteArray(cmd, bytes, 0);
            this.CopyIntToByteArray(value1, bytes, 4);
            this.CopyIntToByteArray(value2, bytes, 8);
            this.SendReceiveMessage(bytes, this.replyBuffer);
        }

        private void WriteFloat(int cmd, float value)
        {
            byte[] bytes = new byte[8];
            this.CopyIntToByteArray(cmd, bytes, 0);
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, 4, 4);
            this.SendReceiveMessage(bytes, this.replyBuffer);
        }

        public string ReadString(int cmd)
        {
            this.SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, this.replyBuffer);
            // The string starts after the 4-byte status field. If no terminator is found, the rest
            // of the whole reply buffer is decoded.
            int FirstZeroPos = Array.IndexOf(this.replyBuffer, (byte)0, 4);  // String begins at pos 4 following status field
            if (FirstZeroPos < 0)
                FirstZeroPos = this.replyBuffer.Length;  // no terminating zero, convert everything
            return Encoding.ASCII.GetString(this.replyBuffer, 4, FirstZeroPos - 4);  // leave zero bytes away
        }

        public int ReadInt(int cmd)
        {
            this.SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, this.replyBuffer);
            // The value follows the 4-byte status field. It is read from the shared reply buffer,
            // which the next command overwrites.
            return BitConverter.ToInt32(this.replyBuffer, 4);
        }

        protected float ReadFloat(int cmd)
        {
            this.SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, this.replyBuffer);
            return BitConverter.ToSingle(this.replyBuffer, 4);
        }

        protected Version ReadVersion(int cmd)
        {
            this.SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, this.replyBuffer);
            // Version bytes arrive little-endian, so byte 7 is the major number and byte 4 the
            // revision.
            return new System.Version(this.replyBuffer[7], this.replyBuffer[6], this.replyBuffer[5], this.replyBuffer[4]);  // major, minor, build, revision
        }

        protected int ReadBulk(int cmd)
        {
            return this.SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, this.replyBuffer);
        }

        protected int ReadBulk(int cmd, int page)
        {
            byte[] bytes = new byte[8];
            this.CopyIntToByteArray(cmd, bytes, 0);
            this.CopyIntToByteArray(page, bytes, 4);
            return this.SendReceiveMessage(bytes, this.replyBuffer);
        }

        protected void WriteBulk(int cmd, byte[] data)
        {
            byte[] bytes = new byte[data.Length + 4];
            this.CopyIntToByteArray(cmd, bytes, 0);
            Array.Copy(data, 0, bytes, 4, data.Length);
            this.SendReceiveMessage(bytes, this.replyBuffer);
        }

        protected void WriteBulk(int cmd, int param, byte[] data)
        {
            byte[] bytes = new byte[data.Length + 8];
            this.CopyIntToByteArray(cmd, bytes, 0);
            this.CopyIntToByteArray(param, bytes, 4);
            Array.Copy(data, 0, bytes, 8, data.Length);
            this.SendReceiveMessage(bytes, this.replyBuffer);
        }

        /// <summary>
        /// The value is written little-endian, with the least significant byte at byteOffset. The
        /// array must have four bytes free from there.
        /// </summary>
        protected void CopyIntToByteArray(int integer, byte[] array, int byteOffset)
        {
            array[byteOffset++] = (byte)integer;
            array[byteOffset++] = (byte)(integer >> 8);
            array[byteOffset++] = (byte)(integer >> 16);
            array[byteOffset] = (byte)(integer >> 24);
        }

        public virtual int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer)
        {
            if (this.port == null || !this.port.IsOpen) throw new Exception("Interface is closed.");
            // Each command waits for exactly one reply, so calls on one instance must not overlap.
            // They all share replyBuffer.
            this.port.Write(sendMessage, sendMessage.Length);  // blocking function, returns when receive
            // The reply buffer must hold a full reply. Spectra and user data are the largest,
            // which is why it is 16384 + 108 bytes.
            Stopwatch stopWatch = Stopwatch.StartNew();
            int numRxBytes = this.port.Read(replyBuffer, replyBuffer.Length);  // blocking function, returns when receive
            this.stopWatchTicks = stopWatch.ElapsedTicks;

            if (numRxBytes == 0) throw new CommunicationException("No reply from device.");
            if (numRxBytes < 4) throw new CommunicationException("Not enough bytes received from device.");

            // check command feedback status code
            int status = BitConverter.ToInt32(replyBuffer, 0);
            // The low byte of the status word is the echoed part. Any nonzero higher bits are a
            // device error and are turned into a typed exception.
            if (status >> 8 != 0)
            {
                string StatDescription = " (cmd:" + BitConverter.ToInt32(sendMessage, 0).ToString("X4") + " err:" + status.ToString("X4") + ").";
                switch (status >> 8)
                {
                    case 0x01:
                        throw new ArgumentException("Unknown command code" + StatDescription);
                    case 0x02:
                        throw new ArgumentException("Invalid parameter sent to device" + StatDescription);
                    case 0x04:
                        throw new InvalidOperationException("This operation is currently not allowed" + StatDescription);
                    case 0x05:
                        throw new NotSupportedException("The device does not support this operation" + StatDescription);
                    case 0x06:
                        throw new ArgumentException("Invalid passcode for this operation" + StatDescription);
                    case 0x07:
                        throw new CommunicationException("A communication error occurred" + StatDescription);
                    case 0x08:
                        throw new Exception("Internal error received from device" + StatDescription);
                    case 0x0A:
                        // Status 0x0A01 means a checksum error, and any other 0x0A code is
                        // reported as empty memory.
                        throw new Exception("Cannot read from device memory (" + ((status == 0x0A01) ? "checksum error" : "is empty") + ").");
                    case 0x0B:
                        // The low byte selects a message from ProcErrMessages. Codes beyond the
                        // table fall back to the raw status description.
                        throw new Exception("Spectrum processing error: " + (((status & 0xFF) < this.ProcErrMessages.Length)  ? this.ProcErrMessages[status & 0xFF] : StatDescription));
                    default:
                        throw new Exception("Error code 0x" + status.ToString("X4") + " received from device" + StatDescription);
                }
            }

            // close connection after any device reset and ensure living status
            if (((sendMessage[0] == 0x02) || (sendMessage[0] == (int)Cmd2.EnterBootloader)) &&
                (sendMessage[1] == 0) && (sendMessage[2] == 0) && (sendMessage[3] == 0))
            {
                // After a reset or bootloader command the device drops off the bus, so the port is
                // closed here. The caller must Open again.
                this.port.Close();
            }

            return numRxBytes;
        }

        public enum CalibrSpectra
        {
            OffsetSpectrum_LowGain = 0,
            OffsetSpectrum_HighGain = 1,
            PRNUSpectrum = 2,
            FactoryDark = 3,
            FactorySensCal = 4,
            DarkSpectrum = 5,
            SensitivityCal = 6,
            RefSpectrum = 7,
            ReflectionStandard = 8,
            EvalSpectrum0 = 9,
        }

        public enum TriggerModes
        {
            FreeRunningTriggerEnd = 0x00,
            FreeRunningTriggerStart = 0x01,
            HardwareTrigger = 0x02,
        }

        public enum TriggerEdges
        {
            RisingEdge = 0x00,
            FallingEdge = 0x01,
        }

        /// <summary>
        /// Pack = 1 gives a fixed 64-byte layout: six 4-byte fields, then 2 + 1 + 1 + 2 + 2 bytes,
        /// a 24-byte name and two floats. Changing the field order or sizes breaks both conversion
        /// methods.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SpectrumHeader  // describes the order of bytes in data received from device
        {
            public uint ExposureTime;  // in units of microseconds
            public uint Averaging;
            public uint Time;       // in units of 0.1 ms
            /// <summary>
            /// A date of 0 means the device clock was never set.
            /// </summary>
            public uint Date;       // in days since 01-Jan-1970, 0 -> not set
            public float LoadLevel;
            public float SensorTemperature;
            public ushort PixelCount;
            public byte DataFormat;  // 0 -> 4-byte floating point value per pixel, 1 -> 2-byte integer value per pixel with float coef/offset,   
                                     // 2 -> 1-byte integer value per pixel with float coef / offset at beginning
            public byte VersionNumber;
            public ushort ExposureSettings;
            public ushort AppliedProcessing;
            /// <summary>
            /// The name is marshalled as a fixed 24-byte zero-padded ANSI field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PridaZoSpectrometer.SpectrumHeaderNameMaxLength)]
            public string Name;  // name string is limited to 23 characters
            public float DarkAvg;  // average of dark values of dark pixels (5 or 12 pixels)
            public float ReadoutNoise;  // noise of dark pixel values per pixel (not corrected for averaging)
        };

    }

    /// <summary>
    /// Interface for communication devices
    /// </summary>
    public interface IPridaZoProtocol
    {
        string ReadString(int commandCode);

        int ReadInt(int commandCode);

        int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer);

        void Close();
    }

    /// <summary>
    /// Interface for spectrometers with thermometer
    /// </summary>
    public interface IThermometer
    {
        float ActualTemperature { get; }
    }

    public interface IAutoExposure
    {
        /// <summary>
        /// True if auto exposure mode is enabled
        /// </summary>
        bool AutoExposure { get; set; }

        /// <summary>
        /// Exposure time in seconds
        /// </summary>
        float AutoExposureTime { get; set; }
    }

    public interface ICalibrationSpectra
    {
        /// <summary>
        /// True if dark spectrum shall be subtracted from all corrected spectra
        /// </summary>
        bool SubtractDark { get; set; }

        /// <summary>
        /// Intensity calculation (Counts, Reflectance, Transmittance, Absorbance, Calibrated)
        /// Counts: Raw intensity values after averaging with the dark spectrum subtracted.
        /// CountsPerMs: like Counts but divided by the exposure time in ms.
        /// Transmittance: In relation to th saved reference spectrum if existing, otherweise 1.
        /// Reflectance: In relation to th saved reference spectrum using the saved reflectance standard for correction if existing, otherweise just in relation to the reference spectrum.
        /// Absorbance: -log10(Transmittance)
        /// Calibrated: Spectrum multiplied by a wavelength dependant calibration spectrum under the control of the software.
        /// </summary>
        SpectrIntensityUnits IntensityUnit { get; set; }

        /// <summary>
        /// Take a dark spectrum at current exposure settings. It is added to the saved dark spectrum and spectral correction factors are updated (if option activated). It does not deactivate SubtractDark (automatically).
        /// </summary>
        void TakeDarkSpectrum();

        /// <summary>
        /// Take a reference spectrum at current exposure settings into averaged reference spectrum and deactivate SubtractDark (automatically).
        /// </summary>
        void TakeReferenceSpectrum();
    }

    public interface IUsbInterface
    {
        string Product { get; }
        string Manufacturer { get; }
        string SerialNumber { get; }
    }

    public enum SpectrStatus
    {
        Idle = 0x00,
        WaitingForTrigger = 0x01,
        TakingSpectrum = 0x02,
        WaitingForTemperature = 0x03,
        PoweredOff = 0x08,
        SleepMode = 0x09,
        NotConnected = 0x0A
    }

    public enum SpectrIntensityUnits
    {
        Counts = 0x00,  // Count values of ADC or averaged measurements
        CountsPerMs = 0x01,  // Counts divided by the exposure time in milliseconds
        Transmittance = 0x02,  // In [Ratio] (0...1.0), not in percent 
        Reflectance = 0x03,  // In [Ratio] (0...1.0), not in percent 
        Absorbance = 0x04,   // In extinction, may be used for concentration calculation by the parameter of the material.
        Calibrated = 0x05,  // After calibration, possibly depending on target material radiation and calibration.
    };

}
