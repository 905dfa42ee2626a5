// Stand-in for LabVIEW NXG (not the real product): waveforms, their timing and their extended property dictionary.
using System;
using System.Collections.Specialized;

namespace NationalInstruments
{
    // Keys are strings, values any object; keeps insertion order.
    public class ExtendedPropertyDictionary : OrderedDictionary
    {
    }

    public class WaveformTiming
    {
        public DateTime StartTime { get; private set; }
        public TimeSpan SampleInterval { get; private set; }

        public static WaveformTiming CreateWithRegularInterval(TimeSpan sampleInterval, DateTime startTime) =>
            new WaveformTiming { SampleInterval = sampleInterval, StartTime = startTime };
    }

    public class PrecisionWaveformTiming
    {
        public PrecisionDateTime StartTime { get; private set; }
        public PrecisionTimeSpan SampleInterval { get; private set; }

        public static PrecisionWaveformTiming CreateWithRegularInterval(PrecisionTimeSpan sampleInterval, PrecisionDateTime startTime) =>
            new PrecisionWaveformTiming { SampleInterval = sampleInterval, StartTime = startTime };

        public static PrecisionWaveformTiming FromWaveformTiming(WaveformTiming timing) =>
            CreateWithRegularInterval(new PrecisionTimeSpan(timing.SampleInterval.TotalSeconds), new PrecisionDateTime(timing.StartTime));

        internal WaveformTiming ToWaveformTiming() =>
            WaveformTiming.CreateWithRegularInterval(TimeSpan.FromSeconds(SampleInterval.TotalSeconds), StartTime.ToDateTime());

        internal static PrecisionWaveformTiming Default => CreateWithRegularInterval(new PrecisionTimeSpan(1), PrecisionDateTime.MinValue);
    }

    // What DataServices needs of every waveform: its samples (Y), timing and attributes.
    internal interface IWaveform
    {
        Array Data { get; set; }
        PrecisionWaveformTiming PrecisionTiming { get; set; }
        ExtendedPropertyDictionary ExtendedProperties { get; }
    }

    // Samples, timing and attributes of AnalogWaveform<T> and ComplexWaveform<T>.
    public abstract class SampledWaveform<T> : IWaveform
    {
        protected T[] Samples = new T[0];

        public T[] GetRawData() => (T[])Samples.Clone();

        public PrecisionWaveformTiming PrecisionTiming { get; set; } = PrecisionWaveformTiming.Default;

        public ExtendedPropertyDictionary ExtendedProperties { get; } = new ExtendedPropertyDictionary();

        Array IWaveform.Data
        {
            get => Samples;
            set => Samples = (T[])value;
        }
    }

    public class AnalogWaveform<T> : SampledWaveform<T>
    {
        public static AnalogWaveform<T> FromArray1D(T[] data) => new AnalogWaveform<T> { Samples = (T[])data.Clone() };

        public WaveformTiming Timing
        {
            get => PrecisionTiming.ToWaveformTiming();
            set => PrecisionTiming = PrecisionWaveformTiming.FromWaveformTiming(value);
        }
    }

    public class ComplexWaveform<T> : SampledWaveform<T>
    {
        public static ComplexWaveform<T> FromArray1D(T[] data) => new ComplexWaveform<T> { Samples = (T[])data.Clone() };
    }

    // Samples x signals, each state 0 or 1.
    public class DigitalWaveform : IWaveform
    {
        /// <summary>
        /// This stub stores each state as a plain byte, 0 or 1. The library's DigitalWaveform holds
        /// DigitalState values, which also cover states other than low and high.
        /// </summary>
        private byte[,] _states;

        public DigitalWaveform(int sampleCount, int signalCount)
        {
            _states = new byte[sampleCount, signalCount];
        }

        // One sample per port byte, eight signals (bit 0 first).
        public static DigitalWaveform FromPort(byte[] port)
        {
            var waveform = new DigitalWaveform(port.Length, 8);
            for (int i = 0; i < port.Length; i++)
            {
                for (int bit = 0; bit < 8; bit++)
                {
                    waveform._states[i, bit] = (byte)((port[i] >> bit) & 1);
                }
            }
            return waveform;
        }

        public PrecisionWaveformTiming PrecisionTiming { get; set; } = PrecisionWaveformTiming.Default;

        public ExtendedPropertyDictionary ExtendedProperties { get; } = new ExtendedPropertyDictionary();

        Array IWaveform.Data
        {
            get => _states;
            set => _states = (byte[,])value;
        }
    }
}
