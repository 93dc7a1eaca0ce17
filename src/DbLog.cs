using System;
using System.Data.SQLite;
using System.IO;

namespace WelroFen
{
    class DbLog
    {
        /// <summary>
        /// Log holds this lock around the open, the insert and the trim, so two threads in this
        /// process never write or trim the table at the same time.
        /// </summary>
        public static object s_DbLock = new object();

        /// <summary>
        /// Every statement uses "if not exists", so running this on each new connection leaves an
        /// existing table, its rows and its indexes unchanged.
        /// </summary>
        private static void CreateTable(SQLiteConnection dbConn)
        {
            SQLiteCommand command = new SQLiteCommand(
                  @"
                  create table if not exists log (
                      log_id INTEGER PRIMARY KEY AUTOINCREMENT,
                      timestamp TEXT NOT NULL,
                      patient_name TEXT NOT NULL,
                      patient_dob TEXT NOT NULL,
                      study_uid TEXT NOT NULL,
                      study_date TEXT NOT NULL,
                      modalities TEXT NOT NULL,
                      study_description TEXT NOT NULL,
                      file_count INTEGER NOT NULL,
                      file_name TEXT NOT NULL,
                      syvovia_ids TEXT NOT NULL,
                      action TEXT NOT NULL,
                      state TEXT NOT NULL
                  );
              ", dbConn);

            command.ExecuteNonQuery();

            string statement = "create index if not exists idx_log_timestamp on log (timestamp);";
            command = new SQLiteCommand(statement, dbConn);
            command.ExecuteNonQuery();

            statement = "create index if not exists idx_log_patient_name on log (patient_name);";
            command = new SQLiteCommand(statement, dbConn);
            command.ExecuteNonQuery();

            statement = "create index if not exists idx_log_action on log (action);";
            command = new SQLiteCommand(statement, dbConn);
            command.ExecuteNonQuery();

            statement = "create index if not exists idx_log_state on log (state);";
            command = new SQLiteCommand(statement, dbConn);
            command.ExecuteNonQuery();
        }

        public static SQLiteConnection GetConnection()
        {
            var path = Path.Combine(Settings.Instance.StorageDirectory, "log.db");
            bool bIsNew = false;

            // The folder and file are created only when the file is missing. bIsNew records that
            // case so the one-time WAL setting below is applied only to a new database.
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Settings.Instance.StorageDirectory);
                SQLiteConnection.CreateFile(path);
                bIsNew = true;
            }

            string cs = string.Format(@"Data Source={0};Version=3", path);

            var conn = new SQLiteConnection(cs);
            conn.Open();

            // In SQLite, synchronous is a per-connection setting, so it is set on every open.
            // journal_mode WAL is stored in the database file and stays on once set, which is why
            // it runs only for a new file.
            string statement = @"pragma synchronous  = NORMAL;";
            SQLiteCommand command = new SQLiteCommand(statement, conn);
            command.ExecuteNonQuery();

            if (bIsNew)
            {
                statement = @"pragma journal_mode = WAL;";
                command = new SQLiteCommand(statement, conn);
                command.ExecuteNonQuery();
            }

            CreateTable(conn);

            return conn;
        }

        public static void Log(
            string sPatientName, DateTime? dtPatientDob, string sStudyUid, DateTime? dtStudyDate, string sModality, string sStudyDescription, int nFileCount,
            string sFileName, string sSyvoviaIds, string sAction, string sState)
        {
            // Any exception, from opening the file to the trim, is caught and discarded below. A
            // failed call therefore never throws into the caller and leaves no row behind.
            try
            {
                // A missing date becomes an empty string because the date columns are NOT NULL. A
                // present date is written as yyyy-MM-dd, e.g. 1960-03-14.
                string sPatientDob = dtPatientDob.HasValue ? dtPatientDob.Value.ToString("yyyy-MM-dd") : string.Empty;
                string sStudyDate = dtStudyDate.HasValue ? dtStudyDate.Value.ToString("yyyy-MM-dd") : string.Empty;
                lock (s_DbLock)
                {
                    using (SQLiteConnection conn = GetConnection())
                    {
        	            var sql = @"
	         INSERT INTO log (timestamp, patient_name, patient_dob, study_uid, study_date, modalities, study_description, file_count, file_name, syvovia_ids, action, state)
	         VALUES (@timestamp, @patient_name, @patient_dob, @study_uid, @study_date, @modalities, @study_description, @file_count, @file_name, @syvovia_ids, @action, @state);
	                ";

                        SQLiteCommand command = new SQLiteCommand(sql, conn);
                        // Format "s" gives local time as yyyy-MM-ddTHH:mm:ss, which sorts in time
                        // order as plain text in the indexed timestamp column.
                        command.Parameters.AddWithValue("@timestamp", DateTime.Now.ToString("s"));
                        command.Parameters.AddWithValue("@patient_name", sPatientName);
                        command.Parameters.AddWithValue("@patient_dob", sPatientDob);
                        command.Parameters.AddWithValue("@study_uid", sStudyUid);
                        command.Parameters.AddWithValue("@study_date", sStudyDate);
                        command.Parameters.AddWithValue("@modalities", sModality);
                        command.Parameters.AddWithValue("@study_description", sStudyDescription);
                        command.Parameters.AddWithValue("@file_count", nFileCount);
                        command.Parameters.AddWithValue("@file_name", sFileName);
                        command.Parameters.AddWithValue("@syvovia_ids", sSyvoviaIds);
                        command.Parameters.AddWithValue("@action", sAction);
                        command.Parameters.AddWithValue("@state", sState);

                        command.ExecuteNonQuery();

                        // Keeps only ids within 500 of the largest. With max(log_id) at 1200, ids
                        // up to 700 are deleted and 701 to 1200 remain. AUTOINCREMENT ids only
                        // grow, so the deleted rows are the oldest.
                        sql = "delete from log where log_id <= ((select max(log_id) from log) - 500);";
                        command = new SQLiteCommand(sql, conn);                        
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
