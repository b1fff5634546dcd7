// Stand-in for the Windows Installer session API that msiexec hands to each custom action (the
// real assembly only forwards to msi.dll, which these machines lack). It keeps the properties and
// feature requests in memory and, like the installer's log, writes to standard output each message,
// each property an action sets and each feature state it requests.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult { Success, UserExit, Failure }

    // The installer's own numbers; a feature nobody has requested holds neither.
    public enum InstallState { Absent = 2, Local = 3 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute { }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Session()
        {
            Features = new FeatureInfoCollection();
        }

        public FeatureInfoCollection Features { get; }

        // A property that was never set reads as "", as in the installer.
        public string this[string property]
        {
            get { string value; return properties.TryGetValue(property, out value) && value != null ? value : ""; }
            set { properties[property] = value; Log("Property(S): " + property + " = " + value); }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    public class FeatureInfoCollection
    {
        private readonly Dictionary<string, FeatureInfo> features = new Dictionary<string, FeatureInfo>();

        public FeatureInfo this[string feature]
        {
            get
            {
                FeatureInfo info;
                if (!features.TryGetValue(feature, out info)) features[feature] = info = new FeatureInfo(feature);
                return info;
            }
        }
    }

    public class FeatureInfo
    {
        private readonly string name;
        private InstallState requestState;

        internal FeatureInfo(string name)
        {
            this.name = name;
        }

        public InstallState RequestState
        {
            get { return requestState; }
            set { requestState = value; Console.WriteLine("Feature: " + name + "; Request: " + value); }
        }
    }
}
