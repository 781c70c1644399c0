/*
 * Drives FirmwareConnector against a temporary band file whose lines are the attached bands,
 * rewriting it between steps. Each test gets a fresh file and connector: the constructor points
 * MXDFU_BANDS at the file before any call, and Dispose deletes it.
 */
using System;
using System.IO;
using Xunit;

namespace UpUpdater.Tests
{
    // One class, because the one environment variable MXDFU_BANDS names the band file.
    public class FirmwareConnectorTests : IDisposable
    {
        private readonly string bandFile = Path.GetTempFileName();
        private readonly FirmwareConnector connector = new FirmwareConnector();

        public FirmwareConnectorTests()
        {
            // The device library reads this variable on every scan and poll, so each rewrite of
            // the file is seen at once.
            Environment.SetEnvironmentVariable("MXDFU_BANDS", bandFile);
        }

        public void Dispose()
        {
            File.Delete(bandFile);
        }

        private void Attach(params string[] bands)
        {
            File.WriteAllLines(bandFile, bands);
        }

        [Fact]
        public void WaitForUpConnectionFindsOneBandAndTellsTooManyOrNone()
        {
            Attach("armstrong app 54 SN0001 3 1.1.0");
            Assert.Equal(WaitResult.WAIT_RESULT_SUCCESS, connector.WaitForUpConnection(0));
            Assert.Equal("SN0001", connector.GetSerialNumber());

            Attach("armstrong app 54 SN0001 3 1.1.0", "pottier app 80 SN0002 2 1.0.0");
            Assert.Equal(WaitResult.WAIT_RESULT_TOO_MANY_DEVICES, connector.WaitForUpConnection(5));

            // An empty file means no band, and after the retry the wait ends as too many tries.
            Attach();
            Assert.Equal(WaitResult.WAIT_RESULT_TOO_MANY_TRIES, connector.WaitForUpConnection(1));

            // Fewer than five fields is a band that does not answer, so the scan fails and the
            // wait gives up.
            Attach("armstrong app");
            Assert.Equal(WaitResult.WAIT_RESULT_TOO_MANY_TRIES, connector.WaitForUpConnection(0));
        }

        [Fact]
        public void PollDeviceTellsWhenTheBandIsGone()
        {
            Attach("pottier app 54 SN0002 2 1.1.0");
            Assert.Equal(WaitResult.WAIT_RESULT_SUCCESS, connector.PollDevice());

            Attach();
            Assert.Equal(WaitResult.WAIT_RESULT_DEVICE_MISSING, connector.PollDevice());
        }

        [Fact]
        public void GetBatteryPercentageAddsOneCapsAtHundredAndNeedsAppMode()
        {
            Attach("armstrong app 54 SN0001 3 1.1.0");
            connector.WaitForUpConnection(0);
            // The line says 54; one is added, giving 55, while 100 stays 100.
            Assert.Equal(55, connector.GetBatteryPercentage());

            Attach("armstrong app 100 SN0001 3 1.1.0");
            connector.WaitForUpConnection(0);
            Assert.Equal(100, connector.GetBatteryPercentage());

            // In unknown mode the battery is not reported, whatever the line holds.
            Attach("armstrong unknown 54 SN0001 3");
            connector.WaitForUpConnection(0);
            Assert.Equal(Constants.BATTERY_NOT_AVAILABLE, connector.GetBatteryPercentage());
        }
    }
}
