/*
 * Shows a modal dialog with one or two buttons from any thread and maps the clicked button to a
 * MessageBoxResult. Each Show overload runs its work on the WPF dispatcher thread through
 * InvokeIfNecessary. The two shortest overloads use the main window as owner and fall back to its
 * title, then forward to the full overload. The full overload builds the window, relabels or hides
 * buttons, and translates ShowDialog's outcome. Results are written from inside the lambda into a
 * captured local that starts as Cancel.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace WelroFen
{
    /// <summary>
    /// Interaction logic for CMessageBox.xaml
    /// </summary>
    public partial class CMessageBox : Window
    {
        public CMessageBox()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return this value.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        static public void InvokeIfNecessary(Action action)
        {
            try
            {
                // Without a WPF Application, as in the service process, nothing runs and the
                // caller keeps its default result; any exception thrown by the action is also
                // caught and dropped here.
                if (Application.Current != null)
                {
                    // Dispatcher.Invoke blocks until the action has finished on the UI thread, so
                    // a result captured by the action is set once this method returns.
                    if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                    {
                        Application.Current.Dispatcher.Invoke(action);
                    }
                    else
                    {
                        action.Invoke();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        static public MessageBoxResult Show(string sMessageBoxText)
        {
            var eResult = MessageBoxResult.Cancel;

            InvokeIfNecessary(() =>
            {
                eResult = Show(Application.Current.MainWindow,
                    sMessageBoxText,
                    Application.Current.MainWindow.Title,
                    MessageBoxButton.OK);
            });

            return eResult;
        }

        static public MessageBoxResult Show(string sMessageBoxText,
                                            string sTitle,
                                            MessageBoxButton button = MessageBoxButton.OK)
        {
            var eResult = MessageBoxResult.Cancel;

            InvokeIfNecessary(() =>
            {
                eResult = Show(Application.Current.MainWindow, sMessageBoxText, sTitle, button);
            });

            return eResult;
        }

        static public MessageBoxResult Show(Window Owner,
                                            string sMessageBoxText,
                                            string sTitle,
                                            MessageBoxButton button = MessageBoxButton.OK)
        {
            var eResult = MessageBoxResult.Cancel;

            InvokeIfNecessary(() =>
            {
                var wndMsgBox = new CMessageBox();

                if (string.IsNullOrEmpty(sTitle))
                    sTitle = Application.Current.MainWindow.Title;

                wndMsgBox.Title = sTitle;
                wndMsgBox.MessageText.Text = sMessageBoxText;
                wndMsgBox.Owner = Owner;

                if (button == MessageBoxButton.OK)
                {
                    wndMsgBox.CancelButton.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (button == MessageBoxButton.YesNo)
                {
                    wndMsgBox.OkButton.Content = "Yes";
                    wndMsgBox.CancelButton.Content = "No";
                }

                // ShowDialog returns null or false when the window is closed without a button, so
                // only the OK/Yes button counts as true. For YesNo, clicking the relabelled OK
                // button gives Yes and closing the window gives No.
                if (wndMsgBox.ShowDialog() == true)
                {
                    if ((button == MessageBoxButton.OK) || (button == MessageBoxButton.OKCancel))
                        eResult = MessageBoxResult.OK;
                    else
                        eResult = MessageBoxResult.Yes;
                }
                else
                {
                    if ((button == MessageBoxButton.OK) || (button == MessageBoxButton.OKCancel))
                        eResult = MessageBoxResult.Cancel;
                    else
                        eResult = MessageBoxResult.No;
                }
            });

            return eResult;
        }

    }
}
