// The calling program's part: connect the mixer, print its identity and the corrections at an RF,
// harmonic and IF given on the command line (the RF correction at the 322.5 MHz IF centre), its IF paths and PLL state.
using System;
using System.Globalization;
using System.Threading;
using HADS;

namespace ConnectMixer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The arguments are positional and parsed with the invariant culture, so "70e9" or
            // "322.5e6" read the same under any locale. A missing argument falls back to 70 GHz,
            // harmonic 6 and 322.5 MHz. A harmonic can only be given after an RF, and a malformed
            // value throws.
            double rf = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 70e9;
            int harmonic = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 6;
            double intermediate = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 322.5e6;

            ExternalMixerUSB mixer = ExternalMixerUSB.Instance;
            // The handler sets this event and Main blocks on it, so nothing past the wait runs
            // before the mixer reports Connected.
            ManualResetEventSlim connected = new ManualResetEventSlim(false);
            // Subscribing before initUsbMonitor means a Connected state raised while the monitor
            // starts is still caught.
            mixer.StateChangedEvent += (sender, state) =>
            {
                Console.WriteLine("State: {0}", state);
                if (state == ExternalMixerUSB.ExternalMixerState.Connected)
                {
                    connected.Set();
                }
            };
            mixer.initUsbMonitor();
            // After 5 seconds without Connected the monitor is stopped before returning 1, so it
            // is not left running.
            if (!connected.Wait(TimeSpan.FromSeconds(5)))
            {
                Console.WriteLine("No mixer found.");
                mixer.stopUsbMonitor();
                return 1;
            }

            Console.WriteLine("Model: {0}  Serial: {1}  Calibrated: {2}", mixer.Model, mixer.Serial, mixer.CalibrationDateTime);
            mixer.readyForUse();
            Console.WriteLine("RF correction at {0} Hz, harmonic {1}: {2} dB", rf, harmonic, mixer.RfCorrectionAtFreq(rf, harmonic));
            // The IF correction is taken at the given IF against the 322.5 MHz reference, for the
            // same RF and harmonic as the line above.
            Console.WriteLine("IF correction at {0} Hz against 322.5 MHz: {1} dB", intermediate,
                mixer.IFCorrectionAtIFFreq(intermediate, 322.5e6, rf, harmonic, true));
            Console.WriteLine("IF paths: {0}", String.Join(", ", mixer.SupportedIFPaths));
            Console.WriteLine("PLL: {0}", mixer.GetPLLState());
            // The monitor is stopped on the success path too, before returning 0.
            mixer.stopUsbMonitor();
            return 0;
        }
    }
}
