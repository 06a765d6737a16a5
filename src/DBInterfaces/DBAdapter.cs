using RG.BioAcceso.Devices;
using System.Xml.Serialization;

namespace RG.BioAcceso.DBInterfaces
{
    /// <summary>
    /// A database the daemon stores records and terminal status in, read from the settings XML.
    /// </summary>
    [XmlInclude(typeof(MysqlAdapter))]
    public abstract class DBAdapter
    {
        protected string name;

        [XmlIgnore]
        public string Name
        {
            get { return name; }
        }

        [XmlIgnore]
        public string Status;

        [XmlIgnore]
        public abstract bool Connected { get; }

        protected abstract void Connect();
        protected abstract bool ExecuteQuery(string query);
        public abstract void InsertFingerprints(TADevice.Fingerprint[] fingerprints);
        public abstract void UpdateNow(TARecordCollection records, TADevice[] devices, RG.BioAcceso.Logging.BAServiceLog log);
        public abstract void Disconnect();
    }
}
