// Stand-in for the band's device library (MXDFUManagerWrapper), which talks to the band on USB.
// There is no band here: the attached bands are the lines of the text file that the environment
// variable MXDFU_BANDS names, read afresh on every ScanBus and PollDevice. Each non-blank line is
// one band: <type> <mode> <battery> <serial> <hardware> [<firmware version>],
// e.g. "armstrong app 54 SN0001 3 1.1.0". A lone line with fewer than five fields is a band that
// does not answer: the scan ends with the generic error.
using System;
using System.IO;
using System.Linq;
using System.Threading;

public enum ScanResult
{
    success,
    error_no_device,
    error_too_many_devices,
    error
}

public enum DeviceType
{
    armstrong,
    pottier
}

public enum DeviceMode
{
    app,
    unknown
}

public delegate void FirmwareConnectorProgress(int progress);

public class MXDFUManagerWrapper
{
    public static readonly MXDFUManagerWrapper Instance = new MXDFUManagerWrapper();

    /// <summary>The fields of the one attached band's line, or null when there is none.</summary>
    private string[] band;

    private static string BandFilePath
    {
        get { return Environment.GetEnvironmentVariable("MXDFU_BANDS"); }
    }

    private static string[] ReadBandLines()
    {
        string path = BandFilePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return new string[0];
        }
        return File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToArray();
    }

    public ScanResult ScanBus()
    {
        string[] lines = ReadBandLines();
        band = lines.Length == 1 ? lines[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : null;
        if (lines.Length == 0)
        {
            return ScanResult.error_no_device;
        }
        if (band != null && band.Length < 5)
        {
            band = null;
            return ScanResult.error;
        }
        return lines.Length == 1 ? ScanResult.success : ScanResult.error_too_many_devices;
    }

    public ScanResult PollDevice()
    {
        return ScanBus();
    }

    public DeviceType GetDeviceType()
    {
        return band == null ? default(DeviceType) : (DeviceType)Enum.Parse(typeof(DeviceType), band[0], true);
    }

    public DeviceMode GetDeviceMode()
    {
        return band == null ? DeviceMode.unknown : (DeviceMode)Enum.Parse(typeof(DeviceMode), band[1], true);
    }

    public int GetBatteryPercent()
    {
        return band == null ? -1 : int.Parse(band[2]);
    }

    public string GetSerialNumber()
    {
        return band == null ? string.Empty : band[3];
    }

    public int GetHardwareVersion()
    {
        return band == null ? 0 : int.Parse(band[4]);
    }

    public string GetFirmwareVersion()
    {
        return band == null || band.Length < 6 ? string.Empty : band[5];
    }

    /// <summary>A firmware file's version is its first line.</summary>
    public string GetFirmwareVersion(string firmwareFilePath)
    {
        return File.ReadLines(firmwareFilePath).First().Trim();
    }

    /// <summary>
    /// "Flashes" the one attached band: reports rising progress, then writes the file's version
    /// into that band's line of the band file.
    /// </summary>
    public ScanResult UpdateFirmware(string firmwareFilePath, FirmwareConnectorProgress progress)
    {
        ScanResult result = ScanBus();
        if (result != ScanResult.success)
        {
            return result;
        }

        string version = GetFirmwareVersion(firmwareFilePath);
        for (int percent = 10; percent <= 100; percent += 10)
        {
            Thread.Sleep(100);
            progress(percent);
        }

        string[] fields = band.Take(5).Concat(new[] { version }).ToArray();
        File.WriteAllText(BandFilePath, string.Join(" ", fields) + Environment.NewLine);
        band = fields;
        return ScanResult.success;
    }
}
