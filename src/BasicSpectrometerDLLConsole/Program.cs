using DeviceClasses;
using System;
using System.Linq;

namespace BasicSpectrometerDLLConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("BasicSpectrometer");
            Console.WriteLine("-----------------");

            // Any exception from finding, opening or reading the device ends up in the single
            // catch, which prints only the message; the device is closed either way.
            Spectrometer spectrometer = null;
            try
            {
                // Search for spectrometers:
                Console.WriteLine("Searching for spectrometer:");
                Spectrometer[] spectrometers = PridaZoSpectrometer.FindDevices();
                if (spectrometers.Length == 0)
                {
                    Console.WriteLine("No device found.");
                    return;
                }

                // Open the first spectrometer in the list:
                spectrometer = spectrometers[0];
                spectrometer.Open();

                // Get model and serial number of the spectrometer:
                Console.WriteLine($"Model name: {spectrometer.DeviceName}");
                Console.WriteLine($"Serial number: {spectrometer.SerialNumber}");

                // Get number of pixels and wavelength range:
                int pixels = spectrometer.PixelCount;
                Console.WriteLine($"Number of pixels: {pixels}");
                float[] wavelengths = spectrometer.Wavelengths;
                // The first and last entries of Wavelengths give the range, so wavelengths must
                // hold at least PixelCount values.
                Console.WriteLine(String.Concat("Wavelength range: ", wavelengths[0].ToString("0.00"), " to ", wavelengths[pixels - 1].ToString("0.00"), " nm"));

                // Set some exposure parameters:
                Console.WriteLine("Setting exposure parameters to: 20 ms, 10x averaging, no auto exposure");
                // ExposureTime is given in seconds, so 0.020 is the 20 ms announced above.
                spectrometer.ExposureTime = 0.020f;
                spectrometer.Averaging = 10;
                (spectrometer as PridaZoSpectrometer).AutoExposure = false;

                // Start an exposure with these settings:
                Console.WriteLine("Starting exposure ...");
                spectrometer.StartExposure();

                // Wait for the exposure to complete:
                int spectrums = 0;
                // GetStatus writes the number of finished spectra into spectrums through out, so
                // the count printed after the loop comes from the last poll.
                SpectrStatus status;
                // This loop polls with no delay and no timeout, so it runs until a spectrum is
                // available or the device is idle, and blocks forever if neither happens.
                do
                {
                    status = spectrometer.GetStatus(out spectrums);
                } while (spectrums == 0 && status != SpectrStatus.Idle); // device is busy unless exposure has finished and spectrum is available or device is idle

                // Read spectrum from device memory into memory of this computer:
                Console.WriteLine($"Exposure finished. {spectrums} spectrum available in device.");
                Console.WriteLine("Reading spectrum from device:");
                SpectrumData data = spectrometer.GetSpectrumData();

                // Show some of the spectrum data:
                Console.WriteLine($"Load level: {(data.LoadLevel * 100.0F).ToString("0.00")} %");
                Console.WriteLine("First 10 spectrum values:");
                // The loop assumes the device has at least 10 pixels; with fewer, the indexing
                // throws and the catch below reports it.
                for (int pixel = 0; pixel < 10; pixel++)
                    Console.WriteLine($"{wavelengths[pixel].ToString("0.0")} nm: {data.Values[pixel]}");

                // Further calculations or other methods should be applied to the data by the developer.

                Console.WriteLine("Done.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurrd: {ex.Message}");
            }
            finally
            {
                if (spectrometer != null)
                    spectrometer.Close();
            }
        }
    }
}
