/*
 * Holds correction data for one harmonic and RF frequency as lists of tuples and per-integer-key
 * dictionaries, and defines how such vectors sort. CompareTo orders vectors by absolute harmonic,
 * then by RF frequency, while the shared TupleComparer orders tuples by their first item alone,
 * for sorting or searching a tuple list by frequency.
 */
using System;
using System.Collections.Generic;

namespace HADS
{
    public class Phoenix3CorrectionVector : IComparable<Phoenix3CorrectionVector>
    {
        public Phoenix3CorrectionVector()
        {
        }

        public Phoenix3CorrectionVector(int harmonic, double rfFrequency)
        {
            RfFrequency = rfFrequency;
            Harmonic = harmonic;
        }
        public double RfFrequency { get; set; }
        public int Harmonic { get; set; }
        public double LOVoltageTarget { get; set; }
        /// <summary>
        /// No constructor creates these lists or dictionaries, so they stay null until assigned.
        /// </summary>
        public List<Tuple<double, double>> RawCorrections { get; set; }
        public List<Tuple<double, double>> RawPositiveMixCorrections { get; set; }
        public List<Tuple<double, double>> PhaseCorrections { get; set; }
        public List<Tuple<double, double>> PositiveMixPhaseCorrections { get; set; }
        public double DualConvPathRfCorrection { get; set; }
        public double DualConvPathRfPosMixCorrection { get; set; }
        public Dictionary<int, List<Tuple<double, double>>> Corrections { get; set; }
        public Dictionary<int, List<Tuple<double, double>>> PositiveMixCorrections { get; set; }
        public List<Tuple<double, double>> AuxIfCorrections { get; set; }
        public List<Tuple<double, double>> AuxIfPhaseCorrections { get; set; }
        /// <summary>
        /// Sorts by harmonic number (ascending absolute value) followed by rf frequency within the same harmonic number
        /// </summary>
        /// <param name="other">The object to compare with.</param>
        public int CompareTo(Phoenix3CorrectionVector other)
        {
            // Sign is ignored: harmonics -3 and 2 compare as 3 and 2, so -3 sorts after 2, while
            // -2 and 2 tie and fall through to frequency.
            if (Math.Abs(other.Harmonic) != Math.Abs(Harmonic))
            {
                return Math.Abs(Harmonic).CompareTo(Math.Abs(other.Harmonic));
            }
            return RfFrequency.CompareTo(other.RfFrequency);
        }

        /// <summary>
        /// Used for comparing a correction tuple based on frequency.
        /// </summary>
        public class FrequencyTupleComparer : IComparer<Tuple<double,double>>
        {
            public int Compare(Tuple<double, double> x, Tuple<double, double> y)
            {
                // Tuples with equal first items compare as equal, whatever their second items.
                return x.Item1.CompareTo(y.Item1);
            }
        }

        /// <summary>
        /// The comparer keeps no state, so this one static instance serves every caller.
        /// </summary>
        public static FrequencyTupleComparer TupleComparer = new FrequencyTupleComparer();
    }
}
