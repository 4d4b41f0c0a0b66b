/*
 * Tests PopulateSimList through overridePaths, with a fresh temporary folder for each test. xUnit
 * creates a new instance for every test and disposes it afterwards. Because overridePaths is
 * static and shared, both the constructor and Dispose clear it, so the overrides of one test
 * cannot leak into another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MD11InstallManager.Tests
{
    public class SimulatorDetectionTests : IDisposable
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), "MD11Tests." + Guid.NewGuid().ToString("N"));

        public SimulatorDetectionTests()
        {
            Directory.CreateDirectory(directory);
            SimulatorDetection.overridePaths.Clear();
        }

        public void Dispose()
        {
            SimulatorDetection.overridePaths.Clear();
            Directory.Delete(directory, true);
        }

        [Fact]
        public void ListsAskedForSimulatorsAtTheirOverrideDirectories()
        {
            SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.MSFS, directory);
            SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.P3Dv4, directory);
            SimulatorDetection.overridePaths.Add(SimulatorDetection.SimulatorType.P3Dv5, Path.Combine(directory, "missing"));

            // As the window asks: P3Dv4 to v6 and MSFS, but here P3Dv4 is not asked for
            List<SimulatorDetection.Simulator> simulators = SimulatorDetection.PopulateSimList(false, false, false, false, false, false, true, true, true);

            // One result is expected: P3Dv4 has a valid override but was not asked for, and
            // P3Dv5's override folder does not exist.
            SimulatorDetection.Simulator msfs = Assert.Single(simulators);
            Assert.Equal(SimulatorDetection.SimulatorType.MSFS, msfs.Type);
            Assert.Equal(directory, msfs.Directory);
        }
    }
}
