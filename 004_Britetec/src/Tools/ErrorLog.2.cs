/*
 * Wraps one error-log file and the fields parsed from its dash-separated name so that logs can be
 * compared. The constructor splits the name and fills the fields from fixed positions. It reads
 * the creation time and size from the FileInfo, then runs CheckContent and throws if any field
 * fails. Equals matches two logs on path, creation time, size and every parsed field. The
 * threshold comparison drops path and size and lets creation times differ by up to 30 minutes;
 * both comparisons end in CommonEquals.
 */
using Britetec.Exceptions;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.IO;

namespace Britetec.Tools
{
    public sealed class ErrorLog
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read as minutes by EqualsWithDifferenceMinutesBetweenDateHourThreshold; a gap exactly
        /// equal to it still counts as a match.
        /// </summary>
        public static readonly double DEFAULT_DIFFERENCE_MINUTES_THRESHOLD = 30;

        private string m_FileName;
        private string m_DirectoryName;
        private DateTime m_DateHour;
        /// <summary>
        /// Third dash-separated part of the name; CheckContent rejects it unless it has exactly
        /// eight characters.
        /// </summary>
        private string m_Version;
        private string m_Model;
        private string m_MachineNumber;
        private string m_FuelType;
        private string m_Hardware;
        /// <summary>
        /// Text of the last segment before its first dot; for nine-part names, the last two
        /// segments joined with a dash.
        /// </summary>
        private string m_SoftwareVersion;
        private long m_Size;

        public string FullName { get { return Path.Combine(m_DirectoryName, m_FileName); } }
        public string FileName { get { return m_FileName; } }
        public long Size { get { return m_Size; } }
        public DateTime DateHour { get { return m_DateHour; } }

        public ErrorLog(FileInfo fi)
        {
            if (fi == null)
                throw new ArgumentNullException(nameof(fi));

            try
            {
                m_FileName = fi.Name;
                m_DirectoryName = fi.DirectoryName;

                // For example, 'a-b-01020304-M1-77-DSL-HW-S5.log' splits into eight parts: model
                // M1, machine number 77, fuel DSL, hardware HW and software version S5.
                var split = fi.Name.Split('-');
                switch (split.Length)
                {
                    // Five-part names carry no model, fuel or hardware; these become empty strings
                    // rather than null, which keeps GetHashCode and the Contains checks off null
                    // values.
                    case 5:
                        m_Model = string.Empty;
                        m_MachineNumber = split[3].Trim();
                        m_FuelType = string.Empty;
                        m_Hardware = string.Empty;
                        m_SoftwareVersion = split[4].Split('.').First().Trim();
                        break;
                    case 8:
                        m_Model = split[3].Trim();
                        m_MachineNumber = split[4].Trim();
                        m_FuelType = split[5].Trim();
                        m_Hardware = split[6].Trim();
                        m_SoftwareVersion = split[7].Split('.').First().Trim();
                        break;
                    case 9:
                        m_Model = split[3].Trim();
                        m_MachineNumber = split[4].Trim();
                        m_FuelType = split[5].Trim();
                        m_Hardware = split[6].Trim();
                        // With nine parts the software version itself held a dash; for example, S5
                        // and 2.log give S5-2.
                        m_SoftwareVersion = string.Format("{0}-{1}", split[7].Trim(), split[8].Split('.').First().Trim());
                        break;
                    default:
                        // Thrown inside the try, so the caller receives it wrapped in
                        // ObjectInitializationException.
                        throw new ArgumentException("El nombre del archivo no presenta un formato conocido");
                }

                m_DateHour = fi.CreationTime;
                // Read after the switch, which has already required at least five parts, so index
                // 2 exists.
                m_Version = split[2].Trim();
                m_Size = fi.Length;
            }
            catch (Exception ex)
            {
                // Any parsing failure, including the unknown-format case, is logged and rethrown
                // with the original as the inner exception.
                logger.Error(ex, "Error al crear el objeto errorLog");
                throw new ObjectInitializationException("Error al crear el objeto errorLog", ex);
            }

            // cuando se termina de cargar todo que se compruebe que todo es correcto
            if (!CheckContent())
                throw new FailureException();
        }

        /// <summary>
        /// Each parsed part must still appear in the file name, the version must have eight
        /// characters, the creation time can't lie in the future and the file can't be empty. Empty
        /// model, fuel and hardware pass, since five-part names produce them.
        /// </summary>
        private bool CheckContent()
        {
            if (string.IsNullOrEmpty(m_FileName))
                return false;
            if (m_FileName.Length <= 13) // con un fichero de 13 caracteres se asegura no throw index out of range
                return false;
            if (string.IsNullOrEmpty(m_DirectoryName))
                return false;
            if (m_DateHour > DateTime.Now)
                return false;
            if (string.IsNullOrEmpty(m_Version))
                return false;
            if (m_Version.Length != 8) // para asegurar que se cuenta con el tamaño de la versión
                return false;
            if (!string.IsNullOrEmpty(m_Model) && !m_FileName.Contains(m_Model))
                return false;
            if (string.IsNullOrEmpty(m_MachineNumber))
                return false;
            if (!m_FileName.Contains(m_MachineNumber))
                return false;
            if (!string.IsNullOrEmpty(m_FuelType)) // puede ser vacio
                if (!m_FileName.Contains(m_FuelType))
                    return false;
            if (!string.IsNullOrEmpty(m_Hardware)) // puede ser vacio
                if (!m_FileName.Contains(m_Hardware))
                    return false;
            if (string.IsNullOrEmpty(m_SoftwareVersion))
                return false;
            if (!m_FileName.Contains(m_SoftwareVersion))
                return false;
            if (m_Size <= 0)
                return false;

            return true;
        }

        public override string ToString()
        {
            // With default Json.NET settings only public properties are written, so the output
            // holds FullName, FileName, Size and DateHour but none of the parsed name fields.
            return JsonConvert.SerializeObject(this);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ErrorLog))
            {
                return false;
            }

            return this.Equals(obj as ErrorLog);
        }

        /// <summary>
        /// Full equality: same file name, directory, creation time and size, then the parsed name
        /// fields through CommonEquals.
        /// </summary>
        public bool Equals(ErrorLog obj)
        {
            if (obj.m_FileName != this.m_FileName) return false;
            if (obj.m_DirectoryName != this.m_DirectoryName) return false;
            if (obj.m_DateHour != this.m_DateHour) return false;
            if (obj.m_Size != this.m_Size) return false;

            return this.CommonEquals(obj);
        }

        /// <summary>
        /// File name, directory and size are ignored, and creation times may differ by up to the
        /// threshold in either direction, since Duration drops the sign. For example, 10:00 and
        /// 10:30 pass, while 10:00 and 10:31 do not.
        /// </summary>
        public bool EqualsWithDifferenceMinutesBetweenDateHourThreshold(ErrorLog obj)
        {
            //if difference is equal or less than 30 minutes compare params
            var result = this.m_DateHour - obj.m_DateHour;
            if (result.Duration().TotalMinutes > DEFAULT_DIFFERENCE_MINUTES_THRESHOLD)
                return false;

            return this.CommonEquals(obj);
        }

        private bool CommonEquals(ErrorLog obj)
        {
            if (obj.m_Version != this.m_Version) return false;
            if (obj.m_Model != this.m_Model) return false;
            if (obj.m_MachineNumber != this.m_MachineNumber) return false;
            if (obj.m_FuelType != this.m_FuelType) return false;
            if (obj.m_Hardware != this.m_Hardware) return false;
            if (obj.m_SoftwareVersion != this.m_SoftwareVersion) return false;

            return true;
        }

        /// <summary>
        /// Mixes every field with multiplier 37 under unchecked, so overflow wraps instead of
        /// throwing.
        /// </summary>
        public override int GetHashCode()
        {
            int hashcode = 1073;

            unchecked
            {
                hashcode = hashcode + m_FileName.GetHashCode();
                hashcode = (hashcode * 37) + m_DirectoryName.GetHashCode();
                hashcode = (hashcode * 37) + m_DateHour.GetHashCode();
                hashcode = (hashcode * 37) + m_Version.GetHashCode();
                hashcode = (hashcode * 37) + m_Model.GetHashCode();
                hashcode = (hashcode * 37) + m_MachineNumber.GetHashCode();
                hashcode = (hashcode * 37) + m_FuelType.GetHashCode();
                hashcode = (hashcode * 37) + m_Hardware.GetHashCode();
                hashcode = (hashcode * 37) + m_SoftwareVersion.GetHashCode();
                hashcode = (hashcode * 37) + m_Size.GetHashCode();
            }
            return hashcode;
        }
    }
}
