using System.Collections.Generic;

namespace NGSolutionGlobals
{
    /// <summary>
    /// What a check found; CurrentType tells which kind of package is downloading or installing.
    /// </summary>
    public class WebUpdates
    {
        public List<UpdatePackage> ApplicationUpdates = new List<UpdatePackage>();
        public List<ScannerPlugInVersion> PluginUpdates = new List<ScannerPlugInVersion>();
        public List<ScannerPlugInVersion> NewPlugins = new List<ScannerPlugInVersion>();
        public GlobalEnumerations.WebUpdateFileTypes CurrentType;
    }
}
