// Stand-in for LabVIEW NXG (not the real product): DataServices — default values, conversion and the value text form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;

namespace NationalInstruments.DataValues
{
    // Values as .NET objects: Boolean bool, String string, Int8..UInt64 sbyte/short/int/long/byte/ushort/uint/ulong,
    // Single float, Double and Extended double, ComplexSingle, ComplexDouble (also ComplexExtended), Enum its underlying
    // integer, Path NIPath, Timestamp PrecisionDateTime, Variant NIVariant, Refnum and AutomationRefnum Refnum, Tag string,
    // TagRefnum TagRefnum, AnalogWaveform<T> AnalogWaveform<T> (ComplexWaveform<T> for complex T), DigitalWaveform,
    // Cluster DynamicCluster (ICluster), Array a .NET array of the element's type and the array's rank (double[], double[,]),
    // an array of clusters a ClusterFieldCollection.
    //
    // Value text form (ParseValue / FormatValue), invariant culture:
    //   Boolean true|false; integers 42; Single/Double/Extended round-trip ("R"; NaN, Infinity, -Infinity);
    //   complex 1.5+2i or 1.5-2i; Enum the item name (a number is read too); Refnum/AutomationRefnum the number;
    //   String, Tag, TagRefnum, Path (Windows form), Timestamp (ISO 8601 UTC, 2024-05-01T12:00:00.0000000Z) and
    //   Variant (Type=value, e.g. Double=1.5 or Array<Int32>=[1,2]; empty text for an empty variant):
    //   the text as it is at top level, in double quotes (escapes \" \\ \n \r \t) inside arrays and clusters;
    //   Array [1,2,3], rank 2 [[1,2],[3,4]], empty []; Cluster {x:1.5,ok:true} (positional {1.5,true} is read too,
    //   missing fields take their defaults); AnalogWaveform {t0:"2024-05-01T12:00:00.0000000Z",dt:0.001,Y:[1,2,3]};
    //   DigitalWaveform the same with Y samples x signals [[0,1],[1,0]].
    public static class DataServices
    {
        private static readonly object Fail = new object();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Numbers between widths (Convert's rounding, clamped at the target's range), to/from variants, arrays element-wise
        // (from any array or enumerable of the rank), clusters field-wise (from ICluster, IDictionary by name, IList by position),
        // waveforms (from any waveform or a t0/dt/Y dictionary). False when the value cannot be converted.
        public static bool TryConvertData(object value, NIType type, out object converted)
        {
            var result = To(value, type);
            converted = result == Fail ? null : result;
            return result != Fail;
        }

        internal static object DefaultOf(NIType t)
        {
            switch (t.Kind)
            {
                case NITypeKind.Field:
                case NITypeKind.Enum:
                    return DefaultOf(t.Inner);
                case NITypeKind.Unknown:
                    return null;
                case NITypeKind.String:
                    return string.Empty;
                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray:
                    return To(new object[0], t);
                case NITypeKind.Cluster:
                    return new DynamicCluster(t.Fields.Select(f => f.Name), t.Fields.Select(DefaultOf)) { Type = t };
            }
            if (t.IsAnalogWaveform || t.IsOpaque("DigitalWaveform"))
            {
                return To(new Dictionary<string, object> { ["Y"] = new object[0] }, t);
            }
            switch (t.Name)
            {
                case "Path":
                    return new NIPath();
                case "Timestamp":
                    return PrecisionDateTime.MinValue;
                case "Variant":
                    return new NIVariant(null, NIType.Scalar("Unknown"));
                case "Tag":
                    return string.Empty;
            }
            return Activator.CreateInstance(t.ToClr());
        }

        private static object To(object v, NIType t)
        {
            if (t.Kind == NITypeKind.Field)
            {
                t = t.Inner;
            }
            if (t.IsUnknown())
            {
                return v;
            }
            if (t.IsOpaque("Variant"))
            {
                return v as NIVariant ?? new NIVariant(v, v.GetNIType());
            }
            if (v is NIVariant variant)
            {
                return To(variant.Data, t);
            }
            if (v == null)
            {
                return Fail;
            }
            switch (t.Kind)
            {
                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray:
                    return ToArray(v, t);
                case NITypeKind.Cluster:
                    return ToCluster(v, t);
                case NITypeKind.Enum:
                    int index = v is string name ? Array.IndexOf(t.EnumNames, name.Trim()) : -1;
                    return To(index >= 0 ? index : v, t.Inner);
                case NITypeKind.Boolean:
                    return v is bool ? v : v is string s ? (bool.TryParse(s.Trim(), out bool b) ? b : Fail) : IsNumber(v) ? Convert.ToBoolean(v, Inv) : Fail;
                case NITypeKind.String:
                    return v is string ? v : v is TagRefnum tag ? tag.Value : Fail;
                case NITypeKind.ComplexSingle:
                case NITypeKind.ComplexDouble:
                case NITypeKind.ComplexExtended:
                    ComplexDouble c;
                    if (v is ComplexDouble cd)
                    {
                        c = cd;
                    }
                    else if (v is ComplexSingle cs)
                    {
                        c = new ComplexDouble(cs.Real, cs.Imaginary);
                    }
                    else if (!(v is string text && ComplexDouble.TryParse(text, out c)))
                    {
                        var real = ToNumber(v, typeof(double));
                        if (real == Fail)
                        {
                            return Fail;
                        }
                        c = new ComplexDouble((double)real, 0);
                    }
                    return t.Kind == NITypeKind.ComplexSingle ? new ComplexSingle((float)c.Real, (float)c.Imaginary) : (object)c;
                case NITypeKind.OpaqueIndirect:
                    return ToOpaque(v, t);
            }
            return ToNumber(v, t.ToClr());
        }

        private static bool IsNumber(object v) =>
            v is IConvertible c && c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.Decimal;

        private static object ToNumber(object v, Type clr)
        {
            if (v is string s)
            {
                if (decimal.TryParse(s, NumberStyles.Float, Inv, out decimal d))
                {
                    v = d;
                }
                else if (double.TryParse(s, NumberStyles.Float, Inv, out double x))
                {
                    v = x;
                }
                else
                {
                    return Fail;
                }
            }
            else if (v is bool b)
            {
                v = b ? 1 : 0;
            }
            else if (!IsNumber(v))
            {
                return Fail;
            }
            try
            {
                return Convert.ChangeType(v, clr, Inv);
            }
            catch (OverflowException)
            {
                double x = Convert.ToDouble(v, Inv);
                return double.IsNaN(x) ? Convert.ChangeType(0, clr, Inv) : clr.GetField(x < 0 ? "MinValue" : "MaxValue").GetValue(null);
            }
        }

        private static object ToOpaque(object v, NIType t)
        {
            if (t.IsAnalogWaveform || t.Name == "DigitalWaveform")
            {
                return ToWaveform(v, t);
            }
            switch (t.Name)
            {
                case "Path":
                    return v is NIPath ? v : v is string path ? WindowsPathParser.Instance.ParsePath(path) : Fail;
                case "Timestamp":
                    if (v is DateTime time)
                    {
                        return new PrecisionDateTime(time);
                    }
                    return v is PrecisionDateTime ? v : v is string s && PrecisionDateTime.TryParseRoundTrip(s, out var p) ? p : Fail;
                case "Refnum":
                case "AutomationRefnum":
                    return v is Refnum ? v : ToNumber(v, typeof(long)) is long cookie ? new Refnum(cookie) : Fail;
                case "TagRefnum":
                    return v is TagRefnum ? v : v is string name ? new TagRefnum(name) : Fail;
                case "Tag":
                    return v is string ? v : v is TagRefnum tag ? tag.Value : Fail;
            }
            return Fail;
        }

        // The fields a waveform shows as a cluster (t0, dt, Y).
        private static NIType WaveformShape(NIType t) => NIType.MakeCluster(new[]
        {
            NIType.MakeField("t0", NIType.Scalar("Timestamp")),
            NIType.MakeField("dt", NIType.Scalar("Double")),
            NIType.MakeField("Y", t.IsAnalogWaveform ? NIType.MakeArray(t.Inner, 1) : NIType.MakeArray(NIType.Scalar("UInt8"), 2))
        });

        private static object ToWaveform(object v, NIType t)
        {
            var clr = t.ToClr();
            if (clr.IsInstanceOfType(v))
            {
                return v;
            }
            var target = t.IsAnalogWaveform ? (IWaveform)Activator.CreateInstance(clr) : new DigitalWaveform(0, 0);
            object y, attributes = null;
            if (v is IWaveform source)
            {
                y = source.Data;
                target.PrecisionTiming = source.PrecisionTiming;
                attributes = source.ExtendedProperties;
            }
            else
            {
                var d = v is ICluster cluster ? cluster.Names.Zip(cluster, (n, x) => new KeyValuePair<string, object>(n, x)).ToDictionary(p => p.Key, p => p.Value)
                    : v as IDictionary<string, object>;
                if (d == null || !d.TryGetValue("Y", out y))
                {
                    return Fail;
                }
                var t0 = d.TryGetValue("t0", out var t0Value) ? To(t0Value, NIType.Scalar("Timestamp")) : PrecisionDateTime.MinValue;
                var dt = d.TryGetValue("dt", out var dtValue) ? To(dtValue, NIType.Scalar("Double")) : 1.0;
                if (t0 == Fail || dt == Fail)
                {
                    return Fail;
                }
                target.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)dt), (PrecisionDateTime)t0);
                d.TryGetValue("attributes", out attributes);
            }
            var data = To(y, WaveformShape(t).Fields[2]);
            if (data == Fail)
            {
                return Fail;
            }
            target.Data = (Array)data;
            if (attributes is IDictionary map)
            {
                foreach (DictionaryEntry e in map)
                {
                    target.ExtendedProperties[e.Key] = e.Value;
                }
            }
            else if (attributes is IEnumerable list)
            {
                foreach (var pair in list.OfType<IDictionary<string, object>>().SelectMany(x => x))
                {
                    target.ExtendedProperties[pair.Key] = pair.Value;
                }
            }
            return target;
        }

        private static object ToCluster(object v, NIType t)
        {
            Func<string, int, object> get;
            if (v is ICluster cluster)
            {
                var names = cluster.Names.ToList();
                var values = cluster.ToList();
                get = (n, i) => names.IndexOf(n) >= 0 ? values[names.IndexOf(n)] : i < values.Count ? values[i] : Fail;
            }
            else if (v is IDictionary<string, object> d)
            {
                get = (n, i) => d.TryGetValue(n, out var x) ? x : Fail;
            }
            else if (v is IDictionary map)
            {
                get = (n, i) => map.Contains(n) ? map[n] : Fail;
            }
            else if (v is IList list && !(v is string))
            {
                get = (n, i) => i < list.Count ? list[i] : Fail;
            }
            else
            {
                return Fail;
            }
            var fields = new object[t.Fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                var x = get(t.Fields[i].Name, i);
                fields[i] = x == Fail ? Fail : To(x, t.Fields[i]);
                if (fields[i] == Fail)
                {
                    return Fail;
                }
            }
            return new DynamicCluster(t.Fields.Select(f => f.Name), fields) { Type = t };
        }

        private static object ToArray(object v, NIType t)
        {
            var lengths = new List<int>();
            var items = new List<object>();
            if (v is Array a && a.Rank > 1 && a.Rank == t.Rank)
            {
                lengths.AddRange(Enumerable.Range(0, a.Rank).Select(a.GetLength));
                items.AddRange(a.Cast<object>());
            }
            else if (v is ClusterFieldCollection c && c.Rank == t.Rank)
            {
                lengths.AddRange(Enumerable.Range(0, c.Rank).Select(c.GetLength));
                items.AddRange(c);
            }
            else if (!Flatten(v, t.Rank, 0, lengths, items))
            {
                return Fail;
            }
            while (lengths.Count < t.Rank)
            {
                lengths.Add(0);
            }
            var converted = new object[items.Count];
            for (int i = 0; i < converted.Length; i++)
            {
                converted[i] = To(items[i], t.Inner);
                if (converted[i] == Fail)
                {
                    return Fail;
                }
            }
            if (t.Inner.IsCluster())
            {
                return new ClusterFieldCollection(t, lengths.ToArray(), converted.Cast<ICluster>());
            }
            var array = Array.CreateInstance(t.Inner.ToClr(), lengths.ToArray());
            var index = new int[lengths.Count];
            foreach (var item in converted)
            {
                array.SetValue(item, index);
                for (int d = index.Length - 1; d >= 0 && ++index[d] == lengths[d]; d--)
                {
                    index[d] = 0;
                }
            }
            return array;
        }

        private static bool Flatten(object v, int rank, int depth, List<int> lengths, List<object> items)
        {
            if (v is string || !(v is IEnumerable e) || (v is Array a && a.Rank > 1))
            {
                return false;
            }
            var list = e.Cast<object>().ToList();
            if (lengths.Count == depth)
            {
                lengths.Add(list.Count);
            }
            else if (lengths[depth] != list.Count)
            {
                return false;
            }
            if (depth == rank - 1)
            {
                items.AddRange(list);
                return true;
            }
            return list.All(x => Flatten(x, rank, depth + 1, lengths, items));
        }

        public static string FormatValue(NIType type, object value)
        {
            var sb = new StringBuilder();
            Format(sb, type, value, false);
            return sb.ToString();
        }

        private static void Format(StringBuilder sb, NIType t, object v, bool nested)
        {
            if (t.Kind == NITypeKind.Field)
            {
                t = t.Inner;
            }
            var c = To(v, t);
            if (c == Fail)
            {
                throw new ArgumentException($"The value '{v}' is not of the type {t}.");
            }
            v = c;
            switch (t.Kind)
            {
                case NITypeKind.Unknown:
                    Text(sb, v?.ToString() ?? string.Empty, nested);
                    return;
                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray:
                    var items = ((IEnumerable)v).Cast<object>().ToList();
                    var lengths = Enumerable.Range(0, t.Rank).Select(d => ListHelper.GetLength(v, d)).ToArray();
                    int k = 0;
                    FormatDimension(sb, t.Inner, items, lengths, 0, ref k);
                    return;
                case NITypeKind.Cluster:
                    var fields = ((ICluster)v).ToList();
                    sb.Append('{');
                    for (int i = 0; i < t.Fields.Length; i++)
                    {
                        sb.Append(i > 0 ? "," : "").Append(t.Fields[i].Name).Append(':');
                        Format(sb, t.Fields[i], fields[i], true);
                    }
                    sb.Append('}');
                    return;
                case NITypeKind.Enum:
                    long index = Convert.ToInt64(v, Inv);
                    sb.Append(index >= 0 && index < t.EnumNames.Length ? t.EnumNames[index] : index.ToString(Inv));
                    return;
                case NITypeKind.Boolean:
                    sb.Append((bool)v ? "true" : "false");
                    return;
                case NITypeKind.String:
                    Text(sb, (string)v, nested);
                    return;
                case NITypeKind.Single:
                case NITypeKind.Double:
                case NITypeKind.Extended:
                    sb.Append(((IFormattable)v).ToString("R", Inv));
                    return;
                case NITypeKind.OpaqueIndirect:
                    break;
                default:
                    sb.Append(v is IFormattable f ? f.ToString(null, Inv) : v.ToString());
                    return;
            }
            if (v is IWaveform w)
            {
                var shape = WaveformShape(t);
                Format(sb, shape, new DynamicCluster(shape.Fields.Select(x => x.Name), new object[] { w.PrecisionTiming.StartTime, w.PrecisionTiming.SampleInterval.TotalSeconds, w.Data }), nested);
            }
            else if (v is NIVariant variant)
            {
                Text(sb, variant.InnerType.IsUnknown() ? string.Empty : variant.InnerType + "=" + FormatValue(variant.InnerType, variant.Data), nested);
            }
            else if (v is Refnum refnum)
            {
                sb.Append(refnum.Value.ToString(Inv));
            }
            else
            {
                Text(sb, v is NIPath path ? path.ToWindowsPath() : v.ToString(), nested);
            }
        }

        private static void FormatDimension(StringBuilder sb, NIType element, List<object> items, int[] lengths, int d, ref int k)
        {
            sb.Append('[');
            for (int i = 0; i < lengths[d]; i++)
            {
                sb.Append(i > 0 ? "," : "");
                if (d == lengths.Length - 1)
                {
                    Format(sb, element, items[k++], true);
                }
                else
                {
                    FormatDimension(sb, element, items, lengths, d + 1, ref k);
                }
            }
            sb.Append(']');
        }

        private static void Text(StringBuilder sb, string s, bool nested)
        {
            if (!nested)
            {
                sb.Append(s);
                return;
            }
            sb.Append('"');
            foreach (char ch in s)
            {
                sb.Append(ch == '"' ? "\\\"" : ch == '\\' ? "\\\\" : ch == '\n' ? "\\n" : ch == '\r' ? "\\r" : ch == '\t' ? "\\t" : ch.ToString());
            }
            sb.Append('"');
        }

        private static bool IsText(NIType t) =>
            t.Kind == NITypeKind.String || (t.Kind == NITypeKind.OpaqueIndirect && new[] { "Path", "Timestamp", "Tag", "TagRefnum", "Variant" }.Contains(t.Name));

        public static object ParseValue(NIType type, string text)
        {
            if (type.Kind == NITypeKind.Field)
            {
                type = type.Inner;
            }
            if (IsText(type))
            {
                return ParseText(type, text ?? string.Empty);
            }
            var reader = new Reader(text);
            var value = reader.Value(type);
            reader.ExpectEnd();
            return value;
        }

        private static object ParseText(NIType t, string s)
        {
            if (t.IsOpaque("Variant"))
            {
                int eq = s.IndexOf('=');
                if (eq < 0)
                {
                    return s.Trim().Length == 0 ? DefaultOf(t) : throw new FormatException($"A variant is written Type=value, not '{s}'.");
                }
                var inner = NIType.Parse(s.Substring(0, eq));
                return new NIVariant(ParseValue(inner, s.Substring(eq + 1)), inner);
            }
            if (t.IsTimestamp() && s.Trim().Length == 0)
            {
                return PrecisionDateTime.MinValue;
            }
            return Check(To(s, t), s, t);
        }

        private static object Check(object value, string text, NIType t) =>
            value != Fail ? value : throw new FormatException($"'{text}' is not a value of the type {t}.");

        private class Reader : Scanner
        {
            public Reader(string s)
                : base(s)
            {
            }

            public object Value(NIType t)
            {
                if (t.Kind == NITypeKind.Field)
                {
                    t = t.Inner;
                }
                SkipSpace();
                if (IsText(t) || t.IsUnknown())
                {
                    string s = !AtEnd && Text[Pos] == '"' ? Quoted() : ReadUntil(",]}");
                    return t.IsUnknown() ? (s.Length == 0 ? null : s) : ParseText(t, s);
                }
                if (t.IsArray())
                {
                    return Check(To(Items(t.Inner, 0, t.Rank), t), Text, t);
                }
                if (t.IsCluster())
                {
                    return Cluster(t);
                }
                if (t.IsAnalogWaveform || t.IsOpaque("DigitalWaveform"))
                {
                    return Check(To(Cluster(WaveformShape(t)), t), Text, t);
                }
                string token = ReadUntil(",]}");
                return Check(To(token, t), token, t);
            }

            private List<object> Items(NIType element, int depth, int rank)
            {
                var list = new List<object>();
                List('[', ']', () => list.Add(depth == rank - 1 ? Value(element) : Items(element, depth + 1, rank)));
                return list;
            }

            private object Cluster(NIType t)
            {
                var values = new object[t.Fields.Length];
                var given = new bool[values.Length];
                int next = 0;
                List('{', '}', () =>
                {
                    int k = NamedField(t.Fields);
                    k = k < 0 ? next : k;
                    if (k >= values.Length)
                    {
                        throw new FormatException($"Too many fields for {t} in '{Text}'.");
                    }
                    values[k] = Value(t.Fields[k]);
                    given[k] = true;
                    next = k + 1;
                });
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = given[i] ? values[i] : DefaultOf(t.Fields[i]);
                }
                return new DynamicCluster(t.Fields.Select(f => f.Name), values) { Type = t };
            }

            private int NamedField(NIType[] fields)
            {
                int start = Pos;
                string name = ReadUntil(":,]}\"");
                int index = Take(':') ? Array.FindIndex(fields, f => f.Name == name) : -1;
                Pos = index < 0 ? start : Pos;
                return index;
            }

            private string Quoted()
            {
                var sb = new StringBuilder();
                Pos++;
                while (!AtEnd && Text[Pos] != '"')
                {
                    char ch = Text[Pos++];
                    if (ch == '\\' && !AtEnd)
                    {
                        ch = Text[Pos++];
                        ch = ch == 'n' ? '\n' : ch == 'r' ? '\r' : ch == 't' ? '\t' : ch;
                    }
                    sb.Append(ch);
                }
                Expect('"');
                return sb.ToString();
            }
        }
    }
}
