using System;
using System.Text;

namespace DeviceClasses
{
	/// <summary>
	/// Stores data obtained from the device together with some additional data (not just raw spectrum).
	/// </summary>
	public class SpectrumData : ICloneable
	{
		/// <summary>
		/// Spectrum data as an array. 
		/// Number of pixels in the spectrum is available by the PixelCount property. 
		/// Wavelengths are available by the Wavelengths property of the Spectrometer object. 
		/// </summary>
		public float[] Values;
		/// <summary>
		/// Derived from the array, so it always matches Values but throws while Values is null.
		/// </summary>
		public int PixelCount { get { return Values.Length; } }
		/// <summary>Averaging used for the exposure.</summary>
		public int Averaging = 1;
		/// <summary>Exposure time used for the exposure.</summary>
		public float ExposureTime = 0;
		/// <summary>Time of measurement.</summary>
		public DateTime TimeStamp = DateTime.Now;
		/// <summary>Sensor temperature at the end of exposure.</summary>
		public float SensorTemperature = -300;
		/// <summary>Load level taken immediately after exposure.</summary>
		public float LoadLevel = 0;
		/// <summary>Optional name given by user</summary>
		public string Name = "";
		/// <summary>Optional name of intensity unit (not to be displayed in GUI)</summary>
		public string IntensityUnit = "";
		/// <summary>Optional name of sample (not to be displayed in GUI)</summary>
		public string Sample = "";
		/// <summary>Device-dependent settings used during exposure.</summary>
		public int ExposureSettings = 0;
		/// <summary>Spectrum Processing Values using a bit flags ( kind of kind of).</summary>
		public ProcessingValues AppliedProcessing = 0;
		public float DarkAvg = 0f;
		public float ReadoutNoise = 0f;
		
		/// <summary>
		/// Not independent bits: the low nibble holds one intensity unit as a number from 0 to 15,
		/// and the high nibble holds the dark-spectrum state. Extract each part with its mask and
		/// compare the result. For example, CountsPerMs with Subtracted is 1 | 16 = 17, and 17
		/// &amp; IntensityUnit_Mask = 1. Several names share 0, and Reflectance (3) equals
		/// CountsPerMs | Transmittance, so HasFlag gives misleading answers.
		/// </summary>
		[Flags] public enum ProcessingValues
		{	IntensityUnit_Counts = 0, ///< Raw counts obtained directly from detector
			IntensityUnit_CountsPerMs = 1,	///< Counts per one ms of exposure time
			IntensityUnit_Transmittance = 2,	///< Relative transmittance
			IntensityUnit_Reflectance = 3,	///< Relative reflectance
			IntensityUnit_Absorbance = 4,	///< Absorbance
			IntensityUnit_Calibrated = 5,	///< Calibrated to physical units
			IntensityUnit_Evaluated = 6,	///< Evaluated (for other spectrometrs like Raman)
			IntensityUnit_SensitivityCalibration = 15, ///< Raw counts are being obtained to create sensitivity calibration
			DarkSpectrum_None = 0,	///< Dark spectrum not subtracted
			DarkSpectrum_Subtracted = 16,	///< Dark spectrum subtracted
			/// <summary>
			/// 48 also contains the 16 bit, so a test of that bit alone is true for both kinds of
			/// subtraction; compare the value masked with DarkSpectrum_Mask instead.
			/// </summary>
			DarkSpectrum_SubtractedTempComp = 48,	///< Dark spectrum subtracted extrapolated to the current temperature
			IntensityUnit_Mask = 0x0F, ///< Mask for extracting intensity units
			DarkSpectrum_Mask =  0xF0  ///< Mask for extracting dark spectrum processing
		}

		/// <summary>
		/// Creates new copy of the current object.
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			// MemberwiseClone would share the array with the original, so Values is copied
			// separately; the other fields are value types or immutable strings. Throws if Values
			// is null.
			SpectrumData c = (SpectrumData)MemberwiseClone();
			c.Values = (float[])this.Values.Clone();
			return c;
		}

	}

	/// <summary>
	/// Defines the base interface to an interface class that provides basic and common communication 
	/// methods with a device, which is typically accessed via USB or RS-232 interface.
	/// </summary>
	/// <remarks>
	/// This interface defines methods to write and read individual bytes, array of bytes, and lines 
	/// of ASCII text. Unable to cover all kinds of communication protocols, the interface allows further
	/// extension by deriving from this interface, preferably using extension methods (below).
	/// ReadLine and WriteLine methods are defined as default implementations. They can of course be
	/// overridden in derived classes. Since ReadLine method should return when detects the new-line 
	/// characters in the input stream, the device and the communication infrastructure must be able to 
	/// handle that.
	/// <para>
	/// Write and ReadByte methods are defined as default implementation using the array functions. They 
	/// can of course be overridden in derived classes. Since the arrays can emulate anything  
	/// (single byte can be represented by a single value array), these extended methods may be just
	/// a way how to simplify some of the communication procotols.
	///</para>
	/// </remarks>
	public abstract class CommunicationInterface
	{
		//-------------------------------------------------- public --

		/// <summary>Opens communication interface</summary>
		public abstract void Open();

		/// <summary>Closes the communication interface</summary>
		public abstract void Close();

		/// <summary>True after the <c>Open()</c> method was called, False before the <c>Open()</c> or after <c>Close()</c> is called.</summary>
		public abstract bool IsOpen { get; }

		/// <summary>
		/// Returns device's communication path that uniquely identifies the deviceh
		/// </summary>
		public abstract string DevicePath { get; }

		/// <summary>
		/// New line characters that are used by the WriteLine and ReadLine methods.
		/// The string can be empty what means that the methods using the New Line can't be used.
		/// Values "\n", "\r", and "\r\n" make most sense but can be extended, if needed.
		/// </summary>
		public virtual string NewLine { get { return newLine; } set { newLine = value; } }
		/// <summary>
		/// Empty by default, so ReadLine throws until NewLine is set.
		/// </summary>
		protected string newLine = "";

		/// <summary>Writes array of bytes.</summary>
		/// <param name="buffer">Array to write bytes from.</param>
		/// <param name="count">Number of bytes to write.</param>
		public abstract void Write(byte[] buffer, int count);

		/// <summary>Writes a single byte (Method virtual to allow possible extension).</summary>
		/// <param name="value">Byte to write.</param>
		public virtual void Write(byte value) { Write(new byte[] { value }, 1); }

		/// <returns>Number of bytes actually read.</returns>
		public abstract int Read(byte[] buffer, int count);
		
		/// <summary>Reads a byte.</summary>
		public virtual byte ReadByte() { byte[] buf = new byte[1]; if (Read(buf, 1) == 0) throw new CommunicationException("No byte received."); return buf[0]; }

		/// <summary>Writes a line of ASCII text adding the New Line characters.</summary>
		public virtual void WriteLine(string text)
		{
			// Encoding.ASCII replaces characters above 127 with '?'; a null text is sent as the
			// terminator alone.
			byte[] buf = Encoding.ASCII.GetBytes(text + newLine);
			Write(buf, buf.Length);
		}

		/// <summary>
		/// Reads a line of ASCII text, i.e., up to the ASCII character that is equal to NewLine.
		/// </summary>
		/// <returns>A single line of text read from the stream, not including the New Line characters.</returns>
		/// <remarks>
		/// Because this method returns when reaches a character equal to the New Line, it can be used
		/// only with a device that can produce such a character. In particular, this method can't be
		/// used with communication interface that can't initiate communication, i.e., can just respond
		/// to request that is initiated by the host computer, e.g., USB.
		/// </remarks>
		public virtual string ReadLine()
		{
			// With no terminator the loop below could never end.
			if (string.IsNullOrEmpty(newLine)) throw new InvalidOperationException("No line terminator.");
			StringBuilder sb = new StringBuilder();
			byte[] buf = new byte[1];
			for (; ; )
			{
				// One byte per call, so nothing past the terminator is consumed and the next read
				// starts right after it.
				if (Read(buf, 1) == 0) // Reads bytes one by one
					throw new CommunicationException("No line terminator received.");
				// The '\r' is appended like any other character and removed only when a '\n'
				// follows it; a '\r' followed by anything else stays in the text and reading
				// continues.
				if (newLine == "\r\n")
				{ // Special behavior for NewLine "\r\n": returns either when a "\r\n" are read, or "\r" is followed by a different character
					if (buf[0] == '\n' && sb.Length > 0 && sb[sb.Length - 1] == '\r')
					{
						sb.Length--;
						return sb.ToString();
					}
				}
				else
				{ // Any other new line
					// Only the first character of a longer terminator is compared; with "\n\r" the
					// line ends at '\n' and the '\r' is left for the next read.
					if (buf[0] == newLine[0])
						return sb.ToString();
				}
				// The cast maps each byte to the char with the same code, so bytes 128-255 become
				// Latin-1 characters rather than '?'.
				sb.Append((char)buf[0]); // Appends the byte as an ASCII character
			}
		}

	}


	[Serializable]
	public class CommunicationException : Exception
	{
		public CommunicationException() { }
		public CommunicationException(string message) : base(message) { }
		public CommunicationException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// Defines the base class for all device classes.
	/// </summary>
	public abstract class Device
	{
		/// <summary>
		/// Opens the device. Resets the device to been initialized. It preferably should not, but... .
		/// </summary>
		public abstract void Open();
		/// <summary>Closes the device.</summary>
		public abstract void Close();
		/// <summary>True after the <c>Open()</c> method was called, False before the <c>Open()</c> or after <c>Close()</c> is called.</summary>
		public abstract bool IsOpen { get; }
		/// <summary>Returns device path that unambiguously identifies the device</summary>
		public abstract string DevicePath { get; }
		/// <summary>Returns device name (should not change during a device's lifetime). May be empty string.</summary>
		public abstract string DeviceName { get; }
		/// <summary>Returns device's manufacturer name (should not change during a device's lifetime). May be empty string.</summary>
		public abstract string Manufacturer { get; }
		/// <summary>Returns device's serial number (may change after Open(), depending on device). May be empty string.</summary>
		public abstract string SerialNumber { get; }

		/// <summary>
		/// Returns a string composed of DeviceName (SerialNumber)
		/// </summary>
		public override string ToString() { return DeviceName + ( SerialNumber != "" ? " (s/n: " + SerialNumber + ")" : ""); }
		/// <summary>
		/// Compares Devices using their ToString() value.
		/// </summary>
		public static bool operator ==(Device obj1, Device obj2)
		{
			// Two nulls are equal; a null left operand is unequal to any non-null right one;
			// otherwise Equals decides.
			if (ReferenceEquals(obj1, obj2)) return true;
			if (ReferenceEquals(obj1, null)) return false;
			return obj1.Equals(obj2);
		}
		/// <summary>
		/// Compares Devices using their ToString() value.
		/// </summary>
		public static bool operator !=(Device obj1, Device obj2)
		{
			// Kept as the exact negation of operator ==.
			if (ReferenceEquals(obj1, obj2)) return false;
			if (ReferenceEquals(obj1, null)) return true;
			return !obj1.Equals(obj2);
		}
		/// <summary>
		/// Compares Devices using their ToString() value.
		/// </summary>
		public override bool Equals(object obj)
		{
			// Equality is by ToString text, so distinct objects with the same DeviceName and
			// SerialNumber compare equal, as do two devices with the same name and empty serial
			// numbers.
			Device other = obj as Device;
			if (ReferenceEquals(other, null)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return other.ToString() == this.ToString();
		}

		/// <summary>
		/// Hash code of the ToString() value, so that Devices equal by Equals share it.
		/// </summary>
		public override int GetHashCode() { return ToString().GetHashCode(); }
	}


	/// <summary>
	/// Defines the abstract base class for spectrometers.
	/// </summary>
	public abstract class Spectrometer : Device, IThermometer
	{
		//----------------------- Spectrometer properties and methods --
		/// <summary>
		/// Number of spectrometer photosensitive pixels.
		/// </summary>
		public abstract int PixelCount { get; }
		/// <summary>
		/// Array of spectrometer wavelength values.
		/// </summary>
		public abstract float[] Wavelengths { get; }
		/// <summary>
		/// Exposure time (in seconds).
		/// </summary>
		public abstract float ExposureTime { get; set; }
		/// <summary>
		/// Minimal for the current settings.
		/// </summary>
		public abstract float MinExposureTime { get; }
		/// <summary>
		/// Maximum exposure time for the current settings.
		/// </summary>
		public abstract float MaxExposureTime { get; }
		/// <summary>
		/// Spectrum averaging count.
		/// </summary>
		public abstract int Averaging { get; set; }
		/// <summary>
		/// Maximal averaging value for the current settings.
		/// </summary>
		public abstract int MaxAveraging { get; }
		/// <summary>
		/// Actual temperature of the spectrometer in deg.C.
		/// </summary>
		public abstract float ActualTemperature { get; }
		/// <summary>
		/// Starts an exposure.
		/// </summary>
		/// <param name="NumSpectra">Number of spectra to take.</param>
		public abstract void StartExposure(int NumSpectra);

		/// <summary>
		/// Same as calling StartExposure(1).
		/// </summary>
		public virtual void StartExposure() { StartExposure(1); }

		/// <summary>
		/// Cancels an exposure.
		/// </summary>
		public abstract void CancelExposure();

		/// <summary>
		/// Returns status of the spectrometer.
		/// </summary>
		/// <param name="AvailableSpectra">Number of spectra available via GetSpectrum method.
		/// Spectra available still need to be fetched via the GetSpectrum method. This value 
		/// is cleared by the GetSpectrum method call.</param>
		public abstract SpectrStatus GetStatus(out int AvailableSpectra);
		/// <summary>
		/// Returns spectrometer status.
		/// </summary>
		/// <returns>Spectrometer status.</returns>
		/// <remarks>See also GetStatus(out). Number of available spectra is obtained from the spectrometer, but is discarded.</remarks>
		public virtual SpectrStatus GetStatus() { int AvailableSpectra; return GetStatus(out AvailableSpectra); }

		/// <summary>
		/// Returns spectrum data obtained most recently.
		/// </summary>
		/// <returns>Object containing the spectrum data.</returns>
		/// <remarks>Returns spectrum data without any additional device dependent corrections.</remarks>
		public abstract SpectrumData GetSpectrumData();

		/// <summary>
		/// Returns spectrum obtained most recently.
		/// </summary>
		/// <returns>Array of <see cref="PixelCount">PixelCount</see> elements containing the spectrum.</returns>
		/// <remarks>
		/// <para>Returns spectrum data without any additional device dependent corrections.</para>
		/// <para>Simple convenience method calling <see cref="GetSpectrumData" /> returning <see cref="SpectrumData.Values" /> property.</para>
		/// </remarks>
		public abstract float[] GetSpectrum();

	}

}
