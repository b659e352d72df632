using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using DeviceClasses;
using Xunit;

namespace KitTests
{
    /// <summary>The BasicSpectrometer console, its Main run as the program runs it.</summary>
    public class ConsoleTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", null);
        }

        private static string RunConsole()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Captures everything Main writes. The finally restores the real console even when
            // Main throws, so later output does not land in this writer.
            Console.SetOut(output);
            try
            {
                // Runs the console's entry point with an empty argument array, as a plain start of
                // the program would.
                Assembly.Load("BasicSpectrometerDLLConsole").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void PrintsTheDeviceAndTheStartOfASpectrum()
        {
            string output = RunConsole();
            // Opened after the console has finished, so the expected range comes from the same
            // device.
            PridaZoSpectrometer device = DeviceClassesTests.OpenDevice();
            string range = "Wavelength range: " + device.Wavelengths[0].ToString("0.00") + " to " + DeviceClassesTests.LastWavelength(device).ToString("0.00") + " nm";
            device.Close();
            Assert.Contains("Model name: Stand-in Spectrometer", output);
            Assert.Contains("Serial number: 00510001", output);
            Assert.Contains("Number of pixels: 2048", output);
            Assert.Contains(range, output);
            Assert.Contains("Exposure finished. 1 spectrum available in device.", output);
            Assert.Matches(@"Load level: \d+[.,]\d\d %", output);
            // Exactly ten pixel lines. The \r? is needed because in multiline mode $ matches
            // before \n but not before \r.
            Assert.Equal(10, Regex.Matches(output, @"(?m)^\d+[.,]\d nm: \d+([.,]\d+)?\r?$").Count);
            Assert.EndsWith("Done." + Environment.NewLine, output);
        }

        [Fact]
        public void SaysSoWhenNoDeviceIsAttached()
        {
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", "none");
            Assert.EndsWith("No device found." + Environment.NewLine, RunConsole());
        }
    }
}
