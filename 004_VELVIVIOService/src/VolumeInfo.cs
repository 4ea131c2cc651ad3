/// <summary>
/// Declares an empty class with only a parameterless constructor and no state.
/// </summary>
internal class VolumeInfo
    {

        #region Constructors

        public VolumeInfo()
        {
        }

        #endregion
    }
