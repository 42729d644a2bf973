using System.Collections.Generic;
using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Runs a downloaded test: its tasks in order, each in its dialog with this one as owner.
    /// </summary>
    public partial class InfoMediaDialog : Form
    {
        public struct StimuliInfo
        {
            public string csvOutput;
            public int width;
            public int height;
        }

        private int attemptCount;
        private string startTaskName;
        private List<int> allStimuliIds;
        private UniversalTestReader universalTestRdr;

        public int AttemptCount { get { return this.attemptCount; } }
        public string StartTaskName { get { return this.startTaskName; } }
        public List<int> AllStimuliIds { get { return this.allStimuliIds; } }
        public int WebTaskCounter { get; private set; }
        public int NonSpeedsterCounter { get; private set; }
        public UniversalTestReader UniversalTestRdr { get { return this.universalTestRdr; } }
        public TesterType TesterType { get; private set; }
        public int BasicUserAttemptCount { get; private set; }
        public string SequenceFilePath { get; private set; }
        public string SequenceLogFilePath { get; private set; }
        public string LocalResultsPath { get; private set; }
        public string HLog { get; private set; }

        public InfoMediaDialog(string localPath, string webVideoPath, string insightCode, int testId, string name, int attemptCount, int userType, string startTaskName, int[] groupStimuli, string[] groupTasks, bool useWebEmoviewer, bool sendScreenVideo)
        {
            this.attemptCount = attemptCount;
            this.startTaskName = startTaskName;
            this.allStimuliIds = new List<int>();
            this.TesterType = (TesterType)userType;
            this.BasicUserAttemptCount = attemptCount;
            this.LocalResultsPath = webVideoPath;
        }

        public void addStimuliId(int stimuliId)
        {
            this.allStimuliIds.Add(stimuliId);
        }
    }
}
