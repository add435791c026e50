/*
 * Windows Forms front end that checks and updates the firmware and FPGA configuration of units
 * reached over a serial port or USB. The two update buttons set _currentOperation and pass the
 * port name to a BackgroundWorker. DoWork dispatches on that field, and the worker code sends
 * status text and progress back to the UI thread through ReportProgress. A firmware update picks a
 * bootloader interface by probing and reads the unit's device type and version. It writes the
 * matching image only if that image is newer or the user forces the update. Version checks and USB
 * diagnostics run directly on the UI thread, and the chosen port is bound to a user setting that
 * is saved when the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using WelroNia.FPGA;
using WelroNia.USB;

namespace WelroNia
{
    public class UpdaterForm : Form
    {
        /// <summary>
        /// Images kept per device family and chosen by SelectFirmwareForDevice; when Cola.rom
        /// exists, the legacy and cutdown fields hold the same instance.
        /// </summary>
        private IFirmwareImage _legacyFirmware, _cutdownFirmware, _armFirmware;
        /// <summary>
        /// Set on the UI thread before RunWorkerAsync and read by DoWork on the worker thread. Both
        /// start buttons stay disabled until RunWorkerCompleted, so another click cannot overwrite
        /// it while a run is in progress.
        /// </summary>
        private Operation _currentOperation;
        private IpOduFirmwareImage _ipOduFirmware;

        private Button connectButton;
        private BackgroundWorker backgroundWorker;
        private ComboBox portCombo;
        private Label label1;
        private TextBox statusText;
        private Button fpgaUpdateButton;
        private ProgressBar progressBar;
        private Button versionCheckButton;
        private Button usbCheckButton;

        private IContainer components = null;

        /// <summary>
        /// The port list is the serial port names plus the "USB" entry, which ConnectAndReprogram
        /// and versionCheckButton_Click compare against to take the USB path instead of opening a
        /// serial port.
        /// </summary>
        public UpdaterForm()
        {
            InitializeComponent();

            // _portNames comes from its field initializer, which runs before this constructor
            // body, so it is already non-null here.
            _portNames.AddRange(SerialPort.GetPortNames());
            _portNames.Add("USB");
            portCombo.DataSource = _portNames;
        }

        /// <summary>
        /// FindFirmwareImage must run first because the format calls below read the fields it sets.
        /// The FPGA version comes from _fpgaVersion, not from a firmware image.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            FindFirmwareImage();
            string legacyVersion = string.Format("CCCAM/CCIDU - Software v{0}, FPGA v{1}",
                _legacyFirmware.BuildNumber, _fpgaVersion.Version);
            string cutdownVersion = string.Format("CCCAM-RXSM - Software v{0}",
                _cutdownFirmware.BuildNumber);
            string armVersion = string.Format("CCIDU-E(E/L) - Software v{0}",
                _armFirmware.BuildNumber);
            string ipOduVersion = string.Format("IP-ODU - Software v{0}",
                _ipOduFirmware.BuildNumber);

            statusText.Text = legacyVersion + Environment.NewLine + cutdownVersion
                + Environment.NewLine + armVersion + Environment.NewLine + ipOduVersion;

            base.OnLoad(e);
        }

        /// <summary>
        /// Cola.rom is a relative path, so it is looked up in the current working directory. If the
        /// file is found, one file-based image serves both Cola and ColaXMega devices; otherwise
        /// each type gets its own built-in image.
        /// </summary>
        private void FindFirmwareImage()
        {
            if (File.Exists("Cola.rom"))
            {
                _legacyFirmware = _cutdownFirmware = new AtmelFirmwareImage("Cola.rom");
            }
            else
            {
                _legacyFirmware = new AtmelFirmwareImage(ImageType.Cola);
                _cutdownFirmware = new AtmelFirmwareImage(ImageType.ColaXMega);
            }
            _armFirmware = new ArmFirmwareImage();
            _ipOduFirmware = new IpOduFirmwareImage();
        }

        /// <summary>
        /// The port combo's Text is bound to ComPort with OnPropertyChanged, so the setting already
        /// holds the last typed or selected port when it is saved here.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Properties.Settings.Default.Save();
            base.OnClosing(e);
        }

        private void connectButton_Click(object sender, EventArgs e)
        {
            StartAsyncOperation(Operation.FirmwareUpdate);
        }

        private void SetStartButtonEnables(bool enabled)
        {
            connectButton.Enabled = enabled;
            fpgaUpdateButton.Enabled = enabled;
        }

        /// <summary>
        /// The buttons are disabled before RunWorkerAsync, which throws if the worker is still
        /// busy, and RunWorkerCompleted enables them again.
        /// </summary>
        private void StartAsyncOperation(Operation operation)
        {
            SetStartButtonEnables(false);
            // Kept in a field because DoWork branches on it. The worker argument carries only the
            // port name: the chosen item, else the name typed in the box.
            _currentOperation = operation;
            backgroundWorker.RunWorkerAsync(portCombo.SelectedItem ?? portCombo.Text);
        }

        /// <summary>
        /// Escape closes the form, and the key is still passed on to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) Close();
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs on the worker thread. Every exception is caught here, so RunWorkerCompleted sees no
        /// error and re-enables the buttons in all cases.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                string portName = (string) e.Argument;
                
                switch (_currentOperation)
                {
                    case Operation.FirmwareUpdate:
                        ConnectAndReprogram(portName);
                        break;
                    case Operation.FPGAUpdate:
                        DoFpgaUpdate(portName);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                // Concatenating ex includes its type, message and stack trace in the dialog text.
                MessageBox.Show("There was a problem during programming:\r\n" + ex);
            }
        }

        /// <summary>
        /// Any value other than "USB" is treated as a serial port name.
        /// </summary>
        private void ConnectAndReprogram(string portName)
        {
            if (portName == "USB")
            {
                ConnectAndReprogramUsbDevice();
            }
            else
            {
                ConnectAndReprogramSerialDevice(portName);
            }
        }

        /// <summary>
        /// Probes the ColCutdown interface first. If no device answers, that interface is disposed
        /// and a SamE70 interface is returned without testing it, so callers decide for themselves
        /// how to treat a missing device. Both interfaces write into the same diagnostics builder,
        /// so its text builds up across the two probes.
        /// </summary>
        private UsbBootloaderInterface FindUsbDevice(StringBuilder diagnostics)
        {
            UsbBootloaderInterface ifc = new ColCutdownBootloaderInterface(backgroundWorker, diagnostics);
            if (ifc.IsDeviceConnected())
            {
                return ifc;
            }
            else
            {
                ifc.Dispose();
                return new SamE70BootloaderInterface(backgroundWorker, diagnostics);
            }
        }

        /// <summary>
        /// Runs on the worker thread, which is why the clipboard is set through SafeSetClipboard.
        /// The diagnostics text includes what both probes in FindUsbDevice recorded.
        /// </summary>
        private void ConnectAndReprogramUsbDevice()
        {
            StringBuilder diagnostics = new StringBuilder();
            using (UsbBootloaderInterface ifc = FindUsbDevice(diagnostics))
            {
                if (!ifc.IsDeviceConnected())
                {
                    SafeSetClipboard(diagnostics.ToString());
                    backgroundWorker.ReportProgress(0, "Didn't find USB device (diagnostics on clipboard)");
                    return;
                }

                Reprogram(ifc);
            }
        }

        private void ConnectAndReprogramSerialDevice(string portName)
        {
            //First try the ATmega - it's less capable, so try it first.
            if (TryConnectAndReprogram(new AtmelSerialBootloaderInterface(portName, backgroundWorker)))
                return;

            TryConnectAndReprogram(new ArmBootloaderInterface(portName, backgroundWorker));
            //If neither of these connect, it's no big deal - we just abandon.
        }

        /// <summary>
        /// The interface is disposed whether or not it connects, so callers pass a new instance
        /// each time. A 5-second probe decides which family answers, and Reprogram then connects
        /// again with its own 10-second timeout. The method returns true even when Reprogram
        /// declines to update or fails to connect.
        /// </summary>
        private bool TryConnectAndReprogram(SerialBootloaderInterfaceBase serialInterface)
        {
            using (SerialBootloaderInterfaceBase ifc = serialInterface)
            {
                if (ifc.TryConnectToBootloader(TimeSpan.FromSeconds(5), backgroundWorker))
                {
                    Reprogram(ifc);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The steps run in this order: connect, choose the image by the device type the bootloader
        /// reports, compare versions, then either write the image bytes or call RunApplication.
        /// </summary>
        private void Reprogram(IBootloaderInterface ifc)
        {
            if (!ConnectToBootloader(ifc)) return;

            IFirmwareImage fw = SelectFirmwareForDevice(ifc.DeviceType);
            if (DeviceShouldbeUpdated(ifc, fw.BuildNumber))
            {
                ifc.ReprogramFirmware(fw.FirmwareBytes);
            }
            else
            {
                ifc.RunApplication();
                backgroundWorker.ReportProgress(0, "Update not required");
            }
        }

        /// <summary>
        /// An unknown type throws ArgumentOutOfRangeException, and DoWork's catch shows it in a
        /// message box.
        /// </summary>
        private IFirmwareImage SelectFirmwareForDevice(ImageType deviceType)
        {
            switch (deviceType)
            {
                case ImageType.Cola:
                    return _legacyFirmware;
                case ImageType.ColaXMega:
                    return _cutdownFirmware;
                case ImageType.Arm:
                    return _armFirmware;
                case ImageType.IpOdu:
                    return _ipOduFirmware;
                default:
                    throw new ArgumentOutOfRangeException("deviceType", deviceType, null);
            }
        }

        /// <summary>
        /// Only a lower device version updates without asking. For example, with an image build of
        /// 42, a device at 41 updates at once, while a device at 42 or 50 brings up the Yes/No
        /// prompt.
        /// </summary>
        private bool DeviceShouldbeUpdated(IBootloaderInterface ifc, int newFirmwareBuildNumber)
        {
            int currentVersion = ifc.ReadVersion();
            if (currentVersion < newFirmwareBuildNumber) return true;

            if (MessageBox.Show(
                    string.Format("This unit already has firmware version {0} - do you want to force an update anyway?", currentVersion),
                    "Version Check", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// On failure it shows a message and returns false, and Reprogram stops without touching
        /// the device.
        /// </summary>
        private bool ConnectToBootloader(IBootloaderInterface ifc)
        {
            backgroundWorker.ReportProgress(0, "Connecting to bootloader...");
            if (!ifc.TryConnectToBootloader(TimeSpan.FromSeconds(10), backgroundWorker))
            {
                MessageBox.Show("Didn't find device");
                return false;
            }

            backgroundWorker.ReportProgress(0, "Connected to bootloader");
            return true;
        }

        /// <summary>
        /// Runs on the UI thread. A null or empty state leaves the status text as it is, and a
        /// percentage of 0 leaves the progress bar as it is. So ReportProgress(0, text) changes
        /// only the text, and the bar is never reset to 0 between runs.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string text = e.UserState as string;
            
            if (!string.IsNullOrEmpty(text))
            {
                statusText.Text = text;
            }

            if (e.ProgressPercentage != 0)
            {
                progressBar.Value = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Raised after DoWork returns, whether it finished normally, returned early or caught an
        /// exception.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetStartButtonEnables(true);
        }

        private void UpdaterForm_Load(object sender, EventArgs e)
        {
            
        }

        private void fpgaUpdateButton_Click(object sender, EventArgs e)
        {
            StartAsyncOperation(Operation.FPGAUpdate);
        }

        /// <summary>
        /// Needs software version 29 or later on the unit. If the unit's FPGA version is equal to
        /// or newer than the bundled one, the user must confirm. The XSVF configuration is sent
        /// through the same port, which the using block disposes afterwards.
        /// </summary>
        private void DoFpgaUpdate(string portName)
        {
            using (var port = new DiagnosticPortInterface(portName))
            {
                var functions = new DiagnosticFunctions(port);

                if (functions.GetSoftwareVersion() < 29)
                {
                    MessageBox.Show("You must update the software first.");
                    return;
                }

                int curFpgaVersion = functions.GetFpgaVersion();
                if (curFpgaVersion >= _fpgaVersion.Version)
                {
                    var result = MessageBox.Show(
                        string.Format("The unit is already running FPGA version {0} - are you sure you want to do an update?", curFpgaVersion),
                        "FPGA Update", MessageBoxButtons.YesNo);
                    if (result != DialogResult.Yes) return;
                }

                XSVFReader xsvfReader = new XSVFReader(port);
                xsvfReader.ProcessBuiltInFpgaConfiguration(backgroundWorker);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. A negative software version or a TimeoutException
        /// falls through to the "doesn't support version queries" message, while any other
        /// exception propagates to the caller.
        /// </summary>
        private void versionCheckButton_Click(object sender, EventArgs e)
        {
            // SelectedItem is typed as object, so the chosen item or the typed text is turned into
            // a string before the "USB" comparison.
            string portName = (portCombo.SelectedItem ?? portCombo.Text).ToString();
            if (portName == "USB")
            {
                DoUsbVersionCheck();
                return;
            }

            using (var port = new DiagnosticPortInterface(portName))
            {
                try
                {
                    var functions = new DiagnosticFunctions(port);

                    int swVersion = functions.GetSoftwareVersion();
                    if (swVersion >= 0)
                    {
                        int fpgaVersion = functions.GetFpgaVersion();

                        string msg = string.Format("Software v{0}, vFPGA {1}", swVersion, fpgaVersion);
                        MessageBox.Show(msg);
                        return;
                    }
                }
                catch (TimeoutException)
                {
                }

                MessageBox.Show("This version of software doesn't support version queries - try doing a software update.");
            }
        }

        /// <summary>
        /// ReadVersion is called on whichever interface FindUsbDevice returns. On a
        /// DeviceCommsException, the exception text followed by the collected diagnostics goes to
        /// the clipboard; other exception types propagate.
        /// </summary>
        private void DoUsbVersionCheck()
        {
            StringBuilder diagnostics = new StringBuilder();

            try
            {
                using (UsbBootloaderInterface ifc = FindUsbDevice(diagnostics))
                {
                    int swVersion = ifc.ReadVersion();

                    string msg = string.Format("Software v{0}", swVersion);
                    MessageBox.Show(msg);
                }
            }
            catch (DeviceCommsException ex)
            {
                SafeSetClipboard(ex + Environment.NewLine + diagnostics);
                MessageBox.Show("There was a problem communicating with the unit (diagnostics on clipboard)");
            }
        }

        private void usbCheckButton_Click(object sender, EventArgs e)
        {
            // The same text is copied to the clipboard and shown in the dialog.
            string diags = HidHelpers.GetHidDiagnostics();
            SafeSetClipboard(diags);
            MessageBox.Show(diags + "\r\nDiagnostics text has been copied to clipboard", "USB Diagnostics");
        }

        /// <summary>
        /// Called from both the worker thread and the UI thread. Invoke is synchronous, so the
        /// clipboard is already set when this method returns on either path.
        /// </summary>
        private void SafeSetClipboard(string text)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => Clipboard.SetText(text)));
            }
            else
            {
                Clipboard.SetText(text);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The port combo's Text is data-bound to the ComPort setting with OnPropertyChanged, so
        /// typing or selecting a port updates the setting immediately.
        /// </summary>
        private void InitializeComponent()
        {
            this.connectButton = new Button();
            this.backgroundWorker = new BackgroundWorker();
            this.label1 = new Label();
            this.statusText = new TextBox();
            this.portCombo = new ComboBox();
            this.fpgaUpdateButton = new Button();
            this.progressBar = new ProgressBar();
            this.versionCheckButton = new Button();
            this.usbCheckButton = new Button();
            this.SuspendLayout();

            this.connectButton.Location = new Point(12, 71);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new Size(75, 37);
            this.connectButton.TabIndex = 0;
            this.connectButton.Text = "Software Update";
            this.connectButton.UseVisualStyleBackColor = true;
            this.connectButton.Click += new EventHandler(this.connectButton_Click);

            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);

            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(29, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Port:";

            this.statusText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.statusText.Location = new Point(13, 114);
            this.statusText.Multiline = true;
            this.statusText.Name = "statusText";
            this.statusText.ReadOnly = true;
            this.statusText.Size = new Size(261, 103);
            this.statusText.TabIndex = 5;
            this.statusText.TabStop = false;

            this.portCombo.DataBindings.Add(new Binding("Text", Properties.Settings.Default, "ComPort", true, DataSourceUpdateMode.OnPropertyChanged));
            this.portCombo.FormattingEnabled = true;
            this.portCombo.Location = new Point(58, 12);
            this.portCombo.Name = "portCombo";
            this.portCombo.Size = new Size(64, 21);
            this.portCombo.TabIndex = 2;
            this.portCombo.Text = Properties.Settings.Default.ComPort;

            this.fpgaUpdateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.fpgaUpdateButton.Location = new Point(184, 71);
            this.fpgaUpdateButton.Name = "fpgaUpdateButton";
            this.fpgaUpdateButton.Size = new Size(90, 37);
            this.fpgaUpdateButton.TabIndex = 4;
            this.fpgaUpdateButton.Text = "FPGA Update";
            this.fpgaUpdateButton.UseVisualStyleBackColor = true;
            this.fpgaUpdateButton.Click += new EventHandler(this.fpgaUpdateButton_Click);

            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(12, 223);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(262, 23);
            this.progressBar.TabIndex = 6;

            this.versionCheckButton.Location = new Point(184, 10);
            this.versionCheckButton.Name = "versionCheckButton";
            this.versionCheckButton.Size = new Size(90, 23);
            this.versionCheckButton.TabIndex = 3;
            this.versionCheckButton.Text = "Version Check";
            this.versionCheckButton.UseVisualStyleBackColor = true;
            this.versionCheckButton.Click += new EventHandler(this.versionCheckButton_Click);

            this.usbCheckButton.Location = new Point(184, 39);
            this.usbCheckButton.Name = "usbCheckButton";
            this.usbCheckButton.Size = new Size(90, 23);
            this.usbCheckButton.TabIndex = 3;
            this.usbCheckButton.Text = "USB Check";
            this.usbCheckButton.UseVisualStyleBackColor = true;
            this.usbCheckButton.Click += new EventHandler(this.usbCheckButton_Click);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(286, 258);
            this.Controls.Add(this.usbCheckButton);
            this.Controls.Add(this.versionCheckButton);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusText);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.portCombo);
            this.Controls.Add(this.fpgaUpdateButton);
            this.Controls.Add(this.connectButton);
            this.Name = "UpdaterForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "WelroNia";
            this.Load += new EventHandler(this.UpdaterForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Tells DoWork which job to run, since the worker argument carries only the port name.
        /// </summary>
        private enum Operation
        {
            FirmwareUpdate,
            FPGAUpdate
        }

        /// <summary>
        /// Supplies the bundled FPGA version shown by OnLoad and compared against the unit's
        /// version in DoFpgaUpdate.
        /// </summary>
        private readonly FpgaVersionReader _fpgaVersion = new FpgaVersionReader();
        /// <summary>
        /// Field initializers run before the constructor body, so this list already exists when the
        /// constructor fills it and binds it to portCombo.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _portNames = new System.Collections.Generic.List<string>();
    }
}
