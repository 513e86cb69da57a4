/*
 * Pairs a string of allowed characters with a mutable count of how many of them have been used.
 */
namespace Ec2ConfigLibrary.Utils
{
    internal class CategoryCharSet
    {
        public CategoryCharSet(string set)
        {
            Occurences = 0;
            AvailableCharaters = set;
        }
        
        public string AvailableCharaters { get; private set; }
        public int Occurences { get; set; }
    }
}
