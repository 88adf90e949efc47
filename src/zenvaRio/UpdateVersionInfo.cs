using System;
using System.Runtime.Serialization;

namespace zenvaRio
{
    [DataContract()]
    public class UpdateVersionInfo
    {
        private string version = "0.0.0.0";
        [DataMember()]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        private string updateFile = "";
        [DataMember()]
        public string UpdateFile
        {
            get { return updateFile; }
            set { updateFile = value; }
        }
    }
}
