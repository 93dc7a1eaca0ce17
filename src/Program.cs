/*
 * Runs one executable in four modes picked by its first argument. With -i it registers itself as
 * an auto-start Windows service through sc.exe and starts it, and with -u it stops and deletes
 * that service. With -s it runs the generic host as that service, and with anything else it opens
 * the WPF main window. The install command line passes -s, so the service control manager starts
 * the process in the hosted branch. Install and uninstall report success or the error text both to
 * the console and in a message box.
 */
using FellowOakDicom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Markup;

namespace WelroFen
{
    internal class Program
    {
        /// <summary>
        /// WPF windows must be created on a single-threaded apartment thread, which the GUI branch
        /// does on this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Process arguments...
            if ((args.Length > 0) && (args[0].Equals("-i", StringComparison.InvariantCultureIgnoreCase)))
            {
                // INSTALL Service...
                InstallService();
            }
            else if ((args.Length > 0) && (args[0].Equals("-u", StringComparison.InvariantCultureIgnoreCase)))
            {
                // UNINSTALL Service...
                InstallService(true);
            }
            else if ((args.Length > 0) && args[0].Equals("-s", StringComparison.InvariantCultureIgnoreCase))
            {
                var builder = Host.CreateApplicationBuilder(args);

                builder.Services.AddWindowsService(options =>
                {
                    options.ServiceName = "SYVOVIA DicomBridge Service";
                });

                // Binds EventLogSettings for the event log logger provider from the logging
                // configuration.
                LoggerProviderOptions.RegisterProviderOptions<
                    EventLogSettings, EventLogLoggerProvider>(builder.Services);

                builder.Services.AddFellowOakDicom();
                builder.Services.AddHostedService<Worker>();

                var host = builder.Build();
                // This call must follow Build: it points fo-dicom's static setup at the host's
                // container, where AddFellowOakDicom registered its services.
                FellowOakDicom.DicomSetupBuilder.UseServiceProvider(host.Services);

                host.Run();
            }
            else
            {
                // WPF formats bound dates and numbers as en-US unless the language is overridden,
                // so this makes display strings follow the user's culture; it must run before any
                // element is created.
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

                // The instance is kept by Application.Current, which CMessageBox needs to find the
                // dispatcher and the main window.
                _ = new System.Windows.Application();

                var wnd = new MainWindow();
                // ShowDialog runs its own message loop in place of Application.Run; Main, and so
                // the process, ends when the window closes.
                wnd.ShowDialog();
            }
        }

        static void InstallService(bool bUninstall = false)
        {
            try
            {
                var serviceName = "SYVOVIA DicomBridge Service";

                if (!bUninstall)
                {
                    // INSTALL Service...
                    /*
                     * Description of these commands is as follows:
                     *   create – create a service.
                     *   auto – can assign a value defined as a startup type.
                     *   "binpath" – specify the path of the service’s binary file, quoted so that a
                     *   path with spaces is not read as a shorter path.
                     */

                    {
                        // Call command line to install service...
                        var process = new Process();
                        // sc.exe needs a space after each option's equals sign. The binary path is
                        // wrapped in escaped quotes so a path containing spaces stays one token,
                        // and -s follows it for the service branch.
                        process.StartInfo = new ProcessStartInfo
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            FileName = "sc.exe",
                            Arguments = string.Format("create \"{0}\" start= auto binpath= \"\\\"{1}\\\" -s\"", serviceName, Environment.ProcessPath)
                        };

                        process.Start();
                        process.WaitForExit();

                        // A non-zero exit code is turned into an exception carrying sc.exe's
                        // output, which the outer catch shows.
                        if (process.ExitCode != 0)
                        {
                            throw new Exception(string.Format("Installation failed for service '{0}':\n{1}", serviceName, process.StandardOutput.ReadToEnd()));
                        }
                    }

                    Console.WriteLine("Installation successful, starting service '{0}'", serviceName);
                    MessageBox.Show(string.Format("Installation successful, starting service '{0}'", serviceName));

                    // Start service...
                    var ctrl = new ServiceController(serviceName);
                    var timeout = TimeSpan.FromMilliseconds(15 * 1000);
                    ctrl.Start();
                    // Throws a timeout exception if the service is not Running within 15 seconds;
                    // the outer catch then reports it, and the service stays installed.
                    ctrl.WaitForStatus(ServiceControllerStatus.Running, timeout);

                }
                else
                {
                    // UNINSTALL Service...
                    try
                    {
                        // Stop it first...
                        var ctrl = new ServiceController(serviceName);
                        var timeout = TimeSpan.FromMilliseconds(15 * 1000);
                        // A failed stop, for example on a service that is not running, is caught
                        // here so the delete below still runs.
                        ctrl.Stop();
                        ctrl.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    catch (Exception ex)
                    {
                        var sErr = ex.Message;
                        if (ex.InnerException != null)
                            sErr = ex.InnerException.Message;
                    }

                    // Call command line to uninstall service...
                    var process = new Process();
                    process.StartInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        FileName = "sc.exe",
                        Arguments = string.Format("delete \"{0}\"", serviceName)
                    };

                    process.Start();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        throw new Exception(string.Format("Uninstall failed for service '{0}':\n{1}", serviceName, process.StandardOutput.ReadToEnd()));
                    }

                    Console.WriteLine("Uninstall successful, service '{0}'", serviceName);
                    MessageBox.Show(string.Format("Uninstall successful, service '{0}'", serviceName));
                }
            }
            catch (Exception ex)
            {
                // When an inner exception exists, its message is shown in place of the outer one.
                var sErr = ex.Message;
                if (ex.InnerException != null)
                    sErr = ex.InnerException.Message;

                Console.WriteLine(sErr);
                MessageBox.Show(sErr);
            }

            return;
        }
    }
}
