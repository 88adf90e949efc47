/*
 * Data contract that pairs a data file name with its schema name. Both start as empty strings.
 */
using System.Runtime.Serialization;

using log4net.Appender;

namespace zenvaRio
{
    [DataContract()]
    public class LoadDataFileInfo
    {
        private string dataFile = "";

        [DataMember()]
        public string DataFile
        {
            get { return dataFile; }
            set { dataFile = value; }
        }

        private string dataSchema = "";

        [DataMember()]
        public string DataSchema
        {
            get { return dataSchema; }
            set { dataSchema = value; }
        }
    }
}
