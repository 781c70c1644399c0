/*
 * Shared settings for the updater: resource name prefixes for embedded DLLs and firmware, bus-scan
 * timing and retry limits, battery thresholds, service addresses, and XAML fragments with the text
 * tokens they stand for.
 */
using System;

namespace UpUpdater
{
    class Constants
    {
        public const string PROJECT_NAME = "UpUpdater";

        public const string DLL_RESOURCE_LOCATION = "UpUpdater.DLLs.";

        /// <summary>
        /// FirmwareConnector fills {0} with string.Format, using the firmware name picked from the
        /// connected device type.
        /// </summary>
        public const string FIRMWARE_RESOURCE_LOCATION = "UpUpdater.Firmware.{0}.mxu";

        public const int SCANBUS_SLEEP_WAIT_MS = 300;

        public const string BUTTON_FONT = "Gotham Bold";
        public const int BUTTON_FONT_SIZE = 24;

        public const double SCANBUS_SLEEP_WAIT_S = 0.3;
        public const int SCANBUS_MAX_ATTEMPTS = 75;
        public const int SCANBUS_WAIT_FOREVER = -1;
        public const int SCANBUS_DIALOG_TRIES = 1;
				public const int BATTERY_TOO_LOW = 30;
        /// <summary>
        /// GetBatteryPercentage returns this for a negative reading or a device not in app mode;
        /// real readings are capped at 100, so this value cannot collide with one.
        /// </summary>
        public const int BATTERY_NOT_AVAILABLE = 100000;

        public const string ABOUT_URL = "http://www.welrelio.example";
        public const string HELP_URL = "http://www.welrelio.example/up/updater/help";
        public const string FIRMWARE_CALLBACK_URL = "https://welrelio.example/nudge/api/updater";
        public const string FIRMWARE_CALLBACK_FORM_URL = "https://welrelio.example/nudge/api/updater/feedback";

        public const string XAML_HEADER = "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Paragraph>";
        public const string XAML_FOOTER = "</Paragraph></FlowDocument>";

        /// <summary>
        /// Verbatim string: the token is a backslash followed by n, not a newline character.
        /// </summary>
        internal const string TOKEN_NEW_LINE = @"\n";
        internal const string XAML_NEW_LINE = "<LineBreak/>";

        internal const string TOKEN_UP24 = "{up24}";
        internal const string XAML_UP24 = "<Bold>UP24</Bold>";

        internal const string TOKEN_UP = "{up}";
        internal const string XAML_UP = "<Bold>UP</Bold>";

        internal const string XAML_WARNING_START = "<Span Foreground=\"#ef5c28\"><Bold>";
        internal const string XAML_WARNING_END = "</Bold></Span>";
    }
}
