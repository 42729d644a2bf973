namespace BelriBex
{
    /// <summary>
    /// Test status as stored in aux_test_status_id (see DataManager.STATUS_*).
    /// </summary>
    public enum TestStatus
    {
        WaitingForDownload = 0,
        DownloadedNotStarted = 1,
        TestCompleted = 3
    }
}
