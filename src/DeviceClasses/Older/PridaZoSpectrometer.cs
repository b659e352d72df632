/*
 * Drives a USB spectrometer through a request/reply protocol. Every operation builds a
 * little-endian packet whose first four bytes hold a command code, and SendReceiveMessage writes
 * it and reads the answer into one shared reply buffer. Typed helpers then take an int, float,
 * version, string or raw block from offset 4 of that buffer. Open must run first: it resets the
 * device, reads the firmware version, pixel count, wavelength polynomial and exposure limits, and
 * caches the settings. The property setters later keep those cached settings in step by writing
 * the device before they update the field. Calibration spectra and user data go through the bulk
 * helpers, and the device clock is refreshed at most once a minute before acquisitions.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace DeviceClasses
{
    public class PridaZoSpectrometer : Spectrometer, IPridaZoProtocol, IAutoExposure, ICalibrationSpectra
    {
        private static Guid DeviceInterfaceGuid = new Guid("{34EC51E0-5052-462B-A5A7-5DC0AF784A71}");

        /// <summary>
        /// Order matters here. ReadCalibrSpectrum and WriteCalibrSpectrum add a member's position
        /// (0 to 5) to a base command code, so reordering or inserting members changes which device
        /// command is sent.
        /// </summary>
        public enum CalibrSpectra { OffsetSpectrum, FactoryDark, FactorySensCal, DarkSpectrum, SensitivityCal, RefSpectrum };

        /// <summary>
        /// Command codes go in the low bytes of each request. In the 0x1000 range a setter is its
        /// getter plus 0x100, e.g. GetExposureTime 0x1000 and SetExposureTime 0x1100.
        /// </summary>
        protected enum Cmd
        {
            Reset = 0,
            StandBy = 1,
            StartExposure = 4,
            CancelExposure = 5,

            GetExposureTime = 0x1000,
            SetExposureTime = 0x1100,
            GetMinExposureTime = 0x1200,
            GetMaxExposureTime = 0x1300,

            GetAveraging = 0x1001,
            SetAveraging = 0x1101,
            GetMaxAveraging = 0x1301,

            GetHardwareVersion = 0x2004,
            GetSoftwareVersion = 0x2005,
            GetPixelCount = 0x2007,
            GetStatus = 0x3000,
            GetTemperature = 0x3001,
            GetSysTick = 0x3003,
            GetSpectrum = 0x4000,
            GetWavelengths = 0x4001,
            GetWavelengthCoefficients = 0x4005,
            GetUserData = 0x4003,
            SetUserData = 0x4103,
        }

        /// <summary>
        /// GetOffsetSpectrum and SetOffsetSpectrum are base codes for the six calibration spectra.
        /// GetWavelengthCoeff0 is the first of four consecutive coefficient codes that Open reads.
        /// </summary>
        protected enum Cmd2
        {
            TakeDarkSpectrum = 0x06,
            TakeReferenceSpectrum = 0x07,
            RestoreFactoryDarkSpectrum = 0x08,
            RestoreFactorySensitivityCal = 0x09,

            GetAutoExposureTime = 0x100A,
            SetAutoExposureTime = 0x110A,

            GetAutoExposureEnable = 0x1009,
            SetAutoExposureEnable = 0x1109,

            GetSubtractDark = 0x100E,
            SetSubtractDark = 0x110E,

            GetIntensityUnit = 0x100F,
            SetIntensityUnit = 0x110F,

            GetWavelengthCoeff0 = 0x201C,
            GetUserDataMaxSize = 0x2014,
            GetSupplyVoltage = 0x3008,
            EnterBootloader = 0xFF,
            GetDateTime = 0x4005,
            SetDateTime = 0x4105,
            GetOffsetSpectrum = 0x4006,
            SetOffsetSpectrum = 0x4106,
            GetTestZeroLengthPacket = 0x400C,
            SetTestZeroLengthPacket = 0x410C,
        }

        /// <summary>
        /// Byte image of the header that comes before the pixel data in a spectrum packet. Pack = 1
        /// keeps the fields unpadded, so eight 4-byte fields, three 2-byte fields, two single bytes
        /// and the 24-byte name add up to exactly 64 bytes. Time and Date use the same encoding as
        /// UpdateTimeInDevice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SpectrumHeader
        {
            public uint ExposureTime;
            public uint Averaging;
            public uint Time, Date;
            public float LoadLevel;
            public float SensorTemperature;
            public UInt16 PixelCount;
            public byte DataFormat, VersionNumber;
            public UInt16 ExposureSettings, AppliedProcessing;
            /// <summary>
            /// Fixed 24-character field; ConvertSpectrumToDevice keeps the text within 23
            /// characters plus a terminating NUL.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string Name;
            public float DarkAvg, ReadoutNoise;
        }
        private const int SpectrumHeaderNameMaxLength = 24;

        private enum DeviceType { Unknown = -1, Default = 0 };

        /// <summary>
        /// Returns only devices whose interface path passes the prefix test and whose constructor
        /// reported the interface available. Nothing is opened here, so callers must call Open
        /// before use. If nothing matches, the result is an empty array.
        /// </summary>
        public static PridaZoSpectrometer[] FindDevices()
        {
            List<PridaZoSpectrometer> spec = new List<PridaZoSpectrometer>();

            foreach (string winDevPath in WinUsbInterface.FindInterfaces())
                if (winDevPath.StartsWith(@"\\?\usb#vid_354f&pid_01") && !winDevPath.StartsWith(@"\\?\usb#vid_354f&pid_0103"))
                {
                    var s = new PridaZoSpectrometer(winDevPath);
                    if (s.IsAvailable)
                        spec.Add(s);
                }

            return spec.ToArray();
        }

        /// <summary>
        /// Epoch for the day counts that are sent to the device and written into spectrum headers.
        /// </summary>
        private DateTime date0 = new DateTime(1970, 1, 1);
        private Version minFirmwareDateTime = new Version(4, 0, 7, 1);
        private Version minFirmwareCalibrSpectra = new Version(4, 0, 8, 2);

        protected WinUsbInterface usb;
        private int[] devPID = new int[] { 0x0200};
        protected int pixelCount;
        protected float[] wavelengths;
        protected Version softwareVersion;
        protected bool autoExposure;
        protected float exposureTime;
        protected float autoExposureTime = 0.2f;
        protected float minExposureTime;
        protected float maxExposureTime;
        protected int averaging = 1;
        protected int maxAveraging = 1;
        protected bool subtractDark;
        protected SpectrIntensityUnits intensityUnit;
        private DateTime nextTimeUpdate = DateTime.MinValue;

        /// <summary>
        /// One reply buffer shared by every request. Each call overwrites it, so data from ReadBulk
        /// must be used before the next command, as GetSpectrumData, ReadCalibrSpectrum and
        /// ReadUserData do.
        /// </summary>
        protected byte[] replyBuffer = new byte[0x406C];
        public PridaZoSpectrometer(string devicePath)
        {
            usb = new WinUsbInterface(devicePath);
            this.IsAvailable = usb.IsAvailable;
        }

        public bool IsAvailable { get; }
        public override void Open()
        {
            // Reopening closes first, which sends standby. Any failure in the setup queries below
            // closes the USB handle and rethrows, so a failed Open leaves the object closed.
            if (this.IsOpen)
                Close();
            usb.Open();
            try
            {
                Write((int)Cmd.Reset);

                // The version must be known before UpdateTimeInDevice below, which compares
                // against it.
                softwareVersion = ReadVersion((int)Cmd.GetSoftwareVersion);
                pixelCount = ReadInt((int)Cmd.GetPixelCount);

                // read wavelengths calibration coefficients
                int numCoeff = 4;
                float[] coeff = new float[numCoeff];
                for (int i = 0; i < numCoeff; i++)
                    coeff[i] = ReadFloat((int)Cmd2.GetWavelengthCoeff0 + i);
                wavelengths = new float[PixelCount];
                // Horner form of λ(i) = c0 + c1·i + c2·i² + c3·i³. For example, c0 = 300, c1 = 0.5
                // and c2 = c3 = 0 give 301 at pixel 2.
                for (int i = 0; i < (int)pixelCount; i++)
                    wavelengths[i] = (coeff[0] + (coeff[1] + (coeff[2] + coeff[3] * i) * i) * i);
                // The device reports exposure values in microseconds, and they are stored in
                // seconds. The maximum is floored to whole seconds, so 10,500,000 µs becomes 10 s.
                minExposureTime = ReadInt((int)Cmd.GetMinExposureTime) * 1e-6f;
                maxExposureTime = (float)Math.Floor(ReadInt((int)Cmd.GetMaxExposureTime) * 1e-6f);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
                maxAveraging = ReadInt((int)Cmd.GetMaxAveraging);
                averaging = ReadInt((int)Cmd.GetAveraging);
                autoExposure = ReadInt((int)Cmd2.GetAutoExposureEnable) != 0;
                autoExposureTime = ReadInt((int)Cmd2.GetAutoExposureTime) * 1e-6f;
                subtractDark = ReadInt((int)Cmd2.GetSubtractDark) != 0;
                intensityUnit = (SpectrIntensityUnits)ReadInt((int)Cmd2.GetIntensityUnit);
               
                UpdateTimeInDevice();

                float voltage = ReadFloat((int)Cmd2.GetSupplyVoltage);
                // The accepted supply range is 4.3 V to 5.6 V. Outside it Open throws, and the
                // catch below closes the handle.
                if (voltage < 4.3)
                    throw new Exception($"Supply voltage is too low ({voltage.ToString("0.00")} V).");
                if (voltage > 5.6)
                    throw new Exception($"Supply voltage is too high ({voltage.ToString("0.00")} V).");
            }
            catch
            {
                usb.Close();
                throw;
            }
        }

        public override void Close()
        {
            // Standby errors are swallowed so the handle is still closed when the device no longer
            // answers.
            if (usb.IsOpen)
            {
                try
                {
                    Write((int)Cmd.StandBy);
                }
                catch (Exception) { }

                usb.Close();
            }
        }

        public override bool IsOpen
        {
            get { return usb.IsOpen; }
        }

        public override string DevicePath
        {
            get { return usb.DevicePath; }
        }

        public override string DeviceName
        {
            get { return usb.Product; }
        }

        public override string Manufacturer
        {
            get { return usb.Manufacturer; }
        }

        public override string SerialNumber
        {
            get { return usb.SerialNumber; }
        }

        public override string ToString()
        {
            return DeviceName + " (s/n: " + SerialNumber + ")";
        }

        public override float ActualTemperature
        {
            get
            {
                // Asks the device on every read instead of caching, so it needs an open
                // connection.
                return ReadFloat((int)Cmd.GetTemperature);
            }
        }

        public override int PixelCount
        {
            get { return pixelCount; }
        }

        public override float[] Wavelengths
        {
            get
            {
                return wavelengths;
            }
        }

        public virtual Version SoftwareVersion
        {
            get
            {
                return softwareVersion;
            }
        }

        public virtual Version HardwareVersion
        {
            get
            {
                // Asks the device on every read, unlike SoftwareVersion, which is cached in Open.
                return ReadVersion((int)Cmd.GetHardwareVersion);
            }
        }

        public virtual bool AutoExposure
        {
            get
            {
                return autoExposure;
            }
            set
            {
                // The device is written first. If it rejects the value, SendReceiveMessage throws
                // and the cached field keeps its old value; the other setters follow the same
                // order.
                WriteInt((int)Cmd2.SetAutoExposureEnable, value ? 1 : 0);
                autoExposure = value;
            }
        }

        public virtual float AutoExposureTime
        {
            get
            {
                return autoExposureTime;
            }
            set
            {
                // Same seconds-to-microseconds conversion as ExposureTime.
                WriteInt((int)Cmd2.SetAutoExposureTime, (int)Convert.ToUInt32(value * 1e6f));
                autoExposureTime = value;
            }
        }

        public override float ExposureTime
        {
            get
            {
                return exposureTime;
            }
            set
            {
                // Seconds become microseconds, e.g. 0.0125 s becomes 12500. Convert.ToUInt32
                // rounds, and throws OverflowException for negative or too-large values before
                // anything is sent.
                WriteInt((int)Cmd.SetExposureTime, (int)Convert.ToUInt32(value * 1e6f));
                exposureTime = value;
            }
        }

        public override float MinExposureTime
        {
            get { return minExposureTime; }
        }

        public override float MaxExposureTime
        {
            get { return maxExposureTime; }
        }

        public override int Averaging
        {
            get
            {
                return averaging;
            }
            set
            {
                // The round trip is skipped when the value is unchanged, so setting the same
                // averaging twice sends only one command.
                if (value != averaging)
                {
                    WriteInt((int)Cmd.SetAveraging, value);
                    averaging = value;
                }
            }
        }

        public override int MaxAveraging
        {
            get { return maxAveraging; }
        }

        public override void StartExposure(int NumSpectra)
        {
            // The clock is refreshed (at most once a minute) before the number of spectra is sent
            // as the command's parameter.
            UpdateTimeInDevice();
            WriteInt((int)Cmd.StartExposure, NumSpectra);
        }

        public virtual void TakeDarkSpectrum()
        {
            UpdateTimeInDevice();
            Write((int)Cmd2.TakeDarkSpectrum);
        }

        public virtual void TakeReferenceSpectrum()
        {
            UpdateTimeInDevice();
            Write((int)Cmd2.TakeReferenceSpectrum);
        }

        /// <summary>
        /// Sends the PC's local time as two ints: tenths of milliseconds since midnight and whole
        /// days since date0, e.g. 12:00 gives 432,000,000. It does nothing on firmware older than
        /// minFirmwareDateTime. nextTimeUpdate limits the writes to one per minute, so frequent
        /// acquisitions don't each add a command.
        /// </summary>
        void UpdateTimeInDevice()
        {
            if (softwareVersion >= minFirmwareDateTime)
            {
                DateTime now = DateTime.Now;
                if (now > nextTimeUpdate)
                {
                    int time = (int)(now.TimeOfDay.TotalMilliseconds * 10.0);
                    int date = (int)(now.Date - date0).TotalDays;
                    this.WriteTwoInts((int)Cmd2.SetDateTime, time, date);
                    nextTimeUpdate = now + TimeSpan.FromMinutes(1);
                }
            }
        }

        public override void CancelExposure()
        {
            Write((int)Cmd.CancelExposure);
            // With auto exposure on, exposure time and averaging are re-read so the cached
            // properties match the device. Otherwise they keep what was last set or read in Open.
            if (autoExposure)
            {
                averaging = ReadInt((int)Cmd.GetAveraging);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }
        }

        public override SpectrStatus GetStatus(out int AvailableSpectra)
        {
            // A closed interface reports NotConnected and zero spectra without contacting the
            // device.
            if (!IsOpen)
            {
                AvailableSpectra = 0;
                return SpectrStatus.NotConnected;
            }
            int status = ReadInt((int)Cmd.GetStatus);
            // The reply packs the number of ready spectra in bits 8–23 and the state in the low
            // byte. For example, 0x000302 gives 3 spectra and state 2, TakingSpectrum.
            AvailableSpectra = (status >> 8) & 0xffff;
            status &= 0xff;
            if (status < 0)
                throw new Exception($"{"Device status"} {status} {"indicates an error."}");
            return (SpectrStatus)status;
        }

        public override SpectrumData GetSpectrumData()
        {
            int recvLen = ReadBulk((int)Cmd.GetSpectrum);
            // The spectrum is parsed from the shared buffer before the auto-exposure reads below
            // overwrite it.
            SpectrumData rv = ConvertSpectrumFromDevice(replyBuffer, recvLen);
            if (autoExposure)
            {
                averaging = ReadInt((int)Cmd.GetAveraging);
                exposureTime = ReadInt((int)Cmd.GetExposureTime) * 1e-6f;
            }
            return rv;
        }

        protected byte[] ConvertSpectrumToDevice(SpectrumData spd)
        {
            // The packet is the 64-byte header followed by 4 bytes per pixel, e.g. 1024 pixels
            // give 4160 bytes.
            byte[] packet = new byte[64 + spd.PixelCount * 4];
            SpectrumHeader s = default(SpectrumHeader);
            s.ExposureTime = Convert.ToUInt32(spd.ExposureTime * 1e6f);
            s.Averaging = (uint)spd.Averaging;
            s.LoadLevel = spd.LoadLevel;
            s.SensorTemperature = spd.SensorTemperature;
            s.PixelCount = (UInt16)spd.PixelCount;
            s.DataFormat = (byte)0;
            s.VersionNumber = 0;
            s.ExposureSettings = (UInt16)spd.ExposureSettings;
            s.AppliedProcessing = (UInt16)spd.AppliedProcessing;
            s.DarkAvg = spd.DarkAvg;
            s.ReadoutNoise = spd.ReadoutNoise;
            // Name, intensity unit and sample are joined with NUL separators and cut to 23
            // characters. "Dark", Counts and "S1" make 14 characters and fit whole.
            string sname = spd.Name + "\0" + spd.IntensityUnit + "\0" + spd.Sample;
            if (sname.Length > (SpectrumHeaderNameMaxLength - 1))
                sname = sname.Substring(0, SpectrumHeaderNameMaxLength - 1);
            s.Name = sname + "\0";
            s.Time = (uint)(spd.TimeStamp.TimeOfDay.TotalMilliseconds * 10.0);
            s.Date = (uint)(spd.TimeStamp.Date - date0).TotalDays;

            // The array is pinned so the marshaller can write the header at a fixed address; the
            // handle is freed right after.
            var gch = GCHandle.Alloc(packet, GCHandleType.Pinned);
            Marshal.StructureToPtr(s, gch.AddrOfPinnedObject(), true);
            gch.Free();
            // Pixel values start at byte 64, right after the header.
            Buffer.BlockCopy(spd.Values, 0, packet, 64, spd.PixelCount * 4);
            return packet;
        }

        public override float[] GetSpectrum()
        {
            return GetSpectrumData().Values;
        }

        /// <summary>
        /// Indexed by the low byte of a 0x0B device status in SendReceiveMessage, e.g. 0x0B02
        /// reports "Dark spectrum missing".
        /// </summary>
        private string[] ProcErrMessages = {
            "",
            "Pixel count mismatch",
            "Dark spectrum missing",
            "Reference spectrum missing",
            "Sensitivity calibration missing"
        };

        public virtual SpectrumData ReadCalibrSpectrum(CalibrSpectra index)
        {
            if (this.softwareVersion < this.minFirmwareCalibrSpectra)
                throw new Exception("Not currently supported by the device. Please update the firmware.");

            // The command is GetOffsetSpectrum plus the enum position, e.g. DarkSpectrum (3) reads
            // 0x4009.
            int n = ReadBulk((int)Cmd2.GetOffsetSpectrum + (int)index);
            // A 4-byte reply holds only the status word, so nothing is stored and null is
            // returned.
            if (n == 4) // there is no such spectrum
                return null;
            return ConvertSpectrumFromDevice(replyBuffer, n);
        }

        public virtual void WriteCalibrSpectrum(CalibrSpectra index, SpectrumData spd, int passcode)
        {
            if (this.softwareVersion < this.minFirmwareCalibrSpectra)
                throw new Exception("Not currently supported by the device. Please update the firmware.");

            // A null spectrum sends an empty payload; write codes start at SetOffsetSpectrum in
            // the same order as the reads.
            byte[] packet = spd == null ? new byte[0] : ConvertSpectrumToDevice(spd);
            // The offset spectrum and both factory spectra carry the passcode as an extra int
            // after the command. A wrong passcode comes back as error 0x06 and throws in
            // SendReceiveMessage.
            if (index == CalibrSpectra.OffsetSpectrum || 
                index == CalibrSpectra.FactoryDark || index == CalibrSpectra.FactorySensCal)
                WriteBulk((int)Cmd2.SetOffsetSpectrum + (int)index, passcode, packet);
            else
                WriteBulk((int)Cmd2.SetOffsetSpectrum + (int)index, packet);
        }

        public virtual void RestoreFactoryCalibration(CalibrSpectra index)
        {
            // Only the user dark spectrum and the sensitivity calibration have a restore command.
            // Any other index throws ArgumentException before anything is sent.
            if (index == CalibrSpectra.DarkSpectrum)
                Write((int)Cmd2.RestoreFactoryDarkSpectrum);
            else if (index == CalibrSpectra.SensitivityCal)
                Write((int)Cmd2.RestoreFactorySensitivityCal);
            else
                throw new ArgumentException();
        }

        public virtual byte[] ReadUserData()
        {
            // The payload size is the reply length minus the 4-byte status word; zero means
            // nothing is stored.
            int n = ReadBulk((int)Cmd.GetUserData) - 4;
            if (n == 0)
                throw new InvalidOperationException("No user data stored in device.");
            var b = new byte[n];
            Array.Copy(replyBuffer, 4, b, 0, n);
            return b;
        }

        public virtual void WriteUserData(byte[] data)
        {
            // The limit is asked for on every call, so an oversized array is rejected before any
            // data is sent.
            int maxUserData = ReadInt((int)Cmd2.GetUserDataMaxSize);
            if (data.Length > maxUserData)
                throw new ArgumentException("User data exceeds the maximum size of " + maxUserData + " bytes.");
            WriteBulk((int)Cmd.SetUserData, data);
        }

        public virtual bool SubtractDark {
            get {
                return subtractDark;
            }
            set {
                WriteInt((int)Cmd2.SetSubtractDark, value ? 1 : 0);
                subtractDark = value;
            }
        }

        public virtual SpectrIntensityUnits IntensityUnit {
            get {
                return intensityUnit;
            }
            set {
                WriteInt((int)Cmd2.SetIntensityUnit, (int)value);
                intensityUnit = value;
            }
        }

        /// <summary>
        /// Sends a bare command with the code cut to its low 16 bits and the upper two bytes zero.
        /// This is the same layout CopyIntToByteArray gives for codes below 0x10000.
        /// </summary>
        protected void Write(int cmd)
        {
            SendReceiveMessage(
                new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 },
                replyBuffer);
        }

        /// <summary>
        /// Command, then value, each as 4 little-endian bytes.
        /// </summary>
        public void WriteInt(int cmd, int value)
        {
            byte[] tmp = new byte[2 * 4];
            CopyIntToByteArray(cmd, tmp, 0);
            CopyIntToByteArray(value, tmp, 4);
            SendReceiveMessage(tmp, replyBuffer);
        }

        public void WriteTwoInts(int cmd, int value1, int value2)
        {
            byte[] tmp = new byte[3 * 4];
            CopyIntToByteArray(cmd, tmp, 0);
            CopyIntToByteArray(value1, tmp, 4);
            CopyIntToByteArray(value2, tmp, 8);
            SendReceiveMessage(tmp, replyBuffer);
        }

        private void WriteFloat(int cmd, float value)
        {
            byte[] tmp = new byte[2 * 4];
            CopyIntToByteArray(cmd, tmp, 0);
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, tmp, 4, 4);
            SendReceiveMessage(tmp, replyBuffer);
        }

        public string ReadString(int cmd)
        {
            SendReceiveMessage(
                new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 },
                replyBuffer);
            // The text runs from offset 4 to the first zero byte. With no zero byte it runs to the
            // end of the buffer, not to the received length.
            int n = Array.IndexOf(replyBuffer, (byte)0, 4);
            if (n < 0)
                n = replyBuffer.Length;
            return Encoding.ASCII.GetString(replyBuffer, 4, n - 4);
        }

        public int ReadInt(int cmd)
        {
            SendReceiveMessage(
                new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 },
                replyBuffer);
            return BitConverter.ToInt32(replyBuffer, 4);
        }

        protected float ReadFloat(int cmd)
        {
            SendReceiveMessage(
                new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 },
                replyBuffer);
            return BitConverter.ToSingle(replyBuffer, 4);
        }

        protected Version ReadVersion(int cmd)
        {
            SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
            // Payload bytes are read in reverse as major, minor, build, revision. Bytes 1, 8, 0, 4
            // at offsets 4–7 give 4.0.8.1.
            return new Version(replyBuffer[7], replyBuffer[6], replyBuffer[5], replyBuffer[4]);
        }

        protected int ReadBulk(int cmd)
        {
            // Returns the full reply length, including the 4-byte status; the data stays in
            // replyBuffer.
            return SendReceiveMessage(new byte[] { (byte)cmd, (byte)(cmd >> 8), 0, 0 }, replyBuffer);
        }

        protected int ReadBulk(int cmd, int page)
        {
            byte[] tmp = new byte[2 * 4];
            CopyIntToByteArray(cmd, tmp, 0);
            CopyIntToByteArray(page, tmp, 4);
            return SendReceiveMessage(tmp, replyBuffer);
        }

        protected void WriteBulk(int cmd, byte[] data)
        {
            byte[] packet = new byte[data.Length + 4];
            CopyIntToByteArray(cmd, packet, 0);
            Array.Copy(data, 0, packet, 4, data.Length);
            SendReceiveMessage(packet, replyBuffer);
        }

        protected void WriteBulk(int cmd, int param, byte[] data)
        {
            // Layout is command, then param, then data, so the payload starts at byte 8.
            byte[] packet = new byte[data.Length + 8];
            CopyIntToByteArray(cmd, packet, 0);
            CopyIntToByteArray(param, packet, 4);
            Array.Copy(data, 0, packet, 8, data.Length);
            SendReceiveMessage(packet, replyBuffer);
        }

        protected void CopyIntToByteArray(int integer, byte[] array, int byteOffset)
        {
            // Little-endian, low byte first, e.g. 0x4106 becomes 06 41 00 00.
            array[byteOffset++] = (byte)integer;
            array[byteOffset++] = (byte)(integer >> 8);
            array[byteOffset++] = (byte)(integer >> 16);
            array[byteOffset] = (byte)(integer >> 24);
        }

        /// <summary>
        /// One request/reply exchange. The first int of the reply is a status word: the bits above
        /// its low byte are an error code, mapped below to an exception type. The low byte stays
        /// for callers such as GetStatus. On success it returns the number of bytes received, at
        /// least 4.
        /// </summary>
        public virtual int SendReceiveMessage(byte[] sendMessage, byte[] replyBuffer)
        {
            if (usb == null || !usb.IsOpen)
                throw new Exception("Interface is closed.");
            usb.Write(sendMessage, sendMessage.Length);

            int recvLength = usb.Read(replyBuffer, replyBuffer.Length);
            if (recvLength == 0)
                throw new CommunicationException("No reply from device.");
            if (recvLength < 4)
                throw new CommunicationException("Not enough bytes received from device.");
            int status = BitConverter.ToInt32(replyBuffer, 0);
            if ((status >> 8) != 0)
            {
                // The suffix shows the command and the full status in hex.
                string e = " (cmd:" + BitConverter.ToInt32(sendMessage, 0).ToString("X4") + " err:" + status.ToString("X4") + ").";
                switch (status >> 8)
                {
                    case 0x01: throw new ArgumentException("Unknown command code" + e);
                    case 0x02: throw new ArgumentException("Invalid parameter sent to device" + e);
                    case 0x04: throw new InvalidOperationException("This operation is currently not allowed" + e);
                    case 0x05: throw new NotSupportedException("The device does not support this operation" + e);
                    case 0x06: throw new ArgumentException("Invalid passcode for this operation" + e);
                    case 0x07: throw new CommunicationException("A communication error occurred" + e);
                    case 0x08: throw new Exception("Internal error received from device" + e);
                    // For error 0x0A, a full status of 0x0A01 means a checksum error; any other
                    // low byte is reported as empty memory.
                    case 0x0A: throw new Exception("Cannot read from device memory (" +
                        (status == 0x0A01 ? "checksum error" : "is empty") + ").");
                    // Low bytes 1 to 4 pick a message from ProcErrMessages; out-of-range values
                    // fall back to the command/status suffix.
                    case 0x0B: throw new Exception("Spectrum processing error: " + (((status & 0xff) < ProcErrMessages.Length) ? ProcErrMessages[status & 0xff] :  e));
                    default: throw new Exception("Error code 0x" + status.ToString("X4") + " received from device" + e);
                }
            }
            // start, get reply -- if everything is zero, device closes the port anyway
            if ((sendMessage[0] == 2 || sendMessage[0] == 0xff) &&
                sendMessage[1] == 0 && sendMessage[2] == 0 && sendMessage[3] == 0)
                usb.Close();
            return recvLength;
        }
    }
}
