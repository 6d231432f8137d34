/*
 * Parses an error-log file name split on '-' into name parts (year, month, day, device, method,
 * version), together with the file's path, creation time and size. The constructor rejects names
 * it cannot split into 5, 8 or 9 parts and any log that fails IsErrorLogValid. Equals compares the
 * file identity plus these parts. IsInDateInterval matches logs with the same parts whose creation
 * times lie within ErrorLogSearchInterval minutes of each other. ToString emits the object as
 * JSON.
 */
using Britetec.Exceptions;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;

namespace Britetec.Tools
{
    public sealed class ErrorLog
    {
        #region Prototypes
        /// <summary>
        /// These fields are filled only by the constructor and never change afterwards. Every path
        /// that lets the constructor succeed leaves the string fields non-null, which GetHashCode
        /// relies on.
        /// </summary>
        string name;
        string path;
        DateTime dateHour;
        string year;
        string month = null;
        string day = null;
        string device = null;
        string method;
        string frfVersion;
        long size;
        #endregion Prototypes

        #region Constructors
        /// <summary>
        /// Constructors for ErrorLog file from the information extracted from error log name file model.
        /// </summary>
        /// <param name="errorLog">The full path + file.error.txt name.</param>
        public ErrorLog(FileInfo errorLog)
        {
            if (errorLog == null)
            {
                throw new ArgumentNullException("errorLog");
            }

            try
            {
                name = errorLog.Name;
                path = errorLog.DirectoryName;
                // For example, "A-B-12345678-D-V1.error.txt" splits into 5 parts, giving year
                // "12345678", day "D" and version "V1", the text before the first dot.
                string[] parts = errorLog.Name.Split('-');
                switch (parts.Length)
                {
                    // In the five-part form, month, device and method are empty strings. The
                    // validity check and the comparisons then treat them as absent rather than
                    // null.
                    case 5:
                        month = string.Empty;
                        day = parts[3].Trim();
                        device = string.Empty;
                        method = string.Empty;
                        frfVersion = parts[4].Split('.')[0].Trim();
                        break;

                    case 8:
                        month = parts[3].Trim();
                        day = parts[4].Trim();
                        device = parts[5].Trim();
                        method = parts[6].Trim();
                        frfVersion = parts[7].Split('.')[0].Trim();
                        break;

                    // In the nine-part form the version itself contained a '-'. Parts 7 and 8 are
                    // therefore rejoined, so "X-Y.error.txt" yields "X-Y".
                    case 9:
                        month = parts[3].Trim();
                        day = parts[4].Trim();
                        device = parts[5].Trim();
                        method = parts[6].Trim();
                        frfVersion = $"{parts[7].Trim()}-{parts[8].Split('.')[0].Trim()}";
                        break;

                    // This exception is caught just below and rethrown wrapped in
                    // ObjectInitializationException, like any other parse failure.
                    default:
                        throw new ArgumentException("Could not parse.");
                }

                dateHour = errorLog.CreationTime;
                // Parts 0 and 1 are not stored. Part 2 is read after the switch because every
                // accepted length has it.
                year = parts[2].Trim();
                size = errorLog.Length;
            }
            catch (Exception ex)
            {
                // Wrapping gives callers a single exception type for any failure to parse the
                // name, with the original exception kept as the inner exception.
                Logger.Error(ex, "Failed to create the ErrorLog.");
                throw new ObjectInitializationException("Failed to parse the name of the error file.", ex);
            }

            // This check runs outside the try block, so a parsed but invalid log surfaces as
            // FailureException and is not wrapped.
            if (!IsErrorLogValid)
                throw new FailureException();
        }
        #endregion Constructors

        #region Variables
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Measured in minutes, and used by IsInDateInterval as the largest allowed gap between two
        /// logs' creation times.
        /// </summary>
        public static readonly double ErrorLogSearchInterval = 30; //in minutes
        #endregion Variables

        #region Properties
        /// <summary>
        /// The full path + name of the error file, as a single string.
        /// </summary>
        public string FullName
        {
            // The directory and the name are joined with a backslash, which matches Windows paths.
            get { return $@"{path}\{name}"; }
        }

        /// <summary>
        /// The error log file name.
        /// </summary>
        public string FileName
        {
            get { return name; }
        }

        /// <summary>
        /// The size of the file in bytes.
        /// </summary>
        public long Size
        {
            get { return size; }
        }

        public DateTime DateHour
        {
            get { return dateHour; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Checkers if the error log file is valid against some criterias imposed, that will show that it was generated by autotuner.
        /// </summary>
        bool IsErrorLogValid
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                    return false;

                // A name of 13 characters or fewer is rejected even if it split into the right
                // number of parts.
                if (name.Length <= 13)
                    return false;

                if (string.IsNullOrEmpty(path))
                    return false;

                // A creation time later than the current local clock marks the file as invalid.
                if (dateHour > DateTime.Now)
                    return false;

                if (string.IsNullOrEmpty(year))
                    return false;

                // The year part must be exactly 8 characters long.
                if (year.Length != 8)
                    return false;

                // Month, device and method may be empty in the five-part form, so their
                // containment checks apply only when they are present. Day and version are always
                // required.
                if (!string.IsNullOrEmpty(month))
                {
                    if (!name.Contains(month))
                        return false;
                }

                if (string.IsNullOrEmpty(day))
                    return false;

                if (!name.Contains(day))
                    return false;

                if (!string.IsNullOrEmpty(device))
                {
                    if (!name.Contains(device))
                        return false;
                }

                if (!string.IsNullOrEmpty(method))
                {
                    if (!name.Contains(method))
                        return false;
                }

                if (string.IsNullOrEmpty(frfVersion))
                    return false;

                if (!name.Contains(frfVersion))
                    return false;

                // Empty files are rejected.
                if (size <= 0)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Override of the string conversion for the current object.
        /// </summary>
        /// <returns>The object as a string.</returns>
        public override string ToString()
        {
            // With default JsonConvert settings, only the public instance properties are written:
            // FullName, FileName, Size and DateHour.
            return JsonConvert.SerializeObject(this);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ErrorLog))
                return false;
            else
                return Equals(obj as ErrorLog);
        }

        /// <summary>
        /// Two logs are equal only if they share the name, directory, creation time, size and every
        /// parsed name part. The argument must not be null.
        /// </summary>
        public bool Equals(ErrorLog log)
        {
            if (log.name != name)
                return false;

            if (log.path != path)
                return false;

            if (log.dateHour != dateHour)
                return false;

            if (log.size != size)
                return false;

            return HasSameNameParts(log);
        }

        /// <summary>
        /// The match is symmetric because Duration takes the absolute gap. With
        /// ErrorLogSearchInterval at 30, logs created at 10:00 and 10:25 can match, but 10:00 and
        /// 10:31 cannot. Name, path and size are not compared here, only the parsed name parts.
        /// </summary>
        public bool IsInDateInterval(ErrorLog log)
        {
            var postInterval = dateHour - log.dateHour;
            if (postInterval.Duration().TotalMinutes > ErrorLogSearchInterval)
                return false;
            return HasSameNameParts(log);
        }

        /// <summary>
        /// Shared by Equals and IsInDateInterval. It compares the strings parsed from the name
        /// ordinally.
        /// </summary>
        bool HasSameNameParts(ErrorLog log)
        {
            if (log.year != year)
                return false;

            if (log.month != month)
                return false;

            if (log.day != day)
                return false;

            if (log.device != device)
                return false;

            if (log.method != method)
                return false;

            if (log.frfVersion != frfVersion)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // The hash combines every field with seed 1073 and multiplier 37. Large intermediate
            // values wrap in the default unchecked context.
            int hash = 1073 + name.GetHashCode();
            hash = hash * 37 + path.GetHashCode();
            hash = hash * 37 + dateHour.GetHashCode();
            hash = hash * 37 + year.GetHashCode();
            hash = hash * 37 + month.GetHashCode();
            hash = hash * 37 + day.GetHashCode();
            hash = hash * 37 + device.GetHashCode();
            hash = hash * 37 + method.GetHashCode();
            hash = hash * 37 + frfVersion.GetHashCode();
            hash = hash * 37 + size.GetHashCode();
            return hash;
        }
        #endregion Methods
    }
}
