/*
 * Builds a DataSet shaped like config.xml in code, with a Plugin table and a GlobalSettings table
 * that share no relation. Both tables create their typed rows through TypedTable factories.
 * Getters cast column values directly, so reading a column that is missing in the file throws
 * InvalidCastException. No IsNull helpers are offered here. State is the only writable value.
 */
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// The service's settings file (config.xml): the plug-ins with their states, and the global
    /// settings.
    /// </summary>
    public class Ec2ConfigurationSettings : DataSet
    {
        public Ec2ConfigurationSettings()
            : base("Ec2ConfigurationSettings")
        {
            // The factory makes loaded rows PluginRow, so enumeration and indexing return the
            // typed class.
            this.Plugin = new TypedTable<PluginRow>("Plugin", builder => new PluginRow(builder));
            this.Plugin.Columns.Add("Name", typeof(string));
            this.Plugin.Columns.Add("State", typeof(string));
            this.Tables.Add(this.Plugin);

            this.GlobalSettings = new TypedTable<GlobalSettingsRow>("GlobalSettings", builder => new GlobalSettingsRow(builder));
            // The bool columns have no null checks, so callers reading an absent setting get an
            // exception rather than false.
            this.GlobalSettings.Columns.Add("ManageShutdown", typeof(bool));
            this.GlobalSettings.Columns.Add("SetDnsSuffixList", typeof(bool));
            this.GlobalSettings.Columns.Add("WaitForMetaDataAvailable", typeof(bool));
            this.Tables.Add(this.GlobalSettings);
        }

        /// <summary>
        /// The plug-ins and their states.
        /// </summary>
        public TypedTable<PluginRow> Plugin { get; private set; }

        /// <summary>
        /// The global settings.
        /// </summary>
        public TypedTable<GlobalSettingsRow> GlobalSettings { get; private set; }

        /// <summary>
        /// One plug-in and its state.
        /// </summary>
        public class PluginRow : DataRow
        {
            internal PluginRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Name
            {
                get { return (string)this["Name"]; }
            }

            public string State
            {
                get { return (string)this["State"]; }
                // Only this in-memory row changes and is marked modified. The settings file stays
                // as it was until the DataSet is written out again.
                set { this["State"] = value; }
            }
        }

        /// <summary>
        /// The global settings of the service.
        /// </summary>
        public class GlobalSettingsRow : DataRow
        {
            internal GlobalSettingsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public bool ManageShutdown
            {
                get { return (bool)this["ManageShutdown"]; }
            }

            public bool SetDnsSuffixList
            {
                get { return (bool)this["SetDnsSuffixList"]; }
            }

            public bool WaitForMetaDataAvailable
            {
                get { return (bool)this["WaitForMetaDataAvailable"]; }
            }
        }
    }
}
