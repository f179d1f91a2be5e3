namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// State of one file's run, as reported through SignConfig.change_status.
    /// </summary>
    public enum status
    {
        PROCESSING,
        FINISHED,
        ERROR
    }
}
