// Stand-in for LabVIEW NXG (not the real product): the compiler service of a VI (semantic analysis completes at once) and the
// persistent signature cache with the connector pane checksum.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.NativeTarget.Compiler;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.Compiler
{
    public enum MessageSeverity { Error, Warning }

    public class CompileCanceledException : Exception
    {
        public CompileCanceledException() : base("The compile was canceled.") { }
    }

    public class CompileCancellationToken { }

    public struct SemanticRevisionId
    {
        public SemanticRevisionId(long value) { Value = value; }
        public long Value { get; }
    }

    public class CompilerService
    {
        private readonly Envoy _envoy;
        private long _revision;

        internal CompilerService(Envoy envoy) { _envoy = envoy; }

        // The key of this VI's entry in the signature cache: the default build spec and the VI's qualified name.
        public string DefaultSpecAndQName => "Default::" + string.Join("::", _envoy.MakeAbsoluteQualifiedName().Identifiers);

        public bool IsCompileComplete(out SemanticRevisionId revision)
        {
            revision = new SemanticRevisionId(_revision);
            return true;
        }

        public Task WaitForSemanticAnalysisAsync() => Task.CompletedTask;

        // Compiles at once: the signature of the VI, with its connector pane checksum, goes into its project's cache.
        public void AsynchronousCompile(object buildSpec, Envoy envoy, CompileCancellationToken cancellationToken, ProgressToken progressToken)
        {
            var vi = (VirtualInstrument)envoy.ReferenceDefinition;
            _revision++;
            PersistentCache.For(envoy.Project)[DefaultSpecAndQName] = new SignatureCacheEntry(new NativeCompileSignature(vi.ConnectorPane.ComputeChecksum()));
            progressToken?.MarkFinished();
        }
    }

    public static class CompilerServiceHelper
    {
        private static readonly ConditionalWeakTable<Envoy, CompilerService> Services = new ConditionalWeakTable<Envoy, CompilerService>();

        public static CompilerService GetCompilerService(this Envoy envoy) => Services.GetValue(envoy, e => new CompilerService(e));

        public static CompilerService GetCompilerService(this SourceFile file) => file.Envoy.GetCompilerService();
    }

    public class SignatureCacheEntry
    {
        internal SignatureCacheEntry(object signature) { CompileSignature = signature; }
        public object CompileSignature { get; }
    }

    public class PersistentCache
    {
        private static readonly ConditionalWeakTable<Project, Dictionary<string, SignatureCacheEntry>> Caches = new ConditionalWeakTable<Project, Dictionary<string, SignatureCacheEntry>>();

        public PersistentCache(Project project) { SignatureCache = For(project); }

        public IDictionary<string, SignatureCacheEntry> SignatureCache { get; }

        internal static Dictionary<string, SignatureCacheEntry> For(Project project) => Caches.GetValue(project, p => new Dictionary<string, SignatureCacheEntry>());
    }
}

namespace NationalInstruments.NativeTarget.Compiler
{
    public class NativeCompileSignature
    {
        internal NativeCompileSignature(int connectorPaneChecksum) { ConnectorPaneChecksum = connectorPaneChecksum; }
        public int ConnectorPaneChecksum { get; }
    }
}
