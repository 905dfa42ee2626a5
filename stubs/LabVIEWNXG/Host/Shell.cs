// Stand-in for LabVIEW NXG (not the real product): the shell (documents, document manager, edit site, window initializers) and the WPF application object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Composition;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.Design;

namespace NationalInstruments.Shell
{
    public interface IShellWindowInitializer
    {
        void InitializeShellWindow(DocumentEditSite editSite);

        void CleanUpInitializer(DocumentEditSite editSite);
    }

    public class DocumentEditSite
    {
        public DocumentEditSite(ICompositionHost host)
        {
            Host = host;
        }

        public ICompositionHost Host { get; }
    }

    public class ProjectCreateInfo
    {
        public ProjectCreateInfo(bool useTemplate, string storagePath, object template)
        {
            StoragePath = storagePath;
        }

        public string StoragePath { get; }
    }

    public class EditorInfo
    {
        public EditorInfo(string name, string editorType)
        {
            Name = name;
            EditorType = editorType;
        }

        public string Name { get; }

        public string EditorType { get; }
    }

    public class Document
    {
        private static readonly EditorInfo[] Editors = { new EditorInfo("Diagram", "DiagramEditor"), new EditorInfo("Panel", "PanelEditor") };

        public Document(Envoy envoy)
        {
            Envoy = envoy;
        }

        public Envoy Envoy { get; }

        public IReferencedFileService ReferencedFileService => Envoy.GetReferencedFileService();

        public string StoragePath => Envoy.GetFilePath();

        public IEnumerable<EditorInfo> EditorInfos => Editors;

        public EditorInfo ActiveEditor { get; set; }

        public virtual void Save()
        {
            (Envoy.ReferenceDefinition as ComponentDefinition)?.Save();
        }
    }

    public interface IDocumentManager
    {
        Project ActiveProject { get; }

        string ActiveProjectStoragePath { get; }

        IEnumerable<Document> OpenDocuments { get; }

        Task<ICompositionHost> OpenProjectAsync(bool addToRecent, object context, string projectPath);

        Task<ICompositionHost> NewProjectAsync(ProjectCreateInfo createInfo);

        Document BindDocument(Envoy envoy);

        void EditDocument(Document document, string editorType, bool activate);

        Task SaveAllAsync();
    }

    // The document manager of one host: the shell's has no project; each project host's holds its project.
    public sealed class DocumentManager : IDocumentManager
    {
        private readonly CompositionHost _host;
        private readonly List<Document> _documents = new List<Document>();

        internal DocumentManager(CompositionHost host)
        {
            _host = host;
        }

        public Project ActiveProject { get; private set; }

        public string ActiveProjectStoragePath => ActiveProject?.StoragePath;

        public IEnumerable<Document> OpenDocuments => _documents.ToList();

        public Task<ICompositionHost> OpenProjectAsync(bool addToRecent, object context, string projectPath)
        {
            var open = _host.Manager.Hosts.OfType<CompositionHost>()
                .FirstOrDefault(h => string.Equals(h.DocumentManager.ActiveProjectStoragePath, projectPath, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                return Task.FromResult<ICompositionHost>(open);
            }
            if (!File.Exists(projectPath))
            {
                Console.WriteLine("LabVIEW NXG stand-in: project file not found: " + projectPath);
                return Task.FromResult<ICompositionHost>(null);
            }
            var host = _host.CreateProjectHost();
            host.DocumentManager.ActiveProject = Project.Load(projectPath, host);
            return Task.FromResult<ICompositionHost>(host);
        }

        public Task<ICompositionHost> NewProjectAsync(ProjectCreateInfo createInfo)
        {
            var host = _host.CreateProjectHost();
            host.DocumentManager.ActiveProject = Project.CreateNew(createInfo.StoragePath, host);
            return Task.FromResult<ICompositionHost>(host);
        }

        public Document BindDocument(Envoy envoy)
        {
            var real = envoy.Real;
            var document = _documents.FirstOrDefault(d => d.Envoy == real);
            if (document == null)
            {
                document = real.GetFilePath().EndsWith(".gvi", StringComparison.OrdinalIgnoreCase) ? new VIDocument(real) : new Document(real);
                _documents.Add(document);
            }
            return document;
        }

        public void EditDocument(Document document, string editorType, bool activate)
        {
            if (!_documents.Contains(document))
            {
                _documents.Add(document);
            }
            document.ActiveEditor = document.EditorInfos.FirstOrDefault(e => e.EditorType == editorType) ?? document.ActiveEditor ?? document.EditorInfos.First();
        }

        public async Task SaveAllAsync()
        {
            foreach (var document in OpenDocuments)
            {
                document.Save();
            }
            if (ActiveProject != null)
            {
                await ActiveProject.SaveAsync();
            }
        }

        // The user closes the project's window: the pre-close services run, then the project's host goes away.
        public void CloseProject()
        {
            var project = ActiveProject;
            if (project == null || _host.IsDisposed)
            {
                return;
            }
            foreach (var factory in _host.GetExports<EnvoyServiceFactory>().Select(e => e.Value))
            {
                var service = factory.CreateServiceFor(project);
                (service as IPreProjectCloseService)?.PerformPreCloseAction(false);
            }
            _documents.Clear();
            project.Unload();
            _host.Dispose();
        }
    }
}

namespace System.Windows
{
    // The shell's application object: only its window list is used.
    public sealed class Application
    {
        /// <summary>
        /// Current is created eagerly here, so it is never null, unlike WPF, where
        /// Application.Current stays null until an Application object has been created.
        /// </summary>
        public static Application Current { get; } = new Application();

        /// <summary>
        /// Windows here is a plain list of objects that nothing fills by itself, unlike WPF, whose
        /// Application.Windows is a WindowCollection to which each Window created on the
        /// application's thread is added automatically.
        /// </summary>
        public System.Collections.Generic.List<object> Windows { get; } = new System.Collections.Generic.List<object>();
    }
}
