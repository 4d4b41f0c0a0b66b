/*
 * Pairs a simulator platform, Unknown by default, with an install path and a list of packages that
 * starts empty.
 */
using System.Collections.Generic;

namespace MD11InstallManager
{
    public class Installation
    {
        public SimulatorDetection.SimulatorType platform = SimulatorDetection.SimulatorType.Unknown;
        public string installPath;
        public List<InstallablePackage> packages = new List<InstallablePackage>();
    }
}
