/*
 * Tests ExternalMixerUSB.Instance the way a caller uses it, against TestMixer objects whose named
 * entries (LED states, temperature, detector voltage, correction XML) each test sets, reads or
 * removes. [Collection("Mixer")] puts the tests in one xUnit collection, which runs them one at a
 * time on the shared instance. Every handler added to the instance's events is removed again in a
 * finally block. Changes that follow a plug, an unplug or a detector change are awaited with
 * TestMixer.WaitFor instead of being asserted at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.SAPhysics.ExternalMixing;
using HADS;
using Xunit;
using State = HADS.ExternalMixerUSB.ExternalMixerState;

namespace HADS.Tests
{
    /// <summary>One test a job of shared/JOBS.md, through ExternalMixerUSB.Instance as a caller uses it.</summary>
    [Collection("Mixer")]
    public class JobTests
    {
        /// <summary>
        /// Each access reads ExternalMixerUSB.Instance afresh, so every test drives the same static
        /// entry point.
        /// </summary>
        private static ExternalMixerUSB Usb { get { return ExternalMixerUSB.Instance; } }

        [Fact]
        public void J1_ConnectsAMixerAlreadyAttached()
        {
            int stateChanges = 0;
            // 99 is neither 0 nor 1, so the later wait passes only after LOLostEvent has actually
            // reported 1.
            uint loPowered = 99;
            ExternalMixerUSB.USBChangedEventHandler onState = (sender, state) => stateChanges++;
            ExternalMixerUSB.LOLostEventHandler onLo = (sender, lo) => loPowered = lo;
            Usb.StateChangedEvent += onState;
            Usb.LOLostEvent += onLo;
            try
            {
                using (TestMixer mixer = new TestMixer("J1"))
                {
                    mixer.Connect();
                    // Connecting one mixer is expected to raise exactly one state change.
                    Assert.Equal(1, stateChanges);
                    Assert.Equal("M1971E-001", Usb.Model);
                    Assert.Equal(4, Usb.CorrectionList.Count);
                    Assert.Equal(2, Usb.GetAuxIfOutput().Length);
                    Assert.Equal(ExternalMixerIFPath.Normal, Usb.IFPath);
                    double threshold = 0;
                    Usb.getAlarmThreshold(ref threshold);
                    Assert.Equal(-0.03, threshold);
                    // The busy LED is expected to be off again once the connection has finished.
                    Assert.Equal("0", mixer.Read("led_busy"));
                    TestMixer.WaitFor(() => loPowered == 1);
                }
                // A mixer whose correction file the driver can't give, or that has no table, lights the error LED,
                // is closed again and does not connect with the previous mixer's corrections.
                using (TestMixer mixer = new TestMixer("J1B"))
                {
                    // With its NormDual correction file taken away, the mixer is plugged, and the
                    // monitor is started by hand so that the failure surfaces as an exception.
                    mixer.Remove("NormDualRFCorrections.xml").Plug();
                    Assert.ThrowsAny<Exception>(() => Usb.initUsbMonitor());
                    Assert.Equal("1", mixer.Read("led_error"));
                    // -15 is the code J2 reads for a handle that is no longer open, so this shows
                    // the failed mixer was closed.
                    Assert.Equal(-15, Usb.readMixerTemperature());
                    // A root element with no table inside must fail the same way as a missing
                    // file.
                    mixer.Set("NormDualRFCorrections.xml", "<ExtMixTaoRfNorDualCorrection/>");
                    Assert.ThrowsAny<Exception>(() => Usb.initUsbMonitor());
                    // The state is expected to stay NotConnected and not fall back to the
                    // corrections of the J1 mixer connected before it.
                    Assert.Equal(State.NotConnected, ExternalMixerUSB.ExtMixState);
                }
            }
            finally
            {
                Usb.StateChangedEvent -= onState;
                Usb.LOLostEvent -= onLo;
            }
        }

        [Fact]
        public void J2_HotPlugAndUnplug()
        {
            List<State> states = new List<State>();
            ExternalMixerUSB.USBChangedEventHandler onState = (sender, state) => states.Add(state);
            using (TestMixer mixer = new TestMixer("J2"))
            {
                // The monitor starts before the plug, so the connection has to come from a
                // hot-plug event and not from an initial scan.
                Usb.initUsbMonitor();
                Assert.Equal(State.NotConnected, ExternalMixerUSB.ExtMixState);
                // The handler is attached after initUsbMonitor, so states records only the plug
                // and the unplug, which is what the two-entry check below expects.
                Usb.StateChangedEvent += onState;
                try
                {
                    mixer.Plug();
                    TestMixer.WaitFor(() => ExternalMixerUSB.ExtMixState == State.Connected);
                    Assert.Equal("J2", Usb.Serial);
                    mixer.Unplug();
                    TestMixer.WaitFor(() => states.Count == 2);
                }
                finally
                {
                    Usb.StateChangedEvent -= onState;
                }
                Assert.Equal(new[] { State.Connected, State.NotConnected }, states);
                // After the unplug, the identity and range are expected to be reset: an empty
                // model and a NaN minimum frequency.
                Assert.Equal(String.Empty, Usb.Model);
                Assert.True(Double.IsNaN(Usb.MinFrequency));

                // With the monitor stopped, a plug must go unnoticed; the three-second sleep gives
                // a running monitor ample time to have reacted.
                Usb.stopUsbMonitor();
                mixer.Plug();
                Thread.Sleep(3000);
                Assert.Equal(State.NotConnected, ExternalMixerUSB.ExtMixState);
                // The mixer was closed on the unplug: its handle is no longer open (PHOENIX_ERROR_INVALID_HANDLE).
                Assert.Equal(-15, Usb.readMixerTemperature());
            }
        }

        [Fact]
        public void J3_OlderCalibrationFormat()
        {
            using (TestMixer mixer = new TestMixer("J3", "M1970E-001").OlderFormat())
            {
                mixer.Set("ExtMixInfoData.xml", TestMixer.Info("J3", "M1970E-001", "15032024 2:30:00 PM", "1.0"));
                // OlderFormat makes the calibration arrive as separate files, which
                // CombinedXmlFormatProvided reports as false.
                mixer.Connect().readyForUse();
                Assert.False(Usb.CombinedXmlFormatProvided);
                Assert.Equal(new double[] { 10, 11, 12, 20, 21, 22 }, Usb.RfFrequencies);
                Assert.Equal(new double[] { -0.31, -0.32, -0.33, -0.34, -0.35, -0.36 }, Usb.TargetDetectorVoltages);
                Assert.Equal(new double[] { -2, -2, -2, -4, -4, -4 }, Usb.Harmonics);

                // Each harmonic has its own band; one with no band takes the first.
                Assert.Equal(new[] { 0, 1, 0 }, new[] { 2, -4, 6 }.Select(Usb.MixerBandIndex));
                // Harmonic 2 falls in band 0, the -2 rows; 10.5 GHz lies halfway between the 10
                // and 11 GHz rows, hence an interpolated 1.5.
                Assert.Equal(1.5, Usb.RfCorrectionAtFreq(10.5e9, 2), 9);
                Assert.Equal(2.5, Usb.RfCorrectionAtFreq(11.5e9, -2), 9);
                // Harmonic 4 uses band 1, the -4 rows from 20 to 22 GHz.
                Assert.Equal(4.5, Usb.RfCorrectionAtFreq(20.5e9, 4), 9);
                // Harmonic 6 has no band and falls back to band 0, so it matches the harmonic 2
                // result at 10.5 GHz.
                Assert.Equal(1.5, Usb.RfCorrectionAtFreq(10.5e9, 6), 9);
                // 9 GHz and 30 GHz lie outside the 10 to 22 span that RfFrequencies reports, and
                // both are compared exactly, with no tolerance.
                Assert.Equal(1, Usb.RfCorrectionAtFreq(9e9, 2));
                Assert.Equal(6, Usb.RfCorrectionAtFreq(30e9, 4));

                // The first three IF points fit a straight line of 10 per GHz (0.15 GHz gives 1.5,
                // 0.35 gives 3.5, 0.38 gives 3.8).
                Assert.Equal(1.5, Usb.IFCorrectionAtIFFreq(0.15e9, 0, 0, 2, true), 9);
                Assert.Equal(3.5, Usb.IFCorrectionAtIFFreq(0.35e9, 0, 0, 2, true), 9);
                Assert.Equal(3.8, Usb.IFCorrectionAtIFFreq(0.38e9, 0, 0, 2, true), 9);
                // At 0.5 GHz the line would give 5, but 4 is expected, so the correction stops
                // following that line at this IF.
                Assert.Equal(4, Usb.IFCorrectionAtIFFreq(0.5e9, 0, 0, 2, true));
            }
        }

        [Fact]
        public void J4_UnsupportedFirmwareReadsTheOlderFilesAndFirstInfoLayout()
        {
            uint loPowered = 99;
            ExternalMixerUSB.LOLostEventHandler onLo = (sender, lo) => loPowered = lo;
            using (TestMixer mixer = new TestMixer("J4", "M1970W-001", "B.1.00").OlderFormat())
            {
                // The info entry is written in the first info layout. Of its values, the test
                // checks only the model, the serial and the realignment interval of 4.
                mixer.Set("ExtMixInfoData.xml", TestMixer.Values("ExtMixTaoInfo", 0, "M1970W-001", "J4", "15032024 2:30:00 PM", "B.1.00", 0, 0.02, 30, 4, 25, 0, 0, 0, "HW2"));
                Usb.LOLostEvent += onLo;
                try
                {
                    mixer.Connect();
                    Assert.Equal("M1970W-001", Usb.Model);
                    Assert.Equal("J4", Usb.Serial);
                    Assert.Equal(4, Usb.RealignmentTemperatureInterval);
                    Assert.Equal(new double[] { 10, 11, 12, 20, 21, 22 }, Usb.RfFrequencies);
                    Assert.Equal(new double[] { -2, -2, -2, -4, -4, -4 }, Usb.Harmonics);
                    // After a 500 ms wait, loPowered still at 99 shows that no LOLostEvent was
                    // raised for this firmware.
                    Thread.Sleep(500);
                    Assert.Equal(99u, loPowered);
                }
                finally
                {
                    Usb.LOLostEvent -= onLo;
                }
            }
        }

        [Fact]
        public void J5_ReadyOnlyThroughReadyForUse()
        {
            using (TestMixer mixer = new TestMixer("J5"))
            {
                // Called before any mixer is connected; the checks after connecting show that this
                // call did not make the later mixer ready.
                Usb.readyForUse();
                mixer.Connect();
                Assert.True(Usb.AlignableState);
                // A connected mixer can be aligned but is not yet ready for alignment until
                // readyForUse is called.
                Assert.False(Usb.readyForAlign());
                // Until readyForUse, both corrections are expected to be zero; the same RF call
                // gives -2 once the mixer is ready.
                Assert.Equal(0, Usb.RfCorrectionAtFreq(60e9, 6));
                Assert.Equal(0, Usb.IFCorrectionAtIFFreq(600e6, 322.5e6, 60e9, 6, true));
                Usb.readyForUse();
                Assert.Equal(State.AlignedAndReady, ExternalMixerUSB.ExtMixState);
                Assert.True(Usb.readyForAlign());
                Assert.True(Usb.AlignableState);
                Assert.Equal(-2, Usb.RfCorrectionAtFreq(60e9, 6));
            }
        }

        [Fact]
        public void J6_IdentityAndCalibrationFacts()
        {
            using (TestMixer mixer = new TestMixer("J6", "M1971V-002"))
            {
                mixer.Connect();
                Assert.Equal("M1971V-002", Usb.Model);
                Assert.Equal("J6", Usb.Serial);
                Assert.Equal(MixerSelection.Model_M1971V_001_M1971V_002, Usb.MixerType);
                // The stamp is six digits, a dash and six digits; J15 names its cache files with
                // the same stamp.
                Assert.Equal("031524-143000", Usb.CalibrationDateTime);
                Assert.Equal("031524-143000", Usb.CalibrationTimeStamp);
                Assert.Equal(60e9, Usb.MinFrequency);
                Assert.Equal(90e9, Usb.MaxFrequency);
                Assert.Equal(new[] { -0.3, -0.31, -0.32, -0.33 }, Usb.TargetDetectorVoltages);
                Assert.Equal(new double[] { 60, 70, 80, 90 }, Usb.RfFrequencies);
                Assert.Equal(new double[] { -6, -6, -8, -8 }, Usb.Harmonics);
                Assert.Equal(4, Usb.NumPoints);
                Assert.Equal(-0.03, Usb.LOConnectedThreshold);
                Assert.Equal(3, Usb.RealignmentTemperatureInterval);
                // LoAttenDacMax of 4095 is the limit that J14 crosses when it sets the attenuator
                // to 4096.
                Assert.Equal(850u, Usb.LoAttenDacReference);
                Assert.Equal(4095u, Usb.LoAttenDacMax);
                Assert.Equal(0u, Usb.LoAttenDacMin);
                Assert.Equal(new[] { 60e9, 70e9, 80e9, 90e9 }, Usb.CorrectionList.Select(v => v.RfFrequency));
                // CorrectionHashCode is expected to equal the GetHashCode of the list that
                // CorrectionList returns.
                Assert.Equal(Usb.CorrectionList.GetHashCode(), Usb.CorrectionHashCode);
                Assert.True(Usb.CombinedXmlFormatProvided);
            }
        }

        [Fact]
        public void J7_RfCorrectionAtFrequency()
        {
            using (TestMixer mixer = new TestMixer("J7"))
            {
                mixer.Connect().readyForUse();
                Assert.Equal(-3, Usb.RfCorrectionAtFreq(70e9, 6));
                // Harmonic -6 uses the band of 6; 65 GHz lies halfway between the -2 that J5 reads
                // at 60 GHz and the -3 at 70 GHz, giving -2.5.
                Assert.Equal(-2.5, Usb.RfCorrectionAtFreq(65e9, -6), 9);
                // 50 GHz is below the table and 95 GHz above it; both are compared exactly.
                Assert.Equal(-2, Usb.RfCorrectionAtFreq(50e9, 6));
                Assert.Equal(-5, Usb.RfCorrectionAtFreq(95e9, 8));
                // Between two bands each harmonic takes the end row of its own band.
                Assert.Equal(new[] { -3.0, -4 }, new[] { 6, 8 }.Select(h => Usb.RfCorrectionAtFreq(75e9, h)));
                // Passing an IF of 750 MHz moves the 60 GHz result from -2 to -6, so the IF
                // argument changes the RF correction.
                Assert.Equal(-6, Usb.RfCorrectionAtFreq(60e9, 6, 750e6), 9);
                // With the last argument false and an IF of 322.5 MHz, 65 GHz gives -12.5 instead
                // of -2.5.
                Assert.Equal(-12.5, Usb.RfCorrectionAtFreq(65e9, 6, 322.5e6, false), 9);
                // This setting stays on the instance for the rest of the test.
                Usb.IFPath = ExternalMixerIFPath.Dual;
                // The Dual path shifts both 65 GHz results by the same -18: -2.5 becomes -20.5,
                // and -12.5 becomes -30.5.
                Assert.Equal(-20.5, Usb.RfCorrectionAtFreq(65e9, 6), 9);
                Assert.Equal(-30.5, Usb.RfCorrectionAtFreq(65e9, 6, 322.5e6, false), 9);
            }
        }

        [Fact]
        public void J8_IfCorrectionRelativeToTheReferenceIf()
        {
            using (TestMixer mixer = new TestMixer("J8"))
            {
                mixer.Connect().readyForUse();
                // All four calls use a reference IF of 322.5 MHz. At 61 GHz, 600 MHz gives -2 and
                // 461 MHz gives -1. At 66 and 79 GHz, 600 MHz gives -1, so the RF frequency also
                // selects the IF correction.
                Assert.Equal(-2, Usb.IFCorrectionAtIFFreq(600e6, 322.5e6, 61e9, 6, true), 9);
                Assert.Equal(-1, Usb.IFCorrectionAtIFFreq(461e6, 322.5e6, 61e9, 6, true), 9);
                Assert.Equal(-1, Usb.IFCorrectionAtIFFreq(600e6, 322.5e6, 66e9, 6, true), 9);
                Assert.Equal(-1, Usb.IFCorrectionAtIFFreq(600e6, 322.5e6, 79e9, 6, true), 9);
            }
        }

        [Fact]
        public void J9_PhaseAndAuxIfCorrections()
        {
            using (TestMixer mixer = new TestMixer("J9"))
            {
                mixer.Connect();
                // Item1 of each pair is the IF point and Item2 the correction. The true and false
                // lists are expected to differ, with 1 to 4 against -1 to -4.
                Assert.Equal(new[] { 1.0, 2, 3, 4 }, Usb.GetPhaseCorrections(true).Select(t => t.Item2));
                Assert.Equal(new[] { 100.0, 322, 600, 900 }, Usb.GetPhaseCorrections(false).Select(t => t.Item1));
                Assert.Equal(new[] { -1.0, -2, -3, -4 }, Usb.GetPhaseCorrections(false).Select(t => t.Item2));
                Keysight.SAPhysics.ExternalMixing.CorrectionInfo[] aux = Usb.GetAuxIfOutput();
                // The expanded rows report 60.1 and 61 GHz, each at harmonic -6, with one IF point
                // at 100 MHz and one at 1000 MHz.
                Assert.Equal(new[] { 60.1e9, 61e9 }, aux.Select(a => a.RfFrequency));
                Assert.All(aux, a => Assert.Equal(-6, a.Harmonic));
                Assert.Equal(new[] { 100e6, 1000e6 }, aux[0].IfFrequencies);
                Assert.Equal(new[] { -1.0, -2 }, aux[0].MagnitudeCorrections);
                Assert.Equal(new[] { 5.0, 6 }, aux[0].PhaseCorrections);
            }
            // Once the mixer is disposed, the aux output is expected to be null.
            Assert.Null(Usb.GetAuxIfOutput());

            // A row listing an IF point twice fails the expansion: the raw rows are served instead.
            using (TestMixer mixer = new TestMixer("J9B"))
            {
                // The first row is well formed. The second repeats PAIF0100 (-3 twice) and has one
                // phase point, PAIFP0100 7.
                mixer.Set("AuxIFCorrections.xml", "<ExtMixTaoRfAuxCorrection><FrequencyTable>"
                    + "<row><Freq>60000000000</Freq><Harmonics>-6</Harmonics><PAIF0100>-1</PAIF0100><PAIF1000>-2</PAIF1000><PAIFP0100>5</PAIFP0100></row>"
                    + "<row><Freq>61000000000</Freq><Harmonics>-6</Harmonics><PAIF0100>-3</PAIF0100><PAIF0100>-3</PAIF0100><PAIFP0100>7</PAIFP0100></row>"
                    + "</FrequencyTable></ExtMixTaoRfAuxCorrection>").Connect();
                Keysight.SAPhysics.ExternalMixing.CorrectionInfo[] aux = Usb.GetAuxIfOutput();
                // 60 GHz is the Freq as written, where the expanded rows in J9 report 60.1 GHz, so
                // this check tells raw rows from expanded ones.
                Assert.Equal(new[] { 60e9, 61e9 }, aux.Select(a => a.RfFrequency));
                Assert.Equal(new[] { -1.0, -2 }, aux[0].MagnitudeCorrections);
                // The raw second row keeps only its single phase value, 7.
                Assert.Equal(new[] { 7.0 }, aux[1].PhaseCorrections);
            }
        }

        [Fact]
        public void J10_TemperatureCorrections()
        {
            using (TestMixer mixer = new TestMixer("J10"))
            {
                mixer.Connect();
                mixer.Set("temperature", "35");
                // readMixerTemperature returns a status, 0 here and -15 on a closed handle. The
                // corrections below are expected to follow the 35 just read.
                Assert.Equal(0, Usb.readMixerTemperature());
                Assert.Equal(0.2, Usb.MixerTempCorrection, 9);
                Assert.Equal(0.01, Usb.LoDetectorTempCorrection, 9);
                Usb.IFPath = ExternalMixerIFPath.Dual;
                // The Dual path is expected to change the mixer correction from 0.2 to 0.3.
                Assert.Equal(0.3, Usb.MixerTempCorrection, 9);
            }
        }

        [Fact]
        public void J11_IfPathSelection()
        {
            using (TestMixer mixer = new TestMixer("J11"))
            {
                mixer.Connect();
                Assert.Equal(new[] { ExternalMixerIFPath.Normal, ExternalMixerIFPath.Dual, ExternalMixerIFPath.Auxiliary }, Usb.SupportedIFPaths);
                Assert.Equal(0, Usb.MinAuxIfFrequency);
                Assert.Equal(4e9, Usb.MaxAuxIfFrequency);
                int driverPath = -1;
                // The driver numbers the paths differently from the enum order: Auxiliary 0,
                // Normal 1, Dual 2. Each pair checks both the driver code and that IFPath reads
                // back the value just set.
                foreach (var expected in new[] { (ExternalMixerIFPath.Dual, 2), (ExternalMixerIFPath.Auxiliary, 0), (ExternalMixerIFPath.Normal, 1) })
                {
                    Usb.IFPath = expected.Item1;
                    Usb.getIFPath(ref driverPath);
                    Assert.Equal(expected.Item2, driverPath);
                    Assert.Equal(expected.Item1, Usb.IFPath);
                }
            }
        }

        [Fact]
        public void J12_PllSecondLo()
        {
            using (TestMixer mixer = new TestMixer("J12"))
            {
                mixer.Connect();
                Usb.PLLEnabled = true;
                Assert.True(Usb.PLLEnabled);
                // Enabling the PLL is expected to report it as locked at once.
                Assert.Equal(ExternalMixerPLLState.Locked, Usb.GetPLLState());
                // 2000.7 MHz reads back as 2000 MHz, not 2001, so the frequency is cut to whole
                // MHz rather than rounded.
                Usb.PLLFrequency = 2000.7e6;
                Assert.Equal(2000e6, Usb.PLLFrequency);
                int frequencyMHz = 0;
                Usb.getPLLFrequencyMHz(ref frequencyMHz);
                Assert.Equal(2000, frequencyMHz);
                Usb.PLLEnabled = false;
                Assert.False(Usb.PLLEnabled);
                Assert.Equal(ExternalMixerPLLState.Disabled, Usb.GetPLLState());
            }
        }

        [Fact]
        public void J13_LoPowerAndConditionMonitoring()
        {
            uint loPowered = 99;
            ExternalMixerUSB.MixerCondition? condition = null;
            uint? lostHandle = null;
            ExternalMixerUSB.LOLostEventHandler onLo = (sender, lo) => loPowered = lo;
            ExternalMixerUSB.ConditionChangedEventHandler onCondition = (sender, c) => condition = c;
            Usb.LOLostEvent += onLo;
            Usb.ConditionChangedEvent += onCondition;
            try
            {
                using (TestMixer mixer = new TestMixer("J13"))
                {
                    mixer.Connect();
                    TestMixer.WaitFor(() => loPowered == 1 && condition == ExternalMixerUSB.MixerCondition.LOPowered);
                    // A detector voltage of 0 is expected to report the LO as lost (0) and to
                    // clear every condition flag.
                    mixer.Set("detector_voltage", "0");
                    TestMixer.WaitFor(() => loPowered == 0 && condition == 0);
                    Usb.PLLEnabled = true;
                    // Enabling the PLL sets both PLL flags, while the LO stays reported as lost.
                    TestMixer.WaitFor(() => condition == (ExternalMixerUSB.MixerCondition.PLLEnabled | ExternalMixerUSB.MixerCondition.PLLLocked));
                    Assert.Equal(condition, Usb.Condition);
                    Assert.Equal(0u, loPowered);

                    // A second monitor works on handle 7 alone; after the unplug, its
                    // DeviceDisconnect is expected to report that same 7.
                    LOPowerMonitor monitor = new LOPowerMonitor(7);
                    bool waiting = false;
                    monitor.DeviceDisconnect += handle => lostHandle = handle;
                    monitor.ConditionChanged += (handle, c) => waiting = true;
                    monitor.Start();
                    // A first ConditionChanged shows that the monitor's loop is running before the
                    // mixer is pulled.
                    TestMixer.WaitFor(() => waiting);
                    mixer.Unplug();
                    TestMixer.WaitFor(() => lostHandle == 7);
                    TestMixer.WaitFor(() => ExternalMixerUSB.ExtMixState == State.NotConnected);
                }
            }
            finally
            {
                Usb.LOLostEvent -= onLo;
                Usb.ConditionChangedEvent -= onCondition;
            }
        }

        [Fact]
        public void J14_DirectDeviceCalls()
        {
            using (TestMixer mixer = new TestMixer("J14"))
            {
                // The driver has no Aux IF file to give: the error LED is lit, and the mixer connects.
                mixer.Remove("AuxIFCorrections.xml").Connect();
                Assert.Equal("1", mixer.Read("led_error"));
                // openMixer on a mixer that is already connected is expected to succeed again.
                Assert.Equal(0, Usb.openMixer());
                int count = 0;
                double value = 0;
                Assert.Equal(0, Usb.setAttenuator(1234));
                Assert.Equal(0, Usb.readBackAttenuator(ref count));
                Assert.Equal(1234, count);
                // 4096 is one above LoAttenDacMax, and the call is expected to return -13.
                Assert.Equal(-13, Usb.setAttenuator(4096));
                Assert.Equal(0, Usb.readDetectorVoltage(ref value));
                Assert.Equal(-0.3, value);
                Assert.Equal(0, Usb.readDetectorCount(ref count));
                // The -0.3 V detector reading comes back as a count of -300, a factor of 1000.
                Assert.Equal(-300, count);
                // Runs one LED call, asserts that it returned 0, and then reads the LED entry it
                // should have changed.
                Func<Func<int>, string, string> led = (call, name) => { Assert.Equal(0, call()); return mixer.Read(name); };
                Assert.Equal(new[] { "1", "0", "1", "0", "1", "0" }, new[] { led(Usb.ledPowerOn, "led_power"), led(Usb.ledPowerOff, "led_power"),
                    led(Usb.ledBusyOn, "led_busy"), led(Usb.ledBusyOff, "led_busy"), led(Usb.ledErrorOn, "led_error"), led(Usb.ledErrorOff, "led_error") });
                Assert.Equal(0, Usb.setAlarmThreshold(-0.1));
                Assert.Equal(0, Usb.getAlarmThreshold(ref value));
                Assert.Equal(-0.1, value);
                Assert.Equal(0, Usb.clearAlarmThreshold());
                Usb.getAlarmThreshold(ref value);
                // After clearAlarmThreshold, the threshold is expected to read back as 0.
                Assert.Equal(0, value);
                Assert.Equal(0, Usb.triggerAlarmThreshold());
                Assert.Equal(0, Usb.triggerAlarm());

                string text = null;
                Assert.Equal(0, Usb.getFWAlphaVersion(ref text));
                Assert.Equal("A.2.05", text);
                Assert.Equal(0, Usb.GetDescriptorModel(out text));
                Assert.Equal("M1971E-001", text);
                try
                {
                    // Index 0 reads out the info data and index 5 writes to the IF corrections
                    // entry. In both cases the file's text must equal the entry's text.
                    Assert.Equal(0, Usb.readMixerCalData(0, "J14.xml"));
                    Assert.Equal(mixer.Read("ExtMixInfoData.xml"), File.ReadAllText("J14.xml"));
                    Assert.Equal(0, Usb.writeMixerCalData(5, "J14.xml"));
                    Assert.Equal(mixer.Read("ExtMixInfoData.xml"), mixer.Read("IFCorrections.xml"));
                    File.Delete("J14.xml");
                    // A read of index 3 is expected to fail and to create no file.
                    Assert.NotEqual(0, Usb.readMixerCalData(3, "J14.xml"));
                    Assert.False(File.Exists("J14.xml"));
                }
                finally
                {
                    File.Delete("J14.xml");
                }

                uint handle = 0;
                // Only a path whose serial part matches the connected mixer opens; another serial
                // gives -3.
                Assert.Equal(0, Usb.openMixerByPath(@"\\?\usb#vid_2a8d&pid_110b#j14#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", ref handle));
                Assert.NotEqual(0u, handle);
                Assert.Equal(-3, Usb.openMixerByPath(@"\\?\usb#vid_2a8d&pid_110b#other#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", ref handle));
                Assert.Equal(0, Usb.closeMixer());
                // A second close fails with -15, the same code as a call on a handle that is no
                // longer open.
                Assert.Equal(-15, Usb.closeMixer());
                // With no open mixer the descriptor buffer stays empty: the call returns, with no model.
                int descriptorResult = 0;
                // The call runs on its own thread with a five-second join, so a call that never
                // returns fails the test instead of hanging it.
                Thread descriptor = new Thread(() => descriptorResult = Usb.GetDescriptorModel(out text)) { IsBackground = true };
                descriptor.Start();
                Assert.True(descriptor.Join(5000));
                Assert.Equal(-1, descriptorResult);
                Assert.Equal(String.Empty, text);
                // Reopening is expected to succeed after the explicit close.
                Assert.Equal(0, Usb.openMixer());
            }
        }

        [Fact]
        public void J15_CalibrationCache()
        {
            using (TestMixer mixer = new TestMixer("J15"))
            {
                mixer.Connect();
                // Cache files are named by the prefix, the table kind and the calibration stamp;
                // the NormDual cache must not hold the table's root element as plain text.
                string cache = mixer.CachePrefix + "NormDual-031524-143000.enc";
                Assert.True(File.Exists(mixer.CachePrefix + "AuxIf-031524-143000.enc"));
                Assert.DoesNotContain("ExtMixTaoRfNorDualCorrection", File.ReadAllText(cache));

                // Unplugs and replugs the mixer, waits for each state, and then makes it ready so
                // that corrections are served.
                Action replug = () =>
                {
                    mixer.Unplug();
                    TestMixer.WaitFor(() => ExternalMixerUSB.ExtMixState == State.NotConnected);
                    mixer.Plug();
                    TestMixer.WaitFor(() => ExternalMixerUSB.ExtMixState == State.Connected);
                    Usb.readyForUse();
                };
                // The device's NormDual table is changed and its Aux IF entry is damaged, but the
                // stamp is unchanged.
                mixer.Set("NormDualRFCorrections.xml", TestMixer.NormDual(1)).Set("AuxIFCorrections.xml", "<damaged/>");
                replug();
                // The same -2 and two aux rows as before show that both tables come from the
                // cache, not from the changed device entries.
                Assert.Equal(-2, Usb.RfCorrectionAtFreq(60e9, 6));
                Assert.Equal(2, Usb.GetAuxIfOutput().Length);

                // With the NormDual cache unreadable, the next connection gives -3, a value the
                // cached table did not give, so the device's changed table is read.
                File.WriteAllText(cache, "damaged");
                replug();
                Assert.Equal(-3, Usb.RfCorrectionAtFreq(60e9, 6));
            }
        }
    }
}
