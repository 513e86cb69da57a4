using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Reflection;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Builds random passwords whose length follows the local policy minimum and whose characters
    /// come from the embedded category settings.
    /// </summary>
    public class PasswordGenerator
    {
        private readonly PasswordSettingsProxy passwordSettingsProxy;

        /// <summary>
        /// The default minimum is 10 characters long.
        /// </summary>
        private const int DefaultMinimum = 10;

        /// <summary>
        /// The default maximum is 12 characters long.
        /// </summary>
        private const int DefaultMaximum = 12;

        /// <summary>
        /// Private field for the Minimum property
        /// </summary>
        private int _minSize;

        /// <summary>
        /// Private field for the Maximum property
        /// </summary>
        private int _maxSize;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public PasswordGenerator()
        {
            MaxIterations = 20;
            // The policy value is read once at construction; later policy changes need a new
            // instance.
            int GPOMinimum = retrieveGPOMinimum();
            Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Ec2SetPassword: GPO Minimum length " + GPOMinimum);

            // Example: a policy minimum of 14 gives lengths 14 to 16; a policy minimum of 8 or 0
            // falls back to 10 to 12.
            if (GPOMinimum > DefaultMinimum)
            {
                // Minimum must be set before Maximum, because the Maximum setter compares against
                // the current minimum.
                Minimum = GPOMinimum;
                Maximum = GPOMinimum + 2;
            }
            else
            {
                Minimum = DefaultMinimum;
                Maximum = DefaultMaximum;
            }
            using ( System.IO.Stream passwordSettingsXml = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Ec2ConfigLibrary.Resources.PasswordSettings.xml") )
            {
                // If the resource is missing, passwordSettingsProxy stays null and every later
                // generation call throws a NullReferenceException.
                if (passwordSettingsXml != null)
                    passwordSettingsProxy = new PasswordSettingsProxy(new System.IO.StreamReader(passwordSettingsXml));
                else Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog(string.Format("GetManifestResourceStream from password settings file: {0} is null ", "Ec2ConfigLibrary.Resources.PasswordSettings.xml"));
            }
        }

        ///<summary>
        ///Retrieves the minimum password length from GPO if it exists
        ///</summary>
        ///<return> Minimum password length</return>
        private int retrieveGPOMinimum()
        {
            int minLength;
            // Stays empty until a temp file exists, so the finally block only deletes a file that
            // was actually created.
            string tempFile = string.Empty;
            try
            {
                // Create a temp file for the GPO dump. This avoids the need to modify the GPO and also make it easy to retrieve the 
                // settings from the file
                tempFile = Util.GenerateTempFile();

                // Run the command that will dump the GPO values to a file
                string commandText = "secedit";
                string arguments = "/export /cfg " + '"' + tempFile + '"' + " /quiet";

                string errorMessage;
                // A non-zero exit code is not treated as fatal; the export file is still parsed,
                // and any failure there falls back to zero.
                int exitCode = Util.RunExternalCommands.RunExternalCmd(commandText, arguments, out errorMessage);
                // this can happen if another application is also using secpol.msc at the same time
                // we will just log a warning and proceed to query the resultant file
                if (exitCode != 0)
                {
                    Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog(commandText + " returned error exit code: " + exitCode);
                    Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Query output: " + tempFile);
                    if (!String.IsNullOrEmpty(errorMessage))
                        Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Errors: " + Environment.NewLine + errorMessage);
                }
                else
                {
                    Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog(commandText + " executed successfully");
                    if (!String.IsNullOrEmpty(errorMessage))
                        Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Output of " + commandText + ":" + Environment.NewLine + errorMessage);
                }
                                
                SysprepUtils.SysprepIniParser parser = new SysprepUtils.SysprepIniParser(tempFile);
                // The key is looked up with a trailing space exactly as written; any parse or
                // conversion failure lands in the catch and yields 0.
                minLength = Convert.ToInt32(parser.GetSetting("System Access", "MinimumPasswordLength "));
            }
            catch (Exception e)
            {
                Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Password: GPO minimum length not found with Exception: " + e.Message);
                // Zero means no usable policy value, which makes the constructor fall back to the
                // default lengths.
                minLength = 0;
            }
            finally
            {
                if (String.Empty != tempFile)
                    Util.RemoveTempFile(tempFile);
            }
            Amazon.EC2Services.Config.ConsoleLogger.LogWriter.Instance().WriteToLog("Password: GPO minimum length used is " + minLength);
            return minLength;
        }

        /// <summary>
        /// Generate a Complex Password.
        /// </summary>
        /// <returns></returns>
        public string Generate()
        {
            return Generate(Minimum, Maximum);
        }

        /// <summary>
        /// Generate a Complex Password.
        /// </summary>
        /// <param name="minLength"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public string Generate(int minLength, int maxLength)
        {
            int iterations = 0;
            string password = string.Empty;
            bool done = false;

            // Try to generate a filtered password, by default the policy parameters say to try 20 iterations of radnomness to find
            // a password which meets the category criteria.
            // If we get to the end of those iterations we carry on as we still need to return something, and later we will
            // fix the password to meet the criteria.
            while (!done && iterations++ < MaxIterations)
                done = GenerateComplex(minLength, maxLength, /* forceCategoryRequirements */ false, out password);

            // Fix the password to use at least one of each required character category. This is just to ensure
            // that Windows will accept the password as complex, despite being random.
            if (!done) GenerateComplex(minLength, maxLength, /* forceCategoryRequirements */ true, out password);

            return password;
        }

        /// <summary>
        /// Returns true only when the generated characters cover the required number of categories;
        /// the password is always assigned.
        /// </summary>
        public bool GenerateComplex(int minLength, int maxLength, bool forceCategoryRequirements, out string generatedPassword)
        {
            // Get our collection of character categories from the settings file, it should be pre-set to the number of 
            // required category matches, so we can use it to walk through the required category matches.
            CategoryCollection categories = new CategoryCollection(passwordSettingsProxy.Categories, passwordSettingsProxy.MinCategoryMatch);

            // Get a new cryptographically strong password length
            int length = categories.GetCryptographicRandomNumber(minLength, maxLength);

            // Start a buffer and track last to be used.
            StringBuilder generatedBuffer = new StringBuilder();
            // A space seed means a leading space is treated as a consecutive repeat when
            // consecutive characters are disallowed.
            char lastUsed = ' ';

            // Find all the characters for the complex filter
            for (int j = 0; j < length; j++)
            {
                // Find our character...
                char nextCharacter = categories.GetRandomCharacter();

                // ...see if consecutive chars are allowed and try getting a different char if not
                if (!passwordSettingsProxy.AllowConsecutiveCharacters)
                {
                    // Loops with no bound: if every available character equals lastUsed, this
                    // never ends.
                    while (nextCharacter == lastUsed)
                    {
                        nextCharacter = categories.GetRandomCharacter();
                    }
                }

                // ...see if duplicate chars are allowed and try getting a different char if not
                if (!passwordSettingsProxy.AllowRepeatCharacters)
                {
                    string tmp = generatedBuffer.ToString();
                    int index = tmp.IndexOf(nextCharacter);
                    // Loops with no bound: once every available character is already in the
                    // buffer, this never ends, so length must not exceed the distinct characters.
                    while (-1 != index)
                    {
                        nextCharacter = categories.GetRandomCharacter();
                        index = tmp.IndexOf(nextCharacter);
                    }
                }

                // ...use our character...
                categories.UseCharacter(generatedBuffer, nextCharacter);

                // ...track the last character used
                lastUsed = nextCharacter;
            }

            // If the password didn't meet our category criteria and we are in 'fix' mode,
            // then fix it until it passes or run out of fix iterations.
            if (!categories.IsMeetUseCount() & forceCategoryRequirements)
            {
                // At most MaxIterations Fixup passes are made on the same buffer before giving up.
                for (int j = MaxIterations; (!categories.IsMeetUseCount()) && j > 0; j--)
                {
                    categories.Fixup(generatedBuffer);
                }

                if (!categories.IsMeetUseCount())
                {
                    throw new ApplicationException(string.Format("Could not generate a complex enough password in {0} tries.  Please check your character set assignments.", MaxIterations));
                }
            }

            // Remove spaces before and after password and return true if the category match was accurate
            generatedPassword = generatedBuffer.ToString().Trim();
            // Trimming can shorten the result below minLength if spaces are in a character set,
            // but the category check used the untrimmed buffer.
            return categories.IsMeetUseCount();
        }

        /// <summary>
        /// Returns the list of available characters that can make up a complex password.
        /// </summary>
        public string AvailableCharacters
        {
            // Concatenates every category's characters without separators, so characters shared by
            // categories appear more than once.
            get { return String.Join("", passwordSettingsProxy.Categories); }
        }

        /// <summary>
        /// Set the maximum iterations to use when generating a random password.  This number is used for every character block (minLength and maxLength).
        /// </summary>
        public int MaxIterations { get; set; }

        /// <summary>
        /// The minimum number of characters in a password
        /// </summary>
        public int Minimum
        {
            get { return _minSize; }
            set
            {
                // Values below 10 are raised to 10, so the policy can only make passwords longer.
                _minSize = value;

                // Make sure minLength is not set too low...
                if (PasswordGenerator.DefaultMinimum > _minSize)
                {
                    _minSize = PasswordGenerator.DefaultMinimum;
                }
            }
        }

        /// <summary>
        /// The maximum number of characters in a password
        /// </summary>
        public int Maximum
        {
            get { return _maxSize; }
            set
            {
                _maxSize = value;

                // Make sure maxLength is never lower than minLength...
                if (_minSize >= _maxSize)
                {
                    _maxSize = PasswordGenerator.DefaultMaximum;
                }
            }
        }
    }
}
