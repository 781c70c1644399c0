using System;
using System.IO;
using System.Threading;

namespace UpUpdater
{
    /// Handles all the logic for finding & connecting to a device. A wrapper around the MXDFUManagerWrapper class.
    class FirmwareConnector
    {

        private UpdateProgressDelegate updateProgressDelegate; /// <summary> only one updateProgressDelegate allowed per object


        /// <summary> 
        /// Creates a new instance of FirmwareConnector
        /// </summary>
        public FirmwareConnector()
        {
        }

        /// <summary>
        /// Calls on the MXDFUManager to check for device. If found, stops scanning and returns true if
        /// the device is a valid, known type. If timeout is number of scans exceeds tryLimit it returns
        /// failure. 
        /// </summary>
        /// <param name="tryLimit">If tryLimit is SCANBUS_WAIT_FOREVER it will continue to look for a device until one is found.</param>
        /// <returns>The result of the svcWaitUpConnection.</returns>
        public WaitResult WaitForUpConnection(int tryLimit)
        {
            // The bus is scanned once before the loop, so a tryLimit of zero still gets exactly
            // one scan and no sleep.
            ScanResult scanResult = MXDFUManagerWrapper.Instance.ScanBus();
            // Too many devices ends the wait at once, because scanning again cannot resolve it.
            while (scanResult != ScanResult.success && scanResult != ScanResult.error_too_many_devices
                    && (tryLimit > 0 || tryLimit == Constants.SCANBUS_WAIT_FOREVER))
            {
                Thread.Sleep(Constants.SCANBUS_SLEEP_WAIT_MS);
                // With SCANBUS_WAIT_FOREVER (-1) this goes to -2 and below, but the equality check
                // ahead of it keeps looping until a scan succeeds or finds too many devices.
                tryLimit--;
                scanResult = MXDFUManagerWrapper.Instance.ScanBus();
            }

            if (scanResult == ScanResult.error_too_many_devices)
            {
                return WaitResult.WAIT_RESULT_TOO_MANY_DEVICES;
            }

            // Any other failed scan result, no device or a generic error, maps to too many tries.
            if (scanResult != ScanResult.success)
            {
                return WaitResult.WAIT_RESULT_TOO_MANY_TRIES;
            }

            return WaitResult.WAIT_RESULT_SUCCESS;
        }

        /// <summary>
        /// Poll the connected device for valid values. If not found or we cannot read values, return
        /// failure.
        /// </summary>
        /// <returns>The result of the svcValidateUp.</returns>
        public WaitResult PollDevice()
        {
            if (MXDFUManagerWrapper.Instance.PollDevice() != ScanResult.success)
            {
                return WaitResult.WAIT_RESULT_DEVICE_MISSING;
            }

            return WaitResult.WAIT_RESULT_SUCCESS;
        }

        private Boolean IsArmstrong() 
        {
            return DeviceType.armstrong == MXDFUManagerWrapper.Instance.GetDeviceType();
        }

        private Boolean IsPottier()
        {
            return DeviceType.pottier == MXDFUManagerWrapper.Instance.GetDeviceType();
        }

        private string GetEmbeddedFirmwareName()
        {
            if (IsArmstrong())
            {
                return "latestArmstrong";
            }
            else if (IsPottier())
            {
                return "latestPottier";
            }
            else
            {
                // An unknown device type yields an empty name, so the resource path becomes
                // "UpUpdater.Firmware..mxu", which matches no embedded firmware.
                return string.Empty;
            }
        }

        public string GetEmbeddedFirmwareVersion()
        {
            string firmware = string.Format(Constants.FIRMWARE_RESOURCE_LOCATION, this.GetEmbeddedFirmwareName());
            // GetTempFileName creates a new empty file on every call; it is deleted once read.
            string outputFilePath = Path.GetTempFileName();

            // WriteOutFile returns null when the resource is missing, and that null is passed to
            // GetFirmwareVersion unchecked.
            string newFilePath = Program.WriteOutFile(outputFilePath, firmware);

            var fwVersion = MXDFUManagerWrapper.Instance.GetFirmwareVersion(newFilePath);
            File.Delete(outputFilePath);
            return fwVersion;
        }

        /// <summary>
        /// Gets the latest embedded firmware for the connected device type, writes the firmware to disk, performs
        /// a firmware update; the call is blocking and will notify the caller of updates through the
        /// passed in delegate function.
        /// </summary>
        /// <param name="updateProgressDelegate">The progress reporting function to send updates to.</param>
        /// <returns>the result of the svcUpdateFirmware call</returns>
        public WaitResult UpdateFirmware(UpdateProgressDelegate updateProgressDelegate)
        {
            // The delegate is stored so the UpdateProgress callback can reach it; a later call
            // replaces the earlier delegate.
            this.updateProgressDelegate = updateProgressDelegate;

            string firmware = string.Format(Constants.FIRMWARE_RESOURCE_LOCATION, this.GetEmbeddedFirmwareName());
            string outputFilePath = Path.GetTempFileName();

            string newFilePath = Program.WriteOutFile(outputFilePath, firmware);

            // Any result other than success is reported as a missing device, whatever the
            // underlying cause.
            ScanResult updateResult = MXDFUManagerWrapper.Instance.UpdateFirmware(newFilePath, new FirmwareConnectorProgress(UpdateProgress));
            File.Delete(outputFilePath);
            if (updateResult != ScanResult.success)
            {
                return WaitResult.WAIT_RESULT_DEVICE_MISSING;
            }

            return WaitResult.WAIT_RESULT_SUCCESS;
        }

        public void UpdateProgress(int progress)
        {
            updateProgressDelegate(progress);
        }

        public int GetBatteryPercentage()
        {
            // The raw battery value is shifted up by one before range checks, so a raw value of 99
            // becomes 100 and a raw -1 becomes 0.
            int percentage = (int)MXDFUManagerWrapper.Instance.GetBatteryPercent() + 1;
            // A reading is only trusted in app mode; otherwise BATTERY_NOT_AVAILABLE (100000) is
            // returned, which lies outside the 0-100 range so callers can tell it apart.
            if (percentage < 0 ||  MXDFUManagerWrapper.Instance.GetDeviceMode() != DeviceMode.app)
            {
                percentage = Constants.BATTERY_NOT_AVAILABLE;
            }
            else if (percentage > 100)
            {
                percentage = 100;
            }
            return percentage;
        }

        public string GetFirmwareVersion()
        {           
            return MXDFUManagerWrapper.Instance.GetFirmwareVersion();
        }
        public string GetSerialNumber()
        {
            return MXDFUManagerWrapper.Instance.GetSerialNumber();
        }
        public uint GetHardwareVersion()
        {
            return (uint)MXDFUManagerWrapper.Instance.GetHardwareVersion();
        }
        public string GetDeviceMode()
        {
            return MXDFUManagerWrapper.Instance.GetDeviceMode().ToString();
        }

    }
}
