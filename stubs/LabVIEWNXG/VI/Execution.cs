// Stand-in for LabVIEW NXG (not the real product): a VI's execution service, its top-level executable and dataspace, and the panel window of a run.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.ExecutionFramework
{
    public enum ExecutionValueUpdates { Update, DoNotUpdate }

    public enum PeriodicUpdateCondition { PropertyUpdated }

    public interface ISimpleExecutionState
    {
        bool IsIdle();
        bool IsRunningTopLevel();
        bool IsReserved();
    }

    public class CurrentStateChangedEventArgs<T> : EventArgs
    {
        public CurrentStateChangedEventArgs(T oldState, T newState) { OldExecutionState = oldState; NewExecutionState = newState; }
        public T OldExecutionState { get; }
        public T NewExecutionState { get; }
    }

    public interface IExecutable
    {
        ISimpleExecutionState CurrentSimpleExecutionState { get; }
        event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanged;
        void StartRun();
    }

    public interface ITopLevelExecutable : IExecutable { }

    public interface IDataspace : INotifyPropertyChanged
    {
        object GetPropertyValue(string compiledName);
        void SetPropertyValue(string compiledName, object value);
    }

    public interface IPeriodicUpdateListener
    {
        void Update(PeriodicUpdateCondition condition);
    }

    public interface IPanelExecutable
    {
        IDataspace Dataspace { get; }
    }

    public interface IExecutionService
    {
        Task DeployAsync(CompileCancellationToken cancellationToken, AsyncTaskPriority priority);
        bool HasErrors();
        bool HasMessages(MessageSeverity severity, object specAndQName);
    }

    public interface IFunctionExecutionService : IExecutionService
    {
        ITopLevelExecutable MasterExecutable { get; }
        IDataspace FunctionDataspace { get; }
    }

    public interface IInteractiveRunPreparationService
    {
        Task PreDeployActionAsync();
    }

    internal sealed class SimpleExecutionState : ISimpleExecutionState
    {
        internal static readonly SimpleExecutionState Idle = new SimpleExecutionState("Idle");
        internal static readonly SimpleExecutionState Running = new SimpleExecutionState("RunningTopLevel");
        internal static readonly SimpleExecutionState Paused = new SimpleExecutionState("Paused");
        internal static readonly SimpleExecutionState Reserved = new SimpleExecutionState("Reserved");
        private readonly string _name;

        private SimpleExecutionState(string name) { _name = name; }
        public bool IsIdle() => this == Idle;
        public bool IsRunningTopLevel() => this == Running;
        public bool IsReserved() => this == Reserved;
        public override string ToString() => _name;
    }

    // The live values of a VI's data items while it runs: the VI's current data set, raising PropertyChanged on each write.
    public class FunctionDataspace : IDataspace, IPeriodicUpdateListener
    {
        private readonly VirtualInstrument _vi;

        internal FunctionDataspace(VirtualInstrument vi)
        {
            _vi = vi;
            vi.GetCurrentDataSet().PropertyValueChanged += name => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public object GetPropertyValue(string compiledName) => _vi.GetCurrentDataSet().GetPropertyValue(compiledName);
        public void SetPropertyValue(string compiledName, object value) => _vi.GetCurrentDataSet().SetPropertyValue(compiledName, value);
        public void Update(PeriodicUpdateCondition condition) { }
    }

    // The window that shows the panel of a VI that runs in a window; it stays open until closed.
    public class PanelExecutionWindow
    {
        internal PanelExecutionWindow(ITopLevelExecutable executable) { ExecutableFunction = executable; }
        public ITopLevelExecutable ExecutableFunction { get; }
        public void CloseWhenPossible() => System.Windows.Application.Current?.Windows.Remove(this);
    }
}

namespace NationalInstruments.NativeTarget
{
    public class LocalNativeExecutableFunction : ITopLevelExecutable
    {
        private bool _pauseRequested;

        internal LocalNativeExecutableFunction(VirtualInstrument vi)
        {
            Function = vi;
            FunctionDataspace = new FunctionDataspace(vi);
        }

        internal VirtualInstrument Function { get; }
        internal FunctionDataspace FunctionDataspace { get; }
        public ISimpleExecutionState CurrentSimpleExecutionState { get; private set; } = SimpleExecutionState.Idle;
        public bool PausedOnEntry { get; private set; }
        public event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanged;

        public void PauseWhenPossible() => _pauseRequested = true;

        // Runs the VI at once: idle, running top level (paused first when asked: the stand-in's user continues at once), reserved
        // while the indicators are written into the dataspace, idle again.
        public void StartRun()
        {
            if (!CurrentSimpleExecutionState.IsIdle())
            {
                throw new InvalidOperationException("The VI is already running.");
            }
            var errors = Function.GetErrors().ToList();
            if (errors.Count > 0)
            {
                throw new InvalidOperationException("The VI is broken: " + string.Join(" ", errors));
            }
            var windows = System.Windows.Application.Current?.Windows;
            if (Function.RunInWindow && windows != null && !windows.OfType<PanelExecutionWindow>().Any(w => w.ExecutableFunction == this))
            {
                windows.Add(new PanelExecutionWindow(this));
            }
            MoveTo(SimpleExecutionState.Running);
            PausedOnEntry = _pauseRequested;
            if (_pauseRequested)
            {
                _pauseRequested = false;
                MoveTo(SimpleExecutionState.Paused);
                MoveTo(SimpleExecutionState.Running);
            }
            Dictionary<DataItem, object> results;
            try
            {
                results = Function.Evaluate(d => FunctionDataspace.GetPropertyValue(d.CompiledName), new HashSet<VirtualInstrument>());
            }
            catch (Exception)
            {
                MoveTo(SimpleExecutionState.Idle);
                throw;
            }
            foreach (var result in results)
            {
                FunctionDataspace.SetPropertyValue(result.Key.CompiledName, result.Value);
            }
            MoveTo(SimpleExecutionState.Reserved);
            MoveTo(SimpleExecutionState.Idle);
        }

        private void MoveTo(SimpleExecutionState state)
        {
            var old = CurrentSimpleExecutionState;
            CurrentSimpleExecutionState = state;
            CurrentSimpleExecutionStateChanged?.Invoke(this, new CurrentStateChangedEventArgs<ISimpleExecutionState>(old, state));
        }
    }

    internal class FunctionExecutionService : IFunctionExecutionService
    {
        private readonly VirtualInstrument _vi;

        internal FunctionExecutionService(VirtualInstrument vi) { _vi = vi; }

        public ITopLevelExecutable MasterExecutable => _vi.Executable;
        public IDataspace FunctionDataspace => _vi.Executable.FunctionDataspace;
        public bool HasErrors() => _vi.GetErrors().Any();
        public bool HasMessages(MessageSeverity severity, object specAndQName) => severity == MessageSeverity.Error && HasErrors();

        // Deploying a good VI puts it and its component into the native runtime's table, where the C interface finds them by name.
        public Task DeployAsync(CompileCancellationToken cancellationToken, AsyncTaskPriority priority)
        {
            var errors = _vi.GetErrors().ToList();
            if (errors.Count > 0)
            {
                return Task.FromException(new InvalidOperationException("The VI is broken: " + string.Join(" ", errors)));
            }
            ((NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance).Deploy(_vi);
            return Task.CompletedTask;
        }
    }
}

namespace NationalInstruments.NativeTarget.Runtime
{
    public class NativeTopLevelPanelExecutable : LocalNativeExecutableFunction, IPanelExecutable
    {
        internal NativeTopLevelPanelExecutable(VirtualInstrument vi) : base(vi)
        {
            LVContext = ((NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance).CreateContext(vi.Envoy?.Project);
        }

        public NativeLVContext LVContext { get; }
        public IDataspace Dataspace => FunctionDataspace;
    }
}
