// Stand-in for LabVIEW NXG (not the real product): source model basics (elements, definitions, binding keywords, transactions and read locks as plain scopes, referenced-file services).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.SourceModel
{
    public struct BindingKeyword : IEquatable<BindingKeyword>
    {
        public BindingKeyword(string localName)
        {
            LocalName = localName ?? string.Empty;
        }

        public string LocalName { get; }

        public bool IsEmpty() => string.IsNullOrEmpty(LocalName);

        public bool Equals(BindingKeyword other) => (LocalName ?? string.Empty) == (other.LocalName ?? string.Empty);

        public override bool Equals(object obj) => obj is BindingKeyword other && Equals(other);

        public override int GetHashCode() => (LocalName ?? string.Empty).GetHashCode();

        public override string ToString() => LocalName ?? string.Empty;

        public static explicit operator BindingKeyword(string localName) => new BindingKeyword(localName);
    }

    public enum TransactionPurpose
    {
        UserInitiated,
        NoUndo,
        Persistence,
        Other
    }

    public interface IActiveTransaction : IDisposable
    {
        void Commit();
    }

    public interface ITransactionManager
    {
        IActiveTransaction BeginTransaction(string name, TransactionPurpose purpose = TransactionPurpose.UserInitiated);

        void TransactTopLevelAndDiscard(string name, Action action);
    }

    // Transactions are plain scopes: changes are made at once, there is no undo.
    public sealed class PlainTransactionManager : ITransactionManager
    {
        public static PlainTransactionManager Instance { get; } = new PlainTransactionManager();

        public IActiveTransaction BeginTransaction(string name, TransactionPurpose purpose = TransactionPurpose.UserInitiated) => new Transaction();

        public void TransactTopLevelAndDiscard(string name, Action action)
        {
            action();
        }

        private sealed class Transaction : IActiveTransaction
        {
            public void Commit()
            {
            }

            public void Dispose()
            {
            }
        }
    }

    internal sealed class ReadLockScope : IDisposable
    {
        public static ReadLockScope Empty { get; } = new ReadLockScope();

        public void Dispose()
        {
        }
    }

    public class Element
    {
        public virtual ITransactionManager TransactionManager => PlainTransactionManager.Instance;

        public virtual IDisposable AcquireModelReadLock() => ReadLockScope.Empty;

        public virtual SourceFile File => null;
    }

    public class Definition : Element
    {
        public Envoy Envoy { get; set; }

        public Envoy ReferencingEnvoy { get; set; }

        public ICompositionHost Host { get; set; }

        public virtual IEnumerable<object> Services => Enumerable.Empty<object>();

        public override SourceFile File => Envoy == null ? null : new SourceFile(Envoy);
    }

    public class SourceFile
    {
        public SourceFile(Envoy envoy)
        {
            Envoy = envoy;
        }

        public Envoy Envoy { get; }
    }

    public interface IQueryService
    {
        IEnumerable<T> QueryService<T>();
    }

    public interface IServiceScope
    {
        IEnumerable<T> QueryInheritedService<T>();
    }

    public interface IReferencedFileService
    {
        string StoragePath { get; }

        bool ReferencedFileLoaded { get; }
    }

    public class ReferencedFile
    {
        private readonly Envoy _envoy;

        internal ReferencedFile(Envoy envoy)
        {
            _envoy = envoy;
        }

        public Definition MainDefinition => _envoy.ReferenceDefinition;
    }

    public class SourceFileReferencedFileService : IReferencedFileService
    {
        private readonly Envoy _envoy;

        internal SourceFileReferencedFileService(Envoy envoy)
        {
            _envoy = envoy;
            ReferencedFile = new ReferencedFile(envoy);
        }

        public string StoragePath => _envoy.GetFilePath();

        public bool ReferencedFileLoaded => _envoy.IsDefinitionLoaded;

        public ReferencedFile ReferencedFile { get; }
    }

    public static class PathHelpers
    {
        // Path of target relative to the folder baseDirectory, with '/' separators (as the project and component files store it).
        public static string MakeRelative(string baseDirectory, string target)
        {
            var baseUri = new Uri(System.IO.Path.GetFullPath(baseDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(new Uri(System.IO.Path.GetFullPath(target))).ToString());
        }

        public static string MakeAbsolute(string baseDirectory, string relative)
        {
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory, relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        }
    }

    public class MethodCallTarget
    {
        internal MethodCallTarget(QualifiedName name)
        {
            Name = name;
        }

        public QualifiedName Name { get; }
    }
}
