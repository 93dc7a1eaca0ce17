/*
 * Lets the user view and edit the shared settings in a WPF tab. On the first Loaded event, the
 * boxes and checkboxes are filled from Settings.Instance, and each checkbox enables or disables
 * the inputs of its section. Save runs Validate, copies the parsed values into Settings.Instance,
 * writes the file and refills the boxes. Cancel refills the boxes from the in-memory settings
 * without reading the file. The echo button validates the form and sends a DICOM C-ECHO through
 * fo-dicom's client, using the values in the boxes rather than the saved ones.
 */
using FellowOakDicom.Network.Client;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UserControl = System.Windows.Controls.UserControl;

namespace WelroFen
{
    /// <summary>
    /// Interaktionslogik für SettingsTab.xaml
    /// </summary>
    public partial class SettingsTab : UserControl
    {
        /// <summary>
        /// Set by LoadSettings and checked in the Loaded handler. WPF can raise Loaded again when
        /// the control is re-attached, and a second fill would overwrite edits that are not yet
        /// saved.
        /// </summary>
        private bool m_bSettingsLoaded = false;

        public SettingsTab()
        {
            InitializeComponent();
            Loaded += SettingsTab_Loaded;
        }

        /// <summary>
        /// The checkbox states are applied to the enable flags here too, because setting IsChecked
        /// in code does not raise the Click handlers that normally do this.
        /// </summary>
        private void LoadSettings()
        {
            StoragePath.Text = Settings.Instance.StorageDirectory;
            DicomReceiveActive.IsChecked = Settings.Instance.ReceiveData;
            EnableReceiveEdit(Settings.Instance.ReceiveData);
            ReceivePort.Text = Settings.Instance.ReceivePort.ToString();
            ReceiveTimeout.Text = Settings.Instance.ReceiveTimeoutSeconds.ToString();
            // "X4" shows each tag part as four upper-case hex digits, so a group of 16 shows as
            // "0010" and 0 shows as "0000".
            SyvoviaIdTagGroup.Text = Settings.Instance.SyvoviaIdGroup.ToString("X4");
            SyvoviaIdTagElement.Text = Settings.Instance.SyvoviaIdElement.ToString("X4");
            DicomSendActive.IsChecked = Settings.Instance.SendData;
            EnableSendEdit(Settings.Instance.SendData);
            SendAddress.Text = Settings.Instance.SendAddress;
            SendPort.Text = Settings.Instance.SendPort.ToString();
            SendCalledAETitle.Text = Settings.Instance.SendCalledAet.ToString();
            SendCallingAETitle.Text = Settings.Instance.SendCallingAet.ToString();
            KeepFailedDays.Text = Settings.Instance.KeepFailedDays.ToString();

            m_bSettingsLoaded = true;
        }

        private void SettingsTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading is skipped in the designer, where reading Settings.Instance would touch the
            // settings file.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            if (!m_bSettingsLoaded)
            {
                LoadSettings();
            }
        }

        private void Number_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typed text that holds any non-digit, so letters and minus signs are refused.
            // Validate still parses every value, since this filter runs only on text input events.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void HexNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Applies the same filter to the hex tag boxes but lets a to f through in either case.
            // The x of a "0x" prefix is refused, which matches NumberStyles.HexNumber not
            // accepting that prefix.
            Regex regex = new Regex("[^0-9a-fA-F]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void DicomReceiveActive_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool. A null state leaves the enable flags as they are.
            if (DicomReceiveActive.IsChecked.HasValue)
            {
                EnableReceiveEdit(DicomReceiveActive.IsChecked.Value);
            }
        }

        private void EnableReceiveEdit(bool bEnable)
        {
            ReceivePort.IsEnabled = bEnable;
            ReceiveTimeout.IsEnabled = bEnable;
            SyvoviaIdTagGroup.IsEnabled = bEnable;
            SyvoviaIdTagElement.IsEnabled = bEnable;
        }

        private void DicomSendActive_Click(object sender, RoutedEventArgs e)
        {
            if (DicomSendActive.IsChecked.HasValue)
            {
                EnableSendEdit(DicomSendActive.IsChecked.Value);
            }
        }

        private void EnableSendEdit(bool bEnable)
        {
            SendAddress.IsEnabled = bEnable;
            SendPort.IsEnabled = bEnable;
            SendCalledAETitle.IsEnabled = bEnable;
            SendCallingAETitle.IsEnabled = bEnable;
            SendDicomEchoButton.IsEnabled = bEnable;
        }

        private void StorageSelectBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the folder named in the box. The chosen folder is only written
            // into the box; it reaches the settings on Save.
            OpenFolderDialog dlg = new OpenFolderDialog
            {
                Title = "Select Storage Folder",
                InitialDirectory = StoragePath.Text.Trim()
            };

            if (dlg.ShowDialog() == true)
            {
                StoragePath.Text = dlg.FolderName;
            }
        }

        /// <summary>
        /// Checks the controls in screen order and stops at the first error with a message. The
        /// storage folder and the retention days are always checked, the receive and send sections
        /// only when their checkbox is ticked, and the storage folder is created as a side effect.
        /// </summary>
        private bool Validate()
        {

            try
            {
                // A trailing backslash is removed so that "C:\Data\" and "C:\Data" are stored the
                // same way, but a root such as "C:\" keeps it; the trimmed text is written back to
                // the box.
                StoragePath.Text = Path.TrimEndingDirectorySeparator(StoragePath.Text.Trim());
                // Creation errors are ignored here so that the Exists check below reports every
                // failure with one message. An existing folder is left as it is.
                try
                {
                    Directory.CreateDirectory(StoragePath.Text);
                }
                catch (Exception) { }

                if (!Directory.Exists(StoragePath.Text))
                {
                    CMessageBox.Show("The storage folder can not be created.", "Error");
                    return false;
                }

                uint days = 0;
                // A uint parse refuses negative values, so "-1" fails here.
                if (!uint.TryParse(KeepFailedDays.Text.Trim(), out days))
                {
                    CMessageBox.Show("The days for keeping failed data must be a number.", "Error");
                    return false;
                }

                if (DicomReceiveActive.IsChecked.GetValueOrDefault())
                {
                    int port = 0;
                    // Each numeric check parses the same trimmed text that SaveButton_Click parses
                    // later, so a value that passes here also parses there.
                    if (!int.TryParse(ReceivePort.Text.Trim(), out port))
                    {
                        CMessageBox.Show("The port for receiving DICOM must be a number.", "Error");
                        return false;
                    }

                    uint Timeout = 0;
                    if (!uint.TryParse(ReceiveTimeout.Text.Trim(), out Timeout))
                    {
                        CMessageBox.Show("The timeout for receiving DICOM must be a number.", "Error");
                        return false;
                    }

                    ushort group = 0;
                    // An empty box passes and Save then stores 0. Otherwise the text is read as
                    // hex: "0010" gives 16, while "10000" fails because it exceeds the ushort
                    // limit of 65535.
                    if (!String.IsNullOrWhiteSpace(SyvoviaIdTagGroup.Text.Trim()) && !ushort.TryParse(SyvoviaIdTagGroup.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out group))
                    {
                        CMessageBox.Show("The Syvovia-ID group for receiving DICOM must be a number.", "Error");
                        return false;
                    }

                    ushort element = 0;
                    if (!String.IsNullOrWhiteSpace(SyvoviaIdTagElement.Text.Trim()) && !ushort.TryParse(SyvoviaIdTagElement.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out element))
                    {
                        CMessageBox.Show("The Syvovia-ID element port for receiving DICOM must be a number.", "Error");
                        return false;
                    }
                }

                if (DicomSendActive.IsChecked.GetValueOrDefault())
                {
                    string sHost = SendAddress.Text.Trim();
                    // The pattern allows only letters, digits, dots and hyphens. A host name or a
                    // dotted IPv4 address passes, while an IPv6 address with colons or an empty
                    // box fails.
                    var regex = new Regex(@"^[0-9a-zA-Z.\-]+$");
                    if (!regex.IsMatch(sHost) || !Uri.IsWellFormedUriString(sHost, UriKind.Relative))
                    {
                        CMessageBox.Show("The address for sending DICOM has an incorrect format.", "Error");
                        return false;
                    }

                    int port = 0;
                    if (!int.TryParse(SendPort.Text.Trim(), out port))
                    {
                        CMessageBox.Show("The port for sending DICOM must be a number.", "Error");
                        return false;
                    }

                    if (!IsCorrectAET(SendCalledAETitle.Text.Trim()))
                    {
                        CMessageBox.Show("The AE-Title of the DICOM send receiver has an incorrect format.", "Error");
                        return false;
                    }

                    if (!IsCorrectAET(SendCallingAETitle.Text.Trim()))
                    {
                        CMessageBox.Show("The AE-Title of the DICOM sender has an incorrect format.", "Error");
                        return false;
                    }
                }
            }
            catch (Exception Exp)
            {
                // Any exception during the checks is shown with its own message and makes Validate
                // return false.
                CMessageBox.Show(Exp.Message, "Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// An AE title must have 1 to 16 characters after trimming. For example, "SYVOVIA_DCM" (11
        /// characters) passes, while an empty box or a 17-character title fails.
        /// </summary>
        private bool IsCorrectAET(string sAet)
        {
            sAet = sAet.Trim();
            if(String.IsNullOrEmpty(sAet) || sAet.Length > 16)
            {
                return false;
            }

            // The class covers printable ASCII from space to tilde except the backslash, which
            // DICOM reserves as a value separator. So "A\B", or a title holding a tab, fails.
            var regex = new Regex("^[ -\\[\\]-~]+$");
            if (!regex.IsMatch(sAet))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks up the logical tree through Parent from sender and returns the first Window it
        /// meets. It returns null when sender is not a FrameworkElement or the chain ends without a
        /// Window.
        /// </summary>
        public static Window? GetWindow(object sender)
        {
            FrameworkElement? parent = null;
            if (sender is FrameworkElement)
            {
                FrameworkElement element = (FrameworkElement)sender;
                while (element != null)
                {
                    if (element.Parent is FrameworkElement)
                    {
                        element = (FrameworkElement)element.Parent;
                        if (element is Window)
                        {
                            break;
                        }
                    }
                    else
                        element = null!;
                }
                parent = element;
            }
            if (parent is Window)
                return (Window)parent;
            return null;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is written to Settings.Instance unless every check passes.
                if (!Validate())
                {
                    return;
                }

                Settings.Instance.StorageDirectory = StoragePath.Text.Trim();
                uint days = 0;

                // Validate has checked the days, so the parse succeeds here.
                if(uint.TryParse(KeepFailedDays.Text.Trim(), out days))
                {
                    Settings.Instance.KeepFailedDays = days;
                }

                // When receiving is off, only the flag is stored. The port, timeout and tag keep
                // their earlier values, and LoadSettings shows them again.
                Settings.Instance.ReceiveData = DicomReceiveActive.IsChecked.GetValueOrDefault();
                if (Settings.Instance.ReceiveData)
                {
                    int port = 0;
                    if (int.TryParse(ReceivePort.Text.Trim(), out port))
                    {
                        Settings.Instance.ReceivePort = port;
                    }

                    UInt32 timeout = 0;
                    if (UInt32.TryParse(ReceiveTimeout.Text.Trim(), out timeout))
                    {
                        Settings.Instance.ReceiveTimeoutSeconds = timeout;
                    }

                    // An empty box stores 0 for this tag part. A value that still fails to parse
                    // keeps the old one.
                    if (string.IsNullOrWhiteSpace(SyvoviaIdTagGroup.Text.Trim()))
                    {
                        Settings.Instance.SyvoviaIdGroup = 0;
                    }
                    else
                    {
                        ushort group = 0;
                        if (ushort.TryParse(SyvoviaIdTagGroup.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out group))
                        {
                            Settings.Instance.SyvoviaIdGroup = group;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(SyvoviaIdTagElement.Text.Trim()))
                    {
                        Settings.Instance.SyvoviaIdElement = 0;
                    }
                    else
                    {
                        ushort element = 0;
                        if (ushort.TryParse(SyvoviaIdTagElement.Text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out element))
                        {
                            Settings.Instance.SyvoviaIdElement = element;
                        }
                    }
                }

                // As with receiving, turning sending off stores only the flag and keeps the
                // address, port and AE titles.
                Settings.Instance.SendData = DicomSendActive.IsChecked.GetValueOrDefault();
                if (Settings.Instance.SendData)
                {
                    Settings.Instance.SendAddress = SendAddress.Text.Trim();

                    int port = 0;
                    if (int.TryParse(SendPort.Text.Trim(), out port))
                    {
                        Settings.Instance.SendPort = port;
                    }

                    Settings.Instance.SendCallingAet = SendCallingAETitle.Text.Trim();
                    Settings.Instance.SendCalledAet = SendCalledAETitle.Text.Trim();
                }

                // The new values are already in the shared instance. If Save fails, the program
                // keeps using them in memory and the refill below shows them, while the file still
                // holds the old ones.
                if (Settings.Instance.Save())
                {
                    CMessageBox.Show("Settings saved");
                }
                else
                {
                    CMessageBox.Show("Saving settings failed");
                }

                // The refill shows the stored form of each value; for example, a group typed as
                // "10" comes back as "0010".
                LoadSettings();
            }
            catch (Exception Exp)
            {
                CMessageBox.Show(Exp.Message, "Error");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Reverts the boxes to the values in Settings.Instance. These are the last saved
            // values, unless a failed Save left newer ones in memory.
            LoadSettings();
            CMessageBox.Show("Settings reset");
        }

        /// <summary>
        /// This is async void because it is an event handler. Exceptions from the awaited calls are
        /// caught below and shown, so none escape to the dispatcher.
        /// </summary>
        private async void SendDicomEchoButton_Click(object sender, RoutedEventArgs e)
        {
            // The whole form is validated, including the storage folder, which Validate may
            // create, even though the echo uses only the send fields.
            if(!Validate()) { return; }

            int port = 0;
            if (!int.TryParse(SendPort.Text.Trim(), out port))
            {
                return;
            }

            try
            {
                // The false argument turns TLS off. The last two arguments set the calling and
                // called AE titles, in that order.
                var client = DicomClientFactory.Create(SendAddress.Text.Trim(), port, false, SendCallingAETitle.Text.Trim(), SendCalledAETitle.Text.Trim());
                FellowOakDicom.Network.DicomCEchoResponse? response = null;

                // response stays null unless this callback runs. That is how a send that completes
                // without an echo answer is told apart from a success.
                await client.AddRequestAsync(new FellowOakDicom.Network.DicomCEchoRequest
                {
                    OnResponseReceived = (rq, r) => response = r
                });

                await client.SendAsync();
                if(response != null) 
                { 
                    CMessageBox.Show("DICOM Echo successful.");
                }
                else
                {
                    CMessageBox.Show("DICOM Echo failed.");
                }
            }
            catch(Exception ex) 
            {
                CMessageBox.Show("DICOM Echo failed:\n\n" + ex.Message);
            }
        }
    }
}
