/*
 * Declares a callback type that receives an integer progress value.
 */
namespace UpUpdater
{
    #region delegate

    public delegate void UpdateProgressDelegate( int progress );

    #endregion delegate
}
