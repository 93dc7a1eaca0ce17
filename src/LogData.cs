/*
 * Holds one row of the log table as strings plus a file count, and adds read-only display variants
 * that reformat dates and caret-separated names. The reader constructor copies the current row of
 * an open SQLite reader, so it must be called after Read has returned true. The parameterless
 * constructor gives an all-empty record.
 */
using System;

namespace WelroFen
{
    public class LogData
    {
        public LogData()
        {
            this.Timestamp = string.Empty;
            this.PatientName = string.Empty;
            this.PatientDob = string.Empty;
            this.StudyUid = string.Empty;
            this.StudyDate = string.Empty;
            this.StudyDescription = string.Empty;
            this.Modality = string.Empty;
            this.FileCount = 0;
            this.Action = string.Empty;
            this.State = string.Empty;
            this.SyvoviaIds = string.Empty;
            this.FileName = string.Empty;
        }

        public LogData(ref System.Data.SQLite.SQLiteDataReader reader)
        {
            // The as string cast turns DBNull or any non-text value into null, which ?? replaces
            // with an empty string, so the text properties are never null.
            this.Timestamp = reader["timestamp"] as string ?? string.Empty;
            this.PatientName = reader["patient_name"] as string ?? string.Empty;
            this.PatientDob = reader["patient_dob"] as string ?? string.Empty;
            this.StudyUid = reader["study_uid"] as string ?? string.Empty;
            this.StudyDate = reader["study_date"] as string ?? string.Empty;
            this.Modality = reader["modalities"] as string ?? string.Empty;
            // Unlike the text columns, this value is cast directly: the column must hold a 64-bit
            // integer, and a null or another type throws InvalidCastException out of the
            // constructor.
            this.FileCount = (Int64)reader["file_count"];
            this.StudyDescription = reader["study_description"] as string ?? string.Empty;
            this.Action = reader["action"] as string ?? string.Empty;
            this.State = reader["state"] as string ?? string.Empty;
            this.SyvoviaIds = reader["syvovia_ids"] as string ?? string.Empty;
            this.FileName = reader["file_name"] as string ?? string.Empty;
        }

        // Database Properties...
        public string Timestamp { get; set; }

        public string PatientName { get; set; }

        public string PatientDob { get; set; }

        public string StudyUid { get; set; }

        public string StudyDate { get; set; }

        public string StudyDescription { get; set; }

        public string Modality { get; set; }

        public Int64 FileCount { get; set; }

        public string Action { get; set; }

        public string State { get; set; }

        public string SyvoviaIds { get; set; }

        public string FileName { get; set; }

        // Display Properties...
        public string TimestampDisplay
        {
            get
            {
                var sTimestamp = this.Timestamp;
                
                // Unparseable text, including the empty default, is returned unchanged; parsed
                // values use the current culture's general date and long time pattern.
                if (DateTime.TryParse(sTimestamp, out var dateTime))
                {
                    sTimestamp = dateTime.ToString("G");
                }

                return sTimestamp;
            }
        }

        public string PatientNameDisplay
        {
            get
            {
                // Edge carets are trimmed first so trailing empty components leave no dangling
                // comma; for example AB^CD^^ becomes AB^CD and then AB, CD.
                var sPatientName = this.PatientName.Trim('^');
                return sPatientName.Replace("^", ", ").Trim();
            }
        }

        public string PatientDobDisplay
        {
            get
            {
                var sPatientDateOfBirth = this.PatientDob;

                // Parsing uses the current culture; on failure the stored text is shown as it is.
                if (DateTime.TryParse(sPatientDateOfBirth, out var dateTime))
                {
                    sPatientDateOfBirth = dateTime.ToShortDateString();
                }

                return sPatientDateOfBirth;
            }
        }

        public string StudyDateDisplay
        {
            get
            {
                var sStudyDateTime = this.StudyDate;

                if (DateTime.TryParse(sStudyDateTime, out var dateTime))
                {
                    sStudyDateTime = dateTime.ToShortDateString();
                }

                return sStudyDateTime;
            }
        }
    }
    
}
