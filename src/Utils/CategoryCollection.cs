using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Tracks character categories and how often each is used while a password is built, so callers
    /// can check how many categories appear and force missing ones in.
    /// </summary>
    internal class CategoryCollection
    {
        private int _minRequiredSet;
        private readonly List<CategoryCharSet> categoryCharSets = new List<CategoryCharSet>();
        private readonly Dictionary<char, CategoryCharSet> categoryCharDictionary = new Dictionary<char, CategoryCharSet>();
        private readonly RNGCryptoServiceProvider _rng = new RNGCryptoServiceProvider();

        public CategoryCollection(string[] charsets, int minRequiredSet)
        {
            AvailableCharacters = string.Empty;
            var list = new CategoryCharSet[charsets.Length];

            for (var i = 0; i < charsets.Length; i++)
            {
                list[i] = new CategoryCharSet(charsets[i]);
            }

            Init(list, minRequiredSet);
        }

        public CategoryCollection(CategoryCharSet[] charsets, int minRequiredSet)
        {
            AvailableCharacters = string.Empty;
            Init(charsets, minRequiredSet);
        }

        /// <summary>
        /// No categories and a required count of zero; categories can be added later through Add.
        /// </summary>
        public CategoryCollection()
        {
            AvailableCharacters = string.Empty;
        }

        /// <summary>
        /// Throws when more categories are required than supplied; for example, a minimum of 4 with
        /// 3 sets could never be met.
        /// </summary>
        private void Init(CategoryCharSet[] charsets, int minSet)
        {
            if (minSet > charsets.Length)
            {
                throw new ArgumentException("Minimum required complexity match is greater than number of character sets specified.");
            }

            _minRequiredSet = minSet;
            for (var i = 0; i < charsets.Length; i++)
            {
                Add(charsets[i]);
            }

        }
        /// <summary>
        /// Draws uniformly from all categories' characters joined together, so larger categories
        /// are picked more often.
        /// </summary>
        public char GetRandomCharacter()
        {
            // get bounds of range from password character collection
            int iMax = AvailableCharacters.Length;

            var index = GetCryptographicRandomNumber(0, iMax);
            
            return AvailableCharacters[index];
        }
        public int GetCryptographicRandomNumber(int lBound, int uBound)
        {
            //----------------------------------------------------------------
            // INPUTS:  lBound - the lower bound, inclusive, of the range of random 
            //      numbers to be generated, i.e., they must be greater than or 
            //      equal to this value.
            //      uBound - the upper bound, exclusive, of the range of random 
            //      numbers to be generated, i.e., they must be less than this 
            //      value.
            // ACTIONS: Use RNGCryptoServiceProvider to create a cryptographically 
            //      strong unsigned random number. 
            //----------------------------------------------------------------
            // cryptographically secure
            uint urndnum;
            var rndnum = new byte[4];

            if (lBound == uBound - 1)
            {
                // test for degenerate case where only lBound can be returned
                return lBound;
            }
            
            // An empty range also returns lBound rather than throwing.
            if (lBound == uBound)
            {
                return lBound;
            }

            // Rejection sampling removes modulo bias. For a span of 10, uint.MaxValue % 10 is 5,
            // so draws of 4294967290 and above are retried, and the 4294967290 accepted values
            // split evenly over the 10 results.
            var xcludeRndBase = (uint.MaxValue -
                                    (uint.MaxValue % (uint)(uBound - lBound)));

            do
            {
                _rng.GetBytes(rndnum);
                urndnum = BitConverter.ToUInt32(rndnum, 0);
            } while (urndnum >= xcludeRndBase);

            return (int)(urndnum % (uBound - lBound)) + lBound;
        }

        /// <summary>
        /// Every character must be unique across all categories. Dictionary.Add throws
        /// ArgumentException on a repeat, after the set is already listed and its characters
        /// appended.
        /// </summary>
        public void Add(CategoryCharSet set)
        {
            categoryCharSets.Add(set);

            // there must be probably a more functional way...
            AvailableCharacters += set.AvailableCharaters;
            for (var i = 0; i < set.AvailableCharaters.Length; i++)
            {
                categoryCharDictionary.Add(set.AvailableCharaters[i], set);
            }
        }

        /// <summary>
        /// Characters must come from a registered category; any other character makes the lookup
        /// throw KeyNotFoundException.
        /// </summary>
        public void UseCharacter(StringBuilder pwd, char c)
        {
            categoryCharDictionary[c].Occurences++;
            pwd.Append(c);
        }

        /// <summary>
        /// Keeps the counters in step with the buffer: the old character's category loses one and
        /// the new character's category gains one.
        /// </summary>
        public void ReplaceCharacter(StringBuilder pwd, char c, int index)
        {
            // decrese the counter of original character
            categoryCharDictionary[pwd[index]].Occurences--;

            // replace the character
            pwd.Replace(pwd[index], c, index, 1);

            // increase the counter of the new character
            categoryCharDictionary[c].Occurences++;
        }

        public string AvailableCharacters { get;  private set; }

        public int GetUsedCategories(string password)
        {
            var retval = 0;
            foreach (var category in categoryCharSets)
            {
                if (category.Occurences > 0)
                    retval++;
            }

            return retval;
        }

        /// <summary>
        /// True once at least the required number of categories have one or more characters in the
        /// password.
        /// </summary>
        public bool IsMeetUseCount()
        {
            var meetCount = 0;
            foreach (var category in categoryCharSets)
            {
                if (category.Occurences > 0)
                    meetCount++;
            }
            return meetCount >= _minRequiredSet;
        }

        /// <summary>
        /// Overwrites one random position for each unused category with a random character from
        /// that category.
        /// </summary>
        public void Fixup(StringBuilder pwdBuffer)
        {
            foreach (var set in categoryCharSets)
            {
                if (set.Occurences <= 0)
                {
                    // replace a random character in the password with a random character from this category
                    // get random position in the password
                    var pwdIndex = GetCryptographicRandomNumber(0, pwdBuffer.ToString().Length - 1);

                    var setIndex = GetCryptographicRandomNumber(0, set.AvailableCharaters.Length - 1);

                    ReplaceCharacter(pwdBuffer, set.AvailableCharaters[setIndex], pwdIndex);
                }
            }
        }       
    }
}
