// Stand-in for LabVIEW NXG (not the real product): components (*.gcomp: namespaces, files, build configurations and subtypes, package dependencies).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Core;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.ComponentEditor.SourceModel
{
    public static class HostTargetKind
    {
        public static BindingKeyword Name { get; } = new BindingKeyword("HostTarget");
    }

    public static class DevSystemKind
    {
        public static BindingKeyword Name { get; } = new BindingKeyword("DevSystem");
    }

    public static class DesktopHostKind
    {
        public static BindingKeyword Name { get; } = new BindingKeyword("DesktopHost");
    }

    public interface IBuildableComponentSubtype
    {
        string OutputExtension { get; }
    }

    public abstract class ComponentSubtype
    {
        public abstract string XmlName { get; }

        internal static ComponentSubtype FromXmlName(string xmlName)
        {
            switch (xmlName)
            {
                case "Source":
                    return new SourceLibraryComponentSubtype();
                case "Application":
                    return new ApplicationComponentSubtype();
                default:
                    return new GLibraryComponentSubtype();
            }
        }
    }

    [Export(typeof(GLibraryComponentSubtype))]
    public class GLibraryComponentSubtype : ComponentSubtype, IBuildableComponentSubtype
    {
        public override string XmlName => "G Library";

        public string OutputExtension => ".gll";

        public string GetOutputTopLevelFilePath(ComponentConfiguration configuration)
        {
            return System.IO.Path.Combine(configuration.GetOutputDirectory(), configuration.Component.BaseName + OutputExtension);
        }
    }

    public class SourceLibraryComponentSubtype : ComponentSubtype
    {
        public override string XmlName => "Source";
    }

    public class ApplicationComponentSubtype : ComponentSubtype, IBuildableComponentSubtype
    {
        public override string XmlName => "Application";

        public string OutputExtension => ".exe";
    }

    public class ComponentConfiguration
    {
        internal ComponentConfiguration(ComponentDefinition component, string name, ComponentSubtype subtype, string outputDirectory)
        {
            Component = component;
            Name = name;
            ComponentSubtype = subtype;
            OutputDirectory = outputDirectory;
        }

        internal ComponentDefinition Component { get; }

        public string Name { get; }

        public ComponentSubtype ComponentSubtype { get; private set; }

        internal string OutputDirectory { get; }

        public string GetOutputDirectory() => PathHelpers.MakeAbsolute(Component.Directory, OutputDirectory);

        public void SetComponentSubtype(ComponentSubtype subtype)
        {
            ComponentSubtype = subtype;
            Component.Save();
        }

        public IEnumerable<ComponentConfigurationReference> GetAllComponentConfigurationReferences()
        {
            return new[] { new ComponentConfigurationReference(Component.ReferencingEnvoy.Real, this) };
        }
    }

    // A target's use of a component with one of its configurations.
    public class ComponentConfigurationReference
    {
        private readonly Envoy _componentEnvoy;

        internal ComponentConfigurationReference(Envoy componentEnvoy, ComponentConfiguration configuration)
        {
            _componentEnvoy = componentEnvoy;
            Configuration = configuration;
        }

        public ComponentConfiguration Configuration { get; set; }

        public Envoy ComponentEnvoy => _componentEnvoy.ForConfiguration(Configuration);

        public ITargetScopeService GetOwningTrueTargetScope() => _componentEnvoy.GetTargetScopeService();

        public Envoy AddExistingFile(ComponentNamespace componentNamespace, string path)
        {
            return ((ComponentDefinition)_componentEnvoy.ReferenceDefinition).AddExistingFile(componentNamespace, path);
        }
    }

    public class ComponentNamespace
    {
        internal ComponentNamespace(QualifiedName name, Envoy envoy, string[] path)
        {
            Name = name;
            Envoy = envoy;
            Path = path;
        }

        public QualifiedName Name { get; }

        internal Envoy Envoy { get; }

        internal string[] Path { get; }

        public QualifiedName MakeRelativeDependencyName() => Name;

        public override string ToString() => Name.ToString();
    }

    public class NewFileResult
    {
        internal NewFileResult(Envoy envoy)
        {
            Envoy = envoy;
        }

        public Envoy Envoy { get; }
    }

    public class HomePackage
    {
        internal HomePackage(string packageName, string displayVersion)
        {
            PackageName = packageName;
            DisplayVersion = displayVersion;
        }

        public string PackageName { get; }

        public string DisplayVersion { get; }
    }

    public class PackageDependencies
    {
        internal PackageDependencies(IEnumerable<HomePackage> dependencies)
        {
            Dependencies = dependencies.ToList();
        }

        public IEnumerable<HomePackage> Dependencies { get; }
    }

    public static class ComponentPackageDependencyCalculator
    {
        public static Task<PackageDependencies> CalculateRuntimeDependenciesOfComponentAsync(Envoy componentEnvoy)
        {
            var component = (ComponentDefinition)componentEnvoy.ReferenceDefinition;
            // This returns the Dependency elements listed in the component file as they stand and
            // computes nothing from the component's sources. LabVIEW NXG calculates the runtime
            // package dependencies.
            return Task.FromResult(new PackageDependencies(component.Dependencies));
        }
    }

    // A component file: <Component DefaultNamespace=".."><Namespace Name="Sub"/><File Path="Add.gvi"/><File Path="Sub/Mul.gvi" Namespace="Sub"/>
    // <Configuration Name= Subtype= OutputDirectory=/><Dependency Package= Version=/></Component>, paths relative to the component file.
    public class ComponentDefinition : Definition
    {
        private readonly List<ComponentNamespace> _namespaces = new List<ComponentNamespace>();
        private readonly List<Envoy> _files = new List<Envoy>();
        private readonly List<ComponentConfiguration> _configurations = new List<ComponentConfiguration>();
        private readonly List<HomePackage> _dependencies = new List<HomePackage>();
        private string _defaultConfigurationName;
        private bool _changed;

        private ComponentDefinition(Envoy envoy)
        {
            Envoy = envoy;
            ReferencingEnvoy = envoy;
            Host = envoy.Project.Host;
        }

        internal string StoragePath => Envoy.GetFilePath();

        internal string Directory => System.IO.Path.GetDirectoryName(StoragePath);

        internal string BaseName => System.IO.Path.GetFileNameWithoutExtension(StoragePath);

        internal IEnumerable<HomePackage> Dependencies => _dependencies;

        public ComponentNamespace RootNamespace => _namespaces[0];

        public IEnumerable<ComponentConfiguration> Configurations => _configurations;

        public ComponentConfiguration DefaultConfiguration => _configurations.FirstOrDefault(c => c.Name == _defaultConfigurationName) ?? _configurations.FirstOrDefault();

        public string DefaultConfigurationName => DefaultConfiguration?.Name;

        public EnvoyManager EnvoyManager => Envoy.EnvoyManager;

        internal static ComponentDefinition Load(Envoy envoy)
        {
            var root = XDocument.Load(envoy.GetFilePath()).Root;
            var component = new ComponentDefinition(envoy);
            component._namespaces.Add(new ComponentNamespace(new QualifiedName((string)root.Attribute("DefaultNamespace") ?? component.BaseName), envoy, new string[0]));
            component._defaultConfigurationName = (string)root.Attribute("DefaultConfiguration");
            foreach (var element in root.Elements("Namespace"))
            {
                component.GetOrAddNamespace(Split((string)element.Attribute("Name")));
            }
            foreach (var element in root.Elements("File"))
            {
                var componentNamespace = component.GetOrAddNamespace(Split((string)element.Attribute("Namespace")));
                component.AddFileEnvoy(componentNamespace, PathHelpers.MakeAbsolute(component.Directory, (string)element.Attribute("Path")));
            }
            foreach (var element in root.Elements("Configuration"))
            {
                component._configurations.Add(new ComponentConfiguration(
                    component,
                    (string)element.Attribute("Name"),
                    ComponentSubtype.FromXmlName((string)element.Attribute("Subtype")),
                    (string)element.Attribute("OutputDirectory") ?? "Builds"));
            }
            foreach (var element in root.Elements("Dependency"))
            {
                component._dependencies.Add(new HomePackage((string)element.Attribute("Package"), (string)element.Attribute("Version")));
            }
            return component;
        }

        internal static void CreateNewFile(string path)
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            new XDocument(new XElement(
                "Component",
                new XAttribute("DefaultNamespace", name),
                new XElement("Configuration", new XAttribute("Name", name), new XAttribute("Subtype", "G Library"), new XAttribute("OutputDirectory", "Builds")))).Save(path);
        }

        private static string[] Split(string namespacePath) => (namespacePath ?? string.Empty).Split(new[] { "::", "/" }, StringSplitOptions.RemoveEmptyEntries);

        private ComponentNamespace GetOrAddNamespace(string[] path)
        {
            var componentNamespace = RootNamespace;
            for (var i = 0; i < path.Length; i++)
            {
                var subPath = path.Take(i + 1).ToArray();
                var next = _namespaces.FirstOrDefault(n => n.Path.SequenceEqual(subPath));
                if (next == null)
                {
                    var envoy = new Envoy(EnvoyKind.Namespace, path[i], componentNamespace.Envoy, Envoy.Project);
                    componentNamespace.Envoy.Children.Add(envoy);
                    next = new ComponentNamespace(new QualifiedName(RootNamespace.Name.Identifiers.Concat(subPath)), envoy, subPath);
                    _namespaces.Add(next);
                }
                componentNamespace = next;
            }
            return componentNamespace;
        }

        private Envoy AddFileEnvoy(ComponentNamespace componentNamespace, string path)
        {
            var existing = _files.FirstOrDefault(f => string.Equals(f.GetFilePath(), path, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }
            var envoy = new Envoy(EnvoyKind.File, System.IO.Path.GetFileName(path), componentNamespace.Envoy, Envoy.Project) { FilePath = path };
            componentNamespace.Envoy.Children.Add(envoy);
            _files.Add(envoy);
            return envoy;
        }

        public IEnumerable<Envoy> GetChildElements() => Envoy.Children.ToList();

        public IEnumerable<ComponentNamespace> GetDescendantComponentNamespaces() => _namespaces.ToList();

        public IEnumerable<Envoy> GetDescendantSourceFileEnvoys() => _files.ToList();

        public IQualifiedScope GetOwningTargetScope() => ReferencingEnvoy.Target;

        public ComponentConfigurationReference GetOrCreateDefaultComponentConfigurationReference()
        {
            if (_configurations.Count == 0)
            {
                _configurations.Add(new ComponentConfiguration(this, BaseName, new GLibraryComponentSubtype(), "Builds"));
                _changed = true;
            }
            return new ComponentConfigurationReference(ReferencingEnvoy.Real, DefaultConfiguration);
        }

        public Envoy AddExistingFile(ComponentNamespace componentNamespace, string path)
        {
            var envoy = AddFileEnvoy(componentNamespace ?? RootNamespace, System.IO.Path.GetFullPath(path));
            _changed = true;
            return envoy;
        }

        // A new file in the root namespace; the suggested name is numbered when it is taken.
        public NewFileResult AddNewFile(QualifiedName suggestedName, object fileTypeMetadata, object fileTypeValue)
        {
            // fileTypeMetadata and fileTypeValue are ignored. The kind of file follows only from
            // the extension of suggestedName: a name ending in .gvi gives a new VI, and any other
            // name gives an empty file. LabVIEW NXG uses the file type to choose the document it
            // creates.
            var fileName = suggestedName.Last;
            var path = System.IO.Path.Combine(Directory, fileName);
            for (var i = 2; IsTaken(path); i++)
            {
                path = System.IO.Path.Combine(Directory, $"{System.IO.Path.GetFileNameWithoutExtension(fileName)} {i}{System.IO.Path.GetExtension(fileName)}");
            }
            return new NewFileResult(CreateFile(RootNamespace, path));
        }

        internal Envoy AddNewVI(IEnumerable<string> namespacePath, string fileName)
        {
            var componentNamespace = GetOrAddNamespace(namespacePath.ToArray());
            var path = System.IO.Path.Combine(new[] { Directory }.Concat(componentNamespace.Path).Concat(new[] { fileName }).ToArray());
            if (IsTaken(path))
            {
                throw new IOException("A file named " + fileName + " already exists in " + Envoy.Name + ".");
            }
            return CreateFile(componentNamespace, path);
        }

        private bool IsTaken(string path) => System.IO.File.Exists(path) || _files.Any(f => string.Equals(f.GetFilePath(), path, StringComparison.OrdinalIgnoreCase));

        private Envoy CreateFile(ComponentNamespace componentNamespace, string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            if (path.EndsWith(".gvi", StringComparison.OrdinalIgnoreCase))
            {
                VirtualInstrument.CreateNewFile(path);
            }
            else
            {
                System.IO.File.WriteAllText(path, string.Empty);
            }
            var envoy = AddFileEnvoy(componentNamespace, path);
            _changed = true;
            return envoy;
        }

        // Scripting changes are made at once (no background edits to hold off).
        public void LockForScripting()
        {
        }

        public void UnlockForScripting()
        {
        }

        internal void SaveIfChanged()
        {
            if (_changed)
            {
                Save();
            }
        }

        internal void Save()
        {
            var root = new XElement("Component", new XAttribute("DefaultNamespace", RootNamespace.Name.ToString()));
            if (_defaultConfigurationName != null)
            {
                root.Add(new XAttribute("DefaultConfiguration", _defaultConfigurationName));
            }
            root.Add(_namespaces.Skip(1).Select(n => new XElement("Namespace", new XAttribute("Name", string.Join("::", n.Path)))));
            foreach (var file in _files)
            {
                var element = new XElement("File", new XAttribute("Path", PathHelpers.MakeRelative(Directory, file.GetFilePath())));
                var componentNamespace = _namespaces.First(n => n.Envoy == file.Parent);
                if (componentNamespace.Path.Length > 0)
                {
                    element.Add(new XAttribute("Namespace", string.Join("::", componentNamespace.Path)));
                }
                root.Add(element);
            }
            root.Add(_configurations.Select(c => new XElement(
                "Configuration",
                new XAttribute("Name", c.Name),
                new XAttribute("Subtype", c.ComponentSubtype.XmlName),
                new XAttribute("OutputDirectory", c.OutputDirectory))));
            root.Add(_dependencies.Select(d => new XElement("Dependency", new XAttribute("Package", d.PackageName), new XAttribute("Version", d.DisplayVersion))));
            new XDocument(root).Save(StoragePath);
            _changed = false;
        }
    }
}
