// Stand-in for LabVIEW NXG (not the real product): the G scripting engine's layout and compile steps; each step saves the scripted VI.
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.GTemplateScripting
{
    public interface IMocScriptor { }

    [Export(typeof(IMocScriptor))]
    public class MocScriptor : IMocScriptor
    {
        public Task PlaceUnplacedFrontPanelControlsAsync(VirtualInstrument vi)
        {
            vi.LayoutFrontPanel(false);
            vi.Save();
            return Task.CompletedTask;
        }

        public Task LayoutFrontPanelAsync(VirtualInstrument vi)
        {
            vi.LayoutFrontPanel(true);
            vi.Save();
            return Task.CompletedTask;
        }

        // The stand-in diagram has no places to tidy: its nodes are a call list and its wires names.
        public Task CleanupDiagramAsync(VirtualInstrument vi, string layouterName)
        {
            vi.Save();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only saves here; the NXG scriptor waits for the compile.
        /// </summary>
        public Task WaitForVIToCompileAsync(VirtualInstrument vi)
        {
            vi.Save();
            return Task.CompletedTask;
        }
    }
}
