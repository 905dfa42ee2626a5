/*
 * Finds a VI's envoy in the active project, loads, compiles and deploys it, reads and writes its
 * front-panel data items, and runs it to completion. Values cross this boundary as plain .NET
 * objects: dictionaries for clusters, lists for arrays, and dictionaries keyed "Y", "dt", "t0" and
 * "attributes" for waveforms. On the way in, RecursiveConstructControl walks the target NIType to
 * build typed values, which go to the live dataspace while the executable is reserved and to the
 * current data set otherwise. On the way out, RecursiveGetControlValue flattens clusters and
 * double waveforms back into dictionaries. GetControlValues and SetControlValues do their work on
 * the UI thread and return to the background at the caller's priority. A run first sets its
 * inputs, then creates the idle flag before StartRun, waits for the running flag, and finally
 * waits on the idle flag, which the caller disposes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Compiler;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.NativeTarget;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.Design;
using DataItem = NationalInstruments.MocCommon.SourceModel.DataItem;

namespace NationalInstruments.LVNXG.COMServer
{
    /// <summary>
    /// For internal use only
    /// </summary>
    internal static class VIHelper
    {
        #region public or internal members

        /// <summary>
        /// returns the envoy that has a referenced file matching input qualified name
        /// </summary>
        /// <param name="documentManager"></param>
        /// <param name="viQualifiedName"></param>
        /// <returns></returns>
        public static Envoy GetReferencingFileEnvoy(this IDocumentManager documentManager, QualifiedName viQualifiedName)
        {
            // The method is an extension, so it can be reached through a null reference; failing
            // here gives a clear ArgumentNullException before ActiveProject is dereferenced.
            if (documentManager == null)
            {
                throw new ArgumentNullException(nameof(documentManager));
            }
            // First pass: walk every project item breadth-first and keep only referenced-file
            // envoys. The first one whose absolute qualified name satisfies
            // MatchesAllOrEndingSegmentOf wins. Because the walk is breadth-first, when several
            // envoys match, the one nearest the project root is returned.
            var envoy = documentManager.ActiveProject.GetDescendantsBreadthFirst()
                .OfType<Envoy>()
                .Where(e => e.IsReferencedFileEnvoy())
                .FirstOrDefault(e => viQualifiedName.MatchesAllOrEndingSegmentOf(e.MakeAbsoluteQualifiedName()));

            // Second pass, reached only when the first finds nothing: search the source-file
            // envoys that belong to component definitions.
            if (envoy == null)
            {
                // try to finding vi to open from lvlibp
                var componentDefinitions = documentManager.ActiveProject.GetDescendantsBreadthFirst()
                    .OfType<Envoy>()
                    .Where(e => e.GetAssociatedComponentDefinition() != null && !e.GetAssociatedComponentDefinition().GetOwningTargetScope().IsNullTarget())
                    .Select(e => e.GetAssociatedComponentDefinition());
                // Collects the descendant source-file envoys of every selected component
                // definition into one flat list, in definition order.
                List<Envoy> compDefEnvoys = new List<Envoy>();
                componentDefinitions.ForEach(componentDefinition => { compDefEnvoys.AddRange(componentDefinition.GetDescendantSourceFileEnvoys()); });

                if (compDefEnvoys.Count > 0)
                {
                    // Unlike the first pass, this match uses Equals on the whole qualified name,
                    // so a trailing-segment name that was enough before will not match here.
                    envoy = compDefEnvoys.FirstOrDefault(e => viQualifiedName.Equals(e.MakeAbsoluteQualifiedName()));
                }

                if (envoy == null)
                {
                    // Null means neither pass found the VI. LoadEnvoyAsync turns that into a
                    // FileLoadException, so other callers must check for null themselves.
                    return null;
                }
            }

            return envoy;
        }

        /// <summary>
        /// Ask whether referenced file is loaded and  not waiting asynchronously for still to be loaded
        /// </summary>
        /// <param name="envoy"></param>
        /// <returns></returns>
        internal static bool IsReferencedFileLoaded(this Envoy envoy)
        {
            if (envoy == null)
            {
                // A null envoy counts as not loaded rather than raising an exception.
                return false;
            }
            // Only the first IReferencedFileService on the envoy is consulted. An envoy without
            // that service also reports false.
            var referencedFileService = envoy.QueryService<IReferencedFileService>().FirstOrDefault();

            return referencedFileService != null && referencedFileService.ReferencedFileLoaded;
        }

        /// <summary>
        /// loads the envoy
        /// </summary>
        /// <param name="documentManager"></param>
        /// <param name="viQualifiedName"></param>
        /// <returns></returns>
        internal static async Task<Envoy> LoadEnvoyAsync(this IDocumentManager documentManager, QualifiedName viQualifiedName)
        {
            // The lookup follows GetReferencingFileEnvoy's two-pass rules, including its
            // ArgumentNullException for a null manager.
            var referencedFileServiceEnvoy = GetReferencingFileEnvoy(documentManager, viQualifiedName);
            if (referencedFileServiceEnvoy == null)
            {
                // A null lookup result becomes a FileLoadException whose message carries the
                // requested qualified name.
                throw new FileLoadException("LoadEnvoyAsync: Error loading envoy for specified document:" + viQualifiedName);
            }
            try
            {
                // The load is awaited, so the method returns only after LoadAsync completes or
                // faults.
                await referencedFileServiceEnvoy.LoadAsync();
            }
            catch (Exception e)
            {
                // A failed load is written to the console, then rethrown with a bare throw so the
                // original stack trace is kept.
                Console.WriteLine(e);
                throw;
            }
            
            // The same envoy instance that was loaded is returned for further use, such as
            // compiling or deploying.
            return referencedFileServiceEnvoy;
        }

        /// <summary>
        /// Switch editor on the document
        /// </summary>
        /// <param name="documentManager"></param>
        /// <param name="document"></param>
        /// <param name="editorName"></param>
        internal static void SwitchEditor(IDocumentManager documentManager, Document document, string editorName)
        {
            // The editor type stays null when editorName is null or empty, or when no EditorInfo
            // has exactly that name (ordinal, case-sensitive ==). Either way the null goes on to
            // EditDocument. Example: editorName "Panel" with infos named "panel" and "Diagram"
            // yields null.
            var editorType = string.IsNullOrEmpty(editorName) ? null : document.EditorInfos.FirstOrDefault(x => x.Name == editorName)?.EditorType;
            // A null document throws here or above when EditorInfos is read, and only when
            // editorName is non-empty.
            documentManager.EditDocument(document, editorType, true);
        }

        /// <summary>
        /// Wait for the VI to complete semantic analysis
        /// </summary>
        /// <param name="viEnvoy"></param>
        /// <returns></returns>
        internal static async Task WaitForVIToCompileAsync(this Envoy viEnvoy)
        {
            try
            {
                // Only CompileCanceledException is absorbed, so a cancelled analysis ends this
                // task as if it had succeeded and callers cannot tell the two apart. Every other
                // exception propagates.
                await WaitForTrustedSemanticAnalysisAsync(viEnvoy);
            }
            catch (CompileCanceledException)
            {
                // no-op
            }
        }

        /// <summary>
        /// GetControlValues
        /// </summary>
        /// <param name="host"></param>
        /// <param name="document"></param>
        /// <param name="controlNames"></param>
        /// <param name="getCurrentValue"></param>
        /// <returns>the control value as object type</returns>
        internal static async Task<Dictionary<string, object>> GetControlValues(ICompositionHost host, Document document, IEnumerable<string> controlNames, bool getCurrentValue)
        {
            // The cast throws InvalidCastException for any document that is not a VIDocument. The
            // VirtualInstrument is later passed where a FunctionDefinition is expected.
            var virtualInstrument = ((VIDocument)document).VirtualInstrument;
            Dictionary<string, object> controls = new Dictionary<string, object>();
            // The caller's priority is captured before the thread switch so ContinueOnBackground
            // can restore it at the end.
            var asyncTaskPriority = ActivityHelpers.CurrentThreadPriority.Priority;
            // Data-item lookups and value reads below run on the UI thread.
            await ActivityHelpers.ContinueOnUI(host, nameof(GetControlValues));
            foreach (var controlName in controlNames)
            {
                // Only the first data item whose name matches is read. A name with no match raises
                // ArgumentException naming the control.
                DataItem controlDataItem = virtualInstrument.MatchingDataItems(controlName).FirstOrDefault();
                if (controlDataItem == null)
                {
                    throw new ArgumentException("Did not find a control named: " + controlName);
                }
                var ignoredInEditorDataItem = new DataItemEditor(controlDataItem);
                // The value is taken from the default data set when getCurrentValue is false and
                // from the current data set or live dataspace otherwise, then flattened. A name
                // repeated in controlNames makes Dictionary.Add throw ArgumentException.
                controls.Add(controlName, RecursiveGetControlValue(GetDataItemValue(virtualInstrument, controlName, getCurrentValue)));
            }
            // The method returns to a background thread at the saved priority before handing the
            // dictionary back.
            await ActivityHelpers.ContinueOnBackground(host, asyncTaskPriority, nameof(GetControlValues));
            return controls;
        }

        /// <summary>
        /// recursively get value of control
        /// </summary>
        /// <param name="controlValue">control value</param>
        /// <returns>the control's value in primitive c# datatype</returns>
        private static object RecursiveGetControlValue(object controlValue)
        {
            // A cluster becomes a dictionary from field name to converted field value. Names are
            // paired with values by position, and each value is converted recursively, so nested
            // clusters become nested dictionaries.
            if (controlValue is ICluster iClustercontrolValue)
            {
                Dictionary<string, object> clusterDictionary = new Dictionary<string, object>();
                foreach (var item in iClustercontrolValue.Names.Zip(iClustercontrolValue))
                {
                    // Repeated field names would make Add throw. Example: a cluster with names
                    // ["x","y"] and values [1, 2.5] becomes {x:1, y:2.5}.
                    clusterDictionary.Add(item.Key, RecursiveGetControlValue(item.Value));
                }
                return clusterDictionary;
            }
            // Any enumerable of clusters becomes a list of dictionaries in the same order. Each
            // element passes through the cluster branch above.
            if (controlValue is IEnumerable<ICluster> iClusterCollection)
            {
                List<Dictionary<string, object>> arrayOfClusters = new List<Dictionary<string, object>>();
                foreach (var value in iClusterCollection)
                {
                    // The as cast cannot yield null here, because the cluster branch always
                    // returns a Dictionary.
                    arrayOfClusters.Add(RecursiveGetControlValue(value) as Dictionary<string, object>);
                }
                return arrayOfClusters;
            }
            // Values that are neither clusters nor cluster sequences go through the waveform
            // check. Anything it does not recognise, such as numbers, strings or arrays of
            // primitives, is returned unchanged.
            return GetWaveformControlValue(controlValue) ?? controlValue;
        }

        /// <summary>
        /// Only double-valued analog waveforms are flattened. Other element types return null and
        /// so pass through RecursiveGetControlValue unchanged.
        /// </summary>
        private static object GetWaveformControlValue(object controlValue)
        {
            if (controlValue is AnalogWaveform<double> analogWaveform)
            {
                // t0 becomes an invariant-culture string, dt becomes the sample interval in
                // seconds, and Y becomes the raw sample array. Example: a waveform sampled every 2
                // ms gives dt = 0.002. The "attributes" key is not produced.
                return new Dictionary<string, object> { { "t0", analogWaveform.Timing.StartTime.ToString(CultureInfo.InvariantCulture) }, { "dt", analogWaveform.Timing.SampleInterval.TotalSeconds }, { "Y", analogWaveform.GetRawData() } };
            }
            if (controlValue is IEnumerable<AnalogWaveform<double>> analogWaveformCollection)
            {
                // A sequence of double waveforms becomes a list of the same three-key
                // dictionaries, one per waveform, in order.
                return analogWaveformCollection.Select(wave => new Dictionary<string, object> { { "t0", wave.Timing.StartTime.ToString(CultureInfo.InvariantCulture) }, { "dt", wave.Timing.SampleInterval.TotalSeconds }, { "Y", wave.GetRawData() } }).ToList();
            }
            // Null tells the caller that the value is not a double waveform, so its ?? falls back
            // to the original object.
            return null;
        }

        /// <summary>
        /// SetControlValues
        /// </summary>
        /// <param name="host"></param>
        /// <param name="document"></param>
        /// <param name="controls"></param>
        /// <returns>true if the call completed</returns>
        internal static async Task<bool> SetControlValues(ICompositionHost host, Document document, Dictionary<string, object> controls)
        {
            // Same cast and precondition as GetControlValues: the document must be a VIDocument.
            var virtualInstrument = ((VIDocument)document).VirtualInstrument;
            var asyncTaskPriority = ActivityHelpers.CurrentThreadPriority.Priority;
            // Data items are resolved and written on the UI thread. The caller's priority is
            // restored afterwards.
            await ActivityHelpers.ContinueOnUI(host, nameof(SetControlValues));
            // Any failure is held here so the switch back to the background thread always happens
            // before the exception leaves the method.
            Exception capturedException = null;
            try
            {
                try
                {
                    // Entries are applied one by one in dictionary order. If a later entry fails,
                    // earlier controls keep their new values because nothing is rolled back.
                    foreach (var control in controls)
                    {
                        DataItem controlDataItem = virtualInstrument.MatchingDataItems(control.Key).FirstOrDefault();
                        if (controlDataItem == null)
                        {
                            // An unknown control name stops the loop at that entry.
                            throw new ArgumentException("Did not find a control named: " + control.Key);
                        }
                        var type = controlDataItem.DataType;
                        // The data item's own NIType drives the conversion, so the shape of the
                        // input must match the control: a dictionary for a cluster, an enumerable
                        // for an array, and so on.
                        var value = RecursiveConstructControl(control.Value, type);
                        var controlDataItemEditor = new DataItemEditor(controlDataItem);
                        // The converted value is written through a DataItemEditor wrapped around
                        // the matched data item.
                        controlDataItemEditor.CurrentValue = value;
                    }
                }
                catch (Exception e)
                {
                    // The inner catch only logs to the console. The rethrow lands in the outer
                    // catch, which captures the exception.
                    Console.WriteLine(e);
                    throw;
                }
            }
            catch (Exception ex)
            {
                capturedException = ex;
            }
            await ActivityHelpers.ContinueOnBackground(host, asyncTaskPriority, nameof(SetControlValues));
            if (capturedException != null)
            {
                // ExceptionDispatchInfo rethrows the captured exception with its original stack
                // trace, now on the background thread.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(capturedException).Throw();
            }
            capturedException = null;
            // True is the only value returned. Failures always surface as exceptions.
            return true;
        }

        /// <summary>
        /// Tries to convert the source to the destination.  If conversion is
        /// not possible, then it returns the original value.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destNiType"></param>
        /// <returns></returns>
        private static object TryConvertControl(object source, NIType destNiType)
        {
            // An unknown destination type gets no conversion attempt and the value passes through
            // as given.
            if (destNiType.IsUnknown())
            {
                return source;
            }
            // When DataServices can convert the value to the destination type, the converted value
            // is used. Otherwise the original object is passed on unchanged.
            if (DataServices.TryConvertData(source, destNiType, out var convertedValue))
            {
                return convertedValue;
            }
            return source;
        }
        
        /// <summary>
        /// recursively constructs control of type:input/output cluster, either scalar/multiple waveforms/outputWavefo, primitive data
        /// </summary>
        /// <param name="controlValue">control value</param>
        /// <param name="destNiType">the targetned ni type</param>
        /// <returns>control of type: input/output cluster, either scalar/multiple waveforms/outputWavefo, primitive data </returns>
        /// <remarks>This is called both before and after compilation. The data structure in NIType is tricky, 
        /// as its not know whether a given type is a control, indicator, or field, since pre-compilation, 
        /// the type information are just embeded in the envoys</remarks>
        private static object RecursiveConstructControl(object controlValue, NIType destNiType)
        {
            // If destNiType is controlType, this conversion yeilds a fieldType, which we want to be 
            // able to handle, if the type is post-compilation
            var niType = destNiType.IsField() ? destNiType.GetDataType() : destNiType;
             // The input control value has been wrapped in an IEnumerable. If the destination type is a collection of 
            // clusters, the control value has to be a collection of clusters to assign the correct values to the fields.
            if (niType.IsArray() && niType.GetElementType().IsCluster())
            {
                // For an array of clusters, the input must be some IEnumerable, typically a list
                // of dictionaries as produced by RecursiveGetControlValue.
                if (!(controlValue is IEnumerable iEnumerable))
                {
                    throw new ArgumentException($"The input data type must be array of clusters, similar to the control to be set.");
                }
                // Each element becomes a DynamicCluster built against the array's element type,
                // and the result keeps the input order.
                List<DynamicCluster> listOfClusters = new List<DynamicCluster>();
                foreach (var clusterCollection in iEnumerable)
                {
                    // Every element must be a Dictionary<string, object>. A null element or any
                    // other type fails the check below.
                    var individualControlValue = clusterCollection as Dictionary<string, object>;
                    if (individualControlValue == null)
                    {
                        throw new ArgumentException($"The elements of the input array must be clusters, similar to the control to be set.");
                    }
                    listOfClusters.Add(ConstructCluster(individualControlValue, niType.GetElementType()));
                }
                return listOfClusters;
            }
            // This test is equivalent to niType.IsCluster(), since niType is already unwrapped
            // from a field type.
            if (destNiType.IsField() ? destNiType.GetDataType().IsCluster() : destNiType.IsCluster())
            {
                if (!(controlValue is Dictionary<string, object> clusterDictionary))
                {
                    throw new ArgumentException($"The input data type must represent a cluster, since a cluster control is being set.");
                }
                // A single cluster is built field by field. Missing fields throw and extra keys
                // are ignored.
                return ConstructCluster(clusterDictionary, niType);
            }
            // Kind and name come from the unwrapped type. Array kinds select a waveform flavour by
            // element name, and Field kinds select one by the type's own name.
            var typeKind = niType.GetKind();
            var typeName = niType.GetName();

            // The following is special case, so that if some cluster elements are waveforms, they can support one-way aggregation
            switch (typeKind)
            {
                case NITypeKind.Array:
                    // For arrays, the element type's name selects one of the waveform cases below.
                    // Any other element name falls through to TryConvertControl.
                    var waveformTypeName = niType.GetElementTypeIfArray().GetName();
                    // control value can represent waveform of DynamicCluster type, or LVNXGClusterDataItem
                    IEnumerable iEnumerable = controlValue as IEnumerable;
                    // A null control value passes this check. A non-null value that is not
                    // enumerable is rejected.
                    if (iEnumerable == null && controlValue != null)
                    {
                        throw new ArgumentException($"The input data type must be array of clusters, similar to the control to be set.");
                    }
                    // Every waveform case accepts two element forms. An existing waveform data
                    // item has its waveform reused as is. Any other element must be a dictionary
                    // with keys "Y", "dt", "t0" and "attributes".
                    switch (waveformTypeName)
                    {
                        // 8-bit unsigned samples: Y must be a byte[]. Any other array type, such
                        // as double[], fails the cast with InvalidCastException.
                        case "UInt8AnalogWaveform":
                            List<AnalogWaveform<byte>> listOfWaveforms1 = new List<AnalogWaveform<byte>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                // The data item is cast to WaveformDataItem and its waveform is
                                // cast to the case's waveform type. Either cast throws if the
                                // types differ.
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms1.Add((AnalogWaveform<byte>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    // A missing "Y", "dt", "t0" or "attributes" key throws
                                    // KeyNotFoundException from the indexer.
                                    AnalogWaveform<byte> waveform = AnalogWaveform<byte>.FromArray1D((byte[])controlWaveform["Y"]);
                                    // dt must be a boxed double, so a boxed int such as 1 throws
                                    // on unboxing, while 1.0 works. t0 must be a
                                    // PrecisionDateTime, so the string t0 that
                                    // GetWaveformControlValue produces is not accepted here as is.
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    // The attributes sequence is copied into the waveform's
                                    // extended properties. See UpdateAttributes for how each entry
                                    // is read.
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms1.Add(waveform);
                                }
                            }
                            // The list's element type matches the case, here AnalogWaveform<byte>.
                            return listOfWaveforms1;                        
                        // 16-bit unsigned samples: Y must be a ushort[].
                        case "UInt16AnalogWaveform":
                            List<AnalogWaveform<ushort>> listOfWaveforms2 = new List<AnalogWaveform<ushort>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms2.Add((AnalogWaveform<ushort>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<ushort> waveform = AnalogWaveform<ushort>.FromArray1D((ushort[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms2.Add(waveform);
                                }
                            }
                            return listOfWaveforms2;                       
                        // 32-bit unsigned samples: Y must be a uint[].
                        case "UInt32AnalogWaveform":
                            List<AnalogWaveform<uint>> listOfWaveforms3 = new List<AnalogWaveform<uint>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms3.Add((AnalogWaveform<uint>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<uint> waveform = AnalogWaveform<uint>.FromArray1D((uint[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms3.Add(waveform);
                                }
                            }
                            return listOfWaveforms3;                            
                        // 64-bit unsigned samples: Y must be a ulong[].
                        case "UInt64AnalogWaveform":
                            List<AnalogWaveform<ulong>> listOfWaveforms4 = new List<AnalogWaveform<ulong>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms4.Add((AnalogWaveform<ulong>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<ulong> waveform = AnalogWaveform<ulong>.FromArray1D((ulong[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms4.Add(waveform);
                                }
                            }
                            return listOfWaveforms4;
                        // 8-bit signed samples: Y must be an sbyte[].
                        case "Int8AnalogWaveform":
                            List<AnalogWaveform<sbyte>> listOfWaveforms5 = new List<AnalogWaveform<sbyte>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms5.Add((AnalogWaveform<sbyte>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<sbyte> waveform = AnalogWaveform<sbyte>.FromArray1D((sbyte[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms5.Add(waveform);
                                }
                            }
                            return listOfWaveforms5;
                        // 16-bit signed samples: Y must be a short[].
                        case "Int16AnalogWaveform":
                            List<AnalogWaveform<short>> listOfWaveforms6 = new List<AnalogWaveform<short>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms6.Add((AnalogWaveform<short>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<short> waveform = AnalogWaveform<short>.FromArray1D((short[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms6.Add(waveform);
                                }
                            }
                            return listOfWaveforms6;
                        // 32-bit signed samples: Y must be an int[].
                        case "Int32AnalogWaveform":
                            List<AnalogWaveform<int>> listOfWaveforms7 = new List<AnalogWaveform<int>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms7.Add((AnalogWaveform<int>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<int> waveform = AnalogWaveform<int>.FromArray1D((int[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms7.Add(waveform);
                                }
                            }
                            return listOfWaveforms7;
                        // 64-bit signed samples: Y must be a long[].
                        case "Int64AnalogWaveform":
                            List<AnalogWaveform<long>> listOfWaveforms8 = new List<AnalogWaveform<long>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms8.Add((AnalogWaveform<long>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    AnalogWaveform<long> waveform = AnalogWaveform<long>.FromArray1D((long[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms8.Add(waveform);
                                }
                            }
                            return listOfWaveforms8;
                        // Single-precision complex samples: Y must be a ComplexSingle[], and the
                        // result is a ComplexWaveform rather than an AnalogWaveform.
                        case "ComplexSingleAnalogWaveform":
                            List<ComplexWaveform<ComplexSingle>> listOfWaveforms9 = new List<ComplexWaveform<ComplexSingle>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms9.Add((ComplexWaveform<ComplexSingle>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    ComplexWaveform<ComplexSingle> waveform = ComplexWaveform<ComplexSingle>.FromArray1D((ComplexSingle[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms9.Add(waveform);
                                }
                            }
                            return listOfWaveforms9;
                        // Double-precision complex samples: Y must be a ComplexDouble[].
                        case "ComplexDoubleAnalogWaveform":
                            List<ComplexWaveform<ComplexDouble>> listOfWaveforms10 = new List<ComplexWaveform<ComplexDouble>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms10.Add((ComplexWaveform<ComplexDouble>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a waveform.");
                                    }
                                    ComplexWaveform<ComplexDouble> waveform = ComplexWaveform<ComplexDouble>.FromArray1D((ComplexDouble[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms10.Add(waveform);
                                }
                            }
                            return listOfWaveforms10;
                        // Single-precision samples: a non-dictionary element gets the
                        // cluster-worded error message instead of the waveform one.
                        case "SingleAnalogWaveform":
                            List<AnalogWaveform<float>> listOfWaveforms11 = new List<AnalogWaveform<float>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms11.Add((AnalogWaveform<float>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a cluster, since a cluster control is being set.");
                                    }
                                    // Y is given as double[] and narrowed to float element by
                                    // element. Example: 0.1 becomes the nearest float, about
                                    // 0.100000001, and values beyond float range become infinity.
                                    AnalogWaveform<float> waveform = AnalogWaveform<float>.FromArray1D(Array.ConvertAll((double[])controlWaveform["Y"], x => (float) x));
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms11.Add(waveform);
                                }
                            }
                            return listOfWaveforms11;                         
                        // Double samples: Y must be a double[], which is the same shape
                        // GetWaveformControlValue emits.
                        case "DoubleAnalogWaveform":
                            List<AnalogWaveform<double>> listOfWaveforms12 = new List<AnalogWaveform<double>>();
                            foreach (object individualControlValue in iEnumerable)
                            {
                                if (individualControlValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms12.Add((AnalogWaveform<double>) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    var controlWaveform = individualControlValue as Dictionary<string, object>;
                                    if (controlWaveform == null)
                                    {
                                        throw new ArgumentException($"The input data type must represent a cluster, since a cluster control is being set.");
                                    }
                                    // No element conversion is needed: the double[] is used
                                    // directly as the sample array.
                                    AnalogWaveform<double> waveform = AnalogWaveform<double>.FromArray1D((double[])controlWaveform["Y"]);
                                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveform["dt"]), (PrecisionDateTime) controlWaveform["t0"]);
                                    UpdateAttributes(waveform.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveform["attributes"]);
                                    listOfWaveforms12.Add(waveform);
                                }
                            }
                            return listOfWaveforms12;
                        // Digital waveforms read none of the Y, dt, t0 or attributes keys.
                        case "DigitalWaveform":
                            List<DigitalWaveform> listOfWaveforms13 = new List<DigitalWaveform>();
                            foreach (object individualcontrolValue in iEnumerable)
                            {
                                if (individualcontrolValue is ILVNXGClusterDataItem item)
                                {
                                    listOfWaveforms13.Add((DigitalWaveform) ((WaveformDataItem)item).GetWaveform());
                                }
                                else
                                {
                                    DigitalWaveform waveform = new DigitalWaveform(0, 0);
                                    // A non-dictionary element is rejected. The list otherwise
                                    // receives the waveform constructed above.
                                    if (!(individualcontrolValue is Dictionary<string, object>))
                                    {
                                        throw new ArgumentException("The input data type must represent a waveform.");
                                    }
                                    listOfWaveforms13.Add(waveform);
                                }
                            }
                            return listOfWaveforms13;

                    }
                    // An unmatched element type name leaves the switch and reaches the generic
                    // conversion at the end.
                    break;
                // A Field kind carries a single waveform, so the control value must be one
                // dictionary rather than a sequence.
                case NITypeKind.Field:
                    switch (typeName)
                    {
                        // 8-bit unsigned samples: Y must be a byte[]. dt and t0 follow the same
                        // unboxing rules as the array cases.
                        case "UInt8AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<byte> waveform1 = AnalogWaveform<byte>.FromArray1D((byte[])controlWaveformValue["Y"]);
                            waveform1.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue["dt"]), (PrecisionDateTime) controlWaveformValue["t0"]);
                            // Like the array cases, "attributes" must be present, even if it is an
                            // empty sequence.
                            UpdateAttributes(waveform1.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue["attributes"]);
                            return waveform1;                       
                        // 16-bit unsigned samples: Y must be a ushort[].
                        case "UInt16AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue2))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<ushort> waveform2 = AnalogWaveform<ushort>.FromArray1D((ushort[])controlWaveformValue2["Y"]);
                            waveform2.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue2["dt"]), (PrecisionDateTime) controlWaveformValue2["t0"]);
                            UpdateAttributes(waveform2.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue2["attributes"]);
                            return waveform2;
                        // 32-bit unsigned samples: Y must be a uint[].
                        case "UInt32AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue3))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<uint> waveform3 = AnalogWaveform<uint>.FromArray1D((uint[])controlWaveformValue3["Y"]);
                            waveform3.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue3["dt"]), (PrecisionDateTime) controlWaveformValue3["t0"]);
                            UpdateAttributes(waveform3.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue3["attributes"]);
                            return waveform3;
                        // 64-bit unsigned samples: Y must be a ulong[].
                        case "UInt64AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue4))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<ulong> waveform4 = AnalogWaveform<ulong>.FromArray1D((ulong[])controlWaveformValue4["Y"]);
                            waveform4.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue4["dt"]), (PrecisionDateTime) controlWaveformValue4["t0"]);
                            UpdateAttributes(waveform4.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue4["attributes"]);
                            return waveform4;

                        // 8-bit signed samples: Y must be an sbyte[].
                        case "Int8AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue5))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<sbyte> waveform5 = AnalogWaveform<sbyte>.FromArray1D((sbyte[])controlWaveformValue5["Y"]);
                            waveform5.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue5["dt"]), (PrecisionDateTime) controlWaveformValue5["t0"]);
                            UpdateAttributes(waveform5.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue5["attributes"]);
                            return waveform5;
                        // 16-bit signed samples: Y must be a short[].
                        case "Int16AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue6))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<short> waveform6 = AnalogWaveform<short>.FromArray1D((short[])controlWaveformValue6["Y"]);
                            waveform6.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue6["dt"]), (PrecisionDateTime) controlWaveformValue6["t0"]);
                            UpdateAttributes(waveform6.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue6["attributes"]);
                            return waveform6;
                        // 32-bit signed samples: Y must be an int[].
                        case "Int32AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue7))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<int> waveform7 = AnalogWaveform<int>.FromArray1D((int[])controlWaveformValue7["Y"]);
                            waveform7.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue7["dt"]), (PrecisionDateTime) controlWaveformValue7["t0"]);
                            UpdateAttributes(waveform7.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue7["attributes"]);
                            return waveform7;
                        // 64-bit signed samples: Y must be a long[].
                        case "Int64AnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue8))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            AnalogWaveform<long> waveform8 = AnalogWaveform<long>.FromArray1D((long[])controlWaveformValue8["Y"]);
                            waveform8.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue8["dt"]), (PrecisionDateTime) controlWaveformValue8["t0"]);
                            UpdateAttributes(waveform8.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue8["attributes"]);
                            return waveform8;
                        // Double-precision complex samples: Y must be a ComplexDouble[].
                        case "ComplexDoubleAnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue9))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            ComplexWaveform<ComplexDouble> waveform9 = ComplexWaveform<ComplexDouble>.FromArray1D((ComplexDouble[])controlWaveformValue9["Y"]);
                            waveform9.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue9["dt"]), (PrecisionDateTime) controlWaveformValue9["t0"]);
                            UpdateAttributes(waveform9.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue9["attributes"]);
                            return waveform9;
                        // Single-precision complex samples: Y must be a ComplexSingle[].
                        case "ComplexSingleAnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue10))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            ComplexWaveform<ComplexSingle> waveform10  = ComplexWaveform<ComplexSingle>.FromArray1D((ComplexSingle[])controlWaveformValue10["Y"]);
                            waveform10.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue10["dt"]), (PrecisionDateTime) controlWaveformValue10["t0"]);
                            UpdateAttributes(waveform10.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue10["attributes"]);
                            return waveform10;
                        case "SingleAnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue11))
                            {
                                throw new ArgumentException($"The input data type must represent a cluster, since a cluster control is being set.");
                            }
                            // As in the array case, double[] samples are narrowed to float, with
                            // the same loss of precision.
                            AnalogWaveform<float> waveform11 = AnalogWaveform<float>.FromArray1D(Array.ConvertAll((double[])controlWaveformValue11["Y"], x => (float) x));
                            waveform11.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue11["dt"]), (PrecisionDateTime) controlWaveformValue11["t0"]);
                            UpdateAttributes(waveform11.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue11["attributes"]);
                            return waveform11;
                        case "DoubleAnalogWaveform":
                            // control value will represent a waveform
                            if (!(controlValue is Dictionary<string, object> controlWaveformValue12))
                            {
                                throw new ArgumentException($"The input data type must represent a cluster, since a cluster control is being set.");
                            }
                            // Double samples: Y is used directly as a double[].
                            AnalogWaveform<double> waveform12 = AnalogWaveform<double>.FromArray1D((double[])controlWaveformValue12["Y"]);
                            waveform12.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan((double)controlWaveformValue12["dt"]), (PrecisionDateTime) controlWaveformValue12["t0"]);
                            UpdateAttributes(waveform12.ExtendedProperties, (IEnumerable<Dictionary<string,object>>)controlWaveformValue12["attributes"]);
                            return waveform12;

                        case "DigitalWaveform":  
                            DigitalWaveform waveform13 = new DigitalWaveform(0, 0);
                            // Only the dictionary type is checked. None of its keys are read.
                            if (!(controlValue is Dictionary<string, object>))
                            {
                                throw new ArgumentException($"The input data type must represent a waveform.");
                            }
                            return waveform13;
                    }
                    // An unmatched field name also falls through to the generic conversion.
                    break;
            }
            // Scalars, strings and unmatched arrays or fields are converted here. The original
            // destNiType is passed, not the unwrapped niType.
            return TryConvertControl(controlValue, destNiType);
        }

        /// <summary>
        /// update attributes from input value
        /// </summary>
        /// <param name="dictonary">dot net attribute</param>
        /// <param name="arrayOfClusters">input list of attributes</param>
        private static void UpdateAttributes(ExtendedPropertyDictionary dictonary, IEnumerable<Dictionary<string, object>> arrayOfClusters)
        {
            // Each element is a dictionary, and only its first entry, as enumerated, is used as a
            // name/value pair. Empty dictionaries are skipped and extra entries are ignored. A
            // null sequence throws when enumerated.
            foreach (var attributeCluster in arrayOfClusters)
            {
                // since neither item in cluster can be null, size of cluster must always be greater than zero
                if (attributeCluster.Count > 0)
                {
                    // An existing name is overwritten and a new one is added. Example: [{ "unit":
                    // "V" }, { "unit": "mV" }] leaves unit = "mV".
                    if (dictonary.Contains(attributeCluster.ElementAt(0).Key))
                    {
                        dictonary[attributeCluster.ElementAt(0).Key] = attributeCluster.ElementAt(0).Value;
                    }
                    else
                    {
                        dictonary.Add(attributeCluster.ElementAt(0).Key, attributeCluster.ElementAt(0).Value);
                    }
                }
            }
        }

        /// <summary>
        /// construct a cluster
        /// </summary>
        /// <param name="clusterValue">control cluster value</param>
        /// <param name="clusterNiType">the datatype of the input cluster</param>
        /// <returns>converted dynamic cluster type</returns>
        private static DynamicCluster ConstructCluster(IReadOnlyDictionary<string, object> clusterValue, NIType clusterNiType)
        {
            // Names and values are kept as parallel lists in the field order of the cluster type,
            // not the order of the input dictionary.
            var names = new List<string>();
            var elements = new List<object>();
            // Every field of the type must be present, keyed by its user-defined name. Example:
            // fields a and b with input {b:2, a:1, c:3} give names [a, b] and values [1, 2], and c
            // is ignored.
            foreach (var field in clusterNiType.GetFields())
            {
                var fieldName = field.GetUserDefinedName();
                if (!clusterValue.ContainsKey(fieldName))
                {
                    throw new ArgumentException(
                        $"Not all fields in cluster found in input dictionary. Cluster field: \"{fieldName}\" was not found for cluster: \"{clusterNiType}\"");
                }
                names.Add(fieldName);
                // The field's NIType is passed in its field form, and RecursiveConstructControl
                // unwraps it through its IsField check. This is how nested clusters and waveforms
                // are built.
                elements.Add(RecursiveConstructControl(clusterValue[fieldName], field));
            }
            return new DynamicCluster(names, elements);
        }

        /// <summary>
        /// Trims the target name from '169.254.27.70-Host' to '169.254.27.70'
        /// </summary>
        /// <param name="targetName">the name of the target</param>
        /// <returns>the trimmed target name</returns>
        internal static string TrimInteractive(this string targetName)
        {
            // Only the first hyphen counts. The search is ordinal, so culture settings do not
            // affect it. A null name throws NullReferenceException.
            int addressEndIndex = targetName.IndexOf("-", StringComparison.Ordinal);               
            // No hyphen (-1) or a leading hyphen (0) returns the name unchanged. Example:
            // "rtTarget-Host" gives "rtTarget", "a - b" gives "a" after TrimEnd, and "-Host" stays
            // "-Host".
            return addressEndIndex <= 0 ? targetName : targetName.Substring(0, addressEndIndex).TrimEnd();
        }

        /// <summary>
        /// starts running the given function, which MUST BE the VI interface that was passed to Prepare().
        /// Waits until the function is in the Running sub-state of Idle. Begins execution in current project.
        /// </summary>
        internal static async Task<bool> RunAsync(this FunctionDefinition function, Dictionary<string, object> inputValues, bool breakonEntry, string componentName, string viFullDisplayName)
        {
            // Update is passed so the finished flag also depends on front-panel updates, through
            // CreateExecutionStateIdleAndFrontPanelUpdatedFlag.
            var result = await BeginRunCoreAsync(function, ExecutionValueUpdates.Update, breakonEntry, inputValues);
            try
            {
                //wait for VI to finish
                await result.Item1.WaitUntilSet("Waiting for VI to finish running", 1000000);
            }
            finally
            {
                // Dispose theTimeoutFlag that is no longer needed
                result.Item1?.Dispose();
            }
            // True is returned only after the finished flag is set. Failures and timeouts surface
            // as exceptions from the awaits.
            return true;
        }

        /// <summary>
        /// Runs a VI. This call is non-blocking, so it must be followed with something that waits until the
        /// function is finished running, perhaps with the FinishRun().
        /// </summary>
        private static async Task<Tuple<ThreadSafeFlag>> BeginRunCoreAsync(FunctionDefinition function, ExecutionValueUpdates frontPanelValueUpdates, bool breakonEntry, Dictionary<string, object> inputValues)
        {
            // The master executable must be a LocalNativeExecutableFunction, otherwise the cast
            // throws InvalidCastException before anything is started.
            var instructions = GetExecutionService(function).MasterExecutable;
            var nativeInstructions = (LocalNativeExecutableFunction) instructions;

            if (breakonEntry)
            {
                // The pause request is made before inputs are written and before StartRun, so it
                // is already in place when execution begins.
                nativeInstructions.PauseWhenPossible();
            }

            // Inputs are applied before the run starts. Each value is shaped by its data item's
            // NIType and written through SetDataItemValue, which chooses between the live
            // dataspace and the current data set by execution state.
            foreach (KeyValuePair<string, object> controlItem in inputValues)
            {
                // This lookup exists only to get the NIType. SetDataItemValue resolves the name
                // again to its compiled name.
                DataItem controlDataItem = function.MatchingDataItems(controlItem.Key).FirstOrDefault();
                if (controlDataItem == null)
                {
                    throw new ArgumentException("Did not find a control named: " + controlItem.Key);
                }

                NIType controlNitype = controlDataItem.DataType;
                object value = RecursiveConstructControl(controlItem.Value, controlNitype);
                SetDataItemValue(function, controlItem.Key, value);
            }

            // Create an Idle Flag before we call StartRun. This way, if there is an error before we call 
            // StartRun, we can abort this method before we start waiting on the ExecutionIdleFlag.
            var executionFinishedFlag = CreateExecutionIdleFlag(function, frontPanelValueUpdates);

            // If subscribing, starting or waiting fails, the catch below releases the finished
            // flag before rethrowing.
            try
            {
                // The running flag is subscribed before StartRun so the transition to running
                // cannot happen unobserved. The using block disposes it once the wait completes or
                // throws.
                using (var runStartedFlag = CreateExecutionRunningFlag(function))
                {
                    instructions.StartRun();
                    // The method returns only after the executable reports running top-level. This
                    // wait and the one in RunAsync use the same timeout value.
                    await runStartedFlag.WaitUntilSet("Waiting for function to start running", 1000000);
                }
            }
            catch (Exception ex)
            {
                // The finished flag is released here because the caller will never receive it when
                // this method fails.
                executionFinishedFlag.Dispose();
                Console.WriteLine(ex);
                throw;
            }

            // Ownership of the finished flag passes to the caller, which must dispose it. RunAsync
            // does so in a finally block.
            return new Tuple<ThreadSafeFlag>(executionFinishedFlag);
        }

        /// <summary>
        /// Create an execution state flag that will be set when the root vi is in the Running sub-state of Idle.
        /// </summary>
        private static ThreadSafeFlag CreateExecutionRunningFlag(Definition function)
        {
            // The flag watches the master executable of the definition's referencing envoy.
            return CreateExecutionStateRunningFlag(GetExecutionService(function).MasterExecutable);
        }

        /// <summary>
        /// Create an execution state flag that will be set when the function is in the Running sub-state of Idle.
        /// Observes the function dataflow so the flag is only set when the function switches to Running 
        /// from a different execution state.
        /// </summary>
        /// <remarks>
        /// This method is also thread safe, whereas the methods that don't describe themselves as ExecutionState
        /// </remarks>
        private static ThreadSafeFlag CreateExecutionStateRunningFlag(IExecutable executable)
        {
            // ThreadSafeFlag is given add and remove delegates so it can attach to and detach from
            // the state-change event itself. The flag is set when a change reports a new state
            // that is running top-level.
            return ThreadSafeFlag.Create<CurrentStateChangedEventArgs<ISimpleExecutionState>>(
                x => executable.CurrentSimpleExecutionStateChanged += x,
                x => executable.CurrentSimpleExecutionStateChanged -= x,
                (s, a) => a.NewExecutionState.IsRunningTopLevel());
        }

        /// <summary>
        /// Create an execution state flag that will be set when the function is in the Idle state and the 
        /// dataspace has been updated. Observes the function dataflow so the flag is only set when the 
        /// function switches to Idle from a different execution state.
        /// </summary>
        public static ThreadSafeFlag CreateExecutionIdleFlag(FunctionDefinition function, ExecutionValueUpdates frontPanelValueUpdates)
        {
            var executable = GetExecutionService(function).MasterExecutable;

            // DoNotUpdate watches only execution state. Every other value also wires the dataspace
            // handlers.
            if (frontPanelValueUpdates == ExecutionValueUpdates.DoNotUpdate)
            {
                return CreateExecutionStateIdleFlag(executable);
            }
            return CreateExecutionStateIdleAndFrontPanelUpdatedFlag(function, executable);
        }

        /// <summary>
        /// Create an execution state flag that will be set when the function <paramref name="executable"/> is in the Idle state.
        /// Observes the function dataflow so the flag is only set when the function switches to Idle from a different execution state.
        /// </summary>
        /// <remarks>
        /// This method is also thread safe, whereas the methods that don't describe themselves as ExecutionState
        /// </remarks>
        private static ThreadSafeFlag CreateExecutionStateIdleFlag(IExecutable executable)
        {
            // The flag is set only on a change from Reserved to Idle. A change into Idle from any
            // other state leaves it unset.
            return ThreadSafeFlag.Create<CurrentStateChangedEventArgs<ISimpleExecutionState>>(
                x => executable.CurrentSimpleExecutionStateChanged += x,
                x => executable.CurrentSimpleExecutionStateChanged -= x,
                (s, a) => a.NewExecutionState.IsIdle() && a.OldExecutionState.IsReserved());
        }

        /// <summary>
        /// Create an execution state flag that will be set when the function <paramref name="executable"/> is in the Idle state,
        /// and the function's dataspace was updated of the property that the virtual instrument is currently executing.
        /// Observes the function dataflow so the flag is only set when the function switches to Idle from a different execution state.
        /// </summary>
        /// <remarks>
        /// This method is also thread safe, whereas the methods that don't describe themselves as ExecutionState
        /// </remarks>
        private static ThreadSafeFlag CreateExecutionStateIdleAndFrontPanelUpdatedFlag(Definition function, IExecutable executable)
        {
            // The dataspace and handlers are captured once, so attach and detach act on the same
            // objects.
            var functionExecutionService = GetExecutionService(function);
            var dataspace = functionExecutionService.FunctionDataspace;
            bool gotPropertyChanged = false;
            PropertyChangedEventHandler propertyChangedEventHandler = (s, a) => gotPropertyChanged = true;
            // The handler is declared outside both lambdas so the detach delegate removes exactly
            // the instance the attach delegate created.
            EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> executionStateChangedEventHandler = null;

            return ThreadSafeFlag.Create(
                x =>
                {
                    // The handler is built inside the attach delegate so it can capture the flag x
                    // it must set.
                    executionStateChangedEventHandler = (s, a) =>
                    {
                        // The trigger is the transition from running top-level back to Reserved.
                        if (a.NewExecutionState.IsReserved() && a.OldExecutionState.IsRunningTopLevel())
                        {
                            // The flag is set asynchronously through the host's BeginInvoke, not
                            // on the thread that raised the state change.
                            function.Host.BeginInvoke(
                                () => { x.Flag = true; },
                                nameof(CreateExecutionStateIdleAndFrontPanelUpdatedFlag));
                        }
                    };

                    // Both handlers are attached together here and detached together in the second
                    // delegate when the flag is disposed.
                    dataspace.PropertyChanged += propertyChangedEventHandler;
                    executable.CurrentSimpleExecutionStateChanged += executionStateChangedEventHandler;
                },
                x =>
                {
                    executable.CurrentSimpleExecutionStateChanged -= executionStateChangedEventHandler;
                    dataspace.PropertyChanged -= propertyChangedEventHandler;
                });
        }

        /// <summary>
        /// Gets the current value of an accessor based on its name.
        /// </summary>
        /// <param name="function">Function the accessor is on.</param>
        /// <param name="dataItemName">Name of the accessor.</param>
        /// <param name="getCurrentValue">should be false if we dont care about current value</param>
        /// <returns>(object) control data value</returns>
        internal static object GetDataItemValue(FunctionDefinition function, string dataItemName, bool getCurrentValue)
        {
            // The compiler service is requested before the lookup. The returned value is not used.
            AssertSemanticAnalysisIsComplete(function);
            // The user-visible name is mapped to the compiled name that keys the data sets and
            // dataspace. An unknown name throws ArgumentException.
            var compiledName = GetDataItemCompiledName(function, dataItemName);
            return GetDataItemValueFromCompiledName(function, compiledName, getCurrentValue);
        }

        /// <summary>
        /// Gets the value of an accessor based on its compiled name. The compiled name is enough info to identify
        /// the property in the Dataspace's dictionary.
        /// </summary>
        /// <param name="getCurrentValue">should be false if we dont care about current value</param>
        private static object GetDataItemValueFromCompiledName(FunctionDefinition function, string compiledName, bool getCurrentValue)
        {
            // GetExecutionService returns null only for a null envoy. An envoy without the service
            // makes First() throw.
            var executionService = GetExecutionService(function);

            // when the current value is not wanted, get the default value from the dataset
            if (!getCurrentValue)
            {
                // With getCurrentValue false, the default data set is read regardless of whether
                // the VI is running.
                return function.GetDefaultDataSet().GetPropertyValue(compiledName);
            }

            // for non-running cases, get the current value from the dataset
            if (executionService?.MasterExecutable == null || !executionService.MasterExecutable.CurrentSimpleExecutionState.IsReserved())
            {
                // With no master executable, or one not in the Reserved state, the current data
                // set holds the value.
                return function.GetCurrentDataSet().GetPropertyValue(compiledName);
            }
            // While reserved, the master executable must be an IPanelExecutable. Verifier throws
            // for any other type.
            Verifier.VerifyValueIsOfType<IPanelExecutable>(executionService.MasterExecutable, nameof(executionService.MasterExecutable));

            var panelInstructions = (IPanelExecutable)executionService.MasterExecutable;

            void UpdateFunction() =>
                (panelInstructions.Dataspace as IPeriodicUpdateListener).Update(PeriodicUpdateCondition.PropertyUpdated);
            // The dataspace receives a PropertyUpdated periodic update immediately before the
            // property is read.
            UpdateFunction();

            // return the value from the dataspace
            return panelInstructions.Dataspace.GetPropertyValue(compiledName);
        }

        /// <summary>
        /// Sets the current value of an accessor based on its name.
        /// </summary>
        /// <param name="function">Function the accessor is on.</param>
        /// <param name="dataItemName">Name of the accessor.</param>
        /// <param name="dataValue">Value to set.</param>
        public static void SetDataItemValue(FunctionDefinition function, string dataItemName,
            object dataValue)
        {
            // The compiler service is requested first, as in GetDataItemValue, before the name is
            // resolved.
            AssertSemanticAnalysisIsComplete(function);
            string compiledName = GetDataItemCompiledName(function, dataItemName);
            SetDataItemValueFromCompiledName(function, compiledName, dataValue);
        }

        private static void AssertSemanticAnalysisIsComplete(Element function)
        {
            function.File.GetCompilerService();
        }

        private static string GetDataItemCompiledName(IDataItemOwner function, string accessorName)
        {
            // The first data item matching the name is used. The exception carries the parameter
            // name accessorName.
            DataItem accessor = function.MatchingDataItems(accessorName).FirstOrDefault();
            if (accessor == null)
            {
                throw new ArgumentException("Did not find an accessor named: " + accessorName, nameof(accessorName));
            }
            // CompiledName is the key used by both data sets and by the live dataspace.
            return accessor.CompiledName;
        }

        /// <summary>
        /// Sets the value of an accessor based on its compiled name. The compiled name is enough info to identify
        /// the property in the Dataspace's dictionary.
        /// </summary>
        private static void SetDataItemValueFromCompiledName(FunctionDefinition function, string compiledName,
            object dataValue)
        {
            // Set value on executing instructions if there are any, else set on dataspace
            var executionService = GetExecutionService(function);
            // The reserved state means the executable owns the values, so writes go to its live
            // dataspace. Otherwise they go to the function's current data set.
            if (executionService != null && executionService.MasterExecutable != null && executionService.MasterExecutable.CurrentSimpleExecutionState.IsReserved())
            {
                Verifier.VerifyValueIsOfType<IPanelExecutable>(executionService.MasterExecutable,
                    nameof(executionService.MasterExecutable));
                var panelInstructions = (IPanelExecutable)executionService.MasterExecutable;
                // The property is written first, then the dataspace is given a PropertyUpdated
                // update. This order mirrors the read path.
                panelInstructions.Dataspace.SetPropertyValue(compiledName, dataValue);

                void UpdateFunction() =>
                    (panelInstructions.Dataspace as IPeriodicUpdateListener).Update(PeriodicUpdateCondition.PropertyUpdated);
                UpdateFunction();
            }
            else
            {
                // Outside execution, the write is wrapped in a top-level transaction through
                // TransactTopLevelAndDiscard, named "Set data value on VI".
                function.TransactionManager.TransactTopLevelAndDiscard("Set data value on VI", 
                        () =>  function.GetCurrentDataSet().SetPropertyValue(compiledName, dataValue));
            }
        }

        internal static IFunctionExecutionService GetExecutionService(this Definition definition)
        {
            // A definition's service comes from its referencing envoy, so the lookup rules of the
            // private overload apply.
            return GetExecutionService(definition.ReferencingEnvoy);
        }

        /// <summary>
        /// Deploy VI
        /// </summary>
        /// <param name="envoy"></param>
        internal static async Task DeployAsync(this Envoy envoy)
        {
            // The steps run strictly in sequence: preparation hooks first, then the wait for
            // semantic analysis, then deployment, each awaited before the next.
            await PrepareForInteractiveRunAsync(envoy);
            await CompileAsync(envoy);
            await DeployCoreAsync(GetExecutionService(envoy));
        }

        /// <summary>
        ///  VI-level deployment helper
        /// </summary>
        /// <param name="executionService"></param>
        private static async Task DeployCoreAsync(IExecutionService executionService)
        {
            // A fresh token is created and not stored anywhere, so this deployment cannot be
            // cancelled through it.
            var cancellationToken = new CompileCancellationToken();
            // Deployment runs at BackgroundMedium priority, whatever the caller's priority is.
            await executionService.DeployAsync(cancellationToken, AsyncTaskPriority.BackgroundMedium);
        }

        private static IFunctionExecutionService GetExecutionService(IQueryService envoy)
        {
            // A null envoy yields null through the ?. operator. An envoy lacking the service makes
            // First() throw InvalidOperationException.
            return envoy?.QueryService<IFunctionExecutionService>().First();
        }

        private static async Task CompileAsync(Envoy envoy)
        {
            // Compiling here means waiting for semantic analysis, so a cancelled analysis lets
            // deployment proceed.
            await WaitForVIToCompileAsync(envoy);
        }

        private static async Task PrepareForInteractiveRunAsync(IServiceScope envoy)
        {
            // The preparation service is looked up through inherited scopes. When none exists, the
            // pre-deploy step is skipped.
            var prepService = envoy.QueryInheritedService<IInteractiveRunPreparationService>().FirstOrDefault();
            if (prepService != null)
            {
                await prepService.PreDeployActionAsync();
            }
        }

        /// <summary>
        /// Wait for trusted semantic analyses to complete
        /// </summary>
        /// <param name="viEnvoy"></param>
        /// <returns></returns>
        private static Task WaitForTrustedSemanticAnalysisAsync(Envoy viEnvoy)
        {
            // The compiler service is taken from the VI envoy. The task is returned unawaited, and
            // the caller's await observes any fault.
            var compilerService = viEnvoy.GetCompilerService();
            return compilerService.WaitForSemanticAnalysisAsync() ?? compilerService.WaitForSemanticAnalysisAsync();
        }

        #endregion
    }
}
