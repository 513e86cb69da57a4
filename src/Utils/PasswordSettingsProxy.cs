using Ec2ConfigLibrary.DataSets;

namespace Ec2ConfigLibrary.Utils
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Reads password complexity rules from the PasswordSettings XML; only the first complexity row
    /// and its first category row are used.
    /// </summary>
    public class PasswordSettingsProxy
    {
        /// <summary>
        /// For easy testing
        /// </summary>
        /// <param name="xmlFile"></param>
        public PasswordSettingsProxy(string xmlFile)
            : this(new StreamReader(new MemoryStream(File.ReadAllBytes(xmlFile))))
        {
        }

        /// <summary>
        /// Instance initializers run before the constructor body, so the table and list exist when
        /// ReadXml and Initialize run.
        /// </summary>
        private readonly PasswordSettings passwordSettingsTable = new PasswordSettings();

        private readonly List<string> categories = new List<string>();

        /// <summary>
        /// Constructor initializes from Xml stream.
        /// </summary>
        /// <param name="xmlStream"></param>
        public PasswordSettingsProxy(StreamReader xmlStream)
        {
            MinCategoryMatch = 0;
            passwordSettingsTable.ReadXml(xmlStream);
            Initialize();
        }

        private void Initialize()
        {
            // Make sure we've got what we need...
            if (passwordSettingsTable.ComplexitySettings.Count <= 0)
            {
                // Settings with no complexity row are rejected immediately instead of failing
                // later during generation.
                throw new System.ArgumentOutOfRangeException("ComplexitySettings");
            }

            // Initialize the complexity settings as we read them in...
            PasswordSettings.ComplexitySettingsRow complexityRow = passwordSettingsTable.ComplexitySettings[0];
            this.AllowConsecutiveCharacters = complexityRow.AllowConsecutiveCharacters;
            this.AllowRepeatCharacters = complexityRow.AllowRepeatCharacters;

            // Get the categories row...
            PasswordSettings.CharSetCategoriesRow[] categoriesRows = complexityRow.GetCharSetCategoriesRows();
            if (categoriesRows.Length == 0)
            {
                throw new System.ArgumentOutOfRangeException("CharSetCategories");
            }

            // Get the character set rows...
            PasswordSettings.CharSetRow[] characterSetRows = categoriesRows[0].GetCharSetRows();

            // Assign our Minimum required categories to this collection
            this.MinCategoryMatch = categoriesRows[0].mandatory;

            // Add all our categories to our collection...
            foreach (PasswordSettings.CharSetRow characterSetRow in characterSetRows)
            {
                categories.Add(characterSetRow.CharSet_Text);
            }
        }

        /// <summary>
        /// Returns the list of categories.
        /// </summary>
        public string[] Categories
        {
            // Returns a copy each time, so callers cannot change the stored categories.
            get { return categories.ToArray(); }
        }

        /// <summary>
        /// The minimum number of categories that can be used to generate a password
        /// </summary>
        public int MinCategoryMatch { get; private set; }

        /// <summary>
        /// Allows consecutive characters in the same category during password generation
        /// </summary>
        public bool AllowConsecutiveCharacters { get; set; }

        /// <summary>
        /// Allows duplicate characters during generation
        /// </summary>
        public bool AllowRepeatCharacters { get; set; }
    }
}
