/*
 * Tests drive the shared ExternalMixerUSB singleton through TestMixer fixtures, each of which
 * stages mixer files, connects, and is disposed before the next one starts. They check
 * correction-vector ordering, how the calibration timestamp is parsed and used to name cache
 * files, and how a single-path model ignores IF-path and PLL settings. They also check that
 * settings left by one mixer do not carry over to the next, that A.1 firmware skips the aux-IF
 * data, and that a malformed aux-IF file still lets the mixer connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.SAPhysics.ExternalMixing;
using HADS;
using Xunit;

namespace HADS.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    [Collection("Mixer")]
    public class RuleTests
    {
        /// <summary>
        /// Every test uses this one instance, so the shared xUnit collection keeps these tests from
        /// running in parallel against the same state.
        /// </summary>
        private static ExternalMixerUSB Usb { get { return ExternalMixerUSB.Instance; } }

        [Fact]
        public void VectorsSortByAbsoluteHarmonicThenRf_TuplesByFrequencyAlone()
        {
            List<Phoenix3CorrectionVector> vectors = new List<Phoenix3CorrectionVector>
            {
                new Phoenix3CorrectionVector(-4, 1e9), new Phoenix3CorrectionVector(2, 9e9),
                new Phoenix3CorrectionVector(-2, 5e9), new Phoenix3CorrectionVector(4, 0.5e9)
            };
            vectors.Sort();
            // Sorting by the absolute harmonic and then by RF gives |-2| at 5e9, then |2| at 9e9,
            // then |4| at 0.5e9, then |-4| at 1e9.
            Assert.Equal(new[] { 5e9, 9e9, 0.5e9, 1e9 }, vectors.Select(v => v.RfFrequency));
            // The sign of the harmonic is ignored, so -2 and 2 at the same RF compare as equal.
            Assert.Equal(0, new Phoenix3CorrectionVector(-2, 5e9).CompareTo(new Phoenix3CorrectionVector(2, 5e9)));

            List<Tuple<double, double>> tuples = new List<Tuple<double, double>> { Tuple.Create(900.0, 1.0), Tuple.Create(100.0, 2.0), Tuple.Create(322.0, 3.0) };
            tuples.Sort(Phoenix3CorrectionVector.TupleComparer);
            Assert.Equal(new[] { 100.0, 322, 900 }, tuples.Select(t => t.Item1));
            // Index 1 is found even though Item2 is 99 rather than 3, which shows that
            // TupleComparer looks only at Item1.
            Assert.Equal(1, tuples.BinarySearch(Tuple.Create(322.0, 99.0), Phoenix3CorrectionVector.TupleComparer));
        }

        [Fact]
        public void CalibrationDateAndTheCacheKeyItMakes()
        {
            using (TestMixer mixer = new TestMixer("RD1"))
            {
                mixer.Set("ExtMixInfoData.xml", TestMixer.Info("RD1", "M1971E-001", "16/04/2025 09:05:07"));
                mixer.Connect();
                Assert.Equal("041625-090507", Usb.CalibrationDateTime);
                // After connecting, the reformatted timestamp becomes part of the encrypted
                // NormDual cache file name.
                Assert.True(File.Exists(mixer.CachePrefix + "NormDual-041625-090507.enc"));
            }
            using (TestMixer mixer = new TestMixer("RD2"))
            {
                mixer.Set("ExtMixInfoData.xml", TestMixer.Info("RD2", "M1971E-001", "not a date"));
                mixer.Connect();
                Assert.Null(Usb.CalibrationDateTime);
                Assert.Equal("not a date", Usb.CalibrationTimeStamp);
                // An unparseable timestamp leaves CalibrationDateTime null and keeps the raw text
                // in CalibrationTimeStamp. No cache file is written, yet the four correction
                // entries still load.
                Assert.DoesNotContain(Directory.GetFiles("."), f => Path.GetFileName(f).StartsWith(mixer.CachePrefix));
                Assert.Equal(4, Usb.CorrectionList.Count);
            }
        }

        [Fact]
        public void SinglePathMixerHasNoIfPathsNoPllAndNoAuxOutput()
        {
            using (TestMixer mixer = new TestMixer("RS", "M1970W-001"))
            {
                mixer.Remove("product").Connect();
                // The frequency is captured before the setters run so that the check below proves
                // the write was ignored.
                double pllFrequency = Usb.PLLFrequency;
                Assert.Empty(Usb.SupportedIFPaths);
                Assert.True(Double.IsNaN(Usb.MaxAuxIfFrequency));
                // This model exposes no IF paths, so the requests for the dual path and for the
                // PLL are dropped and the Normal path stays in effect.
                Usb.IFPath = ExternalMixerIFPath.Dual;
                Assert.Equal(ExternalMixerIFPath.Normal, Usb.IFPath);
                Usb.PLLEnabled = true;
                Usb.PLLFrequency = 3000e6;
                Assert.False(Usb.PLLEnabled);
                Assert.Equal(pllFrequency, Usb.PLLFrequency);
                Assert.Equal(ExternalMixerPLLState.Disabled, Usb.GetPLLState());
                Assert.Null(Usb.GetAuxIfOutput());

                string model;
                // With the product entry removed, the descriptor lookup returns -1 and an empty
                // model string.
                Assert.Equal(-1, Usb.GetDescriptorModel(out model));
                Assert.Equal(String.Empty, model);
            }
        }

        [Fact]
        public void SwappedMixerStartsFromTheDefaultsNotThePreviousMixer()
        {
            using (TestMixer dual = new TestMixer("RW1"))
            {
                dual.Connect();
                Usb.IFPath = ExternalMixerIFPath.Dual;
                Usb.PLLEnabled = true;
                Assert.True(Usb.PLLEnabled);
            }
            using (TestMixer single = new TestMixer("RW2", "M1970W-001"))
            {
                // This single-path mixer must come up with the Normal path and the PLL off, even
                // though the previous mixer set Dual and enabled its PLL.
                single.Connect().readyForUse();
                Assert.Equal(ExternalMixerIFPath.Normal, Usb.IFPath);
                Assert.False(Usb.PLLEnabled);
                Assert.Equal(-2, Usb.RfCorrectionAtFreq(60e9, 6));
                Assert.Equal(0.1, Usb.MixerTempCorrection, 9);
            }
            using (TestMixer older = new TestMixer("RW3", "M1970E-001").OlderFormat())
            {
                older.Set("ExtMixInfoData.xml", TestMixer.Values("ExtMixTaoInfo", 4, "M1970E-001", "RW3", "15032024 2:30:00 PM", "A.2.05", "B", 0, 0.02, 25, 30, 4095, -0.03, 850));
                older.Connect().readyForUse();
                // A mixer in the older format reports that it did not supply the combined XML.
                Assert.False(Usb.CombinedXmlFormatProvided);
                Assert.Equal(1.5, Usb.RfCorrectionAtFreq(10.5e9, 2), 9);
            }
        }

        [Fact]
        public void FirmwareA1SkipsTheAuxIfFile()
        {
            using (TestMixer mixer = new TestMixer("RA1", "M1971E-003", "A.1.02.3456789"))
            {
                mixer.Connect();
                string version = null;
                Usb.getFWAlphaVersion(ref version);
                // The alpha version is cut to its first ten characters.
                Assert.Equal("A.1.02.345", version);
                Assert.Empty(Usb.GetAuxIfOutput());
                // With A.1 firmware, GetAuxIfOutput returns an empty result and no AuxIf cache
                // file is created.
                Assert.False(File.Exists(mixer.CachePrefix + "AuxIf-031524-143000.enc"));
            }
        }

        [Fact]
        public void AuxIfFileWithoutItsRootLightsTheErrorLedAndStillConnects()
        {
            using (TestMixer mixer = new TestMixer("RE"))
            {
                // The aux-IF file has a FrequencyTable element but not its expected root, so the
                // error LED reads "1", the aux output is empty, and Connect still completes.
                mixer.Set("AuxIFCorrections.xml", "<FrequencyTable/>").Connect();
                Assert.Equal("1", mixer.Read("led_error"));
                Assert.Empty(Usb.GetAuxIfOutput());
            }
        }
    }
}
