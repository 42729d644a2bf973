/*
 * A plain value type for one assigned test. Fields starting with test describe the test, fields
 * starting with tester hold the tester's panel and settings, and the last four hold the
 * assignment's deadline, attempts, current task and status. Being a struct, assigning it copies
 * every field, so changing a copy leaves the original unchanged.
 */
namespace BelriBex
{
    /// <summary>
    /// One test assigned to the tester, as DatabaseConnector.GetDataForUser reads it.
    /// </summary>
    public struct DataRecord
    {
        public int testId;
        public string testPath;
        public string testName;
        public int testTypeId;
        public string testDuration;
        public string testVersion;
        public string testDescription;
        public bool testUseWebEmoviewer;
        public bool testSendScreenVideo;

        public int testerPanelId;
        public string testerPanelLink;
        public string testerSpeedsterLink;
        public string testerSurveyArgs;
        public string testerBrowser;
        public string testerInsightCode;
        public string testerAppLanguage;
        public int testerTypeId;

        /// <summary>
        /// "yyyy-MM-dd HH:mm:ss"
        /// </summary>
        public string deadline;
        public int attemptCount;
        public string currentTaskName;
        public int testingStatus;
    }
}
