    /// <summary>
    /// Declares an empty class with only a parameterless constructor and no state.
    /// </summary>
    class FAttributes
    {

        #region Constructors

        public FAttributes()
        {
        }

        #endregion

    }
