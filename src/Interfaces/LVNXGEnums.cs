/*
 * Defines the enums the COM interfaces exchange; each is COM-visible with its own GUID, except the
 * internal DataSource. Values are implicit, counting from 0 in declaration order, so reordering
 * changes the numbers clients see. Unknown, where present, is 0 and therefore the default.
 */
using System.Runtime.InteropServices;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ComVisible(true), Guid(DataItem.LVNXGDataItemTypeInterfaceId)]
    public enum LVNXGDataItemType
    {
        Unknown, Number, Boolean, String, Array, Cluster, Waveform, Enum, Path, Timestamp, Reference, Automation, Variant, Collection
    }

    [ComVisible(true), Guid(NumberDataItem.NumberDataItemInterfaceId)]
    public enum LVNXGNumberType
    {
        Unknown, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64, Single, Double, Extended, ComplexSingle, ComplexDouble, ComplexExtended
    }

    [ComVisible(true), Guid(ArrayDataItem.LVNXGArrayTypeInterfaceId)]
    public enum LVNXGArrayType
    {
        /// <summary>
        /// The first fifteen entries have the same numbers as LVNXGNumberType, e.g. Double is 10 in
        /// both; Boolean (15) through Reference (23) exist only here.
        /// </summary>
        Unknown, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64, Single, Double, Extended, ComplexSingle, ComplexDouble, ComplexExtended,
        Boolean, String, Cluster, Waveform, Enum, Variant, Path, Timestamp, Reference
    }

    [ComVisible(true), Guid(Component.BuildOutputTypeInterfaceId)]
    public enum LVNXGBuildOutputType
    {
        Unknown, Executable, GLibrary, Source
    }

    [ComVisible(true), Guid(ConnectedTerminal.LVNXGConnectorPaneTerminalUsageInterfaceId)]
    public enum LVNXGConnectorPaneTerminalUsage
    {
        /// <summary>
        /// There is no Unknown entry, so the default value 0 is Required.
        /// </summary>
        Required, Recommended, Optional
    }

    [ComVisible(true), Guid(ProjectItem.LVNXGDocumentTypeInterfaceId)]
    public enum LVNXGDocumentType
    {
        Unknown, VI, Component, GType
    }

    [ComVisible(true), Guid(VI.VIStatesInterfaceId)]
    public enum LVNXGVIStates
    {
        Unknown, Idle, Running, Reserved, Busy, Broken
    }

    /// <summary>
    /// No members, so clients can only pass numbers; the example client passes 0.
    /// </summary>
    [ComVisible(true), Guid(VI.ShowFrontPanelOptionsInterfaceId)]
    public enum LVNXGShowFrontPanelOptions
    {
    }

    internal enum DataSource
    {
        Unknown, CompiledVI, InternalStoredData, UserData, ClusterArray
    }
}
