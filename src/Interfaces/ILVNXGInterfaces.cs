/*
 * Defines the COM-visible object model a client walks: application to project, project items and
 * VIs, components, connected terminals, and the data items that carry a VI's inputs and outputs.
 * Every interface is dual, so early-bound clients call through the vtable and scripting clients
 * through IDispatch. Each takes its IID from a constant on the class named in its Guid attribute.
 * A VI's inputs come from GetInputDataItemCollection and are set through the typed data item
 * interfaces a client casts to. They then go back into ExecuteVI, which returns the outputs in the
 * same collection form.
 */
using System.Runtime.InteropServices;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// Members of a dual interface get vtable slots and automatic DISPIDs in declaration order,
    /// here and in every interface below. Adding members anywhere but the end, or reordering them,
    /// therefore breaks clients already built against the interface.
    /// </summary>
    [ComVisible(true), Guid(LVNXGApplication.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGApplication
    {
        bool IsValid { get; }
        ILVNXGProject OpenProject(string projectPath);
        void CloseProject(string projectPath);
        ILVNXGProject CreateProject(string projectPath);
        ILVNXGCOMPlugins GetPlugins();
        string UniqueID { get; }
        string Version { get; }
    }

    [ComVisible(true), Guid(COMPlugins.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGCOMPlugins
    {
        /// <summary>
        /// Marshaled as a bare IUnknown rather than a VARIANT, so clients receive an interface
        /// pointer that they must query for the plug-in's own interface.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetTestStandNXGCOMPlugin();
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetVisionNXGCOMPlugin();
    }

    [ComVisible(true), Guid(Project.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGProject
    {
        string Name { get; }
        bool IsValid { get; }
        void ShowProject();
        /// <summary>
        /// Takes a qualified name with :: between its parts, e.g.
        /// Sample.lvproject::DevSystem::Library.gcomp::Echo.gvi, as the example client passes.
        /// </summary>
        ILVNXGVI GetVI(string viName);
        ILVNXGVI CreateVI(string targetName, string viName);
        ILVNXGVI AddVI(string targetName, string viPath);
        ILVNXGProjectItems GetProjectItems();
        void ShowWindow();
        ILVNXGComponent GetComponent(string targetName, string componentNameorPath);
    }

    [ComVisible(true), Guid(ProjectItems.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGProjectItems
    {
        /// <summary>
        /// Items are read by index from 0 to Count - 1.
        /// </summary>
        int Count { get; }
        ILVNXGProjectItem GetItem(int index);
        ILVNXGProjectItem GetItemByName(string itemName);
    }

    [ComVisible(true), Guid(ProjectItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGProjectItem
    {
        string TargetName { get; }
        LVNXGDocumentType Type { get; }
        string DisplayName { get; }
        string Path { get; }
        string URL { get; }
        string ComponentName { get; }
        string URLAbsQualifiedName { get; }
        string Description { get; }
        ILVNXGVI GetVI();
        bool GetState(string error);
        ILVNXGComponent GetComponent();
    }

    [ComVisible(true), Guid(VI.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGVI
    {
        string TargetName { get; }
        string Name { get; set; }
        void CleanupRuntimeReferences();
        string Path { get; }
        string Description { get; }
        int Checksum { get; }
        LVNXGVIStates State { get; }
        string URL { get; }
        string URLAbsQualifiedName { get; }
        ILVNXGConnectedTerminals GetConnectedTerminals();
        bool IsValid();
        void ShowWindow();
        /// <summary>
        /// Takes the collection from GetInputDataItemCollection after its items are set, and
        /// returns the outputs as another data item collection. showFrontPanelOptions has no named
        /// values, so clients pass 0.
        /// </summary>
        ILVNXGDataItemCollection ExecuteVI(ILVNXGDataItemCollection inputs, LVNXGShowFrontPanelOptions showFrontPanelOptions, bool breakonEntry);
        ILVNXGDataItemCollection GetInputDataItemCollection();
        ILVNXGComponent GetComponent();
    }

    [ComVisible(true), Guid(Component.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGComponent
    {
        string Name { get; }
        string DefaultNamespace { get; }
        string Path { get; }
        string DefaultConfigurationName { get; }
        /// <summary>
        /// Arrays in COM interface methods marshal as SAFEARRAYs by default, so these out string
        /// arrays reach clients as SAFEARRAYs of BSTR.
        /// </summary>
        bool Build(string configurationName, out string buildLog, out string[] runtimeDependentPackageNames, out string[] runtimeDependentPackageVersions);
        bool BuildDefaultConfiguration(out string buildLog, out string[] runtimeDependentPackageNames, out string[] runtimeDependentPackageVersions);
        void SetDistrubutionType(int index, LVNXGBuildOutputType distributionType);
        void GetBuildConfigurations(out string[] names, out LVNXGBuildOutputType[] buildOutputs, out string[] outputPaths, out string[] gllPaths);
    }

    [ComVisible(true), Guid(ConnectedTerminals.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGConnectedTerminals
    {
        ILVNXGConnectedTerminal GetItem(int index);
        ILVNXGConnectedTerminal GetItemByName(string name);
        int Count { get; }
    }

    [ComVisible(true), Guid(ConnectedTerminal.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGConnectedTerminal
    {
        string Description { get; }
        string Name { get; }
        LVNXGDataItemType DataType { get; }
        bool IsInput { get; }
        LVNXGConnectorPaneTerminalUsage Usage { get; }
        /// <summary>
        /// DefaultValue is itself a data item, to be cast to a typed data item interface to read
        /// its value.
        /// </summary>
        ILVNXGDataItem DefaultValue { get; }
        int Index { get; }
    }

    [ComVisible(true), Guid(DataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGDataItem
    {
        string Name { get; }
        /// <summary>
        /// The typed interfaces below are reached by casting, which queries the same object; the
        /// example client falls back to printing this value for kinds it does not format.
        /// </summary>
        LVNXGDataItemType DataItemType { get; }
        string DataItemTypeName { get; }
    }

    [ComVisible(true), Guid(DataItemCollection.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGDataItemCollection
    {
        /// <summary>
        /// Children are addressed either by index, 0 to NumItems - 1, or by name. The name and type
        /// at an index are read separately from the item itself.
        /// </summary>
        int NumItems { get; }
        ILVNXGDataItem GetNthSubProperty(int index);
        ILVNXGDataItem GetNthSubPropertyByName(string propertyName);
        string GetNthSubPropertyName(int index);
        LVNXGDataItemType GetNthSubPropertyType(int index);
    }

    [ComVisible(true), Guid(ClusterDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGClusterDataItem
    {
        /// <summary>
        /// These five members repeat the collection's instead of inheriting them. A COM-visible
        /// .NET interface exposes only its own members in its vtable, so inherited ones would be
        /// unreachable through this interface.
        /// </summary>
        int NumItems { get; }
        ILVNXGDataItem GetNthSubProperty(int index);
        ILVNXGDataItem GetNthSubPropertyByName(string propertyName);
        string GetNthSubPropertyName(int index);
        LVNXGDataItemType GetNthSubPropertyType(int index);
        ILVNXGDataItemCollection GetItems();
        ILVNXGDataItem AddItem(string name, LVNXGDataItemType itemType, string typeName);
    }

    [ComVisible(true), Guid(WaveformDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGWaveformDataItem
    {
    }

    [ComVisible(true), Guid(NumberDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGNumberDataItem
    {
        /// <summary>
        /// Type reports the stored numeric kind, and the getters and setters give several views of
        /// the value; the example client reads every number through GetDouble.
        /// </summary>
        LVNXGNumberType Type { get; }
        double GetDouble();
        long GetInt64();
        ulong GetUInt64();
        void SetDouble(double value);
        void SetInt64(long value);
        void SetUInt64(ulong value);
        /// <summary>
        /// ref parameters marshal in both directions, so a client passes two variables to receive
        /// the real and imaginary parts.
        /// </summary>
        void GetComplexDouble(ref double real, ref double imaginary);
        void SetComplexDouble(double real, double imaginary);
    }

    [ComVisible(true), Guid(BooleanDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGBooleanDataItem
    {
        bool GetBooleanValue();
        void SetBooleanValue(bool value);
    }

    [ComVisible(true), Guid(StringDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGStringDataItem
    {
        /// <summary>
        /// Offers the text as a BSTR string or as byte arrays, which cross COM as SAFEARRAYs of
        /// bytes.
        /// </summary>
        string GetStringValue();
        void SetStringValue(string value);
        byte[] GetString();
        void SetString(byte[] value);
        byte[] GetStringAsASCII();
        void SetStringFromASCII(byte[] value);
    }

    [ComVisible(true), Guid(EnumDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGEnumDataItem
    {
        LVNXGNumberType Type { get; }
        /// <summary>
        /// The value is an index into the names from GetEnumValues, which is how the example client
        /// turns it into text.
        /// </summary>
        uint GetEnumValue();
        void SetEnumValue(uint value);
        void GetEnumValues(out string[] names);
    }

    [ComVisible(true), Guid(PathDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGPathDataItem
    {
        /// <summary>
        /// Paths, like timestamps below, are exchanged as strings.
        /// </summary>
        string Path { get; set; }
    }

    [ComVisible(true), Guid(TimestampDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGTimestampDataItem
    {
        string Timestamp { get; set; }
    }

    [ComVisible(true), Guid(VariantDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGVariantDataItem
    {
        LVNXGDataItemType Type { get; }
        /// <summary>
        /// Value holds another data item, and ChangeType returns an item of the new type.
        /// </summary>
        ILVNXGDataItem Value { get; set; }
        ILVNXGDataItem ChangeType(LVNXGDataItemType newType, string typeName);
    }

    [ComVisible(true), Guid(RefnumDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGReferenceDataItem
    {
        long GetRefnumValue();
        void SetRefnumValue(long value);
        string GetRefnumName();
        void SetRefnumName(string value);
    }

    [ComVisible(true), Guid(COMReferenceDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGAutomationReferenceDataItem
    {
        /// <summary>
        /// object marshals as a VARIANT, so any automation value or interface pointer can be
        /// passed.
        /// </summary>
        object GetValue();
        void SetValue(object value);
    }

    [ComVisible(true), Guid(ArrayDataItem.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILVNXGArrayDataItem
    {
        /// <summary>
        /// Type is an LVNXGArrayType, whose numeric entries share their numbers with
        /// LVNXGNumberType; the example client only uses the double getter and setter.
        /// </summary>
        LVNXGArrayType Type { get; set; }
        bool IsFixed { get; set; }
        ILVNXGDataItem DefaultArrayElementValue { get; }
        double[] GetDoubleArray();
        long[] GetInt64Array();
        ulong[] GetUInt64Array();
        bool[] GetBooleanArray();
        void GetComplexDoubleArray(out double[] realArray, out double[] imaginaryArray);
        string[] GetStringArray();
        ILVNXGVariantDataItem[] GetVariantArray();
        ILVNXGVariantDataItem[] GetStringArrayasBytes();
        ILVNXGClusterDataItem[] GetClusterArray();
        void SetClusterArray(ILVNXGClusterDataItem[] arrayValue);
        void SetDoubleArray(double[] arrayValue);
        void SetInt64Array(long[] arrayValue);
        void SetUInt64Array(ulong[] arrayValue);
        void SetBooleanArray(bool[] arrayValue);
        void SetComplexDoubleArray(double[] realData, double[] imaginaryData);
        void SetStringArray(string[] arrayValue);
        void SetVariantArray(ILVNXGVariantDataItem[] arrayValue);
        void SetStringArrayasBytes(ILVNXGVariantDataItem[] arrayValue);
        void GetArrayDimensionsandBounds(out long[] dimensionSizes, out long[] lowerBounds, out long[] upperBounds);
        void SetArrayDimensionsandBounds(long[] dimensionSizes, long[] lowerBounds, long[] upperBounds);
    }
}
