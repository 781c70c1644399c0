/*
 * Checks that the assembly holding FirmwareConnector carries the latest firmware for both band
 * types and the two DLLs as manifest resources.
 */
using System.Reflection;
using Xunit;

namespace UpUpdater.Tests
{
    public class EmbeddedResourceTests
    {
        // The names that FirmwareConnector and Program.OnResolveAssembly ask for.
        [Fact]
        public void FirmwareAndProgramAssembliesAreEmbedded()
        {
            string[] resources = typeof(FirmwareConnector).Assembly.GetManifestResourceNames();

            // FIRMWARE_RESOURCE_LOCATION is a format pattern filled with the firmware name, while
            // DLL names are appended to DLL_RESOURCE_LOCATION.
            Assert.Contains(string.Format(Constants.FIRMWARE_RESOURCE_LOCATION, "latestArmstrong"), resources);
            Assert.Contains(string.Format(Constants.FIRMWARE_RESOURCE_LOCATION, "latestPottier"), resources);
            Assert.Contains(Constants.DLL_RESOURCE_LOCATION + "UpUpdaterControls.dll", resources);
            Assert.Contains(Constants.DLL_RESOURCE_LOCATION + "MXDFUManagerWrapper.dll", resources);
        }
    }
}
