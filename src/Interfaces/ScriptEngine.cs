/*
 * Scripts the creation of a new VI that wraps an existing one. A new VI file is added to a
 * component, and a call node for the source VI is dropped on its block diagram. For each terminal
 * of that call, a front-panel control or indicator is created and wired, and these are then
 * attached to the connector pane. DropVIandCreateControlsAsync drives the sequence, and the other
 * methods are its steps. Each step records the current priority, moves to the UI thread, edits the
 * model inside a committed transaction, and returns to a background thread at that priority. A
 * MocScriptor, fetched once and shared by all calls, handles placement, layout and waiting for
 * compilation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using NationalInstruments.CommonModel;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.GTemplateScripting;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.Design;
using NationalInstruments.VI.SourceModel;
using PathHelpers = NationalInstruments.SourceModel.PathHelpers;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
	internal static class ScriptEngine
	{
		#region Ported from ANAdapters

		/// <summary>
		/// Guards the one-time lookup of the shared MocScriptor kept in _scriptEngine. The field
		/// stays null until the first DropVIandCreateControlsAsync call and is reused afterwards.
		/// </summary>
		private static readonly object LockObj = new object();
		
		//Since COM Server doesn't need component support, we use Host.GetExports
		private static MocScriptor _scriptEngine;
		/// <summary>
		/// Returns the bound document of the new VI, or null if none was bound. Errors from the
		/// build steps are held back. If the new VI exists, it is still compiled and opened in the
		/// Panel editor before the first error is rethrown.
		/// </summary>
		internal static async Task<VIDocument> DropVIandCreateControlsAsync(IDocumentManager docManager, Component component, VirtualInstrument viToDrop, string destVIPath)
		{
			if (_scriptEngine == null)
			{
				lock (LockObj)
				{
					// The second check under the lock makes concurrent first callers perform the
					// host lookup only once.
					if (_scriptEngine == null)
					{
						// First throws if the host has no IMocScriptor export. An export of
						// another type leaves the field null, which triggers the exception below.
						_scriptEngine = COMServerInitializer.LastHost.GetExports<IMocScriptor>().First().Value as MocScriptor;
						if (_scriptEngine == null)
						{
							throw new NullReferenceException("Unable to obtain ScriptEngine");
						}
					}
				}
			}

			VIDocument newVIDocument = null; VirtualInstrument newVI = null;
			Envoy newVIEnvoy = null; Exception capturedException = null;
			
			// Only the file name of destVIPath becomes the VI name; its directory is never passed
			// on.
			string viName = Path.GetFileName(destVIPath);
			try
			{
				newVIEnvoy = await CreateVIAsync(docManager, viName, component);
				// The cast through object is checked at run time and throws if the envoy does not
				// define a VirtualInstrument.
				newVI = (VirtualInstrument)(object)newVIEnvoy.ReferenceDefinition;

				MethodCall callNode = await DropVIAsync(viToDrop, newVI);

				// Controls are created for every terminal of the dropped call, so the new VI
				// exposes the same inputs and outputs as the called VI.
				await CreateControlsAndIndicatorsAsync(callNode.WireableTerminals);
				await _scriptEngine.PlaceUnplacedFrontPanelControlsAsync(newVI);

				//Must connect controls after layout
				await ConnectControlsAndIndicatorsToConnectorPaneAsync(newVI);

				// Diagram cleanup and panel layout run last, after connector pane wiring.
				await _scriptEngine.CleanupDiagramAsync(newVI, "HierarchicalLayouter");
				await _scriptEngine.LayoutFrontPanelAsync(newVI);
			}
			catch (Exception ex)
			{
				capturedException = ex;
			}

			// newVI is set once creation and the cast succeed, so a failure in any later step
			// still produces a compiled, opened document.
			if (newVI != null)
			{
				await _scriptEngine.WaitForVIToCompileAsync(newVI);
				// The priority is recorded before the UI hop so the later background continuation
				// resumes at the same priority.
				AsyncTaskPriority priority = ActivityHelpers.CurrentThreadPriority.Priority;
				//Sync-UI
				await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);

				// The cast throws if the bound document is not a VIDocument; a null result skips
				// the editor switch.
				newVIDocument = (VIDocument) docManager.BindDocument(newVIEnvoy);
				if (newVIDocument != null)
				{
					VIHelper.SwitchEditor(docManager, newVIDocument, "Panel");
				}

				//Sync-BKG
				await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, priority);
			}

			// ExceptionDispatchInfo rethrows with the original stack trace instead of one starting
			// here.
			if (capturedException != null) ExceptionDispatchInfo.Capture(capturedException).Throw();
			
			return newVIDocument;
		}

		/// <summary>
		/// Adds the VI file and binds its document on the UI thread within a single transaction,
		/// then returns the file's envoy.
		/// </summary>
		private static async Task<Envoy> CreateVIAsync(IDocumentManager docManager, string viName, Component component)
		{
			AsyncTaskPriority priority = ActivityHelpers.CurrentThreadPriority.Priority;
			//Sync-UI
			await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);

			Envoy viEnvoy;
			using (IActiveTransaction activeTransaction = docManager.ActiveProject.TransactionManager.BeginTransaction("Create New VI"))
			{
				viEnvoy = AddNewFileHelper(component.ComponentDefinition,
					viName,
					VirtualInstrument.ModelDefinitionTypeKeyword);
				docManager.BindDocument(viEnvoy);

				activeTransaction.Commit();
			}
			
			//Sync-BKG
			await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, priority);
			
			return viEnvoy;
		}

		/// <summary>
		/// Looks up the file type registered for the model definition keyword and adds a new file
		/// of that type, named by the suggested name, to the component.
		/// </summary>
		private static Envoy AddNewFileHelper(ComponentDefinition componentDefinition, string suggestedFileName, BindingKeyword modelDefinitionType)
		{
			var fileTypeExtension = componentDefinition
				.Host
				.GetSharedExportedValue<IFileTypeManager>()
				.GetFileTypeAndInfo(modelDefinitionType);
			return componentDefinition.AddNewFile(new QualifiedName(suggestedFileName),
				fileTypeExtension.Metadata,
				fileTypeExtension.Value).Envoy;
		}


		/// <summary>
		/// Gives every terminal a front-panel data item of matching direction and wires the two
		/// together, with one committed transaction per terminal.
		/// </summary>
		internal static async Task CreateControlsAndIndicatorsAsync(IEnumerable<WireableTerminal> wireableTerminals)
		{
			AsyncTaskPriority priority = ActivityHelpers.CurrentThreadPriority.Priority;
			//Sync-UI
			await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);

			foreach (WireableTerminal wireableTerminal in wireableTerminals)
			{
				// The terminal's connected element is preferred as the control factory; the
				// terminal itself is the fallback.
				ICreateControls createControls = wireableTerminal.Connectable as ICreateControls ?? wireableTerminal as ICreateControls;
				// Input terminals get controls; any other direction gets an indicator.
				Directionality targetDirectionality = wireableTerminal.Direction == Direction.Input
					? Directionality.Control : Directionality.Indicator;
				
				MergeScriptBuildResult mergeScriptBuildResult = await wireableTerminal.CreateControlMergeScriptAsync(createControls, targetDirectionality);
				using (IActiveTransaction activeTransaction = wireableTerminal.TransactionManager.BeginTransaction("Create Control"))
				{
					DataAccessor dataAccessor = DataAccessor.CreateFromTerminal(wireableTerminal, wireableTerminal.Direction == Direction.Input, createControls, mergeScriptBuildResult);
					// The data item takes its type from the diagram, and its name from the
					// terminal description, which later steps use to find it.
					dataAccessor.DataItem.AdaptToDiagramType = true;
					dataAccessor.DataItemName = wireableTerminal.Description;
					wireableTerminal.Diagram.WireWithin(wireableTerminal as IWiringStart, dataAccessor.Terminal as IWiringEnd);
					activeTransaction.Commit();
				}
			}
			
			//Sync-BKG
			await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, priority);
		}

		internal static async Task<MethodCall> DropVIAsync(VirtualInstrument sourceVI, VirtualInstrument destVI)
		{
			if (sourceVI == null)
			{
				throw new ArgumentNullException(nameof(sourceVI));
			}
			if (destVI == null)
			{
				throw new ArgumentNullException(nameof(destVI));
			}
			AsyncTaskPriority priority = ActivityHelpers.CurrentThreadPriority.Priority;
			//Sync-UI
			await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);
			// The node is created before the transaction begins and is returned so the caller can
			// read its terminals.
			MocCommonMethodCall newCall = MocCommonMethodCall.Create(ElementCreateInfo.ForNew);
			using (IActiveTransaction activeTransaction = destVI.BlockDiagram.TransactionManager.BeginTransaction("Drop VI", TransactionPurpose.Persistence))
			{
				//Create Callnode to "Call function VIName"
				newCall.Target = sourceVI.Envoy.GetMethodCallTarget().Name;
				destVI.BlockDiagram.AddNode(newCall);
				
				activeTransaction.Commit();
			}
			//Sync-BKG
			await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, priority);
			return newCall;
		}

		/// <summary>
		/// For all controls and indicators created on a VI, connect to the connector pane so the VI is externally accessible.
		/// </summary>
		internal static async Task<bool> ConnectControlsAndIndicatorsToConnectorPaneAsync(VirtualInstrument vi)
		{
			if (vi == null)
			{
				throw new ArgumentNullException(nameof(vi));
			}

			bool success = true;

			//LV: the controls and indicators are grouped by their types instead of sorted by layout position

			uint controlPosition = 0;
			// Positions are counted separately per kind. For example, labels in the order control
			// A, indicator B, control C give A input 0, B output 0 and C input 1.
			uint indicatorPosition = 0;

			// Labels are visited in front-panel child order, which fixes each one's position.
			// Every non-control direction is treated as an indicator.
			foreach (var label in vi.FrontPanel.Children.OfType<LabelModel>())
			{
				if (label.LabelOwner.GetDirection() == Directionality.Control)
				{
					success &= await ConnectToConnectorPaneAsync(vi, label.Text, controlPosition, Direction.Input, ParameterCallUsage.InputControl);
					controlPosition++;
				}
				else
				{
					success &= await ConnectToConnectorPaneAsync(vi, label.Text, indicatorPosition, Direction.Output, ParameterCallUsage.InputControl);
					indicatorPosition++;
				}
			}

			return success;
		}

		/// <summary>
		/// Binds the first data item matching controlName to the connector pane terminal at
		/// terminalPosition on the given side. Returns false and leaves the model untouched if no
		/// data item matches.
		/// </summary>
		internal static async Task<bool> ConnectToConnectorPaneAsync(VirtualInstrument vi, string controlName, uint terminalPosition, Direction direction, ParameterCallUsage usage)
		{
			if (vi == null) throw new ArgumentNullException(nameof(vi));

			AsyncTaskPriority priority = ActivityHelpers.CurrentThreadPriority.Priority;
			//Sync-UI
			await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);

			bool success;
			NationalInstruments.MocCommon.SourceModel.DataItem parameter = vi.MatchingDataItems(controlName).FirstOrDefault();
			if (parameter != null)
			{
				SMPoint terminalHotSpot;

				using (IActiveTransaction activeTransaction = vi.TransactionManager.BeginTransaction("ConnectToConnectorPane"))
				{
					if (direction == Direction.Input)
					{
						int numInputTerminals = 0;
						foreach (var term in vi.ConnectorPane.Terminals)
						{
							numInputTerminals = term.Side == TerminalSide.Left ? numInputTerminals + 1 : numInputTerminals;
						}
						// Left-side terminals are added until the position exists. For example,
						// with 2 left terminals and position 3, the loop adds 2, giving indices 0
						// to 3.
						if (terminalPosition >= numInputTerminals)
						{
							for (int i = 0; i <= terminalPosition - numInputTerminals; i++)
							{
								vi.ConnectorPane.AddTerminal(TerminalSide.Left);
							}
						}

						// The hotspot derived from size and position is used below to pick the
						// target terminal.
						terminalHotSpot = TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.OneLine, terminalPosition);
					}
					else
					{
						//Direction == Direction.OUTPUT
						int numOutputTerminals = 0;
						foreach (var term in vi.ConnectorPane.Terminals)
						{
							numOutputTerminals = term.Side == TerminalSide.Right ? numOutputTerminals + 1 : numOutputTerminals;
						}
						if (terminalPosition >= numOutputTerminals)
						{
							for (int i = 0; i <= terminalPosition - numOutputTerminals; i++)
							{
								vi.ConnectorPane.AddTerminal(TerminalSide.Right);
							}
						}

						// Output hotspots also depend on the pane width, since they lie on the
						// right edge.
						terminalHotSpot = TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.OneLine, vi.ConnectorPane.Width, terminalPosition);
					}

					//LV: find the parameter with same name as the control, if found, mark its old parameter as null
					if (vi.ConnectorPane.Terminals.Where(term => term.Parameter != null).Select(term => term.Parameter.Name).ToList().Contains(controlName))
					{
						// Clears the first terminal already holding a parameter with this name, so
						// the data item is not bound to two terminals.
						vi.ConnectorPane.Terminals.Where(term=>term.Parameter!=null).First(t => t.Parameter.Name == controlName).Parameter = null;
					}

					//Set terminal parameter to the newly created front panel parameter
					ConnectorPaneTerminal terminal = vi.ConnectorPane.Terminals.First(t => t.Hotspot == terminalHotSpot);
					// First, just above, throws if no terminal has the computed hotspot; the
					// transaction is then left without a commit.
					parameter.CallUsage = usage;
					terminal.Parameter = parameter;

					//Make sure the preferreddirection is using correct direction
					parameter.CallDirection = parameter.PreferredDirection;
					// GrowIfNecessary runs after the terminals have been added and assigned.
					vi.ConnectorPane.GrowIfNecessary();
					activeTransaction.Commit();
				}
				
				success = true;
			}
			else
			{
				// No data item matched, so no transaction was opened.
				success = false;
			}
			//Sync-BKG
			await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, priority);
			return success;
		}
		#endregion
	}
}
