// Stand-in for LabVIEW NXG (not the real product): envoys (the named items of a project: project, targets, build specs, components, namespaces, files), target scopes, envoy services.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Compiler;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.Shell;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.SourceModel.Envoys
{
    internal enum EnvoyKind
    {
        Project,
        Target,
        BuildSpec,
        Namespace,
        File
    }

    // An envoy names one item of the project tree. Items inside a component belong to the component's definition;
    // the project tree shows them through projections (same item, presence managed by the component).
    public class Envoy : IQueryService, IServiceScope
    {
        private Definition _definition;
        private Envoy _projection;
        private SourceFileReferencedFileService _fileService;
        private readonly string _name;

        internal Envoy(EnvoyKind kind, string name, Envoy parent, Project project)
        {
            Kind = kind;
            _name = name;
            Parent = parent;
            OwningProject = project;
        }

        private Envoy(Envoy original, ComponentConfiguration configuration)
        {
            Original = original;
            Kind = original.Kind;
            BuildConfiguration = configuration;
        }

        internal EnvoyKind Kind { get; }

        internal Envoy Original { get; }

        internal Envoy Real => Original ?? this;

        internal Envoy Parent { get; }

        internal Project OwningProject { get; }

        internal List<Envoy> Children { get; } = new List<Envoy>();

        internal string FilePath { get; set; }

        internal TargetScope Scope { get; set; }

        internal string TargetKind { get; set; }

        internal List<BindingKeyword> Keywords { get; } = new List<BindingKeyword>();

        internal ComponentConfiguration BuildConfiguration { get; }

        internal ComponentConfigurationReference ConfigurationReference { get; set; }

        internal virtual string LocalName => _name;

        internal bool IsComponent => Kind == EnvoyKind.File && HasExtension(".gcomp");

        internal bool HasExtension(string extension) => Real.FilePath != null && Real.FilePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase);

        internal Envoy Projection => Real._projection ?? (Real._projection = new Envoy(Real, null));

        internal Envoy ForConfiguration(ComponentConfiguration configuration) => new Envoy(Real, configuration);

        internal bool IsDefinitionLoaded => Real._definition != null && !Real.Project.IsClosed;

        internal Definition LoadedDefinition => IsDefinitionLoaded ? Real._definition : null;

        internal SourceFileReferencedFileService FileService => Real._fileService ?? (Real._fileService = new SourceFileReferencedFileService(Real));

        // The project tree's children: component contents appear as projections.
        internal IEnumerable<Envoy> TreeChildren
        {
            get
            {
                var real = Real;
                if (real.IsComponent && File.Exists(real.FilePath) && real.ReferenceDefinition != null)
                {
                    return real.Children.Select(c => c.Projection).ToList();
                }
                return Original == null ? real.Children.ToList() : real.Children.Select(c => c.Projection).ToList();
            }
        }

        public QualifiedName Name => new QualifiedName(Real.LocalName);

        public Project Project => Real.OwningProject ?? Real as Project;

        public IEnumerable<Envoy> Envoys => Real.Children.ToList();

        public IEnumerable<BindingKeyword> BindingKeywords => Real.Keywords;

        public BindingKeyword ModelDefinitionType
        {
            get
            {
                if (Kind != EnvoyKind.File)
                {
                    return new BindingKeyword(string.Empty);
                }
                if (HasExtension(".gvi"))
                {
                    return new BindingKeyword("NationalInstruments.LabVIEW.VI.Modeling.VirtualInstrument");
                }
                if (HasExtension(".gcomp"))
                {
                    return new BindingKeyword("ComponentDefinition");
                }
                return new BindingKeyword(HasExtension(".gtype") ? "NationalInstruments.MocCommon.Modeling.TypeDefinition" : string.Empty);
            }
        }

        public EnvoyManager EnvoyManager
        {
            get
            {
                for (var envoy = Real; envoy != null; envoy = envoy.Parent)
                {
                    if (envoy.IsComponent)
                    {
                        return new EnvoyManager(envoy);
                    }
                }
                return new EnvoyManager(Project);
            }
        }

        public IQualifiedScope Target
        {
            get
            {
                for (var envoy = Real; envoy != null; envoy = envoy.Parent)
                {
                    if (envoy.Kind == EnvoyKind.Target)
                    {
                        return envoy.Scope;
                    }
                }
                return null;
            }
        }

        public string RelativeStoragePath => Real.FilePath == null ? null : PathHelpers.MakeRelative(Path.GetDirectoryName(Project.StoragePath), Real.FilePath);

        public Definition ReferenceDefinition
        {
            get
            {
                var real = Real;
                if (real.Kind == EnvoyKind.File && real._definition == null && !real.Project.IsClosed)
                {
                    Definition definition = null;
                    if (real.HasExtension(".gvi"))
                    {
                        definition = VirtualInstrument.Load(real);
                    }
                    else if (real.IsComponent)
                    {
                        definition = ComponentDefinition.Load(real);
                    }
                    if (definition != null)
                    {
                        definition.Envoy = definition.Envoy ?? real;
                        definition.ReferencingEnvoy = definition.ReferencingEnvoy ?? real;
                        definition.Host = definition.Host ?? real.Project.Host;
                    }
                    real._definition = definition;
                }
                return real._definition;
            }
        }

        public IDisposable AcquireModelReadLock() => ReadLockScope.Empty;

        public QualifiedName MakeAbsoluteQualifiedName()
        {
            var identifiers = new List<string>();
            for (var envoy = Real; envoy != null; envoy = envoy.Parent)
            {
                if (envoy.Kind != EnvoyKind.BuildSpec)
                {
                    identifiers.Insert(0, envoy.LocalName);
                }
            }
            return new QualifiedName(identifiers);
        }

        public Task<ILockedSourceFile> LoadAsync()
        {
            var definition = ReferenceDefinition;
            return Task.FromResult<ILockedSourceFile>(definition == null ? null : new LockedSourceFile(this));
        }

        public IEnumerable<T> QueryService<T>()
        {
            var services = new List<T>();
            if (Kind == EnvoyKind.File && FileService is T fileService)
            {
                services.Add(fileService);
            }
            var definition = typeof(T) == typeof(IReferencedFileService) ? LoadedDefinition : ReferenceDefinition;
            if (definition != null)
            {
                services.AddRange(definition.Services.OfType<T>());
            }
            return services;
        }

        public IEnumerable<T> QueryInheritedService<T>() => QueryService<T>();

        public override string ToString() => MakeAbsoluteQualifiedName().ToUserVisibleString();
    }

    public class EnvoyManager
    {
        private readonly Envoy _owner;

        internal EnvoyManager(Envoy owner)
        {
            _owner = owner;
        }

        public QualifiedName Name => _owner.Name;

        public string StoragePath => _owner.GetFilePath();

        public QualifiedName MakeAbsoluteQualifiedName() => _owner.MakeAbsoluteQualifiedName();
    }

    public interface IQualifiedScope
    {
        QualifiedName Name { get; }
    }

    public interface ITargetScopeService : IQualifiedScope
    {
        Envoy Envoy { get; }
    }

    internal sealed class TargetScope : ITargetScopeService
    {
        internal TargetScope(Envoy target, Envoy buildSpec)
        {
            Envoy = target;
            BuildSpec = buildSpec;
        }

        public QualifiedName Name => Envoy.Name;

        public Envoy Envoy { get; }

        internal Envoy BuildSpec { get; }
    }

    public interface ILockedSourceFile : IDisposable
    {
        Envoy Envoy { get; }
    }

    internal sealed class LockedSourceFile : ILockedSourceFile
    {
        internal LockedSourceFile(Envoy envoy)
        {
            Envoy = envoy;
        }

        public Envoy Envoy { get; }

        public void Dispose()
        {
        }
    }

    public static class DefaultComponentHelpers
    {
        public static Envoy GetDefaultBuildSpecEnvoy(this ITargetScopeService targetScope) => (targetScope as TargetScope)?.BuildSpec;
    }

    public static class EnvoyExtensions
    {
        public static string GetFilePath(this Envoy envoy) => envoy.Real.FilePath;

        public static IReferencedFileService GetReferencedFileService(this Envoy envoy) => envoy.FileService;

        public static bool IsReferencedFileEnvoy(this Envoy envoy) => envoy.Kind == EnvoyKind.File;

        public static bool IsSourceFileReference(this Envoy envoy) => envoy.Kind == EnvoyKind.File;

        public static bool IsScopingEnvoy(this Envoy envoy) => envoy.Kind != EnvoyKind.File;

        public static bool IsProjectPresenceAutomaticallyManaged(this Envoy envoy) => envoy.Original != null;

        public static bool IsUnderNullTarget(this Envoy envoy) => envoy.Target == null;

        public static bool IsNullTarget(this IQualifiedScope scope) => scope == null;

        public static bool IsValidState(this Envoy envoy) => !envoy.Project.IsClosed && (envoy.Kind != EnvoyKind.File || File.Exists(envoy.GetFilePath()));

        public static string GetFullScopeDisplayName(this IQualifiedScope scope) => scope?.Name.ToUserVisibleString() ?? string.Empty;

        public static ITargetScopeService GetTargetScopeService(this Envoy envoy) => envoy.Target as ITargetScopeService;

        public static IEnumerable<Envoy> GetDescendantsBreadthFirst(this Envoy envoy)
        {
            var queue = new Queue<Envoy>(envoy.TreeChildren);
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                yield return next;
                foreach (var child in next.TreeChildren)
                {
                    queue.Enqueue(child);
                }
            }
        }

        public static ComponentDefinition GetAssociatedComponentDefinition(this Envoy envoy)
        {
            return envoy.Original == null && envoy.IsComponent && File.Exists(envoy.FilePath) ? envoy.ReferenceDefinition as ComponentDefinition : null;
        }

        public static ComponentConfigurationReference GetOwningComponentConfigurationReference(this Envoy envoy)
        {
            var component = envoy.Real;
            while (component != null && !component.IsComponent)
            {
                component = component.Parent;
            }
            var definition = component?.ReferenceDefinition as ComponentDefinition;
            if (definition == null)
            {
                return null;
            }
            return component.ConfigurationReference ?? (component.ConfigurationReference = new ComponentConfigurationReference(component, definition.DefaultConfiguration));
        }

        public static string GetComponentName(this Envoy envoy) => envoy.EnvoyManager.Name.ToUserVisibleString();

        public static string GetFullDisplayName(this Envoy envoy) => envoy.MakeAbsoluteQualifiedName().RemoveIdentifiers(0, 2).ToUserVisibleString();

        public static MethodCallTarget GetMethodCallTarget(this Envoy envoy) => new MethodCallTarget(envoy.MakeAbsoluteQualifiedName().RemoveIdentifiers(0, 2));

        public static Document GetDocument(this Envoy envoy) => envoy.Project.DocumentManager.BindDocument(envoy);

        public static Document EditDocument(this Envoy envoy)
        {
            var documentManager = envoy.Project.DocumentManager;
            var document = documentManager.BindDocument(envoy);
            documentManager.EditDocument(document, null, true);
            return document;
        }
    }

    public class EnvoyService
    {
        public Project Project { get; internal set; }
    }

    public abstract class EnvoyServiceFactory
    {
        protected abstract EnvoyService CreateService();

        internal EnvoyService CreateServiceFor(Project project)
        {
            var service = CreateService();
            if (service != null)
            {
                service.Project = project;
            }
            return service;
        }
    }

    // A MEF export of an EnvoyServiceFactory (the service type it makes is kept for reference).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ExportEnvoyServiceFactoryAttribute : ExportAttribute
    {
        public ExportEnvoyServiceFactoryAttribute(Type serviceType)
            : base(typeof(EnvoyServiceFactory))
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    public interface IPreProjectCloseService
    {
        bool PerformPreCloseAction(bool allowPrompts);
    }

    // A project file: <Project><Target Name= Kind= Keywords="a;b"><Component Path="rel/X.gcomp"/></Target></Project>.
    public class Project : Envoy
    {
        private Project(string storagePath, CompositionHost host)
            : base(EnvoyKind.Project, null, null, null)
        {
            FilePath = storagePath;
            Host = host;
        }

        internal CompositionHost Host { get; }

        internal DocumentManager DocumentManager => Host.DocumentManager;

        internal bool IsClosed { get; private set; }

        internal override string LocalName => ProjectFileName;

        public string ProjectFileName => System.IO.Path.GetFileName(StoragePath ?? string.Empty);

        public string StoragePath
        {
            get { return FilePath; }
            set { FilePath = value; }
        }

        public ITransactionManager TransactionManager => PlainTransactionManager.Instance;

        public IEnumerable<IQualifiedScope> ChildScopes => Children.Select(t => (IQualifiedScope)t.Scope).ToList();

        public IEnumerable<ITargetScopeService> GetDescendantTargetScopes() => ChildScopes.Cast<ITargetScopeService>();

        public PersistentCache GetPersistentCache() => new PersistentCache(this);

        private string ProjectDirectory => System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(StoragePath));

        internal static Project Load(string path, CompositionHost host)
        {
            var project = new Project(path, host);
            foreach (var target in XDocument.Load(path).Root.Elements("Target"))
            {
                var keywords = ((string)target.Attribute("Keywords") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var scope = project.AddTarget((string)target.Attribute("Name"), (string)target.Attribute("Kind"), keywords);
                foreach (var component in target.Elements("Component"))
                {
                    project.AddComponentEnvoy(scope, PathHelpers.MakeAbsolute(project.ProjectDirectory, (string)component.Attribute("Path")));
                }
            }
            return project;
        }

        internal static Project CreateNew(string path, CompositionHost host)
        {
            var project = new Project(path, host);
            project.AddTarget("DevSystem", "DevSystem", new[] { "NativeTarget", "DevSystem" });
            return project;
        }

        private TargetScope AddTarget(string name, string kind, IEnumerable<string> keywords)
        {
            var target = new Envoy(EnvoyKind.Target, name, this, this) { TargetKind = kind };
            target.Keywords.AddRange(keywords.Select(k => new BindingKeyword(k)));
            var buildSpec = new Envoy(EnvoyKind.BuildSpec, "Default Build Specification", target, this);
            target.Children.Add(buildSpec);
            target.Scope = new TargetScope(target, buildSpec);
            Children.Add(target);
            return target.Scope;
        }

        private Envoy AddComponentEnvoy(TargetScope scope, string componentPath)
        {
            var envoy = new Envoy(EnvoyKind.File, System.IO.Path.GetFileName(componentPath), scope.BuildSpec, this) { FilePath = componentPath };
            scope.BuildSpec.Children.Add(envoy);
            return envoy;
        }

        // Adds a new VI named project::target::component::namespace::…::file (or any ending part of that) and creates its file.
        public ILockedSourceFile AddNewVI(QualifiedName name)
        {
            var identifiers = name.Identifiers.ToList();
            var componentIndex = identifiers.FindIndex(i => i.EndsWith(".gcomp", StringComparison.OrdinalIgnoreCase));
            var scope = (componentIndex > 0 ? ChildScopes.FirstOrDefault(s => s.Name.ToString() == identifiers[componentIndex - 1]) : null) ?? ChildScopes.FirstOrDefault();
            var target = (TargetScope)scope ?? AddTarget("DevSystem", "DevSystem", new[] { "NativeTarget", "DevSystem" });
            var componentName = componentIndex >= 0 ? identifiers[componentIndex] : null;
            var componentEnvoy = componentName == null ? target.BuildSpec.Children.FirstOrDefault() : target.BuildSpec.Children.FirstOrDefault(c => c.LocalName == componentName);
            if (componentEnvoy == null)
            {
                componentName = componentName ?? "Library.gcomp";
                var componentPath = System.IO.Path.Combine(ProjectDirectory, System.IO.Path.GetFileNameWithoutExtension(componentName), componentName);
                if (!File.Exists(componentPath))
                {
                    ComponentDefinition.CreateNewFile(componentPath);
                }
                componentEnvoy = AddComponentEnvoy(target, componentPath);
            }
            var definition = (ComponentDefinition)componentEnvoy.ReferenceDefinition;
            var fileName = identifiers.Last();
            if (!System.IO.Path.HasExtension(fileName))
            {
                fileName += ".gvi";
            }
            var namespaceIdentifiers = identifiers.Skip(componentIndex + 1).Take(identifiers.Count - componentIndex - 2);
            return new LockedSourceFile(definition.AddNewVI(namespaceIdentifiers, fileName));
        }

        public Task SaveAsync()
        {
            Save();
            return Task.CompletedTask;
        }

        internal void Save()
        {
            var root = new XElement("Project", Children.Select(target => new XElement(
                "Target",
                new XAttribute("Name", target.LocalName),
                new XAttribute("Kind", target.TargetKind ?? target.LocalName),
                new XAttribute("Keywords", string.Join(";", target.Keywords.Select(k => k.LocalName))),
                target.Scope.BuildSpec.Children.Select(c => new XElement("Component", new XAttribute("Path", PathHelpers.MakeRelative(ProjectDirectory, c.FilePath)))))));
            System.IO.Directory.CreateDirectory(ProjectDirectory);
            new XDocument(root).Save(StoragePath);
            foreach (var component in Children.SelectMany(t => t.Scope.BuildSpec.Children))
            {
                (component.LoadedDefinition as ComponentDefinition)?.SaveIfChanged();
            }
        }

        internal void Unload()
        {
            IsClosed = true;
        }
    }
}
