// Stand-in for the maker's external mixing types (Agilent.SAPhysics.ExternalMixing and
// Keysight.SAPhysics.ExternalMixing): the members that ExternalMixerUSB names.
namespace Agilent.SAPhysics.ExternalMixing
{
    public enum ExternalMixerIFPath
    {
        Normal,
        Auxiliary,
        Dual
    }

    // The Phoenix.dll stand-in reports 0 for a disabled PLL and 1 for an enabled, locked one.
    public enum ExternalMixerPLLState
    {
        Disabled = 0,
        Locked = 1
    }

    public enum MixerSelection
    {
        Model_Undefined,
        Model_M1970V_001,
        Model_M1970V_002,
        Model_M1970V_003,
        Model_M1970W_001,
        Model_M1970C_001,
        Model_M1970E_001,
        Model_M1970E_002,
        Model_M1971E_001_M1971E_003,
        Model_M1971V_001_M1971V_002,
        Model_M1971W_001_M1971W_003
    }
}

namespace Keysight.SAPhysics.ExternalMixing
{
    // One expanded Aux IF row: IF frequencies in Hz with their magnitude and phase corrections.
    public class CorrectionInfo
    {
        public double RfFrequency { get; set; }
        public int Harmonic { get; set; }
        public double[] IfFrequencies { get; set; }
        public double[] MagnitudeCorrections { get; set; }
        public double[] PhaseCorrections { get; set; }
    }
}
