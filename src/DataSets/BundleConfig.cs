/*
 * Builds a DataSet shaped like BundleConfig.xml in code, with three tables whose rows are created
 * as typed row classes through TypedTable's factories. Sysprep rows are nested under
 * GeneralSettings by a relation, so ReadXml attaches each Sysprep element to its enclosing
 * GeneralSettings row. Getters cast the stored column value directly, so a DBNull value makes the
 * cast throw InvalidCastException. The IsNull helpers exist for the two columns that callers check
 * first.
 */
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// The bundle settings file (BundleConfig.xml): general settings with their sysprep rows, one
    /// for each OS version, and named properties.
    /// </summary>
    public class BundleConfig : DataSet
    {
        public BundleConfig()
            : base("BundleConfig")
        {
            // The factory makes loaded rows GeneralSettingsRow rather than plain DataRow, which
            // the typed getters and GetSysprepRows rely on.
            this.GeneralSettings = new TypedTable<GeneralSettingsRow>("GeneralSettings", builder => new GeneralSettingsRow(builder));
            this.GeneralSettings.Columns.Add("AutoResponse", typeof(bool));
            this.Tables.Add(this.GeneralSettings);

            var sysprep = new TypedTable<SysprepRow>("Sysprep", builder => new SysprepRow(builder));
            // Mapped as an XML attribute, so a Sysprep element like one with version="6.1" fills
            // this column from its attribute rather than a child element.
            sysprep.Columns.Add("version", typeof(string)).ColumnMapping = MappingType.Attribute;
            sysprep.Columns.Add("PreSysprepRunCmd", typeof(string));
            sysprep.Columns.Add("ExePath", typeof(string));
            sysprep.Columns.Add("AnswerFilePath", typeof(string));
            sysprep.Columns.Add("Switches", typeof(string));
            sysprep.Columns.Add("DefaultRunInServiceProcess", typeof(bool));
            this.Tables.Add(sysprep);
            // NestIn reaches the relation list through parent.DataSet, and a relation needs both
            // tables in the set. Both tables are therefore added before this call; moving it
            // earlier would fail.
            this.generalSettingsSysprep = sysprep.NestIn(this.GeneralSettings);

            this.Property = new TypedTable<PropertyRow>("Property", builder => new PropertyRow(builder));
            this.Property.Columns.Add("Name", typeof(string));
            this.Property.Columns.Add("Value", typeof(string));
            this.Tables.Add(this.Property);
        }

        /// <summary>
        /// The general settings.
        /// </summary>
        public TypedTable<GeneralSettingsRow> GeneralSettings { get; private set; }

        /// <summary>
        /// The named properties.
        /// </summary>
        public TypedTable<PropertyRow> Property { get; private set; }

        /// <summary>
        /// Kept so that each GeneralSettingsRow can find its Sysprep children through its owning
        /// BundleConfig.
        /// </summary>
        private readonly DataRelation generalSettingsSysprep;

        /// <summary>
        /// General settings, holding the sysprep rows.
        /// </summary>
        public class GeneralSettingsRow : DataRow
        {
            internal GeneralSettingsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public bool AutoResponse
            {
                get { return (bool)this["AutoResponse"]; }
            }

            /// <summary>
            /// The sysprep rows nested in this row.
            /// </summary>
            public SysprepRow[] GetSysprepRows()
            {
                // The cast to SysprepRow[] depends on the child table reporting SysprepRow as its
                // row type, which TypedTable does. It also assumes this row's table still belongs
                // to a BundleConfig.
                return (SysprepRow[])this.GetChildRows(((BundleConfig)this.Table.DataSet).generalSettingsSysprep);
            }
        }

        /// <summary>
        /// How to run sysprep on one OS version.
        /// </summary>
        public class SysprepRow : DataRow
        {
            internal SysprepRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// Lower-case so the property matches the attribute column name it reads.
            /// </summary>
            public string version
            {
                get { return (string)this["version"]; }
            }

            public string PreSysprepRunCmd
            {
                get { return (string)this["PreSysprepRunCmd"]; }
            }

            public string ExePath
            {
                get { return (string)this["ExePath"]; }
            }

            public string AnswerFilePath
            {
                get { return (string)this["AnswerFilePath"]; }
            }

            public string Switches
            {
                get { return (string)this["Switches"]; }
            }

            public bool DefaultRunInServiceProcess
            {
                get { return (bool)this["DefaultRunInServiceProcess"]; }
            }

            /// <summary>
            /// Check this before reading PreSysprepRunCmd, whose getter casts a missing value and
            /// throws.
            /// </summary>
            public bool IsPreSysprepRunCmdNull()
            {
                return this.IsNull("PreSysprepRunCmd");
            }

            /// <summary>
            /// Same guard for DefaultRunInServiceProcess, whose bool cast throws on a missing
            /// value.
            /// </summary>
            public bool IsDefaultRunInServiceProcessNull()
            {
                return this.IsNull("DefaultRunInServiceProcess");
            }
        }

        /// <summary>
        /// One named property.
        /// </summary>
        public class PropertyRow : DataRow
        {
            internal PropertyRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Name
            {
                get { return (string)this["Name"]; }
            }

            public string Value
            {
                get { return (string)this["Value"]; }
            }
        }
    }
}
