// Stand-in for LabVIEW NXG (not the real product): the native runtime — its C interface (managed delegates handed out as function
// pointers), the handle tables of deployed components and VIs, and the ActiveX refnum cookies of COM objects.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.DataTypes;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.ExecutionFramework
{
    public enum MgErr { NoError = 0, ArgumentError = 1 }

    [StructLayout(LayoutKind.Sequential)]
    public struct ApplicationReference
    {
        public IntPtr Handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ComponentReference
    {
        public IntPtr Handle;
        public static ComponentReference Invalid => default(ComponentReference);
        public static bool operator ==(ComponentReference a, ComponentReference b) => a.Handle == b.Handle;
        public static bool operator !=(ComponentReference a, ComponentReference b) => a.Handle != b.Handle;
        public override bool Equals(object obj) => obj is ComponentReference r && r == this;
        public override int GetHashCode() => Handle.GetHashCode();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VIReference
    {
        public IntPtr Handle;
        public static VIReference Invalid => default(VIReference);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NativeLVContext
    {
        public IntPtr Handle;
        public static NativeLVContext NullContext => default(NativeLVContext);
    }

    // Marshals a string to a zero-terminated UTF-8 buffer in unmanaged memory.
    public sealed class Utf8Marshaler : ICustomMarshaler
    {
        private static readonly Utf8Marshaler Instance = new Utf8Marshaler();

        public static ICustomMarshaler GetInstance(string cookie) => Instance;

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            var bytes = Encoding.UTF8.GetBytes((string)managedObj + "\0");
            var native = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            return native;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            var length = 0;
            while (Marshal.ReadByte(pNativeData, length) != 0)
            {
                length++;
            }
            var bytes = new byte[length];
            Marshal.Copy(pNativeData, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public void CleanUpNativeData(IntPtr pNativeData) => Marshal.FreeHGlobal(pNativeData);
        public void CleanUpManagedData(object managedObj) { }
        public int GetNativeDataSize() => -1;
    }
}

namespace NationalInstruments.NativeTarget
{
    public interface IJsonTypeSerialization { }

    [Export(typeof(IJsonTypeSerialization))]
    public class JsonTypeSerialization : IJsonTypeSerialization { }

    public class NativeDataType
    {
        internal NativeDataType(NIType type) { Type = type; }
        public NIType Type { get; }
    }

    // The exports of the native library, managed delegates handed out as function pointers (kept alive here). A native pointer may be
    // called through any delegate type of its signature, but .NET and Mono give back the original delegate for a pointer made from
    // one; so each function is handed out as a delegate of the caller's type (for the function table: the caller's delegate type
    // of that slot's signature, among the delegate types declared beside the one that loaded the table).
    public class NativeInstance
    {
        private readonly Dictionary<string, Delegate> _exports = new Dictionary<string, Delegate>();
        private readonly List<Delegate> _handedOut = new List<Delegate>();
        private Type[] _callerTypes = new Type[0];

        internal void Export(string name, Delegate function) => _exports[name] = function;

        internal IntPtr GetFunctionPointer(string name)
        {
            var function = _exports[name];
            return HandOut(function, _callerTypes.FirstOrDefault(t => Signature(t) == Signature(function.GetType())) ?? function.GetType());
        }

        public T LoadFunction<T>(string name) where T : Delegate
        {
            if (!_exports.TryGetValue(name, out var function))
            {
                throw new EntryPointNotFoundException("The native library has no function " + name);
            }
            _callerTypes = typeof(T).DeclaringType?.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).Where(t => t.IsSubclassOf(typeof(Delegate))).ToArray() ?? _callerTypes;
            return (T)Marshal.GetDelegateForFunctionPointer(HandOut(function, typeof(T)), typeof(T));
        }

        private IntPtr HandOut(Delegate function, Type type)
        {
            var handedOut = Delegate.CreateDelegate(type, function.Target, function.Method, false) ?? Adapt(function, type);
            lock (_handedOut)
            {
                _handedOut.Add(handedOut);
            }
            return Marshal.GetFunctionPointerForDelegate(handedOut);
        }

        // A delegate of the given type that calls the function, converting by-value arguments (an enum to its underlying type).
        private static Delegate Adapt(Delegate function, Type type)
        {
            var invoke = type.GetMethod("Invoke");
            var arguments = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var parameters = function.Method.GetParameters();
            var call = Expression.Call(Expression.Constant(function.Target), function.Method,
                arguments.Select((a, i) => a.Type == parameters[i].ParameterType ? (Expression)a : Expression.Convert(a, parameters[i].ParameterType)));
            return Expression.Lambda(type, invoke.ReturnType == call.Type ? (Expression)call : Expression.Convert(call, invoke.ReturnType), arguments).Compile();
        }

        private static string Signature(Type delegateType)
        {
            var invoke = delegateType.GetMethod("Invoke");
            return invoke.ReturnType + "(" + string.Join(",", invoke.GetParameters().Select(p => p.ParameterType)) + ")";
        }
    }

    public class NativeExecutionLibrary
    {
        public static NativeExecutionLibrary Instance { get; } = new NationalInstruments.NativeTarget.Runtime.NativeRuntimeExecutionLibrary();
    }

    public class NCGLibrary : NativeExecutionLibrary
    {
        public NativeInstance NativeInstance { get; } = new NativeInstance();
    }

    public class NativeDataLibrary : NCGLibrary
    {
        public NativeDataType CreateNativeDataTypeFromNIType(NIType type, IJsonTypeSerialization serialization, NativeLVContext context) => new NativeDataType(type);
    }
}

namespace NationalInstruments.NativeTarget.Runtime
{
    public class NativeRuntimeExecutionLibrary : NativeDataLibrary
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetTableFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ComponentReference OpenComponentFunction(ApplicationReference application, IntPtr name, IntPtr status, IntPtr code, IntPtr error);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate VIReference OpenVIFunction(NativeLVContext context, uint options, IntPtr name, ComponentReference component, IntPtr status, IntPtr code, IntPtr error);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CloseComponentFunction(ref ComponentReference reference);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CloseVIFunction(ref VIReference reference);

        // Field indexes in CInterface_FunctionTableStruct (field 0 is the version); 73 fields in all.
        private const int TableFields = 73, CloseVIRefIndex = 10, CloseComponentReferenceIndex = 66;

        private readonly object _lock = new object();
        private readonly List<object> _applications = new List<object>();
        private readonly Dictionary<IntPtr, object> _contexts = new Dictionary<IntPtr, object>();
        private readonly List<Deployed> _deployed = new List<Deployed>();
        private readonly Dictionary<IntPtr, Deployed[]> _componentReferences = new Dictionary<IntPtr, Deployed[]>();
        private readonly Dictionary<IntPtr, VirtualInstrument> _viReferences = new Dictionary<IntPtr, VirtualInstrument>();
        private readonly Dictionary<int, IntPtr> _activeXRefnums = new Dictionary<int, IntPtr>();
        private IntPtr _table;
        private long _nextHandle;
        private int _nextCookie;

        private sealed class Deployed
        {
            internal object Application;
            internal string ComponentName;
            internal string VIName;
            internal VirtualInstrument VI;
        }

        internal NativeRuntimeExecutionLibrary()
        {
            NativeInstance.Export("GetCInterfaceFunctionTable", new GetTableFunction(GetCInterfaceFunctionTable));
            NativeInstance.Export("NCGOpenComponentReferenceByNameWithoutAutoCleanup", new OpenComponentFunction(OpenComponentReference));
            NativeInstance.Export("NCGOpenVIReferenceFromOutsideExecution", new OpenVIFunction(OpenVIReference));
            NativeInstance.Export("CloseVIRef", new CloseVIFunction(CloseVIReference));
            NativeInstance.Export("CloseComponentReference", new CloseComponentFunction(CloseComponentReference));
        }

        public int OpenComponentReferenceCount { get { lock (_lock) { return _componentReferences.Count; } } }
        public int OpenVIReferenceCount { get { lock (_lock) { return _viReferences.Count; } } }
        public int ActiveXRefnumCount { get { lock (_lock) { return _activeXRefnums.Count; } } }

        private IntPtr NewHandle() => new IntPtr(++_nextHandle);

        internal NativeLVContext CreateContext(object application)
        {
            lock (_lock)
            {
                var context = new NativeLVContext { Handle = NewHandle() };
                _contexts[context.Handle] = application;
                return context;
            }
        }

        public ApplicationReference GetApplicationReferenceFromContext(NativeLVContext context)
        {
            lock (_lock)
            {
                if (!_contexts.TryGetValue(context.Handle, out var application))
                {
                    return default(ApplicationReference);
                }
                if (!_applications.Contains(application))
                {
                    _applications.Add(application);
                }
                return new ApplicationReference { Handle = new IntPtr(_applications.IndexOf(application) + 1) };
            }
        }

        internal void Deploy(VirtualInstrument vi)
        {
            lock (_lock)
            {
                var envoy = vi.Envoy;
                _deployed.RemoveAll(d => d.VI == vi);
                _deployed.Add(new Deployed { Application = envoy?.Project, ComponentName = envoy?.GetComponentName(), VIName = envoy?.GetFullDisplayName(), VI = vi });
            }
        }

        private IntPtr GetCInterfaceFunctionTable()
        {
            lock (_lock)
            {
                if (_table == IntPtr.Zero)
                {
                    // Only the CloseVIRef and CloseComponentReference slots get a function in this
                    // stub and every other slot stays null, unlike the NXG runtime, whose table
                    // fills its slots with functions.
                    _table = Marshal.AllocHGlobal(IntPtr.Size * TableFields);
                    for (int i = 0; i < TableFields; i++)
                    {
                        Marshal.WriteIntPtr(_table, i * IntPtr.Size, IntPtr.Zero);
                    }
                    Marshal.WriteInt32(_table, 0, 1);
                    Marshal.WriteIntPtr(_table, CloseVIRefIndex * IntPtr.Size, NativeInstance.GetFunctionPointer("CloseVIRef"));
                    Marshal.WriteIntPtr(_table, CloseComponentReferenceIndex * IntPtr.Size, NativeInstance.GetFunctionPointer("CloseComponentReference"));
                }
                return _table;
            }
        }

        private ComponentReference OpenComponentReference(ApplicationReference application, IntPtr name, IntPtr status, IntPtr code, IntPtr error)
        {
            var componentName = (string)Utf8Marshaler.GetInstance(null).MarshalNativeToManaged(name);
            lock (_lock)
            {
                var index = (int)application.Handle - 1;
                var app = index >= 0 && index < _applications.Count ? _applications[index] : null;
                var members = _deployed.Where(d => d.Application == app && d.ComponentName == componentName).ToArray();
                if (app == null || members.Length == 0)
                {
                    return ComponentReference.Invalid;
                }
                var reference = new ComponentReference { Handle = NewHandle() };
                _componentReferences[reference.Handle] = members;
                return reference;
            }
        }

        private VIReference OpenVIReference(NativeLVContext context, uint options, IntPtr name, ComponentReference component, IntPtr status, IntPtr code, IntPtr error)
        {
            var viName = (string)Utf8Marshaler.GetInstance(null).MarshalNativeToManaged(name);
            lock (_lock)
            {
                var vi = _componentReferences.TryGetValue(component.Handle, out var members) ? members.FirstOrDefault(d => d.VIName == viName)?.VI : null;
                if (vi == null)
                {
                    return VIReference.Invalid;
                }
                var reference = new VIReference { Handle = NewHandle() };
                _viReferences[reference.Handle] = vi;
                return reference;
            }
        }

        private MgErr CloseComponentReference(ref ComponentReference reference)
        {
            lock (_lock)
            {
                var closed = _componentReferences.Remove(reference.Handle);
                reference = ComponentReference.Invalid;
                return closed ? MgErr.NoError : MgErr.ArgumentError;
            }
        }

        private MgErr CloseVIReference(ref VIReference reference)
        {
            lock (_lock)
            {
                var closed = _viReferences.Remove(reference.Handle);
                reference = VIReference.Invalid;
                return closed ? MgErr.NoError : MgErr.ArgumentError;
            }
        }

        // ActiveX refnums: a cookie holds a reference (AddRef) on the COM object until it is released.
        public int GetActiveXControlRefnum(IntPtr unknown, NativeDataType type)
        {
            lock (_lock)
            {
                Marshal.AddRef(unknown);
                _activeXRefnums[++_nextCookie] = unknown;
                return _nextCookie;
            }
        }

        public IntPtr GetIUnknownPointerForActiveXRefnum(int cookie)
        {
            lock (_lock)
            {
                if (!_activeXRefnums.TryGetValue(cookie, out var unknown))
                {
                    throw new ArgumentException("No ActiveX refnum " + cookie);
                }
                Marshal.AddRef(unknown);
                return unknown;
            }
        }

        public MgErr ReleaseActiveXRefnum(int cookie)
        {
            lock (_lock)
            {
                if (!_activeXRefnums.TryGetValue(cookie, out var unknown))
                {
                    return MgErr.ArgumentError;
                }
                _activeXRefnums.Remove(cookie);
                Marshal.Release(unknown);
                return MgErr.NoError;
            }
        }
    }
}
