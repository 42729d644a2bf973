namespace BelriBex
{
    public enum AlertType
    {
        NoType,
        WarningMessage,
        ErrorMessage
    }

    /// <summary>
    /// A message from the analysis that MainWindow shows before the recalibration.
    /// </summary>
    public class Alert
    {
        public AlertType AlertType { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }
    }
}
