    // used to accumulate change journal records
    internal class USNInfo
    {
        /// <summary>
        /// The parent number links each record to its folder record.
        /// </summary>
        public long frn; // file reference number
        public long pfrn; // parent file reference number
        public string name;

        #region Constructors

        public USNInfo()
        {
        }

        #endregion
        
    }
