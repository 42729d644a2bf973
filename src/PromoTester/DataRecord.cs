namespace PromoTester
{
    /// <summary>
    /// One test assigned to the user, as DatabaseConnector.getDataForUser reads it from the database.
    /// </summary>
    public struct DataRecord
    {
        public int test_id;
        public string path;
        public string name;
        public int type;
        public int status;
        public string duration;
        public string deadline;
        public string version;
        public string test_description;
        public int attempt_count;
        public string start_task_name;
        public bool use_web_emoviewer;
        public bool send_screen_video;
    }
}
