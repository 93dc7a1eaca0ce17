using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelroFen
{
    /// <summary>
    /// Interaction logic for LogTab.xaml...
    /// </summary>
    public partial class LogTab : UserControl
    {
        DispatcherTimer m_RefreshTimer = new DispatcherTimer();

        public LogTab()
        {
            InitializeComponent();

            m_RefreshTimer.Interval = TimeSpan.FromSeconds(30);
            m_RefreshTimer.Tick += RefreshTimer_Tick;
            this.Loaded += LogTab_Loaded;
        }

        private void LoadLog()
        {
            try
            {
                // Shares the database lock with other code, so the connection and read are
                // serialized.
                lock (DbLog.s_DbLock)
                {
                    using (var conn = DbLog.GetConnection())
                    {
                        // The newest entries come first, since timestamp text is sorted in
                        // descending order.
                        var sSql = "select * from log order by timestamp desc";

                        using var command = new System.Data.SQLite.SQLiteCommand(sSql, conn);
                        System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader();

                        // The reader is passed by reference to FillLog, which reads from it; it is
                        // closed afterwards and the command disposed, releasing the statement.
                        FillLog(ref reader);
                        reader.Close();
                    } // using...
                } // lock...
            }
            catch (Exception ex)
            {
                CMessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
            }

            return;
        }

        private void LogTab_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLog();

            // Loaded fires again each time the tab is shown again; the Tick handler is added once,
            // in the constructor, so this only reloads the log and keeps the timer running.
            m_RefreshTimer.Start();
        }

        private void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            LoadLog();
        }

        private void FillLog(ref System.Data.SQLite.SQLiteDataReader reader)
        {
            // The list is cleared first, so each refresh replaces the whole list.
            this.Log.Items.Clear();

            if (reader != null)
            {
                try
                {
                    while (reader.Read())
                    {
                        try
                        {
                            var logData = new LogData(ref reader);
                            Log.Items.Add(logData);
                        }
                        catch (System.Exception exc)
                        {
                            // A bad row shows an error box and the remaining rows are still read.
                            CMessageBox.Show(exc.Message, "Error", MessageBoxButton.OK);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // A failed read ends the list early; the box tells that it is incomplete.
                    CMessageBox.Show(exc.Message, "Error", MessageBoxButton.OK);
                }
            }

            return;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadLog();
        }
    }
}
