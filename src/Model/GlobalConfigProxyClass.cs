namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// This class is used as a temp proxy to copy over
    /// global settings for the bootstrap plugin to read
    /// these values.
    /// 
    /// Bootstrap plugin is being run in a separate app domain than
    /// the main ec2 service app domain and thus it is hard to pass the
    /// state information over.
    /// </summary>
    public class GlobalConfigProxyClass
    {

        /// <summary>
        /// All three default to true, which is what a proxy built without a settings row reports.
        /// </summary>
        private bool m_WaitForMetaDataAvailable = true;
        private bool m_ManageAutoShutdown = true;
        private bool m_SetDnsSuffixList = true;

        public GlobalConfigProxyClass()
        {
        }

        public GlobalConfigProxyClass(Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.GlobalSettingsRow settingRow)
        {
            // A null row keeps the defaults instead of throwing.
            if (settingRow != null)
            {
                this.m_SetDnsSuffixList = settingRow.SetDnsSuffixList;
                this.m_ManageAutoShutdown = settingRow.ManageShutdown;
                this.m_WaitForMetaDataAvailable = settingRow.WaitForMetaDataAvailable;
            }
        }

        public bool WaitForMetaDataAvailable
        {
            get { return this.m_WaitForMetaDataAvailable; }
        }

        public bool ManageAutoShutdown
        {
            get { return this.m_ManageAutoShutdown; }
        }

        public bool SetDnsSuffixList
        {
            get { return this.m_SetDnsSuffixList; }
        }
    }
}
