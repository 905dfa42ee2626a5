/*
 * Collects the file-backed envoys of the active project once, at construction, and serves them to
 * COM clients by index or by name. The constructor blocks on UpdateProjectItems, which moves to
 * the UI thread and walks the project's descendants breadth-first. It feeds each referenced-file
 * envoy to a recursive helper, then returns to a background thread at the captured priority. The
 * helper sorts envoys by model definition type, keeping leaf documents, descending into scoping
 * containers and expanding components found on disk. Each lookup wraps the stored envoy in a new
 * ProjectItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.Shell;


using NationalInstruments.SourceModel.Envoys;
using System.IO;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal sealed class ProjectItems : Disposable, ILVNXGProjectItems
    {
        internal const string InterfaceId = "978DC426-DC71-4589-8436-828853B18C07";
        private ICompositionHost Host { get; }
        private IDocumentManager DocumentManager { get; }
        /// <summary>
        /// Kept only to pass into each ProjectItem; the scan reads DocumentManager.ActiveProject
        /// instead.
        /// </summary>
        private NationalInstruments.SourceModel.Envoys.Project Project { get; }

        public int Count
        {
            get
            {
                // Counts the snapshot taken in the constructor; later project changes are not
                // reflected.
                return _projectItems.Count;
            }
        }

        /// <summary>
        /// Filled only by UpdateProjectItemsHelper, in discovery order, which is the order GetItem
        /// indexes.
        /// </summary>
        private readonly List<NationalInstruments.SourceModel.Envoys.Envoy> _projectItems = new List<NationalInstruments.SourceModel.Envoys.Envoy>();
        internal ProjectItems(ICompositionHost host, IDocumentManager docManger, NationalInstruments.SourceModel.Envoys.Project project)
        {
            Host = host;
            DocumentManager = docManger;
            this.Project = project;
            // Blocks until the scan completes, so the list is populated before the constructor
            // returns; the boolean result is discarded.
            _ = UpdateProjectItems().Result;
        }

        public ILVNXGProjectItem GetItem(int index)
        {
            if (index < Count)
            {
                return new ProjectItem(Host, DocumentManager, this.Project, _projectItems[index]);
            }
            else
            {
                throw new ArgumentOutOfRangeException(index.ToString(), "Index out of range");
            }
        }
        public ILVNXGProjectItem GetItemByName(string itemName)
        {
            foreach (var envoy in _projectItems)
            {
                // Compares each envoy's own name with a QualifiedName built from the string; the
                // first match in discovery order wins, and no match throws with the item name as
                // parameter name.
                if (envoy.Name.Equals(new QualifiedName(itemName)))
                {
                    return new ProjectItem(Host, DocumentManager, this.Project, envoy);
                }
            }
            throw new ArgumentOutOfRangeException(itemName, "Project Item not found");
        }

        private async Task<bool> UpdateProjectItems()
        {
            // The priority is captured before switching to the UI thread so the final switch back
            // can restore it.
            var priorityToken = ActivityHelpers.CurrentThreadPriority;
            var priority = priorityToken.Priority;
            await ActivityHelpers.ContinueOnUI(Host, nameof(UpdateProjectItems));
            var envoys = DocumentManager.ActiveProject.GetDescendantsBreadthFirst()
                                                      .OfType<NationalInstruments.SourceModel.Envoys.Envoy>()
                                                      .Where(e => e.IsReferencedFileEnvoy());
            foreach (var envoy in envoys)
            {
                await UpdateProjectItemsHelper(envoy);
            }
            await ActivityHelpers.ContinueOnBackground(Host, priority, nameof(UpdateProjectItems));

            return true;
        }

        private async Task UpdateProjectItemsHelper(NationalInstruments.SourceModel.Envoys.Envoy envoy)
        {
            var docType = envoy.ModelDefinitionType.LocalName;
            // switch (true) with case guards tests the conditions in order and runs only the first
            // that holds, so an envoy matching the VI type never reaches the scoping cases.
            switch (true)
            {
                case true when docType.Equals("NationalInstruments.LabVIEW.VI.Modeling.VirtualInstrument", StringComparison.OrdinalIgnoreCase) == true:
                    {
                        // Automatically managed VIs are skipped, and so are VIs under a null
                        // target; type definitions below get the same two checks.
                        if (envoy.IsProjectPresenceAutomaticallyManaged() == true) { break; }
                        if (envoy.IsUnderNullTarget() == false) { _projectItems.Add(envoy); }
                        break;
                    }
                case true when envoy.ModelDefinitionType.IsEmpty() && (envoy.IsScopingEnvoy() == true):
                    {
                        // A scoping envoy with no model definition type is a container: its
                        // referenced-file descendants go back through this helper, and the envoy
                        // itself is not added.
                        var childEnvoys = envoy.GetDescendantsBreadthFirst()
                                                .OfType<NationalInstruments.SourceModel.Envoys.Envoy>()
                                                .Where(e => e.IsReferencedFileEnvoy());
                        if (childEnvoys != null)
                            foreach (var child in childEnvoys)
                            {
                                await UpdateProjectItemsHelper(child);
                            }
                        break;
                    }

                case true when (string.IsNullOrEmpty(docType) == true) &&
                                                 (envoy.GetType().Name.Equals("NameScopingContentReference", StringComparison.OrdinalIgnoreCase)):
                    {
                        var childEnvoys = envoy.GetDescendantsBreadthFirst()
                                                .OfType<NationalInstruments.SourceModel.Envoys.Envoy>()
                                                .Where(e => e.IsReferencedFileEnvoy());
                        if (childEnvoys != null)
                            foreach (var child in childEnvoys)
                            {
                                await UpdateProjectItemsHelper(child);
                            }
                        break;
                    }
                case true when docType.Equals("ComponentDefinition", StringComparison.OrdinalIgnoreCase) == true:
                    {
                        // A component whose file is missing on disk is neither added nor loaded,
                        // so its children are not walked.
                        if (File.Exists(envoy.GetFilePath()) == false)
                        {
                            break;
                        }
                        _projectItems.Add(envoy);
                        // Adding before loading places the component ahead of its child envoys in
                        // the list; loading precedes the walk over its associated definition's
                        // child elements.
                        await envoy.LoadAsync();
                        foreach (var childEnvoy in envoy.GetAssociatedComponentDefinition().GetChildElements().OfType<NationalInstruments.SourceModel.Envoys.Envoy>())
                        {
                            await UpdateProjectItemsHelper(childEnvoy);
                        }

                        break;
                    }
                case true when docType.Equals("MenuDefinition", StringComparison.OrdinalIgnoreCase) == true:
                    {
                        // Menus, like shared libraries below, are kept unless under a null target,
                        // with no automatic-management check.
                        if (envoy.IsUnderNullTarget() == false) { _projectItems.Add(envoy); }
                        break;
                    }
                case true when docType.Equals("NationalInstruments.MocCommon.Modeling.TypeDefinition", StringComparison.OrdinalIgnoreCase) == true:
                    {
                        if (envoy.IsProjectPresenceAutomaticallyManaged() == true) { break; }
                        if (envoy.IsUnderNullTarget() == false) { _projectItems.Add(envoy); }
                        break;
                    }
                case true when docType.Equals("SharedLibrary", StringComparison.OrdinalIgnoreCase) == true:
                    {
                        if (envoy.IsUnderNullTarget() == false) { _projectItems.Add(envoy); }
                        break;
                    }

            }// switch ends here.
        }
    }
}
