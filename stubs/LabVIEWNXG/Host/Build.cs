// Stand-in for LabVIEW NXG (not the real product): the component build monitor, the application feature set, and the TestStand and Vision COM plug-in exports.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Core;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.Compiler
{
    public enum BuildStatus
    {
        None,
        Success,
        UpToDate,
        Error
    }

    public class MessageText
    {
        internal MessageText(string formattedText)
        {
            FormattedText = formattedText;
        }

        public string FormattedText { get; }

        public override string ToString() => FormattedText;
    }

    public class BuildMessage
    {
        internal BuildMessage(string text, QualifiedName sourceFileName)
        {
            Message = new MessageText(text);
            SourceFileName = sourceFileName;
        }

        public MessageText Message { get; }

        public QualifiedName SourceFileName { get; }
    }

    public class BuildCompletedEventArgs : EventArgs
    {
        internal BuildCompletedEventArgs(BuildStatus status, IEnumerable<BuildMessage> messages)
        {
            Status = status;
            Messages = messages.ToList();
        }

        public BuildStatus Status { get; }

        public IEnumerable<BuildMessage> Messages { get; }
    }

    // Builds a component's configuration at once: its top-level output file lists what it holds and a digest of the
    // sources; an unchanged digest means up to date; broken VIs (or an unwritable output) make an error.
    public class BuildMonitor
    {
        private readonly Envoy _componentEnvoy;

        private BuildMonitor(Envoy componentEnvoy)
        {
            _componentEnvoy = componentEnvoy;
        }

        public event EventHandler<BuildCompletedEventArgs> BuildCompleted;

        public static BuildMonitor CreateBuildMonitor(Envoy componentEnvoy) => new BuildMonitor(componentEnvoy);

        public void StartBuild()
        {
            var messages = new List<BuildMessage>();
            var status = Build(messages);
            // The build runs and BuildCompleted is raised synchronously on the calling thread
            // before StartBuild returns, so a handler attached afterwards misses it. LabVIEW NXG's
            // build monitor instead reports completion after the build has run in the background.
            BuildCompleted?.Invoke(this, new BuildCompletedEventArgs(status, messages));
        }

        private BuildStatus Build(List<BuildMessage> messages)
        {
            var component = (ComponentDefinition)_componentEnvoy.ReferenceDefinition;
            var configuration = _componentEnvoy.BuildConfiguration ?? _componentEnvoy.GetOwningComponentConfigurationReference()?.Configuration;
            var componentName = _componentEnvoy.MakeAbsoluteQualifiedName();
            if (configuration == null || !(configuration.ComponentSubtype is IBuildableComponentSubtype buildable))
            {
                messages.Add(new BuildMessage($"The configuration {configuration?.Name} of {componentName.Last} has nothing to build ({configuration?.ComponentSubtype.XmlName}).", componentName));
                return BuildStatus.Error;
            }
            var outputPath = Path.Combine(configuration.GetOutputDirectory(), component.BaseName + buildable.OutputExtension);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            var files = component.GetDescendantSourceFileEnvoys().ToList();
            foreach (var file in files.Where(f => f.GetFilePath().EndsWith(".gvi", StringComparison.OrdinalIgnoreCase)))
            {
                List<string> errors;
                try
                {
                    errors = ((VirtualInstrument)file.ReferenceDefinition).GetErrors().ToList();
                }
                catch (Exception ex)
                {
                    errors = new List<string> { ex.Message };
                }
                if (errors.Count > 0)
                {
                    messages.Add(new BuildMessage(string.Join(" ", errors), file.MakeAbsoluteQualifiedName()));
                }
            }
            if (messages.Count > 0)
            {
                return BuildStatus.Error;
            }

            var digest = new StringBuilder(configuration.Name + "|" + configuration.ComponentSubtype.XmlName + "|");
            foreach (var path in new[] { component.StoragePath }.Concat(files.Select(f => f.GetFilePath())))
            {
                digest.Append(File.Exists(path) ? File.ReadAllText(path) : "(missing)").Append('|');
            }
            var content = new StringBuilder()
                .AppendLine($"{configuration.ComponentSubtype.XmlName} {component.BaseName} (configuration {configuration.Name})")
                .AppendLine("Digest: " + string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(digest.ToString())).Select(b => b.ToString("x2"))));
            foreach (var file in files)
            {
                content.AppendLine("File: " + file.MakeAbsoluteQualifiedName().RemoveIdentifiers(0, 2).ToUserVisibleString());
            }
            if (File.Exists(outputPath) && File.ReadAllText(outputPath) == content.ToString())
            {
                return BuildStatus.UpToDate;
            }
            try
            {
                File.WriteAllText(outputPath, content.ToString());
                return BuildStatus.Success;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                messages.Add(new BuildMessage(ex.Message, componentName));
                return BuildStatus.Error;
            }
        }
    }

    public interface IApplicationFeatureSet
    {
        Version ApplicationVersion { get; }
    }

    [Export(typeof(IApplicationFeatureSet))]
    public class ApplicationFeatureSet : IApplicationFeatureSet
    {
        /// <summary>
        /// This gives the version of the assembly that holds this stub. LabVIEW NXG reports its own
        /// application version here.
        /// </summary>
        public Version ApplicationVersion => typeof(ApplicationFeatureSet).Assembly.GetName().Version;
    }
}

namespace NationalInstruments.TestStandCOMPlugin.Interfaces
{
    public interface ITestStandNXGUtilities
    {
    }

    [Export(typeof(ITestStandNXGUtilities))]
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class TestStandNXGUtilities : ITestStandNXGUtilities
    {
        public override string ToString() => "TestStand NXG utilities (LabVIEW NXG stand-in)";
    }
}

namespace NationalInstruments.VisionCOMPlugin.Interfaces
{
    public interface IVisionNXGUtilities
    {
    }

    [Export(typeof(IVisionNXGUtilities))]
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class VisionNXGUtilities : IVisionNXGUtilities
    {
        public override string ToString() => "Vision NXG utilities (LabVIEW NXG stand-in)";
    }
}
