/*
 * Wraps one component definition of the active project for COM clients. It is built from a
 * qualified name or a file path plus a target name, and OpenComponent must run before anything
 * else because it loads the ComponentDefinition that every other member reads. The build methods
 * block on async helpers. Each helper records the current thread priority, hops to the UI thread
 * to touch the project model, and returns to a background thread at that same priority. Building
 * runs through a BuildMonitor and waits on a progress token, then checks the output files and
 * works out the runtime package dependencies. The configuration methods read or change the
 * definition's configurations by position or by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    internal sealed class Component : Disposable, ILVNXGComponent
    {
        internal const string InterfaceId = "656A6556-4376-49E7-9F5F-139C74B30EF2";
        internal const string BuildOutputTypeInterfaceId = "043EED24-AE77-45FD-914D-826F809C5436";
        /// <summary>
        /// Stays null until OpenComponentAsync assigns it, so the build and configuration members
        /// fail with NullReferenceException if OpenComponent has not run.
        /// </summary>
        internal ComponentDefinition ComponentDefinition;
        private ICompositionHost Host { get; }
        private IDocumentManager DocumentManager { get; }
        /// <summary>
        /// Normalised by the constructor, so any casing of "this computer" becomes "DevSystem".
        /// MatchTargetScopeServiceName compares scope names against this value, and
        /// GetDesktopTargetEnvoy uses it to pick the host kind.
        /// </summary>
        private string TargetName { get; }

        public string Name { get; }

        /// <summary>
        /// Falls back to an empty string when the definition has no root namespace.
        /// </summary>
        public string DefaultNamespace => ComponentDefinition.RootNamespace?.ToString() ?? string.Empty;

        /// <summary>
        /// The constructor sets this only in path mode, and OpenComponentAsync then overwrites it
        /// with the definition's storage path, so after opening it holds a path in both modes.
        /// </summary>
        public string Path { get; private set; }

        public string DefaultConfigurationName
        {
            get { return ComponentDefinition.DefaultConfigurationName; }
        }

        /// <summary>
        /// A "::" anywhere in nameOrPath selects name mode, where "Lib::Comp.gcomp" becomes Name
        /// and Path stays null. Otherwise the text is a path, and "dir/Comp.gcomp" sets Path with
        /// Name "Comp.gcomp". A null targetName makes the ToLower call throw.
        /// </summary>
        internal Component(ICompositionHost host,IDocumentManager docManger, string targetName, string nameOrPath)
        {
            Host = host;
            DocumentManager = docManger;
            if (string.IsNullOrEmpty(nameOrPath)) throw new ArgumentException("Open Component: VI name or path is empty.");
            if (nameOrPath.Contains("::"))
            {
                //Is VI reference name
                Name = nameOrPath;
            }
            else
            {
                //Is VI path
                Path = nameOrPath;
                Name = System.IO.Path.GetFileName(Path);
            }
            TargetName = targetName;
            if (TargetName.ToLower().Equals("this computer"))
            {
                TargetName = "DevSystem";
            }
        }

        /// <summary>
        /// Blocks on the async work, so failures arrive wrapped in an AggregateException, which is
        /// written to the console and rethrown unchanged.
        /// </summary>
        internal void OpenComponent()
        {
            try
            {
                _ = OpenComponentAsync().Result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        private async Task<bool> OpenComponentAsync()
        {
            // The priority is captured before the UI hop so that ContinueOnBackground can resume
            // at the caller's priority afterwards.
            var priority = ActivityHelpers.CurrentThreadPriority.Priority;
            await Host.ContinueOnUI();
            try
            {
                // Looks only at the active project's direct child scopes and takes the first whose
                // qualified name equals TargetName.
                var targetScope = (ITargetScopeService)DocumentManager.ActiveProject.ChildScopes.FirstOrDefault(this.MatchTargetScopeServiceName);
                if (targetScope == null) throw new NullReferenceException(string.Format("Unable to obtain TargetScope for Component under target - {0}", TargetName));
                var defaultBuildSpec = targetScope.GetDefaultBuildSpecEnvoy();
                // Searches the default build spec's envoys with MatchComponentDefinitionEnvoy,
                // which compares by file path or by qualified name depending on how the instance
                // was constructed.
                Envoy componentEnvoy = defaultBuildSpec.Envoys.FirstOrDefault(this.MatchComponentDefinitionEnvoy);
                if (componentEnvoy == null) throw new NullReferenceException(string.Format("Unable to obtain Component - {0} under target - {1}", Name, TargetName));
                var lsf = await componentEnvoy.LoadAsync();
                if (lsf == null) throw new ArgumentNullException(nameof(lsf));

                ComponentDefinition = (ComponentDefinition)componentEnvoy.ReferenceDefinition;
                // Returns to the background thread before the null check, and the storage path is
                // then read under the model read lock.
                await Host.ContinueOnBackground(priority);
                if (ComponentDefinition != null)
                {
                    using (ComponentDefinition.AcquireModelReadLock())
                    {
                        Path = ComponentDefinition.EnvoyManager.StoragePath;
                    }
                }
                else
                {
                    throw new NullReferenceException("Invalid Component Reference");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// The build runs first, then the package dependencies are calculated whether or not the
        /// build succeeded. An AggregateException from either .Result becomes an
        /// InvalidOperationException whose message holds this method's name ("Build") and the
        /// innermost message, while Source keeps the full exception text.
        /// </summary>
        public bool Build(string configurationName, out string buildLog, out string[] runtimeDependentPackageNames, out string[] runtimeDependentPackageVersions)
        {
            try
            {
                var buildResult = BuildConfigurationAsync(configurationName).Result;
                buildLog = buildResult.Item2.ToString();
                var packageDependencies = GetPackageDependencies().Result;
                runtimeDependentPackageNames = packageDependencies.Item1;
                runtimeDependentPackageVersions = packageDependencies.Item2;
                return buildResult.Item1;
            }
            catch (AggregateException ag)
            {
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ag.GetBaseException().Message)) { Source = ag.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Picks the first descendant target scope whose envoy has the "NativeTarget" keyword and a
        /// keyword whose local name contains the HostTargetKind name. Failing that, it accepts the
        /// DevSystemKind name when TargetName is "DevSystem" and the DesktopHostKind name
        /// otherwise. If no scope matches, reading .Envoy on the null result throws
        /// NullReferenceException.
        /// </summary>
        private Envoy GetDesktopTargetEnvoy()
        {
            var deskTop = DocumentManager.ActiveProject.GetDescendantTargetScopes().FirstOrDefault(t => t.Envoy.BindingKeywords.Contains((BindingKeyword)"NativeTarget") && (t.Envoy.BindingKeywords.Any(bk => bk.LocalName.Contains(HostTargetKind.Name.LocalName))
                                                     || (TargetName == "DevSystem"
                                                         ? t.Envoy.BindingKeywords.Any(bk => bk.LocalName.Contains(DevSystemKind.Name.LocalName))
                                                         : t.Envoy.BindingKeywords.Any(bk => bk.LocalName.Contains(DesktopHostKind.Name.LocalName)))))
                                                     .Envoy;
            return deskTop;
        }

        /// <summary>
        /// Same flow as Build, but uses the definition's default configuration name, with the same
        /// exception wrapping.
        /// </summary>
        public bool BuildDefaultConfiguration(out string buildLog, out string[] runtimeDependentPackageNames, out string[] runtimeDependentPackageVersions)
        {
            try
            {
                var buildResult = BuildConfigurationAsync(ComponentDefinition.DefaultConfiguration.Name).Result;
                buildLog = buildResult.Item2.ToString();
                var packageDependencies = GetPackageDependencies().Result;
                runtimeDependentPackageNames = packageDependencies.Item1;
                runtimeDependentPackageVersions = packageDependencies.Item2;
                return buildResult.Item1;
            }
            catch (AggregateException ag)
            {
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", System.Reflection.MethodInfo.GetCurrentMethod().Name, ag.GetBaseException().Message)) { Source = ag.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Must run on the UI thread because the calculation reads the model. Both arrays are sized
        /// from the dependency count and filled in one pass, so names[i] and versions[i] describe
        /// the same package.
        /// </summary>
        private async Task<Tuple<string[], string[]>> GetPackageDependencies()
        {
            var priority = ActivityHelpers.CurrentThreadPriority.Priority;
            await Host.ContinueOnUI();
            var packageDependencies = await
                ComponentPackageDependencyCalculator.CalculateRuntimeDependenciesOfComponentAsync(ComponentDefinition.ReferencingEnvoy);
            var packageNames = new string[packageDependencies.Dependencies.Count()];
            var versions = new string[packageDependencies.Dependencies.Count()];
            var index = 0;
            foreach (var homePackage in packageDependencies.Dependencies)
            {
                packageNames[index] = homePackage.PackageName;
                versions[index] = homePackage.DisplayVersion;
                index++;
            }
            await Host.ContinueOnBackground(priority);
            return new Tuple<string[], string[]>(packageNames, versions);
        }

        /// <summary>
        /// Does model reads on the UI thread, moves to the background, starts the build, and waits
        /// until the BuildCompleted handler marks the progress token finished. It then checks the
        /// output directory and file and returns the success flag with the log.
        /// </summary>
        private async Task<Tuple<bool, StringBuilder>> BuildConfigurationAsync(string configurationName)
        {
            var priority = ActivityHelpers.CurrentThreadPriority.Priority;
            await Host.ContinueOnUI();
            var desktopTargetEnvoy = GetDesktopTargetEnvoy();
            var gllBuildDistribution = ComponentDefinition.Host.GetSharedExportedValue<GLibraryComponentSubtype>();
            if (gllBuildDistribution == null) throw new ArgumentNullException(nameof(gllBuildDistribution));

            // First throws InvalidOperationException when no configuration has exactly this name,
            // and the match is case-sensitive.
            var configuration = ComponentDefinition.Configurations.First(configuration => configuration.Name == configurationName);
            ComponentConfigurationReference configurationReference;
            using (ComponentDefinition.AcquireModelReadLock())
            {
                // Among the configuration's references, picks the one whose owning true target
                // scope is the desktop target's scope service, which is the target the build runs
                // for.
                configurationReference = configuration.GetAllComponentConfigurationReferences()
                    .First(configurationReference => configurationReference.GetOwningTrueTargetScope() == desktopTargetEnvoy.GetTargetScopeService());
            }

            var outputPath = ComponentDefinition.Host.GetSharedExportedValue<GLibraryComponentSubtype>().GetOutputTopLevelFilePath(configuration);
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));
            var outputDirectory = configuration.GetOutputDirectory();

            // Everything after this point, including the wait on the progress token, happens off
            // the UI thread.
            await Host.ContinueOnBackground(priority);

            var monitor = BuildMonitor.CreateBuildMonitor(configurationReference.ComponentEnvoy);

            var localProgressToken = new ProgressToken();
            var bldStatus = default(BuildStatus);
            // A one-element array, so the BuildCompleted lambda appends to element 0 while later
            // checks can replace that element with a fresh message.
            var buildLog = new[] { new StringBuilder() };

            // Records the status and writes log text only for UpToDate and Error, so a plain
            // Success leaves the log empty. Finishing the token releases the await further down.
            monitor.BuildCompleted += (sender, args) =>
            {
                bldStatus = args.Status;
                switch (args.Status)
                {
                    case BuildStatus.UpToDate:
                        {
                            buildLog[0].AppendLine("GLL Build upto date.");
                            break;
                        }
                    case BuildStatus.Error:
                        {
                            buildLog[0].AppendLine("Error: ");
                            foreach (var buildMsg in args.Messages)
                            {
                                buildLog[0].AppendLine(string.Format("{0} Source: {1}", buildMsg.Message.FormattedText, buildMsg.SourceFileName.RemoveIdentifiers(0, 3)));
                            }
                            break;
                        }
                }
                localProgressToken.MarkFinished();
            };

            // The definition stays locked for scripting from just before the build starts until
            // the completion handler has run.
            ComponentDefinition.LockForScripting();
            monitor.StartBuild();

            await localProgressToken;
            ComponentDefinition.UnlockForScripting();

            // A missing output directory replaces the whole log with a generic failure message,
            // but the returned flag still follows bldStatus.
            if (!Directory.Exists(outputDirectory))
            {
                buildLog[0] =
                    new StringBuilder(
                        "The component failed to build.  Make sure the output path is not write protected, isn't being used by a different process, and that associated drive is not out of disk space.");
            }

            // After a successful or up-to-date build, a missing or read-only output file throws
            // UnauthorizedAccessException. Callers blocking on .Result see it wrapped and turn it
            // into an InvalidOperationException.
            if (bldStatus == BuildStatus.Success ||
                bldStatus == BuildStatus.UpToDate)
            {
                if ((File.Exists(outputPath) && File.GetAttributes(outputPath).HasFlag(FileAttributes.ReadOnly)) || !File.Exists(outputPath))
                {
                    buildLog[0] =
                        new StringBuilder(
                            "The component failed to build because the output path couldn't be written to. Make sure the output path is not write protected, isn't being used by a different process, and that associated drive is not out of disk space.");
                    throw new UnauthorizedAccessException(buildLog[0].ToString());
                }
            }

            // True only for Success or UpToDate; every other status, including the initial
            // default, yields false.
            return new Tuple<bool, StringBuilder>(bldStatus == BuildStatus.Success ||
               bldStatus == BuildStatus.UpToDate, buildLog[0]);
        }

        /// <summary>
        /// Changes the build output type of the configuration at position index, which must be in
        /// the range 0 to count-1. Configurations of any other subtype map to Unknown, so asking
        /// for Executable always installs a new ApplicationComponentSubtype. Asking for Unknown
        /// does nothing when the current type is already Unknown and throws otherwise.
        /// </summary>
        public void SetDistrubutionType(int index, LVNXGBuildOutputType distributionType)
        {
            try
            {
                var configCount = ComponentDefinition.Configurations.Count();
                if (index < 0 || index >= configCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), $"Invalid Index value - {index}");
                }

                // The indexed Where yields exactly one configuration, the one at position index,
                // in enumeration order.
                foreach (var configuration in ComponentDefinition.Configurations.Where((configuration, i) => i == index))
                {
                    // Only the "G Library" and "Source" XML names are recognised, and every other
                    // subtype reads as Unknown.
                    var currentBuildOutput = configuration.ComponentSubtype.XmlName switch
                    {
                        "G Library" => LVNXGBuildOutputType.GLibrary,
                        "Source" => LVNXGBuildOutputType.Source,
                        _ => LVNXGBuildOutputType.Unknown
                    };
                    if (currentBuildOutput != distributionType)
                    {
                        switch (distributionType)
                        {
                            case LVNXGBuildOutputType.Executable:
                                configuration.SetComponentSubtype(new ApplicationComponentSubtype());
                                break;
                            case LVNXGBuildOutputType.GLibrary:
                                configuration.SetComponentSubtype(new GLibraryComponentSubtype());
                                break;
                            case LVNXGBuildOutputType.Source:
                                configuration.SetComponentSubtype(new SourceLibraryComponentSubtype());
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(distributionType),
                                    $"Distrubution Type not support - {distributionType}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }
        /// <summary>
        /// Obtain build output information for all configuration of given Component.
        /// </summary>
        /// <param name="names">Configuration Names</param>
        /// <param name="buildOutputs">Configuration Build Output Types</param>
        /// <param name="outputPaths">build directory path</param>
        /// <param name="gllPaths">build output gll file path</param>
        public void GetBuildConfigurations(out string[] names, out LVNXGBuildOutputType[] buildOutputs, out string[] outputPaths, out string[] gllPaths)
        {
            // Each array is sized from the configuration count and filled in enumeration order, so
            // entry i of every array describes the same configuration.
            try
            {
                var count = ComponentDefinition.Configurations.Count();
                names = new string[count];
                outputPaths = new string[count];
                gllPaths = new string[count];
                buildOutputs = new LVNXGBuildOutputType[count];
                var i = 0;
                foreach (var configuration in ComponentDefinition.Configurations)
                {
                    names[i] = configuration.Name;
                    switch (configuration.ComponentSubtype.XmlName)
                    {
                        case "G Library":
                            buildOutputs[i] = LVNXGBuildOutputType.GLibrary;
                            break;
                        case "Source":
                            buildOutputs[i] = LVNXGBuildOutputType.Source;
                            break;
                        default:
                            buildOutputs[i] = LVNXGBuildOutputType.Unknown;
                            break;
                    }

                    // Blocks once per configuration. Element 0 is the output directory and element
                    // 1 the top-level output file, and both stay null when the subtype is not
                    // buildable.
                    var paths = ObtainOutputDirectory(configuration.Name).Result;
                    outputPaths[i] = paths[0];
                    gllPaths[i] = paths[1];
                    i++;
                }
            }
            catch (AggregateException ag)
            {
                // Unlike the build methods, the message carries only the innermost exception's
                // message, with no method name.
                throw new InvalidOperationException(string.Format("{0}", ag.GetBaseException().Message)) { Source = ag.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Saves the active configuration of the reference that owns the component envoy, then
        /// makes each configuration active in turn. On every pass it reads the named
        /// configuration's paths, so the values returned are those read while the last
        /// configuration was active. The saved configuration is restored afterwards.
        /// </summary>
        private async Task<string[]> ObtainOutputDirectory(string configName)
        {
            var paths = new string[2];
            try
            {
                var priority = ActivityHelpers.CurrentThreadPriority.Priority;
                await Host.ContinueOnUI();
                var currentConfiguration = ComponentDefinition.Configurations.First(configuration => configuration.Name == configName);
                var configurationReference = ComponentDefinition.ReferencingEnvoy.GetOwningComponentConfigurationReference();
                var activeConfiguration = configurationReference.Configuration;
                foreach (var configuration in ComponentDefinition.Configurations)
                {
                    configurationReference.Configuration = configuration;
                    // Only buildable subtypes get paths; otherwise both array elements keep their
                    // null defaults.
                    if (currentConfiguration.ComponentSubtype is IBuildableComponentSubtype)
                    {
                        paths[0] = currentConfiguration.GetOutputDirectory();
                        paths[1] = ComponentDefinition.Host.GetSharedExportedValue<GLibraryComponentSubtype>().GetOutputTopLevelFilePath(currentConfiguration);
                    }
                }
                configurationReference.Configuration = activeConfiguration;

                await Host.ContinueOnBackground(priority);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return paths;
        }

        private bool MatchTargetScopeServiceName(IQualifiedScope scope)
        {
            // Equality of qualified names, with the whole TargetName used as a single name.
            return scope.Name == new QualifiedName(TargetName);
        }

        private bool MatchComponentDefinitionEnvoy(Envoy e)
        {
            // In path mode both paths are expanded with GetFullPath and compared
            // case-insensitively, so a relative path and an absolute path to the same file match.
            if (!Name.Contains("::"))
            {
                return string.Equals(System.IO.Path.GetFullPath(e.GetFilePath()), System.IO.Path.GetFullPath(Path), StringComparison.OrdinalIgnoreCase);
            }
            // In name mode "A::B::C.gcomp" splits into "A", "B" and "C.gcomp", which must equal
            // the envoy's absolute qualified name.
            return e.MakeAbsoluteQualifiedName().Equals(new QualifiedName(Name.Split(new string[] { "::" }, StringSplitOptions.None)));
        }
    }
}
