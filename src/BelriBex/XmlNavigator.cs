/*
 * Walks a test definition read from XML as a tree of up to three levels: main elements, their
 * children, and the children of a child, called task-group screens here. The constructor loads the
 * file and keeps, as the top level, the element list that HtmlGenerator returns. Each page URL
 * records its position as up to three index groups, followed by the marker CalneLia and a task
 * name. GetUrlFromIndexes builds those groups and ParseIndexes reads them back.
 * SetCurrentPositionFromUrl must run before the next-page, next-element and first/last-screen
 * checks, since those all read the stored indices. A value of -1 in any index means that level is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace BelriBex
{
    class XmlNavigator
    {
        private XmlDocument xmlDoc;

        /// <summary>
        /// Each index starts at -1 and changes only in SetCurrentPositionFromUrl, which copies all
        /// three from a parsed URL.
        /// </summary>
        private int currentMainIndex;
        private int currentChildIndex;
        private int currentTaskGroupChildIndex;

        private List<XmlElement> allElementsInDefinition;
        /// <summary>
        /// At the deepest level this holds the level-two element, and currentChildXmlElement holds
        /// the screen, so both names refer to one level lower than they do for a two-level
        /// position.
        /// </summary>
        private XmlElement currentMainXmlElement;
        private XmlElement currentChildXmlElement;
        private string generatedPagesPath="";
        private string localResultsPath = "";

        public List<XmlElement> AllElementsInDefinition { get => allElementsInDefinition; }
        public XmlElement CurrentMainXmlElement { get => currentMainXmlElement; }
        public XmlElement CurrentChildXmlElement { get => currentChildXmlElement; }

        public XmlNavigator(string definitionPath, string generatedPagesPath,string localResultsPath, List<int>groupStimuliIds, List<string>groupTasksList, string surveyArgs, string ptUser)
        {
            currentMainIndex = -1;
            currentChildIndex = -1;
            currentTaskGroupChildIndex = -1;

            xmlDoc = new XmlDocument();
            xmlDoc.Load(definitionPath);
            this.generatedPagesPath = generatedPagesPath;
            this.localResultsPath = localResultsPath;

            allElementsInDefinition = Helper.ReadAllXmlElements(xmlDoc.DocumentElement, true);
            HtmlGenerator htmlGenerator = new HtmlGenerator(allElementsInDefinition, generatedPagesPath, localResultsPath, surveyArgs, ptUser);

            // Navigation, counts and task names all use the list returned here, not the one first
            // read from the document.
            allElementsInDefinition = htmlGenerator.GenerateEverythingForTest(allElementsInDefinition, groupStimuliIds, groupTasksList);
        }

        private XmlElement GetCurrentMainElement(int mainIndex)
        {
            // Negative or out-of-range indices give null instead of throwing, so callers can pass
            // -1 for an absent level.
            if (allElementsInDefinition != null && mainIndex >= 0 && mainIndex < GetCurrentMainElementsCount())
            {
                return allElementsInDefinition[mainIndex];
            }
            return null;
        }

        private XmlElement GetCurrentChildElement(int mainIndex, int childIndex)
        {
            XmlElement mainChild = GetCurrentMainElement(mainIndex);
            if (mainChild != null && mainChild.HasChildNodes && childIndex >= 0 &&
              childIndex < GetChildElementsCount(mainChild))
            {
                // ChildNodes also contains text and comment nodes, and the as cast turns those
                // into null.
                return mainChild.ChildNodes[childIndex] as XmlElement;
            }
            return null;
        }

        private XmlElement GetCurrentTaskGroupChildElement(int mainIndex, int childIndex, int taskGroupChildIndex)
        {
            XmlElement taskGroupChild = GetCurrentChildElement(mainIndex, childIndex);
            if (taskGroupChild != null && taskGroupChild.HasChildNodes && taskGroupChildIndex >= 0
              && taskGroupChildIndex < GetChildElementsCount(taskGroupChild))
            {
                return taskGroupChild.ChildNodes[taskGroupChildIndex] as XmlElement;
            }
            return null;
        }

        private int GetCurrentMainElementsCount()
        {
            if (allElementsInDefinition != null)
            {
                return allElementsInDefinition.Count;
            }
            return 0;
        }

        private int GetChildElementsCount(XmlElement parent)
        {
            if (parent != null)
            {
                // Counts every child node, not only elements, so index checks against this count
                // can still land on a non-element.
                return parent.ChildNodes.Count;
            }
            return 0;
        }

        private int GetCurrentChildElementsCount(int mainIndex)
        {
            XmlElement mainChild = GetCurrentMainElement(mainIndex);
            return GetChildElementsCount(mainChild);
        }
        private int GetCurrentTaskGroupChildElementsCount(int mainIndex, int childIndex)
        {
            XmlElement taskGroupChild = GetCurrentChildElement(mainIndex, childIndex);
            return GetChildElementsCount(taskGroupChild);
        }
        public int[] ParseIndexes(string url)
        {
            int mainIndex = -1;
            int childIndex = -1;
            int taskGroupChildIndex = -1;


            int i = url.LastIndexOf('/');
            string filename = url.Substring(i);
            int j = filename.IndexOf("CalneLia");
            // If the marker is missing, IndexOf returns -1, the length becomes -2 and Substring
            // throws; non-digit groups make int.Parse throw.
            string foldername = filename.Substring(1, j - 1);
            if (foldername.Length == 3)
            {
                mainIndex = int.Parse(foldername);
            }
            else if (foldername.Length == 6)
            {
                string s1 = foldername.Substring(0, 3);
                string s2 = foldername.Substring(3, 3);
                mainIndex = int.Parse(s1);
                childIndex = int.Parse(s2);
            }
            else if (foldername.Length == 9)
            {
                string s1 = foldername.Substring(0, 3);
                string s2 = foldername.Substring(3, 3);
                string s3 = foldername.Substring(6, 3);
                mainIndex = int.Parse(s1);
                childIndex = int.Parse(s2);
                taskGroupChildIndex = int.Parse(s3);
            }
            // A folder name of any length other than 3, 6 or 9 leaves all three indices at -1.
            return new int[] { mainIndex, childIndex, taskGroupChildIndex };
        }
        private string GetUrlFromIndexes(int mainIndex, int childIndex, int taskGroupChildIndex)
        {

            string taskName = allElementsInDefinition[mainIndex].Name;
            if (taskName == "taskgroup" || taskGroupChildIndex == -2)
            {
                // For a task group, or when called with the -2 marker, the name gets the child
                // element's name appended. A missing child index is clamped to 0 first, so a task
                // group's main-level URL points at its first child.
                if (childIndex <= -1) childIndex = 0;
                taskName += "_" + allElementsInDefinition[mainIndex].ChildNodes[childIndex].Name;
            }

            string dir = MainWindow.generatedPagesPath;
            // ParseIndexes reads these back three characters at a time, so the round trip holds
            // only while each formatted index is three characters long.
            string mainIndexDir = (mainIndex).ToString(Helper.IntToStringFormat(3));
            string childIndexDir = (childIndex).ToString(Helper.IntToStringFormat(3));
            string taskGroupChildIndexDir = (taskGroupChildIndex).ToString(Helper.IntToStringFormat(3));
            if (childIndex <= -1) childIndexDir = "";
            // Any index of -1 or below, including the -2 marker, adds nothing to the folder part.
            if (taskGroupChildIndex <= -1) taskGroupChildIndexDir = "";

            return "file:///" + dir + mainIndexDir + childIndexDir + taskGroupChildIndexDir + "CalneLia_" + taskName + ".html";
        }
        /// <summary>
        /// Depth-first advance: the next screen in the same child, else the next child, else the
        /// next main element; past the last main element it returns an empty string. For example,
        /// at (2,0,4) with five screens, the next URL is for (2,1,-1) if main element 2 has more
        /// children.
        /// </summary>
        private string GetNextPageUrl(int mainIndex, int childIndex, int taskGroupChildIndex)
        {
            string url = "";
            int taskGroupChildrenCount = GetCurrentTaskGroupChildElementsCount(mainIndex, childIndex);
            int childrenCount = GetCurrentChildElementsCount(mainIndex);
            int mainCount = GetCurrentMainElementsCount();

            if (taskGroupChildIndex >= 0)
            {
                if (taskGroupChildIndex < taskGroupChildrenCount - 1)
                {
                    url = GetUrlFromIndexes(mainIndex, childIndex, taskGroupChildIndex + 1);
                }
                else if (childIndex < childrenCount - 1)
                {
                    url = GetUrlFromIndexes(mainIndex, childIndex + 1, -1);
                }
                else if (mainIndex < mainCount - 1)
                {
                    url = GetUrlFromIndexes(mainIndex + 1, -1, -1);
                }
            }
            else if (childIndex >= 0)
            {
                if (childIndex < childrenCount - 1)
                {
                    url = GetUrlFromIndexes(mainIndex, childIndex + 1, -1);
                }
                else if (mainIndex < mainCount - 1)
                {
                    url = GetUrlFromIndexes(mainIndex + 1, -1, -1);
                }
            }
            else if (mainIndex < mainCount - 1)
            {
                url = GetUrlFromIndexes(mainIndex + 1, -1, -1);
            }
            return url;
        }
        /// <summary>
        /// Skips the rest of the current unit instead of the next screen. From a screen it jumps to
        /// the following child, or to the next main element. From any shallower position it goes to
        /// the next main element, and it returns an empty string at the end or before any position
        /// is set.
        /// </summary>
        private string GetNextMainElementUrl(int mainIndex, int childIndex, int taskGroupChildIndex)
        {
            string url = "";
            int childrenCount = GetCurrentChildElementsCount(mainIndex);
            int mainCount = GetCurrentMainElementsCount();

            if (taskGroupChildIndex >= 0)
            {
                if (childIndex < childrenCount - 1)
                {
                    // Passing -2 makes GetUrlFromIndexes add the child's name to the task name and
                    // leave out the screen folder group, giving the child's own page.
                    url = GetUrlFromIndexes(mainIndex, childIndex + 1, -2); // tu u -2 = nastavi se sa childIndex+1 i indikatorom za -1 pa obradjuje u Getu
                }
                else if (mainIndex < mainCount - 1)
                {
                    url = GetUrlFromIndexes(mainIndex + 1, -1, -1);
                }
            }
            else if (mainIndex >= 0 && mainIndex < mainCount - 1)
            {
                url = GetUrlFromIndexes(mainIndex + 1, -1, -1);
            }

            return url;
        }

        public void SetCurrentPositionFromUrl(string url)
        {
            int[] indexes = ParseIndexes(url);
            currentMainIndex = indexes[0];
            currentChildIndex = indexes[1];
            currentTaskGroupChildIndex = indexes[2];
            if (currentTaskGroupChildIndex >= 0)
            {
                // With a screen index, "child" holds the screen and "main" holds its parent child
                // element, not the top-level element.
                currentChildXmlElement = GetCurrentTaskGroupChildElement(currentMainIndex, currentChildIndex,
                  currentTaskGroupChildIndex);
                currentMainXmlElement = GetCurrentChildElement(currentMainIndex, currentChildIndex);

            }
            else if (currentChildIndex >= 0)
            {
                currentChildXmlElement = GetCurrentChildElement(currentMainIndex, currentChildIndex);
                currentMainXmlElement = GetCurrentMainElement(currentMainIndex);
            }
            else
            {
                currentChildXmlElement = null;
                currentMainXmlElement = GetCurrentMainElement(currentMainIndex);
            }
        }

        public string GetNextPageUrl()
        {
            return GetNextPageUrl(currentMainIndex, currentChildIndex, currentTaskGroupChildIndex);
        }
        public string GetNextMainElementUrl()
        {
            return GetNextMainElementUrl(currentMainIndex, currentChildIndex, currentTaskGroupChildIndex);
        }
        /// <summary>
        /// Rebuilds the current URL and task name into the ref arguments, whatever the result. On
        /// the final main element, any position with a child index counts as last. A main-level
        /// page with no child index always returns false.
        /// </summary>
        internal bool CheckIfLastScreenInTask(ref string currentUrl, ref string currentTaskName)
        {
            int mainIndex = currentMainIndex;
            int childIndex = currentChildIndex;
            int taskGroupChildIndex = currentTaskGroupChildIndex;
            bool lastScreenInCurrentTask = false;

            int taskGroupChildrenCount = GetCurrentTaskGroupChildElementsCount(mainIndex, childIndex);
            int childrenCount = GetCurrentChildElementsCount(mainIndex);
            int mainCount = GetCurrentMainElementsCount();

            if (taskGroupChildIndex >= 0)
            {
                // Screens are counted from zero, so with five screens, index 4 is the last.
                if (taskGroupChildIndex == taskGroupChildrenCount - 1)//is the last screen of the task in the group of tasks
                {
                    lastScreenInCurrentTask = true;
                }
                else if (childIndex == childrenCount)//is the last screen of the task that's not in a task group
                {
                    lastScreenInCurrentTask = true;
                }
                else if (mainIndex == mainCount - 1)//is the last screen of the last task in the task group OR if the last screen of the last task
                {
                    lastScreenInCurrentTask = true;
                }
            }
            else if (childIndex >= 0)
            {
                if (childIndex == childrenCount - 1)//is the last screen of a task that's not in a task group
                {
                    lastScreenInCurrentTask = true;
                }
                else if (mainIndex == mainCount - 1)//is the last screen of the last task in the task group OR if the last screen of the last task
                {
                    lastScreenInCurrentTask = true;
                }
            }
            currentUrl = GetUrlFromIndexes(mainIndex, childIndex, taskGroupChildIndex);
            currentTaskName = GetTaskNameFromLink(currentUrl);
            return lastScreenInCurrentTask;
        }

        internal bool CheckIfFirstScreenInTask(string currentUrl, string currentTaskName)
        {
            int mainIndex = currentMainIndex;
            int childIndex = currentChildIndex;
            int taskGroupChildIndex = currentTaskGroupChildIndex;
            bool firstScreenInCurrentTask = false;
            int taskGroupChildrenCount = GetCurrentTaskGroupChildElementsCount(mainIndex, childIndex);
            int childrenCount = GetCurrentChildElementsCount(mainIndex);
            int mainCount = GetCurrentMainElementsCount();

            // A task's own page comes before its first screen: a main element's page, or inside a
            // task group the task's page, which has a child index but no screen index.
            if (taskGroupChildIndex == -1 && (childIndex == -1 || GetCurrentMainElement(mainIndex)?.Name == "taskgroup")) return true;
            // Otherwise false: any position with a screen index, or a child index under a main
            // element that is not a task group, is not a task's first page.
            return firstScreenInCurrentTask;
        }

        private string GetTaskNameFromLink(string currentUrl)
        {
            /* e.g.
             * file:///generated/001000CalneLia__Match_Verbal.html
             */
            int i = currentUrl.LastIndexOf("_");
            string name = currentUrl.Substring(i);
            int j = name.IndexOf(".html");
            return name.Substring(1, j - 1);
        }
    }

}
