/*
 * Models a password settings file as a data set of three nested tables shaped like its XML:
 * complexity settings, their character set categories, and each category's character sets. The
 * constructor builds each table and links it to its parent through TypedTable.NestIn, keeping the
 * returned relations in private fields. The row classes' Get...Rows methods follow those relations
 * from a row down to its typed child rows.
 */
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// The password settings file: complexity settings holding character set categories, each of
    /// character sets.
    /// </summary>
    public class PasswordSettings : DataSet
    {
        public PasswordSettings()
            : base("PasswordSettings")
        {
            this.ComplexitySettings = new TypedTable<ComplexitySettingsRow>("ComplexitySettings", builder => new ComplexitySettingsRow(builder));
            this.ComplexitySettings.Columns.Add("AllowConsecutiveCharacters", typeof(bool));
            this.ComplexitySettings.Columns.Add("AllowRepeatCharacters", typeof(bool));
            // The table must be in the data set before NestIn runs, because NestIn adds the
            // relation through parent.DataSet.Relations.
            this.Tables.Add(this.ComplexitySettings);

            var categories = new TypedTable<CharSetCategoriesRow>("CharSetCategories", builder => new CharSetCategoriesRow(builder));
            // The attribute mapping reads mandatory from an attribute of the category element
            // rather than from a child element.
            categories.Columns.Add("mandatory", typeof(int)).ColumnMapping = MappingType.Attribute;
            this.Tables.Add(categories);
            // NestIn adds a hidden auto-increment ComplexitySettings_Id key to the parent and a
            // matching column here, linked by the relation ComplexitySettings_CharSetCategories.
            this.complexitySettingsCharSetCategories = categories.NestIn(this.ComplexitySettings);

            var charSet = new TypedTable<CharSetRow>("CharSet", builder => new CharSetRow(builder));
            this.Tables.Add(charSet);
            this.charSetCategoriesCharSet = charSet.NestIn(categories);
            // SimpleContent takes the character set from the text inside the CharSet element
            // itself, while the hidden key column stays out of the XML.
            charSet.Columns.Add("CharSet_Text", typeof(string)).ColumnMapping = MappingType.SimpleContent;
        }

        /// <summary>
        /// The complexity settings.
        /// </summary>
        public TypedTable<ComplexitySettingsRow> ComplexitySettings { get; private set; }

        private readonly DataRelation complexitySettingsCharSetCategories;

        private readonly DataRelation charSetCategoriesCharSet;

        /// <summary>
        /// Complexity rules, holding the character set categories.
        /// </summary>
        public class ComplexitySettingsRow : DataRow
        {
            internal ComplexitySettingsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public bool AllowConsecutiveCharacters
            {
                // The cast throws InvalidCastException when the column holds DBNull, as it does
                // when the file leaves the value out.
                get { return (bool)this["AllowConsecutiveCharacters"]; }
            }

            public bool AllowRepeatCharacters
            {
                get { return (bool)this["AllowRepeatCharacters"]; }
            }

            /// <summary>
            /// The categories nested in this row.
            /// </summary>
            public CharSetCategoriesRow[] GetCharSetCategoriesRows()
            {
                // The cast to a typed array holds because TypedTable overrides GetRowType, so
                // child rows come back as an array of the row class; a row with no categories
                // gives an empty array.
                return (CharSetCategoriesRow[])this.GetChildRows(((PasswordSettings)this.Table.DataSet).complexitySettingsCharSetCategories);
            }
        }

        /// <summary>
        /// Character sets and how many of them a password must use.
        /// </summary>
        public class CharSetCategoriesRow : DataRow
        {
            internal CharSetCategoriesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int mandatory
            {
                get { return (int)this["mandatory"]; }
            }

            /// <summary>
            /// The character sets nested in this row.
            /// </summary>
            public CharSetRow[] GetCharSetRows()
            {
                return (CharSetRow[])this.GetChildRows(((PasswordSettings)this.Table.DataSet).charSetCategoriesCharSet);
            }
        }

        /// <summary>
        /// One character set: the element's own text.
        /// </summary>
        public class CharSetRow : DataRow
        {
            internal CharSetRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string CharSet_Text
            {
                get { return (string)this["CharSet_Text"]; }
            }
        }
    }
}
