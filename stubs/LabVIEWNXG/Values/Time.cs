// Stand-in for LabVIEW NXG (not the real product): PrecisionDateTime and PrecisionTimeSpan (a timestamp and a time span).
using System;
using System.Globalization;

namespace NationalInstruments
{
    public struct PrecisionDateTime : IEquatable<PrecisionDateTime>, IFormattable
    {
        /// <summary>
        /// This stub keeps only a DateTime, so a timestamp here is no finer than one 100-nanosecond
        /// tick. The library's PrecisionDateTime holds fractions of a second finer than a DateTime
        /// tick.
        /// </summary>
        private readonly DateTime _value;

        public PrecisionDateTime(DateTime value)
        {
            _value = value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value;
        }

        public static PrecisionDateTime MinValue => new PrecisionDateTime(new DateTime(0, DateTimeKind.Utc));

        public DateTime ToDateTime() => _value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(_value, DateTimeKind.Utc) : _value;

        public PrecisionDateTime ToLocalTime() => new PrecisionDateTime(ToDateTime().ToLocalTime());

        public PrecisionDateTime ToUniversalTime() => new PrecisionDateTime(ToDateTime().ToUniversalTime());

        public string ToString(string format, IFormatProvider provider) => ToDateTime().ToString(format, provider);

        // The value text form: ISO 8601 in UTC, e.g. 2024-05-01T12:00:00.0000000Z.
        public override string ToString() => ToDateTime().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        // A text without zone (as ToLocalTime().ToString(...) writes it) is read as local time.
        public static bool TryParse(string text, IFormatProvider provider, DateTimeStyles styles, out PrecisionDateTime result)
        {
            string pattern = (provider as DateTimeFormatInfo)?.FullDateTimePattern;
            bool ok = (pattern != null && DateTime.TryParseExact(text, pattern, provider, styles, out var value))
                || DateTime.TryParse(text, provider, styles, out value);
            // ToLocalTime clamps at DateTime.MinValue west of UTC; that text stands for MinValue.
            result = ok && value.Ticks != 0 ? new PrecisionDateTime(value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Local) : value) : MinValue;
            return ok;
        }

        internal static bool TryParseRoundTrip(string text, out PrecisionDateTime result)
        {
            bool ok = DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value);
            result = ok ? new PrecisionDateTime(DateTime.SpecifyKind(value, DateTimeKind.Utc)) : MinValue;
            return ok;
        }

        public bool Equals(PrecisionDateTime other) => ToDateTime().ToUniversalTime() == other.ToDateTime().ToUniversalTime();
        public override bool Equals(object obj) => obj is PrecisionDateTime other && Equals(other);
        public override int GetHashCode() => ToDateTime().ToUniversalTime().GetHashCode();
    }

    public struct PrecisionTimeSpan
    {
        public PrecisionTimeSpan(double seconds)
        {
            TotalSeconds = seconds;
        }

        public double TotalSeconds { get; }
    }
}
