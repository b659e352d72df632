/*
 * Shared contracts for the spectrometer classes: hardware-access interfaces, optional feature
 * interfaces (temperature, auto exposure, calibration spectra, line-based text I/O) and the
 * intensity-unit and status enums.
 */
namespace DeviceClasses
{
    #region hardware-specific interfaces

    public interface IUsbInterface
    {
        string Product { get; }
        string Manufacturer { get; }
        string SerialNumber { get; }
    }

    public interface IPridaZoProtocol
    {
        string ReadString(int commandCode);
        int ReadInt(int commandCode);
        int SendReceiveMessage(byte[] sendMessge, byte[] replyBuffer);

        void Close();
    }

    #endregion

    /// <summary>
    /// Sent to the device as an int, so member positions must match its codes.
    /// </summary>
    public enum SpectrIntensityUnits { Counts, CountsPerMs, Percentage, Absorbance, Calibrated };
    /// <summary>
    /// GetStatus casts the device's status byte straight to this enum. NotConnected (10) is also
    /// set locally when the interface is closed.
    /// </summary>
    public enum SpectrStatus { Idle, WaitingForTrigger, TakingSpectrum, WaitingForTemperature,
            PoweredOff = 8, SleepMode, NotConnected};

    public interface IThermometer
    {
        float ActualTemperature { get; }
    }

    public interface IAutoExposure
    {
        bool AutoExposure { get; set; }
        float AutoExposureTime { get; set; }
    }

    public interface ICalibrationSpectra
    {
        bool SubtractDark { get; set; }
        SpectrIntensityUnits IntensityUnit { get; set; }
        void TakeDarkSpectrum();
        void TakeReferenceSpectrum();
    }

    public interface ITextInterface
    {
        string LineTerminator { get; set; }
        string ReadLine();
        void WriteLine(string text);
    }
}
