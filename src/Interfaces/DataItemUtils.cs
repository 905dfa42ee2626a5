/*
 * Maps a control's type kind, and for opaque kinds its type name, onto a data-item category, and
 * builds the matching data-item object for a named control in a document. Both methods use the
 * same switch layout: numeric, boolean and string kinds each map to one category, both array kinds
 * map to Array, and OpaqueIndirect is resolved by exact, case-sensitive matching on the type name.
 * Both switches accept the same kinds and names, so any input that gets a category other than
 * Unknown from GetDataItemType also gets a non-null item from GetLVNXGDataItemInstance. For
 * numeric, boolean, string and reference items the current value is read here through
 * VIHelper.GetControlValues, while the other item types get the document and the getCurrentValue
 * flag in their constructor.
 */
using System;
using NationalInstruments.Composition;
using NationalInstruments.DataTypes;
using NationalInstruments.Shell;
using System.Collections.Generic;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// Utilities class for the data item objects.
    /// </summary>
    internal static class DataItemUtils
    {
        /// <summary>
        /// To Get the LVNXGDataType corresponding to the NIType.
        /// </summary>
        /// <param name="niTypeKind"> NIType of the given object.</param>
        /// <param name="niTypeName"> NIType Name.</param>
        /// <returns>The LVNXGDataType corresponding to the NIType.</returns>
        internal static LVNXGDataItemType GetDataItemType(this NITypeKind niTypeKind, string niTypeName)
        {
            // Chooses the category from the kind alone, except for OpaqueIndirect, where the kind
            // says nothing specific and the name decides. For example, Int32 gives Number, while
            // OpaqueIndirect named "Variant" gives Variant.
            switch (niTypeKind)
            {
                case NITypeKind.Int8:
                case NITypeKind.Int16:
                case NITypeKind.Int32:
                case NITypeKind.Int64:
                case NITypeKind.UInt8:
                case NITypeKind.UInt16:
                case NITypeKind.UInt32:
                case NITypeKind.UInt64:
                // Floating-point, complex and time-interval kinds are all reported as Number along
                // with the integer kinds, so a caller cannot tell them apart from this result
                // alone.
                case NITypeKind.Single:
                case NITypeKind.Double:
                case NITypeKind.ComplexSingle:
                case NITypeKind.ComplexDouble:
                case NITypeKind.SingleTimeInterval:
                case NITypeKind.DoubleTimeInterval:
                case NITypeKind.CurrencyTimeInterval:
                    return LVNXGDataItemType.Number;
                case NITypeKind.Boolean:
                    return LVNXGDataItemType.Boolean;
                case NITypeKind.String:
                    return LVNXGDataItemType.String;
                // Fixed-size and ordinary arrays share one category, so the distinction is lost in
                // this result.
                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray:
                    return LVNXGDataItemType.Array;
                case NITypeKind.Enum:
                    return LVNXGDataItemType.Enum;
                case NITypeKind.Cluster:
                    return LVNXGDataItemType.Cluster;
                case NITypeKind.OpaqueIndirect:
                    // The name is only looked at for OpaqueIndirect. Matching is ordinal and
                    // case-sensitive, so "variant" falls to the default and gives Unknown, as does
                    // a null name.
                    switch (niTypeName)
                    {
                        case "Variant":
                            return LVNXGDataItemType.Variant;
                        // All twelve analog waveform element types collapse into the single
                        // Waveform category.
                        case "UInt8AnalogWaveform":
                        case "UInt16AnalogWaveform":
                        case "UInt32AnalogWaveform":
                        case "UInt64AnalogWaveform":
                        case "Int8AnalogWaveform":
                        case "Int16AnalogWaveform":
                        case "Int32AnalogWaveform":
                        case "Int64AnalogWaveform":
                        case "ComplexDoubleAnalogWaveform":
                        case "ComplexSingleAnalogWaveform":
                        case "DoubleAnalogWaveform":
                        case "SingleAnalogWaveform":
                            return LVNXGDataItemType.Waveform;
                        case "AutomationRefnum":
                            return LVNXGDataItemType.Automation;
                        // An opaque type named "Cluster" gets the same category as the Cluster
                        // kind itself.
                        case "Cluster":
                            return LVNXGDataItemType.Cluster;
                        case "Path":
                            return LVNXGDataItemType.Path;
                        case "Timestamp":
                            return LVNXGDataItemType.Timestamp;
                        // Three distinct names share the Reference category here. The item builder
                        // below keeps the name so they stay distinguishable there.
                        case "Tag":
                        case "Refnum":
                        case "TagRefnum":
                            return LVNXGDataItemType.Reference;
                        default:
                            return LVNXGDataItemType.Unknown;
                    }

                // Any kind not listed, including OpaqueIndirect with an unmatched name above,
                // yields Unknown rather than an exception.
                default:
                    return LVNXGDataItemType.Unknown;
            }
        }

        /// <summary>
        /// To Get the LVNXGDataItem from various NI Types.
        /// </summary>
        /// <param name="host">MEF Composition host, need to compose NI defined parts.</param>
        /// <param name="document">The LabVIEW document.</param>
        /// <param name="name">The control/indicator name.</param>
        /// <param name="niTypeKind">NIType of the given object.</param>
        /// <param name="niTypeName">NIType Name of the given object.</param>
        /// <param name="dataType">The NIType.</param>
        /// <param name="isReadOnly">Value to determine if the data item can be modified.</param>
        /// <param name="getCurrentValue">Boolean Value to determine if current value of control has to be populated</param>
        /// <returns>Corresponding ILVNXGDataItem.</returns>
        internal static ILVNXGDataItem GetLVNXGDataItemInstance(
            ICompositionHost host,
            Document document,
            string name,
            NITypeKind niTypeKind,
            string niTypeName,
            NIType dataType,
            bool isReadOnly,
            bool getCurrentValue)
        {
            // Each branch must agree with the matching branch in GetDataItemType. A kind or name
            // added to one switch but not the other makes the category and the built object
            // disagree, for example a known category paired with a null item.
            switch (niTypeKind)
            {
                case NITypeKind.Int8:
                case NITypeKind.Int16:
                case NITypeKind.Int32:
                case NITypeKind.Int64:
                case NITypeKind.UInt8:
                case NITypeKind.UInt16:
                case NITypeKind.UInt32:
                case NITypeKind.UInt64:
                case NITypeKind.Single:
                case NITypeKind.Double:
                case NITypeKind.ComplexSingle:
                case NITypeKind.ComplexDouble:
                case NITypeKind.SingleTimeInterval:
                case NITypeKind.DoubleTimeInterval:
                case NITypeKind.CurrencyTimeInterval:
                    // Sends a one-name list to GetControlValues, reads Result, and takes the entry
                    // keyed by the control name. The value is passed as returned, with niTypeKind
                    // alongside, so the number item holds the exact numeric kind.
                    return new NumberDataItem(
                            host,
                            name,
                            niTypeKind,
                            isReadOnly,
                            VIHelper.GetControlValues(host, document, new List<String>() { name }, getCurrentValue).Result[name]);

                // The returned value is cast to bool, so this branch depends on GetControlValues
                // yielding a boxed bool for this control. Any other value type throws at the cast.
                case NITypeKind.Boolean:
                    return new BooleanDataItem(
                            host,
                            name,
                            isReadOnly,
                            (bool)VIHelper.GetControlValues(host, document, new List<String>() { name }, getCurrentValue).Result[name]);

                // The (string) cast lets a null value through as null, unlike the bool cast above,
                // but a non-string value throws.
                case NITypeKind.String:
                    return new StringDataItem(
                            host,
                            name,
                            isReadOnly,
                            (string)VIHelper.GetControlValues(host, document, new List<string>() { name }, getCurrentValue).Result[name]);

                // The array item receives the document and the getCurrentValue flag, not a value,
                // and niTypeKind records whether the array is ordinary or fixed-size.
                case NITypeKind.Array:
                    return new ArrayDataItem(
                            host,
                            document,
                            name,
                            niTypeKind,
                            isReadOnly: isReadOnly,
                            getCurrentValue: getCurrentValue);

                // Same construction as the Array branch. Only the niTypeKind passed through
                // differs.
                case NITypeKind.FixedSizeArray:
                    return new ArrayDataItem(
                            host,
                            document,
                            name,
                            niTypeKind,
                            isReadOnly: isReadOnly,
                            getCurrentValue: getCurrentValue);

                case NITypeKind.Enum:
                    return new EnumDataItem(
                            host,
                            document,
                            name,
                            isReadOnly,
                            getCurrentValue);

                // Cluster items are the only ones given the full NIType, which holds the element
                // layout that the kind alone does not carry.
                case NITypeKind.Cluster:
                    return new ClusterDataItem(host, document, name, dataType, isReadOnly, getCurrentValue);

                case NITypeKind.OpaqueIndirect:
                    switch (niTypeName)
                    {
                        // Variant, Path and Timestamp items get the document and the flag rather
                        // than a value fetched here.
                        case "Variant":
                            return new VariantDataItem(
                                    host,
                                    document,
                                    name,
                                    isReadOnly,
                                    getCurrentValue);

                        case "UInt8AnalogWaveform":
                        case "UInt16AnalogWaveform":
                        case "UInt32AnalogWaveform":
                        case "UInt64AnalogWaveform":
                        case "Int8AnalogWaveform":
                        case "Int16AnalogWaveform":
                        case "Int32AnalogWaveform":
                        case "Int64AnalogWaveform":
                        case "ComplexDoubleAnalogWaveform":
                        case "ComplexSingleAnalogWaveform":
                        case "DoubleAnalogWaveform":
                        case "SingleAnalogWaveform":
                            // The waveform item gets both the OpaqueIndirect kind and the exact
                            // waveform name, since the name carries the element type. Its last
                            // argument is passed as null.
                            return new WaveformDataItem(
                                    host,
                                    document,
                                    name,
                                    niTypeKind,
                                    niTypeName,
                                    isReadOnly,
                                    getCurrentValue,
                                    null);

                        case "Tag":
                        case "Refnum":
                        case "TagRefnum":
                            // Like the scalar branches, the value is read here and passed uncast.
                            // The type name is passed too, so Tag, Refnum and TagRefnum remain
                            // distinguishable in the item.
                            return new RefnumDataItem(
                                    host,
                                    document,
                                    name,
                                    isReadOnly,
                                    VIHelper.GetControlValues(host, document, new List<String>() { name }, getCurrentValue).Result[name],
                                    niTypeName);
                        case "AutomationRefnum":
                            // The COM reference item receives neither a value nor the
                            // getCurrentValue flag.
                            return new COMReferenceDataItem(
                                    host,
                                    document,
                                    name,
                                    isReadOnly);
                        // An opaque "Cluster" is built exactly like the Cluster kind, with the
                        // same dataType argument.
                        case "Cluster":

                            return new ClusterDataItem(
                                    host,
                                    document,
                                    name,
                                    dataType,
                                    isReadOnly,
                                    getCurrentValue);
                        case "Path":
                            return new PathDataItem(
                                    host,
                                    document,
                                    name,
                                    isReadOnly,
                                    getCurrentValue);
                        case "Timestamp":
                            return new TimestampDataItem(
                                    host,
                                    document,
                                    name,
                                    isReadOnly,
                                    getCurrentValue);
                        // An unmatched opaque name returns null, so callers must check the result
                        // before using it.
                        default:
                            return null;
                    }

                // Unlisted kinds also return null rather than throwing.
                default:
                    return null;
            }
        }
    }
}
