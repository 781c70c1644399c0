/*
 * Defines int-backed wait outcomes, with success as zero.
 */
namespace UpUpdater
{
    #region enum

    public enum WaitResult : int
    {
        WAIT_RESULT_SUCCESS = 0,
        /// <summary>
        /// Implicitly one, and the later members take two and three.
        /// </summary>
        WAIT_RESULT_TOO_MANY_DEVICES,
        WAIT_RESULT_TOO_MANY_TRIES,
        WAIT_RESULT_DEVICE_MISSING,
    };

    #endregion enum
}
