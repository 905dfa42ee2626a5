// Stand-in for LabVIEW NXG (not the real product): NIType, its kinds, text form, factory and refnum attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NationalInstruments.DataValues;

namespace NationalInstruments.DataTypes
{
    public enum NITypeKind
    {
        Unknown = 0,
        Boolean, String, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64, Single, Double, Extended,
        ComplexSingle, ComplexDouble, ComplexExtended, SingleTimeInterval, DoubleTimeInterval, CurrencyTimeInterval,
        Array, FixedSizeArray, Cluster, Enum, Field, Pointer, OpaqueIndirect
    }

    // Text form (used in the stand-in's VI files), parsed by Parse and given back by ToString:
    //   scalars  Unknown Boolean String Int8 Int16 Int32 Int64 UInt8 UInt16 UInt32 UInt64 Single Double Extended
    //            ComplexSingle ComplexDouble ComplexExtended Path Timestamp Variant Refnum Tag TagRefnum AutomationRefnum DigitalWaveform
    //   Enum<UInt16>(Red,Green,Blue)   AnalogWaveform<Double> (also DoubleAnalogWaveform)   Cluster(x:Double,ok:Boolean)
    //   Array<Double> (rank 1)   Array<Double,2> (rank 2)
    public sealed class NIType : IEquatable<NIType>
    {
        internal static readonly Dictionary<string, NIType> Scalars = new Dictionary<string, NIType>();
        internal static readonly Dictionary<Type, NIType> ByClr = new Dictionary<Type, NIType>();
        internal static readonly Dictionary<string, Type> ClrByName = new Dictionary<string, Type>();

        internal readonly NITypeKind Kind;
        internal readonly string Name;
        internal readonly NIType Inner;
        internal readonly int Rank;
        internal readonly NIType[] Fields;
        internal readonly string[] EnumNames;
        private string _text;

        static NIType()
        {
            const NITypeKind opaque = NITypeKind.OpaqueIndirect;
            var table = new (string, NITypeKind, Type)[]
            {
                ("Unknown", NITypeKind.Unknown, typeof(object)), ("Boolean", NITypeKind.Boolean, typeof(bool)), ("String", NITypeKind.String, typeof(string)),
                ("Int8", NITypeKind.Int8, typeof(sbyte)), ("Int16", NITypeKind.Int16, typeof(short)), ("Int32", NITypeKind.Int32, typeof(int)),
                ("Int64", NITypeKind.Int64, typeof(long)), ("UInt8", NITypeKind.UInt8, typeof(byte)), ("UInt16", NITypeKind.UInt16, typeof(ushort)),
                ("UInt32", NITypeKind.UInt32, typeof(uint)), ("UInt64", NITypeKind.UInt64, typeof(ulong)), ("Single", NITypeKind.Single, typeof(float)),
                ("Double", NITypeKind.Double, typeof(double)), ("Extended", NITypeKind.Extended, typeof(double)),
                ("ComplexSingle", NITypeKind.ComplexSingle, typeof(Core.ComplexSingle)), ("ComplexDouble", NITypeKind.ComplexDouble, typeof(Core.ComplexDouble)),
                ("ComplexExtended", NITypeKind.ComplexExtended, typeof(Core.ComplexDouble)), ("Path", opaque, typeof(NIPath)),
                ("Timestamp", opaque, typeof(PrecisionDateTime)), ("Variant", opaque, typeof(NIVariant)), ("Refnum", opaque, typeof(Refnum)),
                ("Tag", opaque, typeof(string)), ("TagRefnum", opaque, typeof(TagRefnum)), ("AutomationRefnum", opaque, typeof(Refnum)),
                ("DigitalWaveform", opaque, typeof(DigitalWaveform))
            };
            foreach (var (text, kind, clr) in table)
            {
                Scalars[text] = new NIType(kind, text);
                ClrByName[text] = clr;
                if (!ByClr.ContainsKey(clr))
                {
                    ByClr[clr] = Scalars[text];
                }
            }
        }

        internal NIType(NITypeKind kind, string name, NIType inner = null, int rank = 0, NIType[] fields = null, string[] enumNames = null)
        {
            Kind = kind;
            Name = name;
            Inner = inner;
            Rank = rank;
            Fields = fields ?? new NIType[0];
            EnumNames = enumNames ?? new string[0];
        }

        internal static NIType Scalar(string name) => Scalars[name];
        internal static NIType MakeArray(NIType element, int rank) => new NIType(NITypeKind.Array, "Array", element, rank);
        internal static NIType MakeWaveform(NIType element) => new NIType(NITypeKind.OpaqueIndirect, element.Name + "AnalogWaveform", element);
        internal static NIType MakeField(string name, NIType type) => new NIType(NITypeKind.Field, name, type);
        internal static NIType MakeCluster(IEnumerable<NIType> fields) => new NIType(NITypeKind.Cluster, "Cluster", fields: fields.ToArray());

        internal bool IsOpaque(string name) => Kind == NITypeKind.OpaqueIndirect && Name == name;
        internal bool IsAnalogWaveform => Kind == NITypeKind.OpaqueIndirect && Inner != null;

        public object DefaultValue() => DataServices.DefaultOf(this);

        public static NIType Parse(string text)
        {
            var scanner = new Scanner(text);
            var type = ParseType(scanner);
            scanner.ExpectEnd();
            return type;
        }

        private static NIType ParseType(Scanner s)
        {
            string ident = s.ReadUntil("<>(),:= \t\r\n");
            switch (ident)
            {
                case "Array":
                    s.Expect('<');
                    var element = ParseType(s);
                    int rank = s.Take(',') ? int.Parse(s.ReadUntil(">"), CultureInfo.InvariantCulture) : 1;
                    s.Expect('>');
                    return MakeArray(element, rank);
                case "AnalogWaveform":
                    s.Expect('<');
                    var sample = ParseType(s);
                    s.Expect('>');
                    return MakeWaveform(sample);
                case "Enum":
                    s.Expect('<');
                    var underlying = ParseType(s);
                    s.Expect('>');
                    var names = new List<string>();
                    s.List('(', ')', () => names.Add(s.ReadUntil(",)")));
                    return new NIType(NITypeKind.Enum, "Enum", underlying, enumNames: names.ToArray());
                case "Cluster":
                    var fields = new List<NIType>();
                    s.List('(', ')', () =>
                    {
                        string name = s.ReadUntil(":");
                        s.Expect(':');
                        fields.Add(MakeField(name, ParseType(s)));
                    });
                    return MakeCluster(fields);
            }
            if (Scalars.TryGetValue(ident, out var scalar))
            {
                return scalar;
            }
            if (ident.EndsWith("AnalogWaveform", StringComparison.Ordinal) && Scalars.TryGetValue(ident.Substring(0, ident.Length - 14), out var e))
            {
                return MakeWaveform(e);
            }
            throw new FormatException($"Unknown type '{ident}' in '{s.Text}'.");
        }

        public override string ToString()
        {
            if (_text != null)
            {
                return _text;
            }
            switch (Kind)
            {
                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray:
                    return _text = "Array<" + Inner + (Rank == 1 ? "" : "," + Rank.ToString(CultureInfo.InvariantCulture)) + ">";
                case NITypeKind.Enum:
                    return _text = "Enum<" + Inner + ">(" + string.Join(",", EnumNames) + ")";
                case NITypeKind.Cluster:
                    return _text = "Cluster(" + string.Join(",", Fields.Select(f => f.ToString())) + ")";
                case NITypeKind.Field:
                    return _text = Name + ":" + Inner;
                default:
                    return _text = IsAnalogWaveform ? "AnalogWaveform<" + Inner + ">" : Name;
            }
        }

        public bool Equals(NIType other) => !ReferenceEquals(other, null) && ToString() == other.ToString();
        public override bool Equals(object obj) => Equals(obj as NIType);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(NIType a, NIType b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(NIType a, NIType b) => !(a == b);
    }

    // Reads the type and value text forms.
    internal class Scanner
    {
        internal readonly string Text;
        internal int Pos;

        internal Scanner(string text)
        {
            Text = text ?? string.Empty;
        }

        internal bool AtEnd => Pos >= Text.Length;

        internal void SkipSpace()
        {
            while (!AtEnd && char.IsWhiteSpace(Text[Pos]))
            {
                Pos++;
            }
        }

        internal bool Take(char c)
        {
            SkipSpace();
            if (!AtEnd && Text[Pos] == c)
            {
                Pos++;
                return true;
            }
            return false;
        }

        internal void Expect(char c)
        {
            if (!Take(c))
            {
                throw new FormatException($"Expected '{c}' at {Pos} in '{Text}'.");
            }
        }

        internal void ExpectEnd()
        {
            SkipSpace();
            if (!AtEnd)
            {
                throw new FormatException($"Unexpected '{Text.Substring(Pos)}' in '{Text}'.");
            }
        }

        // open item (, item)* close, or open close.
        internal void List(char open, char close, Action item)
        {
            Expect(open);
            if (!Take(close))
            {
                do
                {
                    item();
                }
                while (Take(','));
                Expect(close);
            }
        }

        internal string ReadUntil(string stops)
        {
            SkipSpace();
            int start = Pos;
            while (!AtEnd && stops.IndexOf(Text[Pos]) < 0)
            {
                Pos++;
            }
            return Text.Substring(start, Pos - start).Trim();
        }
    }

    public class NITypeFactory
    {
        public NIType Unknown => NIType.Scalar("Unknown");
        public NIType Boolean => NIType.Scalar("Boolean");
        public NIType String => NIType.Scalar("String");
        public NIType Int8 => NIType.Scalar("Int8");
        public NIType Int16 => NIType.Scalar("Int16");
        public NIType Int32 => NIType.Scalar("Int32");
        public NIType Int64 => NIType.Scalar("Int64");
        public NIType UInt8 => NIType.Scalar("UInt8");
        public NIType UInt16 => NIType.Scalar("UInt16");
        public NIType UInt32 => NIType.Scalar("UInt32");
        public NIType UInt64 => NIType.Scalar("UInt64");
        public NIType Single => NIType.Scalar("Single");
        public NIType Double => NIType.Scalar("Double");
        public NIType Extended => NIType.Scalar("Extended");
        public NIType ComplexSingle => NIType.Scalar("ComplexSingle");
        public NIType ComplexDouble => NIType.Scalar("ComplexDouble");
        public NIType Timestamp => NIType.Scalar("Timestamp");
        public NIType Path => NIType.Scalar("Path");
        public NIType Variant => NIType.Scalar("Variant");
    }

    public enum RefnumOrTag
    {
        None,
        Refnum,
        Tag,
        TagRefnum
    }

    public static class RefnumAttributes
    {
        public static bool HasRefnumAttribute(this NIType type) => type.GetRefnumOrTag() != RefnumOrTag.None;

        public static RefnumOrTag GetRefnumOrTag(this NIType type)
        {
            var t = type.Kind == NITypeKind.Field ? type.Inner : type;
            if (t.Kind == NITypeKind.OpaqueIndirect && Enum.TryParse(t.Name, out RefnumOrTag r))
            {
                return r;
            }
            return RefnumOrTag.None;
        }
    }
}
