/*
 * Drives a step-by-step firmware updater for a connected band. Each step method sets up the text,
 * images and buttons on the UI thread, while a background worker talks to the device through
 * firmwareConnector. The two sides share scanbusThreadState and the current step delegate under
 * scanbusThreadLock. Steps set the worker's state, and the worker pushes the next step onto the UI
 * thread with a synchronous Dispatcher.Invoke. Button handlers and the worker both branch on the
 * current step's method name. Device reports and feedback forms go out as asynchronous
 * form-encoded POSTs, tried up to three times, while restRunning marks one in flight.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Windows.Media;

using System.Web.Script.Serialization;
using System.Windows.Documents;
using UpUpdaterControls;
using System.Windows.Controls;
using System.Net;
using System.ComponentModel;

namespace UpUpdater
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Tells the worker loop in FirmwareThread what to do on its next pass. WAITING has no case
        /// in that switch, so the worker idles there, sleeping 500 ms per pass, until a step or
        /// button sets another state. QUITTING makes the loop return.
        /// </summary>
        private enum ScanbusThreadState
        {
            SCANNING,
            WAITING,
            POLLING,
            WAIT_FOR_RECONNECTION,
            CHARGING,
            CHECKING,
            UPDATING,
            SENDING_FORM,
            QUITTING
        };

        private Thread scanbusThread;
        /// <summary>
        /// Written by both the UI thread and the worker. Apart from the first write in the
        /// constructor, which happens before the worker starts, every read and write here goes
        /// through scanbusThreadLock.
        /// </summary>
        private ScanbusThreadState scanbusThreadState;
        /// <summary>
        /// Counts entries into stepWAITING_FOR_BAND since the last successful or multi-band scan.
        /// RunStepWaitingForBand shows the feedback form instead of the plain error once this is
        /// above 1.
        /// </summary>
        private int scanbusTryCount;

        /// <summary>
        /// Seeded with the millisecond part of the clock, a value from 0 to 999. It is only read
        /// through randomInt for fakeDeviceId.
        /// </summary>
        private static Random rand = new Random(DateTime.Now.Millisecond);

        private FontFamily gothamBookFontFamily;
        private FontFamily gothamBoldFontFamily;

        /// <summary>
        /// Set by the worker when a scan or reconnection succeeds, and cleared when polling loses
        /// the band. stepSUCCESS_BATTERY_CHARGING reads it to choose both its message and the
        /// worker state it hands back.
        /// </summary>
        private bool bandConnected = false;
        /// <summary>
        /// True from startUrlConnection until a POST gets a 200 response or all attempts are used.
        /// The worker waits on it before comparing versions, and before shutting down after an
        /// error form.
        /// </summary>
        private bool restRunning = false;
        /// <summary>
        /// Makes the low-battery screen appear at most once per run. Later successful scans go
        /// straight to version checking whatever the battery reads.
        /// </summary>
        private bool batteryTooLowAlreadyWarned = false;
        /// <summary>
        /// Request of the attempt now running. Each retry in tryUrlConnection replaces it.
        /// </summary>
        private HttpWebRequest webRequest;

        private FirmwareConnector firmwareConnector = new FirmwareConnector();
        /// <summary>
        /// Maps a background name to the images that make it up. setActiveBackground shows one list
        /// at a time and hides the rest.
        /// </summary>
        private Dictionary<string, List<Image>> backgrounds = new Dictionary<string, List<Image>>();

        /// <summary>
        /// Last non-empty band id sent. A later POST whose data has no usable bid reuses it.
        /// </summary>
        private string lastBandId = null;
        /// <summary>
        /// Body, target and remaining attempts of the POST in flight. They are kept in fields
        /// because the retry path in tryUrlConnection rebuilds each request from them.
        /// </summary>
        private string postString;
        private string url;
        private int postTryCount;

        /// <summary>
        /// Both ids are chosen once per startUrlConnection and sent in the headers of every
        /// attempt, so all retries of one POST carry the same pair.
        /// </summary>
        private long fakeDeviceId;
        private long fakeRequestId;

        /// <summary>
        /// Image list currently shown. setActiveBackground compares it by reference to skip
        /// redundant switches.
        /// </summary>
        private List<Image> old = null;

        /// <summary>
        /// Guards scanbusThreadState, the step fields and bandConnected when they are changed
        /// together.
        /// </summary>
        private object scanbusThreadLock = new Object();

        /// <summary>
        /// Every step, and every UI helper the worker marshals, takes a single object parameter so
        /// it fits StepDelegate. StartStepDelegate matches startStep so Dispatcher.Invoke can call
        /// it.
        /// </summary>
        private delegate void StepDelegate(object param);
        private delegate void StartStepDelegate(StepDelegate stepDelegate, object param, bool setState);

        /// <summary>
        /// The screen now shown. Its Method.Name is what the button handlers and the worker compare
        /// against, so renaming a step method silently changes routing.
        /// </summary>
        private StepDelegate stepState;
        private object stepStateParam;
        /// <summary>
        /// Step shown before the current one, with its parameter. The Try Again button on the
        /// disconnected screen re-runs it.
        /// </summary>
        private StepDelegate previousStepState;
        private object previousStepStateParam;
        /// <summary>
        /// Message last shown by stepSUCCESS_BATTERY_CHARGING. A repeat call that would show the
        /// same message leaves the screen and the worker state alone.
        /// </summary>
        private string lastInformation = null;

        /// <summary>
        /// Remembers whether feedback was sent. Calls to stepSUCCESS_BATTERY_CHARGING with a null
        /// parameter, made from the polling paths, therefore keep the thank-you wording.
        /// </summary>
        private bool? stepSUCCESS_BATTERY_CHARGING_formSent = null;

        /// <summary>
        /// Right margin of the information box as laid out in XAML, captured in AdjustSizing.
        /// ShowHelpButton adds the help button's width to this base rather than to the current
        /// margin.
        /// </summary>
        private double mInformationRightMargin;

        /// <summary>
        /// Builds the window and starts the worker in WAITING, so the worker idles until
        /// stepWAITING_FOR_BAND switches it to SCANNING. The introduction is started with state
        /// recording, so stepState is set before any button can be clicked.
        /// </summary>
        public Window1()
        {
            // Must come first because it sets the UI culture used by InitializeComponent().
            parseCommandLine();

            // Loads the book and bold faces from font files embedded in the application's
            // resources, through a pack URI.
            if (this.gothamBookFontFamily == null)
            {
                this.gothamBookFontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Gotham Book");
            }

            if (this.gothamBoldFontFamily == null)
            {
                this.gothamBoldFontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Gotham Bold");
            }

            InitializeComponent();

            // Must follow InitializeComponent, because it reads and resizes named controls and
            // captures the base margin that ShowHelpButton needs.
            AdjustSizing();

            comments.FontFamily = this.gothamBookFontFamily;
            email.FontFamily = this.gothamBookFontFamily;

            // "none" is an empty list, so selecting it only hides the images shown before. "form"
            // and "form_large" show two images at once.
            backgrounds["none"] = new List<Image>();
            backgrounds["band_closed"] = new List<Image> { contentBandClosed };
            backgrounds["band_plugged"] = new List<Image> { contentBandPlugged };
            backgrounds["two_bands"] = new List<Image> { contentTwoBands };
            backgrounds["no_band"] = new List<Image> { contentNoBand };
            backgrounds["connect"] = new List<Image> { contentConnect };
            backgrounds["updateComplete"] = new List<Image> { contentUpdateComplete };
            backgrounds["charge"] = new List<Image> { contentCharge };
            backgrounds["form"] = new List<Image> { imageEmail, imageComments };
            backgrounds["form_large"] = new List<Image> { imageEmail, imageCommentsLarge };
            // old is still null here, so nothing is hidden, but the empty list becomes the current
            // background.
            setActiveBackground(@"none");

            scanbusThreadState = ScanbusThreadState.WAITING;
            scanbusThread = new Thread(new ThreadStart(FirmwareThread));
            scanbusThread.Start();

            email.Tag = LocalizedStrings.YOUR_EMAIL_ADDRESS;
            comments.Tag = LocalizedStrings.YOUR_COMMENTS;

            this.Title = LocalizedStrings.APPLICATION_TITLE;

            // Runs on the UI thread at once and records the introduction as the current step.
            startStep(new StepDelegate(stepINTRODUCTION), null);
        }

        /// <summary>
        /// QUITTING makes the worker loop return at its next pass. Abort ends the thread even while
        /// it is blocked in a device wait or a sleep.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.QUITTING;
            }
            scanbusThread.Abort();
        }

        /// <summary>
        /// Object overload so the worker can pass this method as a StepDelegate. The parameter must
        /// be a string.
        /// </summary>
        public void updateInformation(object key)
        {
            updateInformation((string)key, null);
        }

        /// <summary>
        /// Renders a localized XAML fragment into the information box. The fragment is wrapped in a
        /// header and footer, {name} placeholders are filled from replacements, the custom tokens
        /// are turned into XAML, and the result is parsed as a FlowDocument. Every run's font size
        /// is then scaled by 0.75, bold runs switch to the bold family, and a fixed line height is
        /// set from the largest size.
        /// </summary>
        public void updateInformation(string value, Dictionary<string, string> replacements)
        {
            string xamlString = Constants.XAML_HEADER + value + Constants.XAML_FOOTER;

            if (replacements != null)
            {
                // A key "version" with value "1.2.3" turns every "{version}" into "1.2.3".
                // Placeholders are filled before the token replacements below, so any tokens
                // inside a value are converted too.
                foreach (string replaceKey in replacements.Keys)
                {
                    xamlString = xamlString.Replace("{" + replaceKey + "}", replacements[replaceKey]);
                }
            }

            // The new-line token goes first. The UP24 token goes before the UP token, so the
            // shorter token doesn't consume the start of the longer one.
            xamlString = xamlString.Replace(Constants.TOKEN_NEW_LINE, Constants.XAML_NEW_LINE);
            xamlString = xamlString.Replace(Constants.TOKEN_UP24, Constants.XAML_UP24);
            xamlString = xamlString.Replace(Constants.TOKEN_UP, Constants.XAML_UP);

            StringReader stringReader = new StringReader(xamlString);
            XmlReader xmlReader = XmlReader.Create(stringReader);
            FlowDocument flowDocument = (FlowDocument)System.Windows.Markup.XamlReader.Load(xmlReader);

            // Paragraphs get zero margins so lines split into paragraphs stack with no extra gap;
            // the LineHeight set at the end controls the spacing.
            Style myparastyle = new Style(typeof(Paragraph));
            myparastyle.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
            flowDocument.Resources.Add(typeof(Paragraph), myparastyle);

            information.Document = flowDocument;
            information.Document.TextAlignment = TextAlignment.Center;

            // Every font size in the fragment is multiplied by this, so a run written at 32 is
            // shown at 24.
            double baseSize = 0.75;

            // Applies the book family to the whole document first; only bold runs are switched
            // individually below.
            information.SelectAll();
            information.Selection.ApplyPropertyValue(FlowDocument.FontFamilyProperty, this.gothamBookFontFamily);

            // Walks the document one insertion position at a time. end moves forward on every
            // pass, but start only catches up once the range between them holds text, so each
            // processed range is one piece of text plus any empty positions before it.
            TextPointer start = information.Document.ContentStart;
            TextPointer end = information.Document.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward);

            TextRange range;
            double? size;
            double maxSize = 0;

            // The loop only ends at the break below, once end runs past the last insertion
            // position.
            while ((range = new TextRange(start, end)) != null)
            {
                if (range.Text != string.Empty)
                {
                    // When the range's font size isn't a single double, the as cast gives null and
                    // 32 is assumed.
                    size = range.GetPropertyValue(TextElement.FontSizeProperty) as double?;
                    if (size == null)
                    {
                        size = 32; // a default
                    }

                    // Scales from the size the range had. Because start moves past every processed
                    // range, no text is scaled twice.
                    range.ApplyPropertyValue(TextElement.FontSizeProperty, size.Value * baseSize);

                    // maxSize keeps the unscaled size; it is scaled once when the line height is
                    // set.
                    if (size.Value > maxSize)
                    {
                        maxSize = size.Value;
                    }

                    if (range.GetPropertyValue(TextElement.FontWeightProperty).Equals(FontWeights.Bold))
                    {
                        range.ApplyPropertyValue(TextElement.FontFamilyProperty, this.gothamBoldFontFamily);
                    }

                    start = end;
                }

                end = end.GetNextInsertionPosition(LogicalDirection.Forward);
                if (end == null)
                {
                    break;
                }
            }

            // With a largest size of 32 the line height is 32 × 0.75 + 2.5 = 26.5; a fragment with
            // no text gets 2.5. BlockLineHeight makes every line use this height whatever its own
            // font size.
            information.Document.LineHeight = maxSize * baseSize + 2.5;
            information.Document.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }

        /// <summary>
        /// Puts the localized warning word, wrapped in the warning markup, and a line break in
        /// front of the text. The result is still a fragment for updateInformation.
        /// </summary>
        private string addWarning(string value)
        {
            value = Constants.XAML_WARNING_START + LocalizedStrings.warning + Constants.XAML_WARNING_END + Constants.XAML_NEW_LINE + value;
            return value;
        }

        /// <summary>
        /// StepDelegate-shaped wrapper, so the worker can end the application on the UI thread.
        /// </summary>
        public void shutdown(object param)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The worker passes an int boxed as object; any other type fails the cast.
        /// </summary>
        public void setBatteryPercentage(object percentageObject)
        {
            setBatteryPercentage((int)percentageObject);
        }

        // Even at 1 percent, we should treat the band as having zero percent battery.
        public void setBatteryPercentage(int percent)
        {
            // Negative readings are clamped to 0 as well.
            if (1 >= percent)
            {
                percent = 0;
            }

            // The band's battery percent is read only infrequently. We smooth the updates 
            // so that the UI does not appear to be moving backwards. 
            if ((percent < this.smallBatteryView.Value) && ((this.smallBatteryView.Value - percent) < 5))
            {
                // With the gauge at 50, a reading of 47 is dropped but 44 is shown, and any rise
                // is shown. A drop to 0 from 3 is also dropped. Only the small view's value is
                // compared, since both views are always set together.
                return;
            }

            this.smallBatteryView.Value = percent;
            this.largeBatteryView.Value = percent;
        }

        /// <summary>
        /// Also switches the button layout. Setting the single button's text shows it alone and
        /// enabled; setting either side button's text shows the pair, both enabled. A caller that
        /// needs a side button disabled must do so after this call.
        /// </summary>
        private void setButtonText(System.Windows.Controls.Button button, string text)
        {
            if (button == this.button)
            {
                this.enableMainButton(null);
            }
            else
            {
                this.enableDoubleButtons(null);
            }

            button.Content = text;
        }

        /// <summary>
        /// Shows the image list registered under the name and hides the list shown before. An
        /// unknown name is logged and falls back to "none". Asking for the list already shown
        /// returns at once without touching visibility.
        /// </summary>
        private void setActiveBackground(object param)
        {
            string name = param as string;

            List<Image> background = null;

            if (this.backgrounds.ContainsKey(name))
            {
                background = this.backgrounds[name];
            }

            if (background == null)
            {
                Console.WriteLine(String.Format("setActiveBackground was sent a non-existent index: {0}", name));
                background = this.backgrounds["none"];
            }
            else if (background == old)
            {
                return;
            }

            // old is null only before the first call.
            if (old != null)
            {
                foreach (Image image in old)
                {
                    image.Visibility = Visibility.Hidden;
                }
            }

            foreach (Image image in background)
            {
                image.Visibility = Visibility.Visible;
            }

            old = background;
        }

        /// <summary>
        /// Takes an unused object parameter so it fits StepDelegate for marshalling from the
        /// worker.
        /// </summary>
        public void enableMainButton(object param)
        {
            leftButton.Visibility = Visibility.Hidden;
            rightButton.Visibility = Visibility.Hidden;
            button.IsEnabled = true;
            button.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The worker calls this on reconnection to turn Try Again back on, since
        /// stepERROR_BAND_DISCONNECTED leaves it disabled.
        /// </summary>
        public void enableDoubleButtons(object param)
        {
            button.Visibility = Visibility.Hidden;
            leftButton.IsEnabled = true;
            rightButton.IsEnabled = true;
            leftButton.Visibility = Visibility.Visible;
            rightButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns true when the device's version is lower than the embedded one, comparing major,
        /// then minor, then micro numbers. A device version with fewer than three dot-separated
        /// parts counts as older. Device 1.2.9 against embedded 1.3.0 gives true at the minor step;
        /// 2.0.0 against 1.9.9 gives false at the major step; equal versions give false.
        /// </summary>
        private bool isNewer(string deviceVersion, string embeddedVersion)
        {
            string[] deviceVersionStrings = deviceVersion.Split(".".ToCharArray());
            if (deviceVersionStrings.Length < 3)
            {
                return true;
            }
            string[] embeddedVersionStrings = embeddedVersion.Split(".".ToCharArray());

            int deviceMajorVersion = int.Parse(deviceVersionStrings[0]);
            int deviceMinorVersion = int.Parse(deviceVersionStrings[1]);
            int deviceMicroVersion = int.Parse(deviceVersionStrings[2]);

            int embeddedMajorVersion = int.Parse(embeddedVersionStrings[0]);
            int embeddedMinorVersion = int.Parse(embeddedVersionStrings[1]);
            int embeddedMicroVersion = int.Parse(embeddedVersionStrings[2]);

            if (deviceMajorVersion > embeddedMajorVersion)
            {
                return false;
            }
            else if (deviceMajorVersion < embeddedMajorVersion)
            {
                return true;
            }
            else if (deviceMinorVersion > embeddedMinorVersion)
            {
                return false;
            }
            else if (deviceMinorVersion < embeddedMinorVersion)
            {
                return true;
            }

            return (deviceMicroVersion < embeddedMicroVersion);
        }

        private bool isPreFlashSyncNeeded(string deviceVersion, string embeddedVersion)
        {
            return true;
        }

        /// <summary>
        /// Object overload for marshalling; the parameter must be a boxed int.
        /// </summary>
        public void UpdateProgress(object param)
        {
            UpdateProgress((int)param);
        }

        public void UpdateProgress(int progress)
        {
            progressBar.Value = progress;
            // A progress of 42 shows the label "42%".
            progressBar.ValueLabel = String.Format(@"{0}%", progress);
        }

        /// <summary>
        /// Receives progress from the firmware update on the worker thread and marshals it to the
        /// UI thread without changing the current step.
        /// </summary>
        public void FirmwareUpdateProgress(int progress)
        {
            runMethodOnMainThread(new StepDelegate(this.UpdateProgress), progress);
        }

        #region UI Step Methods

        /// <summary>
        /// max is exclusive, as with Random.Next.
        /// </summary>
        private static int randomInt(int min, int max)
        {
            return rand.Next(min, max);
        }

        /// <summary>
        /// Turns the data dictionary into a form-encoded body and starts the first of up to three
        /// asynchronous POST attempts; it returns without waiting. The dictionary is changed in
        /// place: bid, and for forms also email and comment, are removed and sent as fields of
        /// their own, and everything left is serialized to JSON in the data field.
        /// </summary>
        public void startUrlConnection(string url, Dictionary<string, object> data)
        {
            restRunning = true;
            string bid = null;
            if (data.ContainsKey("bid"))
            {
                bid = data["bid"] as string;
                data.Remove("bid");
            }

            // A non-empty bid is remembered. An empty or missing one is replaced by the last
            // remembered bid, or by an empty string if there is none.
            if (bid != null && bid.Length > 0)
            {
                lastBandId = bid;
            }
            else if (lastBandId != null && lastBandId.Length > 0)
            {
                bid = lastBandId;
            }

            if (bid == null)
            {
                bid = "";
            }

            string email = "";
            string comment = "";
            // email and comment are pulled out only for form posts; on other posts they would stay
            // inside the JSON.
            if (data.ContainsKey("form_type") && data["form_type"] != null)
            {
                if (data.ContainsKey("email") && data["email"] != null)
                {
                    email = data["email"] as string;
                    data.Remove("email");
                }

                if (data.ContainsKey("comment") && data["comment"] != null)
                {
                    comment = data["comment"] as string;
                    data.Remove("comment");
                }
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            postString = null;
            if (data.ContainsKey("form_type") && data["form_type"] != null)
            {
                // A form post has the shape bid=…&email=…&comment=…&data=…, with the last three
                // percent-escaped. Other posts carry only bid and data.
                postString = String.Format("bid={0}&email={1}&comment={2}&data={3}", bid, Uri.EscapeDataString(email ?? ""), Uri.EscapeDataString(comment ?? ""), Uri.EscapeDataString(serializer.Serialize(data)));
            }
            else
            {
                postString = String.Format("bid={0}&data={1}", bid, Uri.EscapeDataString(serializer.Serialize(data)));
            }
            this.url = url;
            // tryUrlConnection decrements before each attempt, so 3 allows attempts at counts 2, 1
            // and 0. The fourth call sees -1, clears restRunning and stops.
            postTryCount = 3;
            fakeDeviceId = randomInt(0, 1000000000);
            // DateTime ticks are 100 ns each, so dividing by 10000 gives the current time in
            // milliseconds.
            fakeRequestId = DateTime.Now.Ticks / 10000;
            tryUrlConnection();
        }

        /// <summary>
        /// Builds a fresh POST for the stored url and body and asks for its request stream
        /// asynchronously. The attempt continues in GetRequestStreamCallback on a thread-pool
        /// thread.
        /// </summary>
        void tryUrlConnection()
        {
            postTryCount--;
            if (postTryCount < 0)
            {
                restRunning = false;
                return;
            }

            webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // Both headers carry the ids chosen in startUrlConnection, unchanged across retries.
            webRequest.Headers.Add("X_NUDGE_DEVICE_ID", fakeDeviceId.ToString());
            webRequest.Headers.Add("X_NUDGE_REQUEST_ID", fakeRequestId.ToString());

            webRequest.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCallback), webRequest);
        }

        /// <summary>
        /// Writes the UTF-8 body and closes the stream, which must happen before BeginGetResponse
        /// sends the request. A WebException here starts the next attempt.
        /// </summary>
        void GetRequestStreamCallback(IAsyncResult result)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;

                Stream stream = request.EndGetRequestStream(result);
                byte[] buffer = Encoding.UTF8.GetBytes(this.postString);
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();
                webRequest.BeginGetResponse(new AsyncCallback(FinishWebRequest), request);
            }
            catch (WebException)
            {
                tryUrlConnection();
            }
        }

        /// <summary>
        /// Only a 200 response ends the sequence and clears restRunning. Any other status, or a
        /// WebException (HttpWebRequest throws one for error statuses), closes the response and
        /// starts the next attempt until none are left.
        /// </summary>
        void FinishWebRequest(IAsyncResult result)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    response.Close();
                    tryUrlConnection();
                    return;
                }
                response.Close();
                restRunning = false;
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    e.Response.Close();
                }
                tryUrlConnection();
            }
        }

        /// <summary>
        /// Collects device and system details for a POST. Battery, versions and locale are added
        /// only when the device mode isn't "unknown". email, comment and form_type are added only
        /// when non-null, and the presence of form_type is what makes startUrlConnection build a
        /// form body.
        /// </summary>
        public Dictionary<string, object> buildRestDataDictionary(string formType, string email, string feedback)
        {
            string osv = System.Environment.OSVersion.ToString();
            var dict = new Dictionary<string, object>
			{
                {"device_mode", firmwareConnector.GetDeviceMode()},
                {"bid", firmwareConnector.GetSerialNumber()},
                {"operating_system_version", osv},
                {"operating_system_type", @"Windows"}
            };
            if (!firmwareConnector.GetDeviceMode().Equals(@"unknown"))
            {
                dict["battery_percent"] = firmwareConnector.GetBatteryPercentage();
                dict["firmware_version"] = firmwareConnector.GetFirmwareVersion();
                dict["hardware_version"] = firmwareConnector.GetHardwareVersion();
                dict["application_firmware_version"] = firmwareConnector.GetEmbeddedFirmwareVersion();
                // A UI culture of "en-US" is sent as "en_US".
                dict["locale"] = CultureInfo.CurrentUICulture.Name.Replace('-', '_');
            }
            if (email != null)
            {
                dict["email"] = email;
            }
            if (feedback != null)
            {
                dict["comment"] = feedback;
            }
            if (formType != null)
            {
                dict["form_type"] = formType;
            }
            return dict;
        }

        private void startStep(StepDelegate stepDelegate, object param)
        {
            startStep(stepDelegate, param, true);
        }

        /// <summary>
        /// Runs a step on the calling thread. With setState, the current step and its parameter
        /// move to the previous slots and the new step is recorded under the lock before it runs,
        /// so the step's own code, and anything it triggers, already sees it as current.
        /// </summary>
        private void startStep(StepDelegate stepDelegate, object param, bool setState)
        {
            if (setState)
            {
                lock (scanbusThreadLock)
                {
                    this.previousStepState = this.stepState;
                    this.previousStepStateParam = this.stepStateParam;
                    this.stepState = stepDelegate;
                    this.stepStateParam = param;
                }
            }

            stepDelegate(param);
        }

        /// <summary>
        /// Runs any StepDelegate-shaped method on the UI thread without recording it as a step, so
        /// helpers such as setBatteryPercentage leave stepState untouched.
        /// </summary>
        private void runMethodOnMainThread(StepDelegate stepDelegate, object param)
        {
            startStepOnMainThread(stepDelegate, param, false);
        }

        private void startStepOnMainThread(StepDelegate stepDelegate, object param)
        {
            startStepOnMainThread(stepDelegate, param, true);
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the method has run on the UI thread. When the
        /// worker continues, the step's own state changes are already made, and the worker relies
        /// on this when it sets scanbusThreadState before or after starting a step. From the UI
        /// thread itself the step runs at once.
        /// </summary>
        private void startStepOnMainThread(StepDelegate stepDelegate, object param, bool setState)
        {
            Dispatcher.Invoke(new StartStepDelegate(startStep), stepDelegate, param, setState);
        }

        /// <summary>
        /// First screen, with a single Get Started button that leads to stepWAITING_FOR_BAND.
        /// </summary>
        private void stepINTRODUCTION(object param)
        {
            setButtonText(this.button, LocalizedStrings.GET_STARTED);
            updateInformation(LocalizedStrings.introduction);
            setActiveBackground("band_closed");
            smallBatteryView.Visibility = Visibility.Hidden;
            largeBatteryView.Visibility = Visibility.Hidden;
            ShowHelpButton(false);

            email.Visibility = Visibility.Hidden;
            comments.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the connect prompt and sets SCANNING, which starts one scan in the worker. Each
        /// entry adds one to scanbusTryCount, so two failed scans in a row lead to the feedback
        /// form.
        /// </summary>
        private void stepWAITING_FOR_BAND(object param)
        {
            setButtonText(this.button, LocalizedStrings.NEED_HELP);
            updateInformation(LocalizedStrings.connect_your_up);
            setActiveBackground("connect");
            ShowHelpButton(false);
            this.smallBatteryView.Visibility = Visibility.Hidden;
            this.largeBatteryView.Visibility = Visibility.Hidden;
            this.scanbusTryCount++;

            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.SCANNING;
            }
        }

        /// <summary>
        /// Reads the battery straight from firmwareConnector on the UI thread to fill the gauge.
        /// </summary>
        private void stepCHECK_FOR_UPDATES(object param)
        {
            updateInformation(LocalizedStrings.checking_for_update);
            setActiveBackground("band_plugged");
            setButtonText(this.button, LocalizedStrings.CHECK_FOR_UPDATES);
            setBatteryPercentage(firmwareConnector.GetBatteryPercentage());
            ShowHelpButton(false);
        }

        /// <summary>
        /// Try Again here goes back to stepWAITING_FOR_BAND through button_Click for a fresh scan.
        /// </summary>
        private void stepERROR_MULTIPLE_BANDS(object param)
        {
            updateInformation(LocalizedStrings.multiple_bands_error);
            this.setActiveBackground("two_bands");
            this.setButtonText(this.button, LocalizedStrings.TRY_AGAIN);
            this.smallBatteryView.Visibility = Visibility.Hidden;
            ShowHelpButton(false);
        }

        /// <summary>
        /// The parameter may be a bool or null. A bool is stored in
        /// stepSUCCESS_BATTERY_CHARGING_formSent; null, as passed by the polling paths, reuses the
        /// stored value, or false if none was stored. The message then depends on that flag, on
        /// whether the band is connected, and on whether it reads fully charged.
        /// </summary>
        public void stepSUCCESS_BATTERY_CHARGING(object formSentObj)
        {
            bool? formSent = formSentObj as bool?;
            if (formSent == null)
            {
                formSent = this.stepSUCCESS_BATTERY_CHARGING_formSent;
                if (formSent == null)
                {
                    formSent = false;
                }
            }
            else
            {
                this.stepSUCCESS_BATTERY_CHARGING_formSent = formSent;
            }

            int percentage = 0;

            // Without a band the percentage stays 0 and the gauge keeps its last value.
            if (this.bandConnected)
            {
                percentage = firmwareConnector.GetBatteryPercentage();
                this.setBatteryPercentage(percentage);
            }

            string information = null;

            // Sent and connected: full-charge thanks at 100, plain thanks below. Sent but
            // unplugged: thanks with a prompt to reconnect. Not sent: fully charged, keep
            // charging, or connect to watch charging.
            if (formSent == true)
            {
                if (this.bandConnected)
                {
                    if (percentage == 100)
                    {
                        information = LocalizedStrings.thank_you_band_fully_charged;
                    }
                    else
                    {
                        information = LocalizedStrings.thank_you_for_feedback;
                    }
                }
                else
                {
                    information = LocalizedStrings.thank_you_connect_to_watch_charging;
                }
            }
            else
            {
                if (this.bandConnected)
                {
                    if (percentage >= 100)
                    {
                        information = LocalizedStrings.band_fully_charged;
                    }
                    else
                    {
                        information = LocalizedStrings.leave_your_band_charging;
                    }
                }
                else
                {
                    information = LocalizedStrings.connect_to_watch_charging;
                }
            }

            // Polling calls this step repeatedly. When the message is unchanged, the screen and
            // the worker state are left as they are.
            if (information == this.lastInformation)
            {
                return;
            }

            this.lastInformation = information;

            comments.Visibility = Visibility.Hidden;
            email.Visibility = Visibility.Hidden;
            updateInformation(information);
            setButtonText(this.button, LocalizedStrings.FINISH);
            this.button.IsEnabled = true;
            largeBatteryView.Visibility = Visibility.Visible;
            smallBatteryView.Visibility = Visibility.Hidden;
            ShowHelpButton(false);
            setActiveBackground("none");

            // Hands the worker POLLING while connected, so it keeps reading the battery, or
            // WAIT_FOR_RECONNECTION when the band is gone.
            lock (scanbusThreadLock)
            {
                if (this.bandConnected)
                {
                    scanbusThreadState = ScanbusThreadState.POLLING;
                }
                else
                {
                    scanbusThreadState = ScanbusThreadState.WAIT_FOR_RECONNECTION;
                }
            }
        }

        /// <summary>
        /// CHARGING makes the worker poll the battery about every 500 ms so the gauge rises.
        /// Continue goes back to stepWAITING_FOR_BAND for a fresh scan.
        /// </summary>
        private void stepERROR_BATTERY_NEEDS_CHARGING(object param)
        {
            updateInformation(LocalizedStrings.battery_low);
            setActiveBackground("none");
            setButtonText(this.button, LocalizedStrings.CONTINUE);
            this.button.IsEnabled = true;
            largeBatteryView.Visibility = Visibility.Visible;
            smallBatteryView.Visibility = Visibility.Hidden;
            ShowHelpButton(false);

            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.CHARGING;
            }
        }

        /// <summary>
        /// Shown after the first failed scan. Try Again rescans, and a second failure shows the
        /// feedback form instead.
        /// </summary>
        private void stepERROR_CANNOT_DETECT_BAND(object param)
        {
            updateInformation(LocalizedStrings.unable_to_detect_band);
            setActiveBackground("no_band");
            setButtonText(this.button, LocalizedStrings.TRY_AGAIN);

            button.IsEnabled = true;
            this.smallBatteryView.Visibility = Visibility.Hidden;

            ShowHelpButton(true);
        }

        /// <summary>
        /// Shows the disconnection screen for the given reason. Null or "band_disconnected" gives
        /// the disconnected text, "multiple_bands_connected" the multiple-bands text, and anything
        /// else, such as "update_error" from the worker, the update error text.
        /// </summary>
        private void stepERROR_BAND_DISCONNECTED(object param)
        {
            string reason = param as string;

            largeBatteryView.Visibility = Visibility.Hidden;
            smallBatteryView.Visibility = Visibility.Hidden;
            comments.Visibility = Visibility.Hidden;
            email.Visibility = Visibility.Hidden;

            // Resets the progress bar so an update started later begins from 0%.
            progressBar.Visibility = Visibility.Hidden;
            progressBar.Value = 0;
            progressBar.ValueLabel = "0%";

            if (reason == null || reason.Equals("band_disconnected"))
            {
                updateInformation(LocalizedStrings.band_disconnected);
                setActiveBackground("no_band");
            }
            else if (reason.Equals("multiple_bands_connected"))
            {
                updateInformation(LocalizedStrings.multiple_bands_connected);
                setActiveBackground("two_bands");
            }
            else
            {
                updateInformation(LocalizedStrings.update_error);
                setActiveBackground("no_band");
            }

            ShowHelpButton(true);

            // Setting the side-button texts shows the pair enabled. Try Again is disabled right
            // after, and stays so until the worker sees the band again and calls
            // enableDoubleButtons.
            this.setButtonText(leftButton, LocalizedStrings.QUIT);
            this.setButtonText(rightButton, LocalizedStrings.TRY_AGAIN);

            this.button.Visibility = Visibility.Hidden;
            this.rightButton.IsEnabled = false;

            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.WAIT_FOR_RECONNECTION;
            }
        }

        /// <summary>
        /// Stacks the email box above the large comments image. The email image sits 15 units above
        /// the top of the comments image, the email text box 8 units above its image's bottom, and
        /// the comments box is 6 shorter and 3 higher than its image. With the comments image at
        /// bottom 40 and height 120, the email image gets bottom 175 and the email box 183.
        /// </summary>
        private void stepFORM_CANNOT_DETECT_BAND(object param)
        {
            updateInformation(LocalizedStrings.form_unable_to_detect_band);

            setActiveBackground("form_large");
            this.setButtonText(leftButton, LocalizedStrings.CANCEL);
            this.setButtonText(rightButton, LocalizedStrings.SEND);

            this.imageEmail.Margin = new Thickness(0, 0, 0, imageCommentsLarge.Margin.Bottom + imageCommentsLarge.Height + 15);

            this.email.Margin = new Thickness(0, 0, 0, imageEmail.Margin.Bottom + 8);

            this.comments.Height = imageCommentsLarge.Height - 6;
            this.comments.Margin = new Thickness(0, 0, 0, imageCommentsLarge.Margin.Bottom + 3);

            this.email.Visibility = Visibility.Visible;
            this.comments.Visibility = Visibility.Visible;

            smallBatteryView.Visibility = Visibility.Hidden;
            ShowHelpButton(false);

            this.button.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Same layout as the cannot-detect form, but measured from the smaller comments image.
        /// Cancel goes to the charging screen without sending; Send sets the worker to
        /// SENDING_FORM, which posts a "finished" form.
        /// </summary>
        private void stepFORM_FINISHED(object param)
        {
            updateInformation(LocalizedStrings.please_send_your_feedback);

            setActiveBackground("form");
            this.setButtonText(leftButton, LocalizedStrings.CANCEL);
            this.setButtonText(rightButton, LocalizedStrings.SEND);
            this.button.Visibility = Visibility.Hidden;
            ShowHelpButton(false);

            this.imageEmail.Margin = new Thickness(0, 0, 0, imageComments.Margin.Bottom + imageComments.Height + 15);

            this.email.Margin = new Thickness(0, 0, 0, imageEmail.Margin.Bottom + 8);

            this.comments.Height = imageComments.Height - 6;
            this.comments.Margin = new Thickness(0, 0, 0, imageComments.Margin.Bottom + 3);

            this.email.Visibility = Visibility.Visible;
            this.comments.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Changes no UI. Setting CHECKING makes the worker compare versions and start the matching
        /// prompt.
        /// </summary>
        private void stepCHECKED_FOR_UPDATES(object param)
        {
            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.CHECKING;
            }
        }

        /// <summary>
        /// Expects "version" and, when the device reported one, "old_version"; whether
        /// "old_version" is present picks the message that mentions both versions.
        /// </summary>
        private void stepPROMPT_FOR_UPDATE(object param)
        {
            Dictionary<string, string> versions = param as Dictionary<string, string>;
            if (!versions.ContainsKey("old_version"))
            {
                updateInformation(LocalizedStrings.new_version_available_no_old, versions);
            }
            else
            {
                updateInformation(LocalizedStrings.new_version_available, versions);
            }
            this.setButtonText(button, LocalizedStrings.UPDATE_NOW);
            setActiveBackground("band_plugged");
            ShowHelpButton(false);
        }

        /// <summary>
        /// The button leads to stepPROMPT_FOR_SYNC, and from there to stepUPDATE_BAND.
        /// </summary>
        private void stepPROMPT_FOR_APP_UPDATE(object param)
        {
            Dictionary<string, string> versions = param as Dictionary<string, string>;
            updateInformation(LocalizedStrings.update_app, versions);
            this.setButtonText(button, LocalizedStrings.APP_READY);
            setActiveBackground("updateComplete");
            ShowHelpButton(false);

        }

        /// <summary>
        /// Shows the sync message with the warning prefix; the button then starts the update.
        /// </summary>
        private void stepPROMPT_FOR_SYNC(object param)
        {
            this.setActiveBackground("updateComplete");
            updateInformation(addWarning(LocalizedStrings.new_version_requires_sync), null);
            this.setButtonText(button, LocalizedStrings.DONE_SYNCING);
            ShowHelpButton(false);
        }

        /// <summary>
        /// Done goes to the feedback form, and Continue Update starts stepUPDATE_BAND.
        /// </summary>
        private void stepPROMPT_FOR_UPDATE_ANYWAY(object param)
        {
            Dictionary<string, string> versions = param as Dictionary<string, string>;
            updateInformation(LocalizedStrings.already_up_to_date, versions);
            this.setButtonText(leftButton, LocalizedStrings.DONE);
            this.setButtonText(rightButton, LocalizedStrings.CONTINUE_UPDATE);
            this.button.Visibility = Visibility.Hidden;
            setActiveBackground("band_plugged");
            ShowHelpButton(false);
        }

        /// <summary>
        /// The Done button quits the application from this screen.
        /// </summary>
        private void stepALREADY_UPDATED(object param)
        {
            Dictionary<string, string> versions = param as Dictionary<string, string>;
            updateInformation(LocalizedStrings.already_up_to_date, versions);
            this.setButtonText(button, LocalizedStrings.DONE);
            setActiveBackground("band_plugged");
            ShowHelpButton(false);
        }

        /// <summary>
        /// Hides every button, so nothing can be clicked during flashing, and sets UPDATING; the
        /// worker then runs the whole update in one pass.
        /// </summary>
        private void stepUPDATE_BAND(object param)
        {
            updateInformation(LocalizedStrings.updating_firmware);
            this.button.Visibility = Visibility.Hidden;
            this.leftButton.Visibility = Visibility.Hidden;
            this.rightButton.Visibility = Visibility.Hidden;
            ShowHelpButton(false);
            setActiveBackground("band_plugged");
            this.progressBar.Value = 0;
            this.progressBar.ValueLabel = "0%";
            this.progressBar.Visibility = Visibility.Visible;

            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.UPDATING;
            }
        }

        /// <summary>
        /// POLLING keeps the gauge current and notices a disconnect. Done leads to
        /// stepPLEASE_CHARGE.
        /// </summary>
        private void stepUPDATE_FINISHED(object param)
        {
            setActiveBackground("updateComplete");

            Dictionary<string, string> versions = param as Dictionary<string, string>;

            updateInformation(LocalizedStrings.now_up_to_date, versions);
            this.setButtonText(this.button, LocalizedStrings.DONE_SYNCING);

            this.progressBar.Visibility = Visibility.Hidden;
            ShowHelpButton(false);

            lock (scanbusThreadLock)
            {
                scanbusThreadState = ScanbusThreadState.POLLING;
            }
        }

        private void stepEMAIL_FEEDBACK(object param)
        {
            updateInformation(LocalizedStrings.email_feedback);
            this.setButtonText(this.button, LocalizedStrings.OK);
            this.progressBar.Visibility = Visibility.Hidden;
            ShowHelpButton(false);
        }

        /// <summary>
        /// Finish quits the application from this screen.
        /// </summary>
        private void stepPLEASE_CHARGE(object param)
        {
            setActiveBackground("charge");
            updateInformation(LocalizedStrings.please_charge);
            this.setButtonText(this.button, LocalizedStrings.FINISH);
            this.progressBar.Visibility = Visibility.Hidden;
            ShowHelpButton(false);
        }

        #endregion

        #region Threaded Polling Thread

        /// <summary>
        /// Worker loop. Each pass takes the current step and worker state together under the lock,
        /// then acts on the state. Cases ending in continue skip the 500 ms sleep at the bottom,
        /// because they block in device calls or sleep themselves; only WAITING reaches it.
        /// </summary>
        private void FirmwareThread()
        {
            while (true)
            {
                StepDelegate stepState;
                ScanbusThreadState scanbusThreadState;

                lock (scanbusThreadLock)
                {
                    stepState = this.stepState;
                    scanbusThreadState = this.scanbusThreadState;
                }

                switch (scanbusThreadState)
                {
                    case ScanbusThreadState.QUITTING:
                        {
                            return;
                        }
                    case ScanbusThreadState.SENDING_FORM:
                        {
                            // The form type depends on which form screen the send started from:
                            // "finished" for the finished form, "error" otherwise.
                            string formType = @"error";
                            if (stepState.Method.Name.Equals(@"stepFORM_FINISHED"))
                            {
                                formType = @"finished";
                            }

                            string email = null;
                            string comments = null;

                            // The text boxes belong to the UI thread, so their text is read
                            // through a synchronous Dispatcher.Invoke; the captured locals are
                            // filled by the time it returns.
                            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                new ThreadStart(
                                    () =>
                                    {
                                        email = this.email.Text;
                                        comments = this.comments.Text;
                                    }
                                ));

                            Dictionary<string, object> data = buildRestDataDictionary(formType, email, comments);

                            // This only starts an asynchronous POST and returns at once. Before the
                            // app exits below, the worker waits for it to finish.
                            startUrlConnection(@"https://updates.example/nudge/api/updater/feedback", data);

                            // Back to WAITING at once so the form is sent only once; the next
                            // screen sets its own state.
                            lock (scanbusThreadLock)
                            {
                                this.scanbusThreadState = ScanbusThreadState.WAITING;
                            }

                            if (stepState.Method.Name.Equals(@"stepFORM_FINISHED"))
                            {
                                // After the finished form, the charging screen is shown with
                                // formSent true, and it then sets POLLING or
                                // WAIT_FOR_RECONNECTION.
                                startStepOnMainThread(this.stepSUCCESS_BATTERY_CHARGING, true);
                            }
                            else
                            {
                                while (this.restRunning)
                                {
                                    Thread.Sleep(500);
                                }
                                runMethodOnMainThread(new StepDelegate(this.shutdown), null);
                            }

                            continue;
                        }
                    case ScanbusThreadState.SCANNING:
                        {
                            // Blocks for one full scan; RunStepWaitingForBand sets the next state
                            // itself.
                            RunStepWaitingForBand();

                            continue;
                        }
                    case ScanbusThreadState.CHARGING:
                        {
                            // While connected, the gauge refreshes about every 500 ms. On loss,
                            // RunPollDevice shows the disconnected screen and switches the state.
                            if (RunPollDevice(true))
                            {
                                Thread.Sleep(500);
                            }
                            continue;
                        }
                    case ScanbusThreadState.POLLING:
                        {
                            // Same polling as CHARGING, plus one extra: on the charging screen a
                            // full battery re-runs stepSUCCESS_BATTERY_CHARGING so it can switch
                            // to the fully charged message, and lastInformation keeps later passes
                            // from redrawing it.
                            if (RunPollDevice(true))
                            {
                                if (stepState.Method.Name.Equals(@"stepSUCCESS_BATTERY_CHARGING") &&
                                    this.firmwareConnector.GetBatteryPercentage() == 100)
                                {
                                    runMethodOnMainThread(this.stepSUCCESS_BATTERY_CHARGING, null);
                                }
                                Thread.Sleep(500);
                            }
                            continue;
                        }
                    case ScanbusThreadState.WAIT_FOR_RECONNECTION:
                        {
                            // Waits on the device with an argument of 5 and keeps retrying until
                            // the band is back.
                            WaitResult result = firmwareConnector.WaitForUpConnection(5);

                            if (result != WaitResult.WAIT_RESULT_SUCCESS)
                            {
                                continue;
                            }

                            // bandConnected is set before any screen is refreshed, so
                            // stepSUCCESS_BATTERY_CHARGING picks a connected message.
                            lock (scanbusThreadLock)
                            {
                                this.bandConnected = true;
                                this.scanbusThreadState = ScanbusThreadState.POLLING;
                            }

                            // On the feedback form only the state changes, and the form stays as
                            // the user left it. On other screens, such as the disconnected error,
                            // a reconnected message appears and the side buttons are re-enabled,
                            // which turns Try Again back on.
                            if (stepState.Method.Name.Equals(@"stepFORM_FINISHED"))
                            {
                                continue;
                            }
                            else if (!stepState.Method.Name.Equals(@"stepSUCCESS_BATTERY_CHARGING"))
                            {
                                // These helpers are not recorded as steps, so stepState stays on
                                // the error screen and Try Again still reaches previousStepState.
                                runMethodOnMainThread(this.updateInformation, LocalizedStrings.band_reconnected);
                                runMethodOnMainThread(this.setActiveBackground, "band_plugged");
                                runMethodOnMainThread(this.enableDoubleButtons, null);
                            }
                            else
                            {
                                runMethodOnMainThread(this.stepSUCCESS_BATTERY_CHARGING, null);
                            }

                            continue;
                        }
                    case ScanbusThreadState.CHECKING:
                        {
                            // Waits while the connection-report POST from the scan is still in
                            // flight, then compares the device's firmware version with the
                            // embedded one.
                            if (this.restRunning)
                            {
                                Thread.Sleep(500); // wait for REST to finish
                                continue;
                            }

                            string embeddedFirmwareVersion = this.firmwareConnector.GetEmbeddedFirmwareVersion();
                            string firmwareVersion = this.firmwareConnector.GetFirmwareVersion();
                            // An empty device version leads to the update prompt with only
                            // "version", which selects the message without an old version.
                            if (firmwareVersion.Length < 1)
                            {
                                Dictionary<string, string> versions = new Dictionary<string, string>();
                                versions[@"version"] = embeddedFirmwareVersion;
                                this.startStepOnMainThread(this.stepPROMPT_FOR_UPDATE, versions);
                            }
                            else if (isNewer(firmwareVersion, embeddedFirmwareVersion))
                            {
                                if (isPreFlashSyncNeeded(firmwareVersion, embeddedFirmwareVersion))
                                {
                                    Dictionary<string, string> versions = new Dictionary<string, string>();
                                    versions[@"version"] = embeddedFirmwareVersion;
                                    versions[@"old_version"] = firmwareVersion;
                                    this.startStepOnMainThread(this.stepPROMPT_FOR_APP_UPDATE, versions);
                                }
                                else
                                {
                                    Dictionary<string, string> versions = new Dictionary<string, string>();
                                    versions[@"version"] = embeddedFirmwareVersion;
                                    versions[@"old_version"] = firmwareVersion;
                                    this.startStepOnMainThread(this.stepPROMPT_FOR_UPDATE, versions);
                                }
                            }
                            else
                            {
                                // When the device isn't older, the up-to-date screen shows the
                                // device's own version.
                                Dictionary<string, string> versions = new Dictionary<string, string>();
                                versions[@"version"] = firmwareVersion;
                                this.startStepOnMainThread(this.stepALREADY_UPDATED, versions);
                            }

                            // Set after the prompt has run, since Dispatcher.Invoke is
                            // synchronous. The prompt steps set no state, so POLLING stands and
                            // watches for a disconnect while the user decides.
                            lock (scanbusThreadLock)
                            {
                                this.scanbusThreadState = ScanbusThreadState.POLLING;
                            }

                            continue;
                        }
                    case ScanbusThreadState.UPDATING:
                        {
                            // Runs the firmware update, with progress marshalled to the progress
                            // bar, then polls the device once. On success the finished screen
                            // shows the version the device now reports. A failure at either stage
                            // shows the disconnected screen with "update_error", which selects the
                            // update error text.
                            WaitResult result = firmwareConnector.UpdateFirmware(new UpdateProgressDelegate(FirmwareUpdateProgress));
                            if (result == WaitResult.WAIT_RESULT_SUCCESS)
                            {
                                result = firmwareConnector.PollDevice();
                            }
                            else
                            {
                                // WAITING is set before the next step starts because that step
                                // sets its own state, WAIT_FOR_RECONNECTION or POLLING; setting it
                                // afterwards would overwrite that.
                                lock (scanbusThreadLock)
                                {
                                    this.scanbusThreadState = ScanbusThreadState.WAITING;
                                }
                                startStepOnMainThread(this.stepERROR_BAND_DISCONNECTED, "update_error");
                                continue;
                            }
                            if (result == WaitResult.WAIT_RESULT_SUCCESS)
                            {
                                Dictionary<string, string> versions = new Dictionary<string, string>();
                                versions[@"version"] = this.firmwareConnector.GetFirmwareVersion();

                                lock (scanbusThreadLock)
                                {
                                    this.scanbusThreadState = ScanbusThreadState.WAITING;
                                }
                                startStepOnMainThread(this.stepUPDATE_FINISHED, versions);
                            }
                            else
                            {
                                lock (scanbusThreadLock)
                                {
                                    this.scanbusThreadState = ScanbusThreadState.WAITING;
                                }
                                startStepOnMainThread(this.stepERROR_BAND_DISCONNECTED, "update_error");
                            }

                            continue;
                        }
                }

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// One scan, blocking for up to Constants.SCANBUS_MAX_ATTEMPTS tries. The state goes to
        /// WAITING first so the worker won't start another scan, and the result then picks the next
        /// screen.
        /// </summary>
        private void RunStepWaitingForBand()
        {
            WaitResult result = firmwareConnector.WaitForUpConnection(Constants.SCANBUS_MAX_ATTEMPTS);
            lock (scanbusThreadLock)
            {
                this.scanbusThreadState = ScanbusThreadState.WAITING;
            }
            switch (result)
            {
                case WaitResult.WAIT_RESULT_SUCCESS:
                    {
                        // Up to 8 polls about 500 ms apart, stopping early once the battery reads
                        // above 0, so the report and the low-battery check below see a reading. If
                        // none comes, the code goes on with whatever the connector returns.
                        for (int i = 8; i-- > 0 && this.firmwareConnector.GetBatteryPercentage() <= 0; )
                        {
                            this.RunPollDevice(false);
                            if (this.firmwareConnector.GetBatteryPercentage() > 0)
                            {
                                break;
                            }
                            Thread.Sleep(500);
                        }

                        // Reports the connected device with no form_type. The CHECKING state waits
                        // for this POST to finish.
                        Dictionary<string, object> data = buildRestDataDictionary(null, null, null);
                        startUrlConnection(@"https://updates.example/nudge/api/updater", data);

                        // A successful scan resets the count, so a later failure shows the plain
                        // error first.
                        scanbusTryCount = 0;
                        lock (scanbusThreadLock)
                        {
                            this.scanbusThreadState = ScanbusThreadState.POLLING;
                            this.bandConnected = true;
                        }
                        // CHECKED_FOR_UPDATES switches the worker to CHECKING, which overrides the
                        // POLLING set just above. A low battery is warned of once instead, and
                        // that screen switches the worker to CHARGING.
                        if (!this.batteryTooLowAlreadyWarned && this.firmwareConnector.GetBatteryPercentage() < Constants.BATTERY_TOO_LOW)
                        {
                            this.batteryTooLowAlreadyWarned = true;
                            startStepOnMainThread(this.stepERROR_BATTERY_NEEDS_CHARGING, null);
                        }
                        else
                        {
                            startStepOnMainThread(this.stepCHECKED_FOR_UPDATES, null);
                        }
                        break;
                    }
                case WaitResult.WAIT_RESULT_TOO_MANY_DEVICES:
                    {
                        lock (scanbusThreadLock)
                        {
                            this.scanbusThreadState = ScanbusThreadState.WAITING;
                        }
                        // Reset so that, after Try Again, the next failed scan shows the plain
                        // error rather than the form.
                        scanbusTryCount = 0;
                        startStepOnMainThread(this.stepERROR_MULTIPLE_BANDS, null);
                        break;
                    }
                default:
                    {
                        lock (scanbusThreadLock)
                        {
                            this.scanbusThreadState = ScanbusThreadState.WAITING;
                        }
                        // scanbusTryCount counts entries into stepWAITING_FOR_BAND. The first
                        // failed scan (count 1) shows the error with Try Again; the next failure
                        // in a row (count 2) shows the feedback form.
                        if (scanbusTryCount > 1)
                        {
                            startStepOnMainThread(this.stepFORM_CANNOT_DETECT_BAND, null);
                        }
                        else
                        {
                            startStepOnMainThread(this.stepERROR_CANNOT_DETECT_BAND, null);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Checks the device once. When it is connected, the gauge is updated on the UI thread and
        /// true is returned. When it is not, the feedback form and charging screen keep waiting for
        /// the band to return, while any other screen gives way to the disconnected error and the
        /// worker goes to WAITING; false is returned in both cases.
        /// </summary>
        private bool RunPollDevice(bool updateBatteryUI)
        {
            WaitResult result = this.firmwareConnector.WaitForUpConnection(1);
            if (result == WaitResult.WAIT_RESULT_SUCCESS)
            {
                runMethodOnMainThread(new StepDelegate(this.setBatteryPercentage), firmwareConnector.GetBatteryPercentage());
                return true;
            }

            StepDelegate stepState;
            lock (scanbusThreadLock)
            {
                stepState = this.stepState;
            }

            if (stepState.Method.Name.Equals(@"stepFORM_FINISHED") ||
                stepState.Method.Name.Equals(@"stepSUCCESS_BATTERY_CHARGING"))
            {
                // Sends 0 to the gauge; setBatteryPercentage only applies it when the gauge was at
                // 5 or more.
                runMethodOnMainThread(new StepDelegate(this.setBatteryPercentage), 0);

                lock (scanbusThreadLock)
                {
                    this.bandConnected = false;
                    this.scanbusThreadState = ScanbusThreadState.WAIT_FOR_RECONNECTION;
                }
                if (stepState.Method.Name.Equals(@"stepSUCCESS_BATTERY_CHARGING"))
                {
                    // Re-runs the charging screen so it switches to the connect-to-watch-charging
                    // wording; the form screen is left as it is.
                    startStepOnMainThread(new StepDelegate(this.stepSUCCESS_BATTERY_CHARGING), null);
                }
                return false;
            }

            lock (scanbusThreadLock)
            {
                this.scanbusThreadState = ScanbusThreadState.WAITING;
                this.bandConnected = false;
            }
            // A multi-device result gets its own reason. Any other failure passes null, which is
            // shown as a disconnect.
            string reason = null;
            if (result == WaitResult.WAIT_RESULT_TOO_MANY_DEVICES)
            {
                reason = "multiple_bands_connected";
            }

            // When the error screen is already current, it is redrawn without recording.
            // previousStepState then keeps the screen from before the disconnection, and Try Again
            // returns there rather than to the error itself.
            if (!stepState.Method.Name.Equals(@"stepERROR_BAND_DISCONNECTED"))
            {
                startStepOnMainThread(this.stepERROR_BAND_DISCONNECTED, reason);
            }
            else
            {
                startStepOnMainThread(this.stepERROR_BAND_DISCONNECTED, reason, false);
            }

            return false;
        }
        #endregion

        #region Button OnClick Handlers

        private void button_Click(object sender, RoutedEventArgs e)
        {
            StepDelegate stepState;
            lock (scanbusThreadLock)
            {
                stepState = this.stepState;
            }

            // The single button's meaning depends on the current step, matched by method name.
            // Calling startStepOnMainThread from the UI thread runs the next step at once, and
            // steps without a branch are only logged.
            if (stepState.Method.Name.Equals(@"stepINTRODUCTION") ||
                stepState.Method.Name.Equals(@"stepERROR_CANNOT_DETECT_BAND") ||
                stepState.Method.Name.Equals(@"stepERROR_MULTIPLE_BANDS") ||
                stepState.Method.Name.Equals(@"stepERROR_BATTERY_NEEDS_CHARGING"))
            {
                startStepOnMainThread(this.stepWAITING_FOR_BAND, null);
            }
            else if (stepState.Method.Name.Equals(@"stepWAITING_FOR_BAND"))
            {
                // On the waiting screen the button reads Need Help and opens the help page in the
                // default browser.
                System.Diagnostics.Process.Start(@"http://www.updates.example/up/updater/help");
            }
            else if (stepState.Method.Name.Equals(@"stepCHECK_FOR_UPDATES"))
            {
                startStepOnMainThread(this.stepCHECKED_FOR_UPDATES, null);
            }
            else if (stepState.Method.Name.Equals(@"stepPROMPT_FOR_UPDATE"))
            {
                startStepOnMainThread(this.stepUPDATE_BAND, null);
            }
            else if (stepState.Method.Name.Equals(@"stepPROMPT_FOR_APP_UPDATE"))
            {
                startStepOnMainThread(this.stepPROMPT_FOR_SYNC, null);
            }
            else if (stepState.Method.Name.Equals(@"stepPROMPT_FOR_SYNC"))
            {
                startStepOnMainThread(this.stepUPDATE_BAND, null);
            }
            else if (stepState.Method.Name.Equals(@"stepALREADY_UPDATED"))
            {
                Application.Current.Shutdown();
            }
            else if (stepState.Method.Name.Equals(@"stepUPDATE_FINISHED"))
            {
                startStepOnMainThread(this.stepPLEASE_CHARGE, null);
            }
            else if (stepState.Method.Name.Equals(@"stepPLEASE_CHARGE"))
            {
                Application.Current.Shutdown();
            }
            else if (stepState.Method.Name.Equals(@"stepSUCCESS_BATTERY_CHARGING"))
            {
                Application.Current.Shutdown();
            }
            else
            {
                Console.WriteLine(string.Format("Error: button click is unhandled for selector: {0}", stepState.Method.Name));
            }
        }

        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same help page as Need Help on the waiting screen.
            System.Diagnostics.Process.Start(@"http://www.updates.example/up/updater/help");
        }

        private void leftButton_Click(object sender, RoutedEventArgs e)
        {
            StepDelegate stepState;
            lock (scanbusThreadLock)
            {
                stepState = this.stepState;
            }

            // Quit on the cannot-detect form and on the disconnected error; Done on the
            // update-anyway screen leads to the feedback form; Cancel on the finished form shows
            // the charging screen with formSent false.
            if (stepState.Method.Name.Equals(@"stepFORM_CANNOT_DETECT_BAND") ||
                stepState.Method.Name.Equals(@"stepERROR_BAND_DISCONNECTED"))
            {
                Application.Current.Shutdown();
            }
            else if (stepState.Method.Name.Equals(@"stepPROMPT_FOR_UPDATE_ANYWAY"))
            {
                startStepOnMainThread(this.stepFORM_FINISHED, null);
            }
            else if (stepState.Method.Name.Equals(@"stepFORM_FINISHED"))
            {
                startStepOnMainThread(this.stepSUCCESS_BATTERY_CHARGING, false);
            }
            else
            {
                Console.WriteLine(string.Format("Error: button click is unhandled for selector: {0}", stepState.Method.Name));
            }
        }

        private void rightButton_Click(object sender, RoutedEventArgs e)
        {
            StepDelegate stepState;
            lock (scanbusThreadLock)
            {
                stepState = this.stepState;
            }

            // Send on either form: the button is disabled so further clicks can't set SENDING_FORM
            // again while the worker posts.
            if (stepState.Method.Name.Equals(@"stepFORM_CANNOT_DETECT_BAND") ||
                stepState.Method.Name.Equals(@"stepFORM_FINISHED"))
            {
                rightButton.IsEnabled = false;

                lock (scanbusThreadLock)
                {
                    this.scanbusThreadState = ScanbusThreadState.SENDING_FORM;
                }
            }
            else if (stepState.Method.Name.Equals(@"stepERROR_BAND_DISCONNECTED"))
            {
                // Re-runs the screen from before the disconnection with its original parameter,
                // such as a prompt's version dictionary.
                startStepOnMainThread(this.previousStepState, this.previousStepStateParam);
            }
            else if (stepState.Method.Name.Equals(@"stepPROMPT_FOR_UPDATE_ANYWAY"))
            {
                startStepOnMainThread(this.stepUPDATE_BAND, null);
            }
            else
            {
                Console.WriteLine(string.Format("Error: button click is unhandled for selector: {0}", stepState.Method.Name));
            }
        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Showing the help button widens the information box's right margin by the button's width
        /// so the text stays clear of it, and hiding it restores the captured base margin. The
        /// visibility checks make repeated calls do nothing, so the margin is never widened twice.
        /// </summary>
        private void ShowHelpButton(bool show)
        {
            if (show)
            {
                if (helpButton.Visibility != Visibility.Visible)
                {
                    helpButton.Visibility = Visibility.Visible;
                    helpButton.IsEnabled = true;

                    Thickness m = information.Margin;
                    m.Right = mInformationRightMargin + helpButton.Width;
                    information.Margin = m;
                }
            }
            else
            {
                if (helpButton.Visibility != Visibility.Hidden)
                {
                    helpButton.Visibility = Visibility.Hidden;

                    Thickness m = information.Margin;
                    m.Right = mInformationRightMargin;
                    information.Margin = m;
                }
            }
        }

        /// <summary>
        /// Captures the base right margin, then for the listed two-letter UI languages enlarges the
        /// information area, sets its bottom margin to 55 and its font size to 30, and sets the
        /// button and progress bar heights to 45. Any exception is swallowed, which leaves the XAML
        /// layout as it is.
        /// </summary>
        private void AdjustSizing()
        {
            try
            {

                this.mInformationRightMargin = information.Margin.Right;

                HashSet<string> needAdjust = new HashSet<string>() 
                    { "de", "nl", "ja", "fr", "it", "es", "ru", "pt" };
                CultureInfo uiCulture = CultureInfo.CurrentUICulture;
                String cultureName = uiCulture.TwoLetterISOLanguageName;
                if (needAdjust.Contains(cultureName))
                {
                    informationGrid.Height = 140;
                    Thickness gm = informationGrid.Margin;
                    gm.Bottom = 35 + 20;
                    informationGrid.Margin = gm;

                    information.FontSize = 30;
                    
                    button.Height = 45;
                    leftButton.Height = 45;
                    rightButton.Height = 45;
                    progressBar.Height = 45;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Index 0 of GetCommandLineArgs is the program itself, so the first real argument is read
        /// as a culture name, such as "de-DE", and set as the current thread's UI culture. A name
        /// CultureInfo rejects throws and is ignored, which keeps the system culture.
        /// </summary>
        private void parseCommandLine()
        {
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();
            if (commandLineArgs.Length > 1)
            {
                try
                {
                    CultureInfo culture = new CultureInfo(commandLineArgs[1]);
                    Thread.CurrentThread.CurrentUICulture = culture;
                }
                catch
                {
                }
            }
        }
    }
}
