using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using System.Windows;
using System.Drawing;
using System.IO;

namespace BelriBex
{
    /// <summary>
    /// Turns the parsed test definition into HTML slide files under generatedPagesPath and result
    /// folders under localResultsPath. Pages find each other only through their file names, so
    /// every generator here must build names the same way: main index, optional child index,
    /// optional group or screen index, then "CalneLia_", the element type and ".html".
    /// </summary>
    public class HtmlGenerator
    {
        private string generatedPagesPath = "";
        /// <summary>
        /// Prefix for result folders, joined to each element's output attribute with no separator
        /// added.
        /// </summary>
        private string localResultsPath = "";
        /// <summary>
        /// Passed to Helper.GetModifiedUrlForSurveyTask for survey links and to
        /// Helper.GetUseridForWebMockup for webtask links that send a user id.
        /// </summary>
        private string surveyArgs = "";
        /// <summary>
        /// Only used together with surveyArgs when the survey task link is built.
        /// </summary>
        private string ptUser = "";

        /// <summary>
        /// The element list given to the constructor. Result folders, click target lookups and a
        /// grouped video's follow-up all index into this list rather than into the list passed to
        /// the generator methods.
        /// </summary>
        private List<XmlElement> allElementsInDefinition;

        //Constructor
        public HtmlGenerator(List<XmlElement> allElementsInDefinition, String generatedPagesPath, string localResultsPath,
            string surveyArgs, string ptUser)
        {
            // The constructor only stores references. The element list is kept as the same List
            // object, so later in-place changes to it by a caller show up here.
            this.generatedPagesPath = generatedPagesPath;
            this.localResultsPath = localResultsPath;
            this.allElementsInDefinition = allElementsInDefinition;
            this.surveyArgs = surveyArgs;
            this.ptUser = ptUser;
        }

        /// <summary>
        /// Creating HTML slides based on elements from xml definition file.
        /// Function checks elements in definition list and run functions for creation.
        /// </summary>
        public List<XmlElement> GenerateEverythingForTest(List<XmlElement> allElementsInDefinition, List<int> groupStimuliIds, List<string> groupTasksList)
        {
            // Shuffling runs before the id filters, so the elements that survive filtering keep
            // their shuffled order. The shuffle and both filters change the given List in place
            // and also return it.
            var newList = ShuffleElementsIfRequested(allElementsInDefinition);

            // Do checks
            newList = GroupStimuliCheck(newList, groupStimuliIds);
            newList = GroupTaskCheck(newList, groupTasksList);

            // The folders must exist before any page is written, because File.AppendAllText does
            // not create missing directories.
            GenerateFoldersWithCssAndJs();
            GenerateRecFoldersForElements();
            // Page indexes come from positions in the filtered list. An element removed by a
            // filter shifts every later page name down by one.
            GenerateFilesForAllElements(newList);
            return newList;
        }

        /// <summary>
        /// Keeps only the top-level elements whose id attribute is in groupTasksList, and inside
        /// each taskgroup only the children whose id is listed. Elements named info, calibration,
        /// testcalibration or surveytask are kept whatever their id. For example, with list ["3"]
        /// and elements [info, watchtask id=3, clicktask id=5], the clicktask is removed.
        /// </summary>
        private List<XmlElement> GroupTaskCheck(List<XmlElement> newList, List<string> groupTasksList)
        {
            // An empty list means no task filter, and the input is returned unchanged.
            if (groupTasksList.Count > 0)
            {
                var id = "";
                for (int i = 0; i < newList.Count; i++)
                {
                    if (newList[i].Name == "taskgroup")
                    {
                        // Index 0 of this list is the group element itself, which is why the loop
                        // below skips j == 0 and never removes it.
                        List<XmlElement> elements = Helper.ReadAllXmlElements(newList[i]);
                        for (int j = 0; j < elements.Count; j++)
                        {
                            if (j != 0)
                            {
                                id = elements[j].HasAttribute("id") ? elements[j].GetAttribute("id") : "";
                                // A child without an id attribute gets "", so it is removed unless
                                // "" is in the list or its name is one of the exempt names.
                                if (!groupTasksList.Contains(id) && (elements[j].Name != "info") && (elements[j].Name != "calibration")
                                    && (elements[j].Name != "testcalibration") && (elements[j].Name != "surveytask"))
                                {
                                    elements.RemoveAt(j);
                                    // Stepping j back makes the next pass look at the element that
                                    // has just moved into slot j.
                                    --j;
                                }
                            }
                        }
                        // The group is rebuilt from the surviving children, with the group element
                        // still in front.
                        newList[i] = Helper.XmlElementsToXmlNodesForStimuliGroup(elements);
                    }
                    // The rebuilt group is kept by its name check below, even though its own id is
                    // not in the list.
                    id = newList[i].HasAttribute("id") ? newList[i].GetAttribute("id") : "";
                    if (!groupTasksList.Contains(id) && (newList[i].Name != "info") && (newList[i].Name != "calibration")
                        && (newList[i].Name != "testcalibration") && (newList[i].Name != "surveytask") && (newList[i].Name != "taskgroup"))
                    {
                        newList.RemoveAt(i);
                        // Stepping i back keeps the loop from skipping the element that moved into
                        // the removed slot.
                        --i;
                    }
                }
            }
            return newList;
        }

        /// <summary>
        /// Narrows elements to the stimuli whose numeric id is in groupStimuliIds. For a plain
        /// task, only its listed children are kept. For a taskgroup, each grouped task keeps only
        /// its listed screens. An element with no matching child is left unchanged, so all of its
        /// children stay.
        /// </summary>
        private List<XmlElement> GroupStimuliCheck(List<XmlElement> newList, List<int> groupStimuliIds)
        {
            if (groupStimuliIds.Count >= 0)
            {
                for (int i = 0; i < newList.Count; i++)
                {
                    // Index 0 is the element itself, and the rest are its children.
                    var taskElements = Helper.ReadAllXmlElements(newList[i]);
                    var elements = new List<XmlElement>();
                    var tempList = new List<XmlElement>();
                    bool groupTaskMatched = false;
                    bool changedSomething = false;
                    int id = 0;
                    for (int j = 0; j < taskElements.Count; j++)
                    {
                        if (j != 0)
                        {
                            var element = taskElements[j];

                            // For a group, every grouped task k is read again, and its own
                            // children are matched against the ids.
                            if (taskElements[0].Name == "taskgroup")
                            {
                                for (int k = 0; k < taskElements.Count; k++)
                                {
                                    if (k != 0)
                                    {
                                        var groupTasks = Helper.ReadAllXmlElements(taskElements[k]);
                                        for (int l = 0; l < groupTasks.Count; l++)
                                        {
                                            if (l != 0)
                                            {
                                                id = 0;
                                                // TryParse sets id to 0 when the attribute is
                                                // missing or not a number. If 0 is in
                                                // groupStimuliIds, every element without a numeric
                                                // id counts as a match.
                                                int.TryParse(groupTasks[l].HasAttribute("id") ? groupTasks[l].GetAttribute("id") : "", out id);
                                                if (groupStimuliIds.Contains(id))
                                                {
                                                    // The grouped task itself goes in first, so that the
                                                    // rebuild helper gets the same parent-first shape as
                                                    // ReadAllXmlElements returns.
                                                    if (tempList.Count == 0)
                                                    {
                                                        tempList.Insert(0, groupTasks[0]);
                                                    }
                                                    tempList.Add(groupTasks[l]);
                                                    changedSomething = true;
                                                    groupTaskMatched = true;
                                                }
                                            }
                                        }
                                        if (groupTaskMatched)
                                        {
                                            if (tempList.Count > 0)
                                            {
                                                taskElements[k] = Helper.XmlElementsToXmlNodesForStimuliGroup(tempList);
                                            }
                                            tempList.Clear();
                                            // From here elements refers to the whole group list,
                                            // with the filtered task in slot k, so the group is
                                            // rebuilt with all of its tasks.
                                            elements = taskElements;
                                        }
                                    }
                                }
                            }

                            id = 0;
                            int.TryParse(element.HasAttribute("id") ? element.GetAttribute("id") : "", out id);
                            // Once elements refers to taskElements it already holds every child, and
                            // adding to it would grow the list this loop walks.
                            if (groupStimuliIds.Contains(id) && elements != taskElements)
                            {
                                // The parent element is put at index 0 once, before the first
                                // matched child, to keep the parent-first shape for the rebuild.
                                if (elements.Count == 0)
                                {
                                    elements.Insert(0, taskElements[0]);
                                }
                                elements.Add(taskElements[j]);
                                changedSomething = true;
                            }
                        }
                    }
                    // Nothing is rebuilt when no child matched, so an element whose children carry
                    // no listed id keeps them all.
                    if (changedSomething)
                    {
                        newList[i] = Helper.XmlElementsToXmlNodesForStimuliGroup(elements);
                    }
                }
            }
            return newList;
        }

        //Creating all HTML pages/slides
        public void GenerateFilesForAllElements(List<XmlElement> allElementsInDefinition)
        {
            // mainIndex is increased once per element, so it always equals i and both name the
            // same page position.
            int mainIndex = 0;
            for (int i = 0; i < allElementsInDefinition.Count; i++)
            {
                // Runs for every element. It writes an info page, a closing page or a task intro
                // page only when the element's name or info attribute asks for one.
                GenerateInfoElement(allElementsInDefinition, i, mainIndex);
                mainIndex++;

                //Calibration
                if (allElementsInDefinition[i].Name == "calibration")
                {
                    GenerateCalibrationAndTestCalibrationHTMLs(allElementsInDefinition[i], i);
                }

                //Test Calibration
                if (allElementsInDefinition[i].Name == "testcalibration")
                {
                    GenerateCalibrationAndTestCalibrationHTMLs(allElementsInDefinition[i], i);
                }

                //Watchtask
                if (allElementsInDefinition[i].Name == "watchtask")
                {
                    GenerateWatchtaskHTMLs(allElementsInDefinition[i], i);
                }

                //Clicktask
                if ((allElementsInDefinition[i].Name == "clicktask"))
                {
                    GenerateClicktaskHTMLs(allElementsInDefinition[i], i);
                }

                //Videotask
                if ((allElementsInDefinition[i].Name == "videotask"))
                {
                    // The element after a videotask is passed as its follow-up, so a videotask is
                    // expected to have a successor in this list.
                    GenerateVideotaskHTMLs(allElementsInDefinition[i], allElementsInDefinition[i + 1], i);
                }

                //Webtask
                if (allElementsInDefinition[i].Name == "webtask")
                {
                    GenerateWebtaskHTMLs(allElementsInDefinition[i], i);
                }

                //Taskgroup
                if (allElementsInDefinition[i].Name == "taskgroup")
                {
                    GenerateFilesForTaskGroup(allElementsInDefinition[i], i);
                }
            }
        }

        //Creating for HTML pages/slides,images ,css and js directories for containing various files
        public void GenerateFoldersWithCssAndJs()
        {
            // These are plain string joins, so generatedPagesPath needs its trailing separator or
            // the folders end up next to it instead of inside it.
            Directory.CreateDirectory(generatedPagesPath);
            Directory.CreateDirectory(generatedPagesPath + "css_files");
            Directory.CreateDirectory(generatedPagesPath + "js_files");
            Directory.CreateDirectory(generatedPagesPath + "images");

            // The template sources are relative paths, resolved against the process's current
            // directory. Existing files are overwritten.
            CopyFilesRecursively("HtmlTemplates/css_files", generatedPagesPath + "css_files");
            CopyFilesRecursively("HtmlTemplates/js_files", generatedPagesPath + "js_files");
            CopyFilesRecursively("HtmlTemplates/images", generatedPagesPath + "images");
        }

        //Creating Local Rec folders for test results
        public void GenerateRecFoldersForElements()
        {
            // Every element whose name does not contain "info" gets a folder named by its output
            // attribute, including elements that the filters later removed.
            for (int i = 0; i < allElementsInDefinition.Count; i++)
            {
                if (!allElementsInDefinition[i].Name.Contains("info"))
                {
                    string tempName = allElementsInDefinition[i].HasAttribute("output") ? allElementsInDefinition[i].GetAttribute("output") : ""; //fileName					
                    // With no output attribute, tempName is "" and only localResultsPath itself is
                    // created.
                    Directory.CreateDirectory(localResultsPath + tempName);
                }
            }
        }

        //Copy directory with its content to another directory. Used for copying templates folders for images, css and js
        public void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
        }

        /// <summary>
        /// Writes the pages for every task inside a taskgroup. Each child's pages carry the group's
        /// main index and the child's position as a second index, and their type names get the
        /// "taskgroup_" prefix.
        /// </summary>
        public void GenerateFilesForTaskGroup(XmlElement taskGroupElement, int mainIndex)
        {
            // With the flag set, the list holds only the group's children, so childIndex counts
            // real tasks from 0.
            var taskElementsChildNodes = Helper.ReadAllXmlElements(taskGroupElement, true);

            int childIndex = 0;
            for (int i = 0; i < taskElementsChildNodes.Count; i++)
            {
                // childIndex always equals i here. Passing it as something other than -1 makes
                // every page name include it.
                GenerateInfoElement(taskElementsChildNodes, i, mainIndex, childIndex);

                //Watchtask
                if (taskElementsChildNodes[i].Name == "watchtask")
                {
                    GenerateWatchtaskHTMLs(taskElementsChildNodes[i], mainIndex, childIndex);
                }

                //Clicktask
                if ((taskElementsChildNodes[i].Name == "clicktask"))
                {
                    GenerateClicktaskHTMLs(taskElementsChildNodes[i], mainIndex, childIndex);
                }

                //Videotask
                if ((taskElementsChildNodes[i].Name == "videotask"))
                {
                    // The video's follow-up element is the next sibling in the group. For the last
                    // child it is the element after the group in the top-level list.
                    if (i + 1 < taskElementsChildNodes.Count)
                    {
                        GenerateVideotaskHTMLs(taskElementsChildNodes[i], taskElementsChildNodes[i + 1], mainIndex, childIndex);
                    }
                    else
                    {
                        GenerateVideotaskHTMLs(taskElementsChildNodes[i], allElementsInDefinition[mainIndex + 1], mainIndex, childIndex);
                    }
                }

                //Webtask
                if (taskElementsChildNodes[i].Name == "webtask")
                {
                    GenerateWebtaskHTMLs(taskElementsChildNodes[i], mainIndex, childIndex);
                }
                childIndex++;
            }
        }

        //Creating info slide with next/back buttons or Closing slide
        public void GenerateInfoElement(List<XmlElement> allElementsInDefinition, int i, int mainIndex, int childIndex = -1)
        {
            // Decides by name and attributes which page an element gets. An element whose name
            // contains "info" gets an info page with back and next links, or a closing page if it
            // is the last element. An element with an info attribute gets an intro page, or a
            // survey page if it is a surveytask. Anything else gets no page here.
            XmlElement mainElement = null;
            XmlElement nextElement = null;
            XmlElement previousElement = null;
            int nextIndex = i + 1;
            int previousIndex = i - 1;


            // The checks below compare XmlElement references, not names, so "last" and "first"
            // mean the same object as at the list ends.
            mainElement = allElementsInDefinition[i];
            //if it is info and is not last element
            if ((allElementsInDefinition[i].Name.Trim().Contains("info")) && (allElementsInDefinition[i] != allElementsInDefinition[allElementsInDefinition.Count - 1]))
            {
                if (nextIndex < allElementsInDefinition.Count)
                {
                    nextElement = allElementsInDefinition[nextIndex];
                }
                // The first element has no back link, and previousElement stays null.
                if (allElementsInDefinition[0] != allElementsInDefinition[i])
                {
                    previousElement = allElementsInDefinition[previousIndex];
                }
                CreateHtmlUsingInfoTemplateNew(mainElement, previousElement, nextElement, mainIndex, childIndex);
            }
            //if it is last element
            else if (allElementsInDefinition[i].Name.Trim().Contains("info"))
            {
                // The closing page ignores childIndex, so its name has only the main index.
                CreateLastHtmlWithCloseButton(mainElement, mainIndex);
            }
            else if (allElementsInDefinition[i].HasAttribute("info"))
            {
                // Only an element carrying an info attribute reaches this branch, and its intro
                // page comes before the task's own screens.
                if (mainElement.Name != "surveytask")
                {
                    if (nextIndex < allElementsInDefinition.Count)
                    {
                        // The next target is the task's first child node. It is null when that
                        // node is not an XmlElement, and then the page gets no next link outside a
                        // group.
                        nextElement = allElementsInDefinition[i].FirstChild as XmlElement;
                    }
                    if (allElementsInDefinition[0] != allElementsInDefinition[i])
                    {
                        previousElement = allElementsInDefinition[previousIndex];

                    }
                    CreateHtmlUsingInfoTemplateNew(mainElement, previousElement, nextElement, mainIndex, childIndex);
                }
                else
                {
                    // A surveytask's intro page links to the survey itself rather than to a next
                    // slide.
                    CreateSurveyTaskHtml(mainElement, mainIndex, childIndex);
                }
            }
        }

        //Creating info closing slide
        private void CreateLastHtmlWithCloseButton(XmlElement mainElement, int mainIndex)
        {
            // The closing page name has no child part, so it is always main index followed by
            // "CalneLia_" and the element name.
            var indexString = mainIndex.ToString(Helper.IntToStringFormat(3));
            var srcString = mainElement.GetAttribute("src");
            var elemName = mainElement.Name;

            // Each writer deletes an existing page before File.AppendAllText, because appending to
            // an old file would leave two copies of the template in it.
            if (File.Exists(generatedPagesPath + indexString + @"CalneLia_" + elemName + ".html"))
            {
                File.Delete(generatedPagesPath + indexString + @"CalneLia_" + elemName + ".html");
            }

            // The template is read from a relative path on every call, so the working directory
            // must contain HtmlTemplates.
            string slideTemplate = File.ReadAllText(@"HtmlTemplates\infoSlideClosingTemplate.html");
            slideTemplate = slideTemplate.Replace("[imgName]", srcString);

            File.AppendAllText(generatedPagesPath + indexString + @"CalneLia_" + elemName + ".html", slideTemplate);
        }

        private string GenerateHiddenParamTags(string srcLink)
        {
            var result = "";
            // Only the part after the first "?" is parsed. A link without "?" yields "", and no
            // hidden tags are emitted.
            var i = srcLink.IndexOf("?");
            if (i >= 0)
            {
                var parms = srcLink.Substring(i + 1);

                var dict = Helper.ParseParamString(parms);
                foreach (var key in dict.Keys)
                {
                    var value = dict[key];
                    // Each parsed key and value is placed into the tag as is, one hidden input per
                    // key that Helper.ParseParamString returns.
                    result = result + "<input type=\"hidden\" name=\"" + key + "\" value=\"" + value + "\"/>\n";
                }
            }

            return result;
        }

        //Creating surveytask slide

        private void CreateSurveyTaskHtml(XmlElement mainElement, int mainIndex, int childIndex)
        {
            // The info attribute names the image shown on the survey intro page.
            string info = mainElement?.GetAttribute("info");
            // The survey link is built from the element's src together with surveyArgs and ptUser.
            string linkForNextElem = Helper.GetModifiedUrlForSurveyTask(mainElement?.GetAttribute("src"), surveyArgs, ptUser); //linkForNextElem
            var hiddenParamTagsCode = GenerateHiddenParamTags(linkForNextElem);
            // When the built link carries query parameters, the button points at the raw src
            // instead, and the parameters travel as hidden inputs.
            if (hiddenParamTagsCode != "")
            {
                linkForNextElem = mainElement?.GetAttribute("src");
            }
            string elemType = mainElement.Name;

            string index = mainIndex.ToString(Helper.IntToStringFormat(3));
            string childPageIndex = "";
            // Inside a group, the page name gets the child index and the "taskgroup_" prefix. At
            // top level, childPageIndex stays "" and the name is main index plus
            // CalneLia_surveytask.
            if (childIndex != -1)
            {
                elemType = mainElement.Name;
                childPageIndex = childIndex.ToString(Helper.IntToStringFormat(3));
                elemType = "taskgroup_" + elemType;
            }
            if (File.Exists(generatedPagesPath + index + childPageIndex + @"CalneLia_" + elemType + ".html"))
            {
                File.Delete(generatedPagesPath + index + childPageIndex + @"CalneLia_" + elemType + ".html");
            }

            string slideTemplate = File.ReadAllText(@"HtmlTemplates\infoSlideTemplate.html");
            slideTemplate = slideTemplate.Replace("[imgName]", info);
            // A survey page never gets a back link.
            slideTemplate = slideTemplate.Replace("[backBtnLink]", "");
            slideTemplate = slideTemplate.Replace("[nextBtnLink]", linkForNextElem);
            slideTemplate = slideTemplate.Replace("[hiddenParameters]", hiddenParamTagsCode);
            File.AppendAllText(generatedPagesPath + index + childPageIndex + @"CalneLia_" + elemType + ".html", slideTemplate);
        }

        //Creating calibration and test calibration type slide/s 
        public void GenerateCalibrationAndTestCalibrationHTMLs(XmlElement mainElement, int mainIndex)
        {
            // Index 0 is the calibration element itself, holding gridW and gridH. Each later
            // element is one calibration point with calibPointX and calibPointY.
            List<XmlElement> calibData = Helper.ReadAllXmlElements(mainElement);
            string index = mainIndex.ToString(Helper.IntToStringFormat(3));
            int calibrationPointIndex = 0;
            int calibGridW = 0;
            int calibGridH = 0;
            string calibPointColor = "";
            string elemType = "";

            //checking type of element and setting its parameters
            calibPointColor = calibData[0].Name == "calibration" ? "red" : "blue";
            // Anything not named calibration is written as testcalibration and drawn in blue
            // instead of red.
            elemType = calibData[0].Name == "calibration" ? "calibration" : "testcalibration";

            //creating elements/slides for calibration points
            for (int j = 0; j < calibData.Count; j++)
            {
                if (j == 0)
                {
                    // int.Parse throws FormatException if gridW or gridH is missing, because
                    // GetAttribute then returns "".
                    calibGridW = int.Parse(calibData[j].GetAttribute("gridW"));
                    calibGridH = int.Parse(calibData[j].GetAttribute("gridH"));
                }
                else
                {
                    int currCalibPointX = int.Parse(calibData[j].GetAttribute("calibPointX"));
                    int currCalibPointY = int.Parse(calibData[j].GetAttribute("calibPointY"));
                    // calibrationPointIndex runs one behind j, so point pages are numbered from 0.
                    // For example, three points at main index 1 give three pages whose second
                    // index is 0, 1 and 2.
                    string numSlide = calibrationPointIndex.ToString(Helper.IntToStringFormat(3));
                    // The template is read again for each point, because Replace returns a new
                    // string and the placeholders must be present each time.
                    string htmlCalibTemplate = File.ReadAllText(@"HtmlTemplates\calibrationTemplate.html");
                    htmlCalibTemplate = htmlCalibTemplate.Replace(@"[calibPointXTemplate]", currCalibPointX.ToString());
                    htmlCalibTemplate = htmlCalibTemplate.Replace(@"[calibGridDimensionXTemplate]", calibGridW.ToString());
                    htmlCalibTemplate = htmlCalibTemplate.Replace(@"[calibPointYTemplate]", currCalibPointY.ToString());
                    htmlCalibTemplate = htmlCalibTemplate.Replace(@"[calibGridDimensionYTemplate]", calibGridH.ToString());
                    htmlCalibTemplate = htmlCalibTemplate.Replace(@"[colorTemplate]", calibPointColor);

                    if (File.Exists(generatedPagesPath + index + numSlide + @"CalneLia_" + elemType + ".html"))
                    {
                        File.Delete(generatedPagesPath + index + numSlide + @"CalneLia_" + elemType + ".html");
                    }

                    File.AppendAllText(generatedPagesPath + index + numSlide + @"CalneLia_" + elemType + ".html", htmlCalibTemplate);
                    calibrationPointIndex++;
                }
            }
        }

        //Creating watchtask type slide/s
        public void GenerateWatchtaskHTMLs(XmlElement mainElement, int mainIndex, int childIndex = -1)
        {
            // With the flag set, the list holds only the screens, so j is the screen's position
            // from 0.
            List<XmlElement> watchtaskScreenElements = Helper.ReadAllXmlElements(mainElement, true);

            //creating elements/slides for watchtask
            for (int j = 0; j < watchtaskScreenElements.Count; j++)
            {
                // At top level, the screen position becomes the second name part. Inside a group,
                // the child index takes that place, and the screen position moves to a third part.
                if (childIndex == -1)
                {
                    CreateHtmlUsingFullScreenTemplate(watchtaskScreenElements[j], mainIndex, j); 
                }
                else
                {
                    CreateHtmlUsingFullScreenTemplate(watchtaskScreenElements[j], mainIndex, childIndex, j);
                }
            }
        }

        //Creating clicktask type slide/s
        public void GenerateClicktaskHTMLs(XmlElement mainElement, int mainIndex, int childIndex = -1)
        {
            // Every screen of the click task gets one page, and the task-level shuffle flag is
            // passed to each of them.
            List<XmlElement> allClickTaskScreenes = Helper.ReadAllXmlElements(mainElement, true);
            // This check is a case-sensitive Contains, unlike the trimmed, lower-cased comparison
            // in ShuffleChildElements.
            var idShuffleOn = ((mainElement.HasAttribute("shuffle") ? mainElement.GetAttribute("shuffle") : "").Contains("true"));

            //creating elements/slides for clicktask
            for (int j = 0; j < allClickTaskScreenes.Count; j++)
            {
                if (childIndex == -1)
                {
                    CreateHtmlUsingClicktaskTemplate(allClickTaskScreenes[j], idShuffleOn, mainIndex, j);
                }
                else
                {
                    CreateHtmlUsingClicktaskTemplate(allClickTaskScreenes[j], idShuffleOn, mainIndex, childIndex, j);
                }
            }
        }

        //Creating videotask type slide/s
        public void GenerateVideotaskHTMLs(XmlElement mainElement, XmlElement nextElement, int mainIndex, int childIndex = -1)
        {
            // Each video child gets its own page, and the task's showCursor value is passed to all
            // of them.
            List<XmlElement> videoList = Helper.ReadAllXmlElements(mainElement, true);
            // A missing showCursor becomes "", which then replaces the [bool] placeholder in the
            // template.
            string showCursor = mainElement.HasAttribute("showCursor") ? mainElement.GetAttribute("showCursor") : "";

            //creating elements/slides for videotask
            for (int j = 0; j < videoList.Count; j++)
            {
                // The last video gets the next main index, and the others get the next video's
                // position. The page name itself uses only mainIndex, the second index and
                // taskGroupIndex.
                int nextIndex = j + 1;
                if (childIndex == -1)
                {
                    if (nextIndex <= videoList.Count - 1)
                    {
                        CreateHtmlUsingVideoTemplate(showCursor, videoList[j], nextElement, mainIndex, j, -1, nextIndex);
                    }
                    else
                    {
                        int nextMainIndex = mainIndex + 1;
                        CreateHtmlUsingVideoTemplate(showCursor, videoList[j], nextElement, mainIndex, j, nextMainIndex);
                    }
                }
                else
                {
                    if (nextIndex <= videoList.Count - 1)
                    {
                        // Inside a group, childIndex fills the second name part, and j goes in as
                        // taskGroupIndex, the third part.
                        CreateHtmlUsingVideoTemplate(showCursor, videoList[j], nextElement, mainIndex, childIndex, -1, nextIndex, j);
                    }
                    else
                    {
                        int nextMainIndex = mainIndex + 1;
                        CreateHtmlUsingVideoTemplate(showCursor, videoList[j], nextElement, mainIndex, childIndex, nextMainIndex, -1, j);
                    }
                }
            }
        }

        //Creating webtask slides from pre-defined webpage(templates for current and next screens
        public void GenerateWebtaskHTMLs(XmlElement mainElement, int mainIndex, int childIndex = -1)
        {
            // At top level the name is main index plus "000". Inside a group it is main index,
            // child index, then "000", matching the three-part names of other grouped screens.
            var index = mainIndex.ToString(Helper.IntToStringFormat(3));
            var childPageIndex = "000";
            var infix = "";
            // The URL comes from the src of the task's first child node, which must be an
            // XmlElement.
            var pageLink = (mainElement.ChildNodes[0] as XmlElement).GetAttribute("src");
            var elemType = mainElement.Name;

            // surveyTask with transfer of args
            if (mainElement.HasAttribute("sendUserId") && (mainElement.GetAttribute("sendUserId").Trim().ToLower() == "true"))
            {
                // With sendUserId set to true (trimmed, any case), an id string built from
                // surveyArgs is appended as a query part. If that string is empty, the link is
                // left unchanged.
                var idForQuestionnaire = Helper.GetUseridForWebMockup(surveyArgs);
                if (idForQuestionnaire.Length > 0)
                {
                    if (pageLink.Contains("?"))
                    {
                        // "&" extends an existing query. Otherwise "?" starts a new one.
                        pageLink = pageLink + "&" + idForQuestionnaire;
                    }
                    else
                    {
                        pageLink = pageLink + "?" + idForQuestionnaire;
                    }
                }
            }

            // Inside a group, the type gets the "taskgroup_" prefix, and the child index replaces
            // the "000" slot.
            if (childIndex > -1)
            {
                elemType = "taskgroup_" + elemType;
                childPageIndex = childIndex.ToString(Helper.IntToStringFormat(3));
                infix = "000";
            }
            if (File.Exists(generatedPagesPath + index + childPageIndex + infix + @"CalneLia_" + elemType + ".html"))
            {
                File.Delete(generatedPagesPath + index + childPageIndex + infix + @"CalneLia_" + elemType + ".html");
            }

            string slideTemplate = File.ReadAllText(@"HtmlTemplates\webtaskTemplate.html");
            slideTemplate = slideTemplate.Replace("[pageLink]", pageLink);
            File.AppendAllText(generatedPagesPath + index + childPageIndex + infix + @"CalneLia_" + elemType + ".html", slideTemplate);
        }

        //---------------------- Html templates elements 
        //Info(Image display) Html Element/slide/page
        public void CreateHtmlUsingInfoTemplateNew(XmlElement mainElement, XmlElement previousElement, XmlElement nextElement, int mainIndex, int childIndex = -1)
        {
            string imgSrc = "";
            string nextPageIndex = "";
            string nextInfoCaption = "";

            imgSrc = mainElement.GetAttribute("src");

            // Intro pages of tasks often have no src, so the image falls back to the info
            // attribute.
            if (imgSrc == "")
            {
                imgSrc = mainElement.GetAttribute("info");
            }
            string elemType = mainElement.Name;

            string index = mainIndex.ToString(Helper.IntToStringFormat(3));
            if (elemType == "info")
            {
                index = mainIndex.ToString(Helper.IntToStringFormat(3));
            }
            string childPageIndex = "";
            string linkForNextElem = "";
            string linkForPreviousElem = "";
            string previousInfoCaption = "";

            // Outside a group, no next element means an empty next link.
            if (nextElement != null)
            {

                // An intro page for a task with children links to that task's first screen. That
                // screen has the same main index, second index 0 and the element's own type.
                // nextInfoCaption is still "" here.
                if ((mainElement.Name != "info") && mainElement.HasChildNodes)
                {
                    childPageIndex = 0.ToString(Helper.IntToStringFormat(3));
                    linkForNextElem = @"file:///" + generatedPagesPath + index + childPageIndex + nextInfoCaption + @"CalneLia_" + elemType + ".html";
                    childPageIndex = "";
                }
                else
                {
                    // A standalone info page links to the next main index and the next element's
                    // name. For example, info at index 3 followed by a watchtask links to index 4
                    // plus CalneLia_watchtask.html.
                    nextInfoCaption = nextElement.Name;
                    int incrementedIndex = (int.Parse(index));
                    incrementedIndex++;
                    string incremetedIndexString = incrementedIndex.ToString(Helper.IntToStringFormat(3));

                    // childPageIndex is still "" at this point, so the target name has only the
                    // main index.
                    linkForNextElem = @"file:///" + generatedPagesPath + incremetedIndexString + childPageIndex + @"CalneLia_" + nextInfoCaption + @".html";
                    childPageIndex = "";
                }
            }

            // Inside a group, the next link is always replaced by this task's first screen: main
            // index, child index, screen index 0 and the "taskgroup_" type. This happens even when
            // nextElement is null.
            if (childIndex > -1)
            {
                nextInfoCaption = 0.ToString(Helper.IntToStringFormat(3));
                childPageIndex = childIndex.ToString(Helper.IntToStringFormat(3));
                elemType = "taskgroup_" + elemType;
                linkForNextElem = @"file:///" + generatedPagesPath + index + childPageIndex + nextInfoCaption + @"CalneLia_" + elemType + ".html";
            }

            if (previousElement != null)
            {
                previousInfoCaption = previousElement.Name;

                // The previous link steps the main index back by one. Inside a group it steps the
                // child index back instead, to the sibling's "taskgroup_" page of the same group.
                int decrementIndex = (int.Parse(childIndex > -1 ? childPageIndex : index));
                // At top level, index 3 with a previous clicktask gives 2 plus
                // CalneLia_clicktask.html. In a group at child 2, it gives the main index, then
                // child 1, then CalneLia_taskgroup_ and the name.
                decrementIndex--;
                string decremetedIndexString = decrementIndex.ToString(Helper.IntToStringFormat(3));
                if (childIndex > -1)
                {
                    // The grouped back target keeps the group's main index in front of the
                    // decremented child index.
                    decremetedIndexString = index + decremetedIndexString;
                    previousInfoCaption = "taskgroup_" + previousInfoCaption;
                }

                linkForPreviousElem = @"file:///" + generatedPagesPath + decremetedIndexString + @"CalneLia_" + previousInfoCaption + @".html";
            }

            // The page's own name is the main index, plus the child index inside a group. This
            // matches the link that the previous page built to reach it.
            if (File.Exists(generatedPagesPath + index + childPageIndex + @"CalneLia_" + elemType + ".html"))
            {
                File.Delete(generatedPagesPath + index + childPageIndex + @"CalneLia_" + elemType + ".html");
            }

            string slideTemplate = File.ReadAllText(@"HtmlTemplates\infoSlideTemplate.html");
            slideTemplate = slideTemplate.Replace("[imgName]", imgSrc);
            slideTemplate = slideTemplate.Replace("[backBtnLink]", linkForPreviousElem);
            slideTemplate = slideTemplate.Replace("[nextBtnLink]", linkForNextElem);
            slideTemplate = slideTemplate.Replace("[hiddenParameters]", "");
            File.AppendAllText(generatedPagesPath + index + childPageIndex + @"CalneLia_" + elemType + ".html", slideTemplate);
        }

        
        //watchtask/fullscreen Html Element/slide/page
        public void CreateHtmlUsingFullScreenTemplate(XmlElement mainElement, int mainIndex, int childIndex, int taskGroupIndex = -1)
        {
            // Writes one image page for a watch or click screen. Its name is the main index, the
            // second index and, inside a group, a third screen index.
            var index = mainIndex.ToString(Helper.IntToStringFormat(3));
            var childPageIndex = childIndex.ToString(Helper.IntToStringFormat(3));
            var groupMissonIndex = "";
            var elemType = mainElement.Name;
            var imgSrc = mainElement.GetAttribute("src");

            // Any screen not named clickscreen is written as a watchtask page.
            elemType = elemType == "clickscreen" ? "clicktask" : "watchtask";

            // taskGroupIndex is -1 at top level, which leaves the third name part empty.
            if (taskGroupIndex > -1)
            {
                elemType = "taskgroup_" + elemType;
                groupMissonIndex = taskGroupIndex.ToString(Helper.IntToStringFormat(3));
            }
            // This name must match the entries GetDictWithFileNameForClick and the intro page's
            // next link expect.
            if (File.Exists(generatedPagesPath + index + childPageIndex + groupMissonIndex + @"CalneLia_" + elemType + ".html"))
            {
                File.Delete(generatedPagesPath + index + childPageIndex + groupMissonIndex + @"CalneLia_" + elemType + ".html");
            }
            string slideTemplate = File.ReadAllText(@"HtmlTemplates\fullScreenTemplate.html");
            slideTemplate = slideTemplate.Replace("[imgName]", imgSrc);
            File.AppendAllText(generatedPagesPath + index + childPageIndex + groupMissonIndex + @"CalneLia_" + elemType + ".html", slideTemplate);
        }

        //videotask Html Element/slide/page
        public void CreateHtmlUsingVideoTemplate(string showCursor, XmlElement mainElement, XmlElement nextElement, int mainIndex, int childindex,
                                                int nextMainIndex = -1, int nextChildIndex = -1, int taskGroupIndex = -1)
        {
            // Writes one video page. Its name follows the same three-part pattern as the
            // full-screen pages.
            string index = mainIndex.ToString(Helper.IntToStringFormat(3));
            string childPageIndex = childindex.ToString(Helper.IntToStringFormat(3));
            string groupMissonIndex = "";
            string videoSource = mainElement.GetAttribute("src");
            string elementType = mainElement.Name;

            // Only a child named videoscreen is renamed to videotask. Any other name stays in the
            // file name as it is.
            if (elementType == "videoscreen")
            {
                elementType = "videotask";
            }
            // Inside a group, the third name part is the video's position, and the type gets the
            // "taskgroup_" prefix.
            if (taskGroupIndex > -1)
            {
                groupMissonIndex = taskGroupIndex.ToString(Helper.IntToStringFormat(3));
                elementType = "taskgroup_" + elementType;
            }

            if (File.Exists(generatedPagesPath + index + childPageIndex + groupMissonIndex + @"CalneLia_" + elementType + ".html"))
            {
                File.Delete(generatedPagesPath + index + childPageIndex + groupMissonIndex + @"CalneLia_" + elementType + ".html");
            }

            string slideTemplate = File.ReadAllText(@"HtmlTemplates\videoTemplate.html");
            // showCursor and the video src are placed into the template as is.
            slideTemplate = slideTemplate.Replace("[bool]", showCursor);
            slideTemplate = slideTemplate.Replace("[videoTemplate]", videoSource);
            File.AppendAllText(generatedPagesPath + index + childPageIndex + groupMissonIndex + @"CalneLia_" + elementType + ".html", slideTemplate);
        }

        //clicktask Html Element/slide/page
        public void CreateHtmlUsingClicktaskTemplate(XmlElement screenElement, bool isShuffleON, int mainIndex, int childIndex, int taskGroupIndex = -1)
        {
            // Builds a click screen page. The screen image fills the template, and each child
            // target becomes an HTML area whose href points to the page for that target's output.
            var index = mainIndex.ToString(Helper.IntToStringFormat(3));
            var pageIndex = childIndex.ToString(Helper.IntToStringFormat(3));
            var groupMissonIndex = "";
            XmlElement targetElement;
            var htmlAreaTagElements = new StringBuilder();
            var elementType = screenElement.Name;
            // A screen not named clickscreen gets an empty type, so its file name ends in
            // "CalneLia_.html".
            elementType = elementType == "clickscreen" ? "clicktask" : "";

            // The sibling screens are looked up by mainIndex in the constructor's list, so that
            // index must match positions in that list.
            var clickTaskElements = allElementsInDefinition[mainIndex].ChildNodes;
            if (taskGroupIndex > -1)
            {
                elementType = "taskgroup_" + elementType;
                groupMissonIndex = (taskGroupIndex).ToString(Helper.IntToStringFormat(3));
                // Inside a group, the screens are the children of the grouped task at childIndex.
                clickTaskElements = allElementsInDefinition[mainIndex].ChildNodes[childIndex].ChildNodes;
            }

            // Maps each output name to the file name of the page that shows it, so targets can
            // link to another screen.
            var outputAndFileName = GetDictWithFileNameForClick(clickTaskElements, mainIndex, childIndex, taskGroupIndex, elementType);
            var imgSrc = screenElement.GetAttribute("src");

            // A missing scrollable attribute is written into the template as noScroll.
            var scrollAttrib = screenElement.GetAttribute("scrollable");
            if (scrollAttrib == "")
            {
                scrollAttrib = "noScroll";
            }

            // Each child node of the screen is taken as a target element with targetX, targetY,
            // targetW and targetH attributes.
            for (int i = 0; i < screenElement.ChildNodes.Count; i++)
            {
                targetElement = screenElement.ChildNodes[i] as XmlElement;
                // The number of targets is passed so a shuffled task with a single target can fall
                // back to the screen's own output.
                htmlAreaTagElements.AppendLine(MakingHtmlAreaClickScreenTargets(screenElement, isShuffleON, targetElement, mainIndex, outputAndFileName, screenElement.ChildNodes.Count));
            }

            var htmlClicktaskTemplate = File.ReadAllText(@"HtmlTemplates\clicktaskTemplate.html");
            // The template placeholders include "C#" in their names, and they must match the
            // template text exactly.
            htmlClicktaskTemplate = htmlClicktaskTemplate.Replace("[imgPathFromC#]", imgSrc);
            htmlClicktaskTemplate = htmlClicktaskTemplate.Replace("[scrollableFromC#]", scrollAttrib);
            htmlClicktaskTemplate = htmlClicktaskTemplate.Replace("[areaslistTemplate]", htmlAreaTagElements.ToString());

            if (File.Exists(generatedPagesPath + index + pageIndex + groupMissonIndex + @"CalneLia_" + elementType + ".html"))
            {
                File.Delete(generatedPagesPath + index + pageIndex + groupMissonIndex + @"CalneLia_" + elementType + ".html");
            }
            File.AppendAllText(generatedPagesPath + index + pageIndex + groupMissonIndex + @"CalneLia_" + elementType + ".html", htmlClicktaskTemplate);
        }

        //shuffling elements in list 
        public List<XmlElement> ShuffleElementsIfRequested(List<XmlElement> allElementsInDefinition)
        {
            // Changes the list in place and returns it. Any element whose shuffle attribute is
            // true gets its children reordered.
            for (int i = 0; i < allElementsInDefinition.Count; i++)
            {
                XmlElement currentElement = allElementsInDefinition[i];

                // A taskgroup's own children are shuffled through allElementsInDefinition[i], once
                // per child that the group holds.
                if (currentElement.Name == "taskgroup")
                {
                    var allChildElements = Helper.ReadAllXmlElements(currentElement, true);
                    for (int j = 0; j < allChildElements.Count; j++)
                    {
                        allElementsInDefinition[i] = ShuffleChildElements(allElementsInDefinition[i]);

                        allChildElements[j] = ShuffleChildElements(allChildElements[j]);
                    }
                }
                else
                {
                    // Non-group elements are replaced by a shuffled rebuild, or by themselves when
                    // no shuffle is requested.
                    allElementsInDefinition[i] = ShuffleChildElements(allElementsInDefinition[i]);
                }
            }
            return allElementsInDefinition;
        }

        //shuffling choice targets of element listed in shouffle child elements
        private XmlElement ShuffleChildElements(XmlElement xmlElement)
        {
            // The attribute is trimmed and lower-cased, so "True" and " true " both turn shuffling
            // on.
            if (xmlElement.HasAttribute("shuffle") && (xmlElement.GetAttribute("shuffle").Trim().ToLower() == "true"))
            {
                var list = Helper.ReadAllXmlElements(xmlElement);
                // Index 0 is the element itself. It is removed before shuffling and put back in
                // front, so the rebuild helper gets its parent-first list.
                var firstElem = list[0];
                list.RemoveAt(0);
                var shuffledList = Helper.ShuffleList(list);
                shuffledList.Insert(0, firstElem);
                return Helper.XmlElementsToXmlNodesForShuffle(shuffledList);
            }
            // Without the flag, the same XmlElement is returned, and nothing is rebuilt.
            return xmlElement;
        }

        //calculating area coordinates based on new changed and scaled image
        private string GetScaledAreaCoordinates(System.Drawing.Bitmap img, int x, int y, int w, int h, bool isScrollable)
        {
            int newX1, newY1, newWidth, newHeight, newX2, newY2;

            // WPF SystemParameters gives screen sizes in device-independent units, and the area
            // coordinates are scaled into those units.
            double primaryScreenHeight = SystemParameters.PrimaryScreenHeight;
            if (isScrollable)
            {
                // For a vertically scrollable screen, the height used for fitting comes from
                // Helper.CheckForScrollImageHeight instead of the screen height.
                primaryScreenHeight = Helper.CheckForScrollImageHeight((int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight, img);
            }

            
            // The image is fitted with one factor for both axes, the smaller of the two
            // screen-to-image ratios.
            double heightResolution = primaryScreenHeight / img.Height;
            double widthResolution = (SystemParameters.PrimaryScreenWidth / img.Width);

            // For example, on a 1920×1080 screen a 3840×2160 image gives 0.5 for both ratios. That
            // falls to the height branch, and target (100,200,50,40) becomes 50,100,75,120.
            if (widthResolution < heightResolution)
            {
                // Casting to int truncates toward zero. x2 and y2 are built from the truncated
                // start plus the truncated size, not by scaling the far corner.
                newX1 = (int)(x * widthResolution);
                newY1 = (int)(y * widthResolution);
                newWidth = (int)(w * widthResolution);
                newHeight = (int)(h * widthResolution);
                newX2 = newX1 + newWidth;
                newY2 = newY1 + newHeight;

            }
            else
            {
                newX1 = (int)(x * heightResolution);
                newY1 = (int)(y * heightResolution);
                newWidth = (int)(w * heightResolution);
                newHeight = (int)(h * heightResolution);
                newX2 = newX1 + newWidth;
                newY2 = newY1 + newHeight;
            }

            // The result is the "x1,y1,x2,y2" text that an HTML rect area expects in coords.
            return String.Format("{0},{1},{2},{3}", newX1, newY1, newX2, newY2);
        }

        //Making area html template
        private string MakingHtmlAreaClickScreenTargets(XmlElement screenElement, bool isShuffleON, XmlElement targetChildElem, int mainIndex, Dictionary<string, string> outputAndFileName, int numberOfTargets)
        {
            // Builds one area tag for a click target. The alt text is the output name it leads to,
            // and the href is the page for that output, or "" when none is found.
            string targetClickscreenOutput;
            string area;
            string clickscreenOutput;
            string fileName = "";
            string nextPageScreen = "";

            // A target without target_clickscreen_output has no destination of its own, and its
            // alt falls back to the screen's output.
            targetClickscreenOutput = targetChildElem.HasAttribute("target_clickscreen_output") ? targetChildElem.GetAttribute("target_clickscreen_output") : "";

            // Only the exact value "vertical" turns on the scroll-aware height when the
            // coordinates are scaled.
            var scrollStrAttrib = screenElement.HasAttribute("scrollable") ? screenElement.GetAttribute("scrollable") : "";
            var isScrollable = false;
            if (scrollStrAttrib == "vertical")
            {
                isScrollable = true;
            }

            // The screen's output names both its result image and the alt text used for targets
            // without their own output.
            clickscreenOutput = screenElement.HasAttribute("output") ? screenElement.GetAttribute("output") : "";


            // The image is loaded only to read its size. It must exist as clickImages/<output>.jpg
            // under MainWindow.localPath, or the constructor throws. It is disposed once the area
            // is scaled.
            var img = new System.Drawing.Bitmap(MainWindow.localPath + @"clickImages/" + clickscreenOutput + ".jpg");

            // Each coordinate attribute must hold an integer, or int.Parse throws.
            var targetX = int.Parse(targetChildElem.GetAttribute("targetX"));
            var targetY = int.Parse(targetChildElem.GetAttribute("targetY"));
            var targetWidth = int.Parse(targetChildElem.GetAttribute("targetW"));
            var targetHeight = int.Parse(targetChildElem.GetAttribute("targetH"));
            area = GetScaledAreaCoordinates(img, targetX, targetY, targetWidth, targetHeight,isScrollable); //new area
            img.Dispose();
            // With shuffling on, a single-target screen always uses the screen's own output for
            // alt and leaves the href empty.
            if (isShuffleON)
            {
                if ((numberOfTargets > 1) && (targetClickscreenOutput != ""))
                {
                    if (outputAndFileName.ContainsKey(targetClickscreenOutput))
                    {
                        // The loop repeats the same dictionary lookup. The first pass either sets
                        // nextPageScreen or leaves it "" for an empty file name.
                        for (int i = 0; i < outputAndFileName.Count; i++)
                        {
                            fileName = outputAndFileName[targetClickscreenOutput];
                            if (fileName != "")
                            {
                                nextPageScreen = generatedPagesPath + fileName;
                                break;
                            }
                        }
                    }
                    area = "<area class='areaNextMain'  shape='rect' coords='" + area + "' alt='" + targetClickscreenOutput + "' href='" + nextPageScreen + "'> ";
                }
                else
                {
                    area = "<area class='areaNextMain' shape='rect' coords='" + area + "' alt='" + clickscreenOutput + "' href='" + nextPageScreen + "'> ";
                }
            }
            else
            {
                // Without shuffling, any target with its own output gets a link, whatever the
                // number of targets.
                if (targetClickscreenOutput != "")
                {
                    if (outputAndFileName.ContainsKey(targetClickscreenOutput))
                    {
                        for (int i = 0; i < outputAndFileName.Count; i++)
                        {
                            fileName = outputAndFileName[targetClickscreenOutput];
                            if (fileName != "")
                            {
                                nextPageScreen = generatedPagesPath + fileName;
                                break;
                            }

                        }
                    }
                    area = "<area class='areaNextMain'  shape='rect' coords='" + area + "' alt='" + targetClickscreenOutput + "' href='" + nextPageScreen + "'> ";
                }
                else
                {
                    area = "<area class='areaNextMain' shape='rect' coords='" + area + "' alt='" + clickscreenOutput + "' href='" + nextPageScreen + "'> ";
                }
            }
            return area;
        }

        //Method for getting file name for each unique output, missions included.
        private Dictionary<string, string> GetDictWithFileNameForClick(XmlNodeList clickTaskElemets, int mainIndex, int childIndex, int taskGroupIndex, string elementType)
        {
            // Maps each screen's output attribute to the page file name that shows it. Screens
            // without an output share the key "".
            string index = mainIndex.ToString(Helper.IntToStringFormat(3));
            string childInx = childIndex.ToString(Helper.IntToStringFormat(3));

            Dictionary<string, string> outputAndFileNames = new Dictionary<string, string>();
            string groupMissonIndex = "";
            int numSlide = 0;
            int groupNumSlide = 0;
            // Inside a group, numSlide becomes the child index, and a separate counter numbers the
            // screens from 0.
            if (taskGroupIndex > -1)
            {
                groupMissonIndex = taskGroupIndex.ToString(Helper.IntToStringFormat(3));
                clickTaskElemets = allElementsInDefinition[mainIndex].ChildNodes[childIndex].ChildNodes;
                // The three-part grouped name here matches what CreateHtmlUsingFullScreenTemplate
                // writes for a grouped screen.
                numSlide = childIndex;
                groupNumSlide = 0;
            }
            for (int i = 0; i < clickTaskElemets.Count; i++)
            {
                XmlElement clickTaskElement = (clickTaskElemets[i] as XmlElement);

                string output = clickTaskElement.HasAttribute("output") ? clickTaskElement.GetAttribute("output") : "";

                // Only a grouped screen whose type is empty, so that elementType is exactly
                // "taskgroup_", takes the else branch.
                if (elementType != "taskgroup_")
                {
                    string numSlideLocal = numSlide.ToString(Helper.IntToStringFormat(3));
                    // At top level, a repeated output is skipped and the counter does not advance.
                    // Entry n therefore belongs to the n-th distinct output.
                    if (!outputAndFileNames.ContainsKey(output) && taskGroupIndex <= -1)
                    {
                        outputAndFileNames.Add(output, index + numSlideLocal + groupMissonIndex + @"CalneLia_" + elementType + ".html");
                        numSlide++;
                    }
                    // In a group, the counter likewise advances only for new outputs. For example,
                    // outputs a, b, a at child 2 give screen numbers 0 and 1.
                    if (!outputAndFileNames.ContainsKey(output) && taskGroupIndex > -1)
                    {
                        string groupNumSlideLocal = groupNumSlide.ToString(Helper.IntToStringFormat(3));
                        outputAndFileNames.Add(output, index + numSlideLocal + groupNumSlideLocal + @"CalneLia_" + elementType + ".html");
                        groupNumSlide++;
                    }
                }
                else
                {
                    string numberSlideString = groupNumSlide.ToString(Helper.IntToStringFormat(3));
                    // Here every output is added without a key check, so two screens with the same
                    // output make Dictionary.Add throw ArgumentException.
                    outputAndFileNames.Add(output, index + childInx + numberSlideString + @"CalneLia_" + elementType + ".html");
                    groupNumSlide++;
                }
            }
            return outputAndFileNames;
        }
    }
}
