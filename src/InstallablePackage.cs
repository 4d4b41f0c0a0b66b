using System;
using System.Collections.Generic;
using System.Linq;

namespace MD11InstallManager
{
    public class InstallablePackage
    {
        public string name;
        public PackageVersion version = new PackageVersion("");
        public string url = "";

        // A package is for every simulator unless the package list names its platforms
        public List<SimulatorDetection.SimulatorType> platforms = Enum.GetValues(typeof(SimulatorDetection.SimulatorType)).Cast<SimulatorDetection.SimulatorType>().ToList();
    }
}
