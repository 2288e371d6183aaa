/*
 * Holds five boolean switches, all true by default, plus a string-keyed table of CacheKey entries
 * that every constructor creates empty. The text and parts fields start empty.
 */
namespace DataProvider
{
    internal class ParserOptions
    {
        private string text = "";
        private string[] parts = new string[0];

        private TypedHashtable<string, CacheKey> entries = null;

        private bool option1 = true;
        private bool option2 = true;
        private bool option3 = true;
        private bool option4 = true;
        private bool option5 = true;

        /// <summary>
        /// Chains to the five-flag constructor, so the table is created on this path too.
        /// </summary>
        public ParserOptions() : this(true, true, true, true, true) { }

        public ParserOptions(bool option1, bool option2, bool option3, bool option4, bool option5)
        {
            entries = new TypedHashtable<string, CacheKey>();
            this.option1 = option1;
            this.option2 = option2;
            this.option3 = option3;
            this.option4 = option4;
            this.option5 = option5;
        }
    }
}
