/*
 * Exposes one project envoy to COM clients as an ILVNXGProjectItem. Target, path, name and type
 * reads happen under the envoy's model read lock. Names come from the envoy's absolute qualified
 * name. The VI and component accessors pass the target name and that qualified name to a fresh VI
 * or Component object, which they open on each call.
 */
using System;
using System.Runtime.InteropServices;

using NationalInstruments.Composition;
using NationalInstruments.Core;

using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.Shell;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal sealed class ProjectItem : Disposable, ILVNXGProjectItem
    {   
        internal const string InterfaceId = "85593D9A-0CAA-4CA6-BCB4-66F8A922110C";
        private NationalInstruments.SourceModel.Envoys.Project _project;
        private readonly NationalInstruments.SourceModel.Envoys.Envoy _envoy;
        internal const string LVNXGDocumentTypeInterfaceId = "4461C204-A779-417C-96DD-DB502A077EE3";
        private ICompositionHost Host { get; }
        private IDocumentManager DocumentManager { get; }

        public string TargetName
        {
            get
            {
                // The read lock covers only the target lookup; the rename check below runs on the
                // copied string after the lock is released.
                string name;
                using (_envoy.AcquireModelReadLock())
                {
                    name = _envoy.Target.GetFullScopeDisplayName().TrimInteractive();
                }
                // The default target is shown under its user-visible name.
                if (name.ToLower().Equals("devsystem"))
                {
                    // ToLower makes the match case-insensitive, so "DevSystem" and "DEVSYSTEM"
                    // both become "This Computer"; any other target is returned trimmed as is.
                    name= "This Computer";
                }
                return name;
            }
        }

        /// <summary>
        /// Host and document manager are kept only to hand on to VI and Component objects; the
        /// envoy must be non-null, since every property dereferences it.
        /// </summary>
        internal ProjectItem(ICompositionHost host, IDocumentManager docManger, NationalInstruments.SourceModel.Envoys.Project project, NationalInstruments.SourceModel.Envoys.Envoy envoy)
        {
            Host = host;
            DocumentManager = docManger;
            _project = project;
            _envoy = envoy;
        }

        public LVNXGDocumentType Type
        {
            get
            {
                using (_envoy.AcquireModelReadLock())
                {
                    string path = _envoy.GetReferencedFileService().StoragePath;
                    // Classifies by case-insensitive suffix of the storage path, with no dot in
                    // the test, so "Main.gvi" or "MAIN.GVI" gives VI, "Pump.gcomp" gives
                    // Component, and "notes.txt" gives Unknown.
                    if (path.EndsWith("gvi", StringComparison.OrdinalIgnoreCase))
                    {
                        return LVNXGDocumentType.VI;
                    }
                    else if (path.EndsWith("gcomp", StringComparison.OrdinalIgnoreCase))
                    {
                        return LVNXGDocumentType.Component;
                    }
                    else if(path.EndsWith("gtype", StringComparison.OrdinalIgnoreCase))
                    {
                        return LVNXGDocumentType.GType;
                    }
                    else
                    {
                        return LVNXGDocumentType.Unknown;
                    }
                }
            }

        }

        public string DisplayName
        {
            get
            {
                using (_envoy.AcquireModelReadLock())
                {
                    QualifiedName _qName = _envoy.MakeAbsoluteQualifiedName();
                    // the name is in the format of "Targets.Namescope_1.Namescope_1_Context.Namescope_Member".
                    // Want to get rid of tartget name and namescope, what are left is qualified name of member.   
                    _qName = _qName.RemoveIdentifiers(0, 3);
                    return _qName.ToUserVisibleString();
                }
            }
        }

        public string Path
        {
            get
            {
                using (_envoy.AcquireModelReadLock())
                {
                    return _envoy.GetReferencedFileService().StoragePath;
                }
            }
        }

        public string URL
        {
            get
            {
                using (_envoy.AcquireModelReadLock())
                {
                    // Produces exactly the same string as DisplayName, by the same removal of the
                    // first three identifiers.
                    QualifiedName _qName = _envoy.MakeAbsoluteQualifiedName();
                    // the name is in the format of "Targets.Namescope_1.Namescope_1_Context.Namescope_Member"
                    // Want to get rid of tartget name and namescope, what are left is qualified name of member. 
                    _qName = _qName.RemoveIdentifiers(0, 3);
                    return _qName.ToUserVisibleString();
                }
            }
        }

        public string ComponentName
        {
            // Returns the name of the envoy's manager, not of the envoy itself.
            get { return _envoy.EnvoyManager.Name.ToUserVisibleString(); }
        }

        public string URLAbsQualifiedName
        {
            get
            {
                // Unlike DisplayName and URL, keeps the full absolute qualified name, target and
                // namescope identifiers included.
                return _envoy.MakeAbsoluteQualifiedName().ToUserVisibleString();
            }
        }

        public string Description
        {
            get
            {
                // The flag carries the file-type check out of the locked block, so the VI is
                // created and opened only after the read lock is released; non-VI items return an
                // empty string without opening anything.
                bool setDescription=false;
                using (_envoy.AcquireModelReadLock())
                {
                    string path = _envoy.GetReferencedFileService().StoragePath;
                    if (path.EndsWith("gvi", StringComparison.OrdinalIgnoreCase))
                    {
                        setDescription = true;
                    }
                }
                if (!setDescription)
                {
                    return string.Empty;
                }
                else
                {
                    VI vi = new VI(Host, DocumentManager, TargetName, _envoy.MakeAbsoluteQualifiedName().ToUserVisibleString());
                    vi.OpenVI();
                    return vi.Description;
                }
            }
        }

        public ILVNXGVI GetVI()
        {
            // Each call builds and opens a new VI, so repeated calls do not share one instance.
            VI vi = new VI(Host, DocumentManager, TargetName, _envoy.MakeAbsoluteQualifiedName().ToUserVisibleString());
            vi.OpenVI();
            return vi;
        }
        public bool GetState(string error)
        {
            // Throws for every input; the error argument is never read.
            throw new NotSupportedException();
        }
        public ILVNXGComponent GetComponent()
        {
            // Opens a component the same way GetVI opens a VI; the item's Type is not checked
            // first.
            Component component = new Component(Host, DocumentManager, TargetName, _envoy.MakeAbsoluteQualifiedName().ToUserVisibleString());
            component.OpenComponent();
            return component;
        }

    }
}
