/*
 * Simulates a mixer for library tests as a folder of files under the directory in USB_DEVICES. The
 * folder is built in a sibling "-unplugged" folder and moved into the root to plug it in, then
 * moved back out to unplug it. Connect plugs the mixer, starts the ExternalMixerUSB monitor and
 * asserts that the shared state reached Connected. Dispose unplugs it, waits for NotConnected,
 * stops the monitor and deletes leftovers. Static builders produce the calibration XML for the
 * current and older file formats.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HADS;
using Xunit;

namespace HADS.Tests
{
    /// <summary>
    /// Every test in this collection shares ExternalMixerUSB.Instance, its static state and the
    /// same device folders, so they must run one at a time.
    /// </summary>
    [CollectionDefinition("Mixer", DisableParallelization = true)]
    public class MixerCollection
    {
    }

    /// <summary>
    /// A mixer's device folder for the stand-ins, written under USB_DEVICES when plugged; Dispose unplugs it,
    /// waits for the library to see that, stops the USB monitor and removes the calibration cache it left.
    /// </summary>
    internal sealed class TestMixer : IDisposable
    {
        /// <summary>
        /// If USB_DEVICES is unset, GetFullPath receives null and throws, which fails the type's
        /// first use.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Environment.GetEnvironmentVariable("USB_DEVICES"));
        /// <summary>
        /// The folder that holds this mixer's files while it is unplugged.
        /// </summary>
        private readonly string m_Staging;

        /// <summary>
        /// This runs once, before the first TestMixer is used. The Where filter skips missing
        /// folders, so Delete never sees a path that is absent.
        /// </summary>
        static TestMixer()
        {
            // A run begins with no device folders, whatever an earlier run left.
            foreach (string folder in new[] { Root, Root + "-unplugged" }.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// While no folder for this serial exists under Root, every Set here writes into the
        /// staging folder. The mixer therefore starts unplugged and stays invisible to the library
        /// until Plug.
        /// </summary>
        public TestMixer(string serial, string model = "M1971E-001", string firmware = "A.2.05")
        {
            Serial = serial;
            Folder = Path.Combine(Root, serial);
            m_Staging = Path.Combine(Root + "-unplugged", serial);
            // Root must exist so that Plug's Directory.Move has a parent to move into.
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(m_Staging);
            Set("idVendor", "2a8d").Set("idProduct", "110b").Set("serial", serial).Set("product", model).Set("firmware", firmware);
            Set("temperature", "30").Set("detector_voltage", "-0.3");
            Set("ExtMixInfoData.xml", Info(serial, model, "15032024 2:30:00 PM"));
            Set("NormDualRFCorrections.xml", NormDual(0));
            // One Aux row: 60 GHz at harmonic -6, magnitudes -1 and -2 at points 0100 and 1000,
            // and phases 5 and 6 at those points.
            Set("AuxIFCorrections.xml", "<ExtMixTaoRfAuxCorrection><FrequencyTable><row><Freq>60000000000</Freq><Harmonics>-6</Harmonics>"
                + "<PAIF0100>-1</PAIF0100><PAIF1000>-2</PAIF1000><PAIFP0100>5</PAIFP0100><PAIFP1000>6</PAIFP1000></row></FrequencyTable></ExtMixTaoRfAuxCorrection>");
        }

        public string Serial { get; }
        /// <summary>
        /// Dispose deletes every file in the working directory whose name starts with this prefix.
        /// </summary>
        public string CachePrefix { get { return "C:\\Temp\\ExtMix\\" + Serial + "-"; } }
        public string Folder { get; }
        /// <summary>
        /// This is computed from the folder's existence rather than stored, so it stays correct
        /// after each move.
        /// </summary>
        public bool Plugged { get { return Directory.Exists(Folder); } }
        /// <summary>
        /// Current sets where Set, Remove and Read act, so files can be edited while the mixer is
        /// plugged or unplugged.
        /// </summary>
        private string Current { get { return Plugged ? Folder : m_Staging; } }

        public TestMixer Set(string name, string text)
        {
            File.WriteAllText(Path.Combine(Current, name), text);
            return this;
        }

        public TestMixer Remove(string name)
        {
            File.Delete(Path.Combine(Current, name));
            return this;
        }

        public string Read(string name)
        {
            // Trim drops surrounding whitespace and newlines, so a read can be compared to a bare
            // value.
            return File.ReadAllText(Path.Combine(Current, name)).Trim();
        }

        public void Plug()
        {
            // Directory.Move throws if this mixer is already plugged, because the source is gone
            // or the destination exists.
            Directory.Move(m_Staging, Folder);
        }

        public void Unplug()
        {
            Directory.Move(Folder, m_Staging);
        }

        /// <summary>Plugs the mixer in and starts the USB monitor, which finds it.</summary>
        public ExternalMixerUSB Connect()
        {
            Plug();
            // The assert comes right after initUsbMonitor returns, with no polling, so the
            // monitor's start must already have found the device.
            ExternalMixerUSB.Instance.initUsbMonitor();
            Assert.Equal(ExternalMixerUSB.ExternalMixerState.Connected, ExternalMixerUSB.ExtMixState);
            return ExternalMixerUSB.Instance;
        }

        public void Dispose()
        {
            try
            {
                // The finally block stops the monitor and removes the files even if the wait for
                // NotConnected fails its assertion.
                if (Plugged)
                {
                    Unplug();
                    WaitFor(() => ExternalMixerUSB.ExtMixState == ExternalMixerUSB.ExternalMixerState.NotConnected);
                }
            }
            finally
            {
                ExternalMixerUSB.Instance.stopUsbMonitor();
                // After Unplug, or if the mixer was never plugged, all the device files sit in
                // m_Staging.
                Directory.Delete(m_Staging, true);
                foreach (string cache in Directory.GetFiles(".").Where(f => Path.GetFileName(f).StartsWith(CachePrefix)))
                {
                    File.Delete(cache);
                }
            }
        }

        /// <summary>
        /// Polls every 20 ms until the deadline. The final Assert checks the condition once more,
        /// so a timeout fails the test instead of returning quietly.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        public static string Info(string serial, string model, string date, string format = "2.0")
        {
            return "<ExtMixTaoInfo><CalFormatRev>" + format + "</CalFormatRev><StartFreq>60e9</StartFreq><StopFreq>90e9</StopFreq>"
                + "<ReAlignTemp>3</ReAlignTemp><Model>" + model + "</Model><SN>" + serial + "</SN><DateTimeBurnt>" + date + "</DateTimeBurnt>"
                + "<SWRev>A.2.05</SWRev><HWRev>B</HWRev><DetectorTC>0.001</DetectorTC><MixerTC>0.02</MixerTC><MixerTcDual>0.03</MixerTcDual>"
                + "<CalibrationTemp>25</CalibrationTemp><AlignTimeExp>30</AlignTimeExp><AttenDAC>4095</AttenDAC>"
                + "<LOConnectedThres>-0.03</LOConnectedThres><AttenDACInit>850</AttenDACInit><LOTargetVoltage>-0.3</LOTargetVoltage></ExtMixTaoInfo>";
        }

        /// <summary>
        /// Rows (-6, 60 GHz), (-6, 70 GHz), (-8, 80 GHz), (-8, 90 GHz), listed out of order. Row r has PNIF0322 -2-r-shift,
        /// NNIF 10 below PNIF, PDIF0322 -20-r, NDIF0322 -30-r, LO target -0.3-r/100; the other IF points are the same in
        /// every row: PNIF0100 -1, PNIF0600 -4, PNIF0900 -8; phases 1 to 4 (PNIFP) and -1 to -4 (NNIFP).
        /// </summary>
        public static string NormDual(double shift)
        {
            StringBuilder rows = new StringBuilder();
            // Taking r in the order 2, 0, 3, 1 writes the rows unsorted. For r = 3 with shift 0,
            // the row is 90 GHz at harmonic -8 with LO -0.33, PNIF0322 -5, NNIF0322 -15, PDIF0322
            // -23 and NDIF0322 -33.
            foreach (int r in new[] { 2, 0, 3, 1 })
            {
                // The format 0000 pads the point, so 100 becomes 0100. Each point takes the value
                // at the same index, so every array passed in needs four entries.
                Func<string, double[], string> cells = (prefix, values) => String.Concat(new[] { 100, 322, 600, 900 }.Select(
                    (f, i) => String.Format(CultureInfo.InvariantCulture, "<{0}{1:0000}>{2}</{0}{1:0000}>", prefix, f, values[i])));
                // A fractional shift such as 0.5 gives -2.5 and -12.5 at the 0322 point, so tests
                // can tell two calibrations apart.
                double at322 = -2 - r - shift;
                rows.AppendFormat(CultureInfo.InvariantCulture, "<row><Freq>{0}</Freq><Harmonics>{1}</Harmonics><LOVoltageTarget>{2:0.00}</LOVoltageTarget>",
                    60e9 + 10e9 * r, r < 2 ? -6 : -8, -0.3 - r / 100.0);
                rows.Append(cells("PNIF", new[] { -1, at322, -4, -8 })).Append(cells("NNIF", new[] { -11, at322 - 10, -14, -18 }));
                rows.Append(cells("PNIFP", new double[] { 1, 2, 3, 4 })).Append(cells("NNIFP", new double[] { -1, -2, -3, -4 }));
                rows.AppendFormat("<PDIF0322>{0}</PDIF0322><NDIF0322>{1}</NDIF0322></row>", -20 - r, -30 - r);
            }
            return "<ExtMixTaoRfNorDualCorrection><FrequencyTable>" + rows + "</FrequencyTable></ExtMixTaoRfNorDualCorrection>";
        }

        /// <summary>An older-format file: each value an item of Index 0.</summary>
        public static string Values(string root, params object[] values)
        {
            // The invariant culture keeps values like -0.31 written with a dot whatever the test
            // machine's locale.
            return "<" + root + ">" + String.Concat(values.Select(v => String.Format(CultureInfo.InvariantCulture, "<Item><Index>0</Index><Value>{0}</Value></Item>", v))) + "</" + root + ">";
        }

        /// <summary>
        /// Older-format files: harmonics -2 and -4 at 10, 11, 12 and 20, 21, 22 GHz with RF corrections 1 to 6, and
        /// (after the offset, the reference correction and the reference IF) IF points 0.1 to 0.4 GHz with corrections 1 to 4.
        /// </summary>
        public TestMixer OlderFormat()
        {
            Set("TargetDetVotages.xml", Values("ExtMixTaoTargetLODetVoltage", -0.31, -0.32, -0.33, -0.34, -0.35, -0.36));
            Set("RfFrequencies.xml", Values("ExtMixTaoRfFrequency", 10, 11, 12, 20, 21, 22));
            Set("RfCorrections.xml", Values("ExtMixTaoRfCorrection", 1, 2, 3, 4, 5, 6));
            Set("HarmonicNumbers.xml", Values("ExtMixTaoHarmonicNumber", -2, -2, -2, -4, -4, -4));
            // The first three values are 0, 0 and 0.3, so the pairs start at the fourth: 0.1 with
            // 1, 0.2 with 2, 0.3 with 3 and 0.4 with 4.
            Set("IFCorrections.xml", Values("ExtMixTaoIFCorrection", 0, 0, 0.3, 0.1, 1, 0.2, 2, 0.3, 3, 0.4, 4));
            // Removing the two current-format files leaves only the older ones for the library to
            // load.
            return Remove("NormDualRFCorrections.xml").Remove("AuxIFCorrections.xml");
        }
    }
}
