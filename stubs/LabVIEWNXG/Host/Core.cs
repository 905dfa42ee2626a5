// Stand-in for LabVIEW NXG (not the real product): core helpers (threading continuations, Disposable, QualifiedName, ProgressToken, Verifier).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NationalInstruments.Compiler;
using NationalInstruments.Composition;

namespace NationalInstruments.Core
{
    public enum AsyncTaskPriority
    {
        UserInterface,
        BackgroundHigh,
        BackgroundMedium,
        BackgroundLow
    }

    public struct AsyncTaskPriorityToken
    {
        public AsyncTaskPriorityToken(AsyncTaskPriority priority)
        {
            Priority = priority;
        }

        public AsyncTaskPriority Priority { get; }

        public static implicit operator AsyncTaskPriorityToken(AsyncTaskPriority priority) => new AsyncTaskPriorityToken(priority);
    }

    // There is no UI thread here: both continuations complete at once on the calling thread.
    public static class ActivityHelpers
    {
        [ThreadStatic]
        private static AsyncTaskPriority? _priority;

        public static AsyncTaskPriorityToken CurrentThreadPriority => new AsyncTaskPriorityToken(_priority ?? AsyncTaskPriority.BackgroundMedium);

        public static Task ContinueOnUI(this ICompositionHost host, string activityName = null)
        {
            _priority = AsyncTaskPriority.UserInterface;
            return Task.CompletedTask;
        }

        public static Task ContinueOnBackground(this ICompositionHost host, AsyncTaskPriorityToken priority, string activityName = null)
        {
            _priority = priority.Priority;
            return Task.CompletedTask;
        }
    }

    public abstract class Disposable : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            DisposeManagedResources();
            DisposeUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeManagedResources()
        {
        }

        protected virtual void DisposeUnmanagedResources()
        {
        }
    }

    public sealed class DisposableHolder<T> : IDisposable where T : class, IDisposable
    {
        public DisposableHolder(Func<T> factory)
        {
            Value = factory();
        }

        public T Value { get; private set; }

        public T Release()
        {
            var value = Value;
            Value = null;
            return value;
        }

        public void Dispose()
        {
            Release()?.Dispose();
        }
    }

    public class ProgressToken
    {
        private readonly TaskCompletionSource<bool> _finished = new TaskCompletionSource<bool>();

        public void MarkFinished()
        {
            _finished.TrySetResult(true);
        }

        public TaskAwaiter GetAwaiter() => ((Task)_finished.Task).GetAwaiter();

        /// <summary>
        /// The cancellation token is ignored, so the task ends only when MarkFinished is called. In
        /// LabVIEW NXG, cancelling the compile ends the wait.
        /// </summary>
        public Task WaitAsync(CompileCancellationToken cancellationToken) => _finished.Task;
    }

    public static class Verifier
    {
        public static void VerifyArgumentIsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void VerifyValueIsOfType<T>(object value, string name)
        {
            if (!(value is T))
            {
                throw new ArgumentException($"{name} is not of type {typeof(T).Name}.", name);
            }
        }
    }

    public static class CoreExtensions
    {
        public static Task<bool> CompletedTaskFromBoolean(this bool value) => Task.FromResult(value);

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static bool IsEmpty(this string text) => string.IsNullOrEmpty(text);

        public static IEnumerable<KeyValuePair<TKey, TValue>> Zip<TKey, TValue>(this IEnumerable<TKey> keys, IEnumerable<TValue> values)
        {
            return Enumerable.Zip(keys, values, (k, v) => new KeyValuePair<TKey, TValue>(k, v));
        }
    }

    // A name made of identifiers, shown joined with "::" (project::target::component::…::file).
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        private readonly string[] _identifiers;

        public QualifiedName(string identifier)
        {
            _identifiers = string.IsNullOrEmpty(identifier) ? new string[0] : new[] { identifier };
        }

        public QualifiedName(IEnumerable<string> identifiers)
        {
            _identifiers = identifiers.ToArray();
        }

        public IEnumerable<string> Identifiers => _identifiers;

        public bool IsSingle => _identifiers.Length == 1;

        public string Last => _identifiers.LastOrDefault();

        public QualifiedName RemoveIdentifiers(int start, int count)
        {
            var list = _identifiers.ToList();
            list.RemoveRange(Math.Min(start, list.Count), Math.Max(0, Math.Min(count, list.Count - start)));
            return new QualifiedName(list);
        }

        public bool MatchesAllOrEndingSegmentOf(QualifiedName other)
        {
            if (other == null || _identifiers.Length == 0 || _identifiers.Length > other._identifiers.Length)
            {
                return false;
            }
            return _identifiers.SequenceEqual(other._identifiers.Skip(other._identifiers.Length - _identifiers.Length));
        }

        public string ToUserVisibleString() => string.Join("::", _identifiers);

        public override string ToString() => ToUserVisibleString();

        public bool Equals(QualifiedName other) => !ReferenceEquals(other, null) && _identifiers.SequenceEqual(other._identifiers);

        public override bool Equals(object obj) => obj is string text ? ToString() == text : Equals(obj as QualifiedName);

        public override int GetHashCode() => ToString().GetHashCode();

        public static bool operator ==(QualifiedName left, QualifiedName right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

        public static bool operator !=(QualifiedName left, QualifiedName right) => !(left == right);
    }
}
