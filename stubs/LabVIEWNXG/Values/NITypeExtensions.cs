// Stand-in for LabVIEW NXG (not the real product): the NIType query extensions and the type of a .NET value.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DataValues;

namespace NationalInstruments.DataTypes
{
    public static class NITypeExtensions
    {
        // Opaque named types (Path, Timestamp, Variant, refnums, waveforms) share the kind OpaqueIndirect (= Waveform = Service).
        public static NITypeKind GetKind(this NIType type) => type.Kind;

        // "Double", "Path", "Timestamp", "Variant", "Tag", "DoubleAnalogWaveform", "Cluster", "Array", "Enum"; a field gives its data type's name.
        public static string GetName(this NIType type) => type.Kind == NITypeKind.Field ? type.Inner.GetName() : type.Name;

        public static string GetUserDefinedName(this NIType type) => type.Kind == NITypeKind.Field ? type.Name : string.Empty;

        // Array element, enum underlying type, waveform element type, field data type.
        public static NIType GetElementType(this NIType type) => type.Inner ?? NIType.Scalar("Unknown");

        public static NIType GetElementTypeIfArray(this NIType type) => type.IsArray() ? type.Inner : type;

        // A field's data type, an enum's underlying type, otherwise the type itself.
        public static NIType GetDataType(this NIType type) => type.Kind == NITypeKind.Field || type.Kind == NITypeKind.Enum ? type.Inner : type;

        public static IEnumerable<string> GetEnumerationNames(this NIType type) => type.GetDataTypeOrSelf().EnumNames;

        public static IEnumerable<NIType> GetFields(this NIType type) => type.GetDataTypeOrSelf().Fields;

        public static int GetRank(this NIType type) => type.GetDataTypeOrSelf().Rank;

        public static bool IsArray(this NIType type) => type.Kind == NITypeKind.Array || type.Kind == NITypeKind.FixedSizeArray;

        public static bool IsCluster(this NIType type) => type.Kind == NITypeKind.Cluster;

        public static bool IsField(this NIType type) => type.Kind == NITypeKind.Field;

        public static bool IsUnknown(this NIType type) => type.Kind == NITypeKind.Unknown;

        public static bool IsTimestamp(this NIType type) => type.IsOpaque("Timestamp");

        public static bool IsActiveXRefnum(this NIType type) => type.IsOpaque("AutomationRefnum");

        public static NIType MakeArray(this NIType type) => NIType.MakeArray(type, 1);

        private static NIType GetDataTypeOrSelf(this NIType type) => type.Kind == NITypeKind.Field ? type.Inner : type;

        // The type of a .NET value as the stand-in represents values (see DataServices).
        public static NIType GetNIType(this object value)
        {
            switch (value)
            {
                case null:
                    return NIType.Scalar("Unknown");
                case DynamicCluster d when d.Type != null:
                    return d.Type;
                case ICluster c:
                    return NIType.MakeCluster(c.Names.Zip(c.ToList(), (n, v) => NIType.MakeField(n, v.GetNIType())));
                case ClusterFieldCollection list:
                    return list.Type;
                case Array a:
                    var elementType = FromClr(a.GetType().GetElementType());
                    if (elementType.IsUnknown() && a.Length > 0)
                    {
                        elementType = a.Cast<object>().First().GetNIType();
                    }
                    return NIType.MakeArray(elementType, a.Rank);
            }
            return FromClr(value.GetType());
        }

        internal static NIType FromClr(Type clr)
        {
            if (NIType.ByClr.TryGetValue(clr, out var type))
            {
                return type;
            }
            if (clr.IsGenericType && (clr.GetGenericTypeDefinition() == typeof(AnalogWaveform<>) || clr.GetGenericTypeDefinition() == typeof(ComplexWaveform<>)))
            {
                return NIType.MakeWaveform(FromClr(clr.GetGenericArguments()[0]));
            }
            if (typeof(ICluster).IsAssignableFrom(clr))
            {
                return NIType.MakeCluster(new NIType[0]);
            }
            if (clr.IsEnum)
            {
                return FromClr(Enum.GetUnderlyingType(clr));
            }
            return NIType.Scalar("Unknown");
        }

        // The .NET type of a value of this type (arrays of clusters are ClusterFieldCollection).
        internal static Type ToClr(this NIType type)
        {
            switch (type.Kind)
            {
                case NITypeKind.Field:
                case NITypeKind.Enum:
                    return type.Inner.ToClr();
                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray:
                    return type.Inner.IsCluster() ? typeof(ClusterFieldCollection) : (type.Rank == 1 ? type.Inner.ToClr().MakeArrayType() : type.Inner.ToClr().MakeArrayType(type.Rank));
                case NITypeKind.Cluster:
                    return typeof(ICluster);
            }
            if (type.IsAnalogWaveform)
            {
                var element = type.Inner.ToClr();
                return (element == typeof(Core.ComplexSingle) || element == typeof(Core.ComplexDouble) ? typeof(ComplexWaveform<>) : typeof(AnalogWaveform<>)).MakeGenericType(element);
            }
            return NIType.ClrByName[type.Name];
        }
    }
}
