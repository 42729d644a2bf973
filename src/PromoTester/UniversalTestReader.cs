/*
 * Holds one logged-in tester's session. The constructor checks the password against the database
 * and loads the tester's test records, code, type and year and month folder names; on a refused
 * password it counts the failure and throws. Most methods take a key, an index into the loaded
 * record array, and pass that record's test id with the user name to the database connector,
 * updating the cached record where it holds the value. Test archives are fetched over HTTP as a
 * login, a download request and a logout, each framed by its own delimiter, and the zip helpers
 * pack, count and unpack archives. The year and month folders feed the results paths and may be
 * replaced by the server's timestamp during a download.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Net;
using PromoTester.Properties;
using Newtonsoft.Json;

namespace PromoTester
{
    public class UniversalTestReader
    {
        /// <summary>
        /// User type ids as stored in the database; TesterType and USER_TYPES reuse these values,
        /// so changing one changes those enums too.
        /// </summary>
        public const int BASIC_USER = 0;
        public const int LIVE_USER = 1;
        public const int SUPER_USER = 2;

        public const int TYPE_MIXED = 0;
        public const int TYPE_WATCH = 1;
        public const int TYPE_CLICK = 2;

        /// <summary>
        /// Status ids written by SetTestStatus and cached in each record's status; 0, 1 and 3 carry
        /// the same values as BelriBex's TestStatus, which has no member for 2.
        /// </summary>
        public const int STATUS_NEW = 0;
        public const int STATUS_READY = 1;
        public const int STATUS_READY_TO_UPLOAD = 2;
        public const int STATUS_DONE = 3;

        /// <summary>
        /// Maps the two user kinds onto BASIC_USER and LIVE_USER; LIVE_USER is also the type for
        /// which getRecPath creates numbered recording folders.
        /// </summary>
        public enum USER_TYPES
        {
            TYPE_WEB_AND_REC = BASIC_USER,
            TYPE_REC_ONLY = LIVE_USER
        }

        string m_user;
        int m_user_type;
        string m_password;
        string m_insightCode;
        /// <summary>
        /// Month and year folder names, two and four digits taken from the local clock at login;
        /// setMonthAndYearFromHttp can later replace them with parts of a server timestamp.
        /// </summary>
        string m_month;
        string m_year;        
        DatabaseConnector m_dbConn;
        /// <summary>
        /// Records loaded at login; every key parameter below indexes this array, and the test id
        /// sent to the database is read from that element.
        /// </summary>
        DataRecord[] m_dbData;

        public string User
        {
            get { return m_user; }
        }

        public int UserType
        {
            get { return m_user_type; }
        }

        public string InsightCode
        {
            get { return m_insightCode; }
        }

        public string MonthFolder
        {
            get { return m_month; }
        }

        public string YearFolder
        {
            get { return m_year; }
        }

        /// <summary>
        /// Returns the array itself, so status and attempt-count changes made through SetTestStatus
        /// and SetAttemptCount are visible to anyone holding it.
        /// </summary>
        public DataRecord[] DbData
        {
            get { return m_dbData; }
        }

        public UniversalTestReader(string usr, string pwd)
        {
            // This is a static SharpZipLib setting, so it sets the code page for entry names in
            // every zip read or written afterwards in the process, including by the helpers below.
            ZipConstants.DefaultCodePage = 437;
            // The connector is created before the password check so the failed-login counter can
            // be raised through it.
            m_dbConn = new DatabaseConnector();
            if (m_dbConn.passwordOk(usr, pwd))
            {
                m_user = usr;
                m_password = pwd;
                m_dbData = m_dbConn.getDataForUser(usr);
                m_insightCode = m_dbConn.getInsightCode(usr);
                m_user_type = m_dbConn.getUserType(usr);
                // The last-login time is written only after all lookups returned; an exception
                // from any of them means no reader is built.
                m_dbConn.setLastLoginDatetime(usr);
                m_year = DateTime.Now.ToString("yyyy");
                m_month = DateTime.Now.ToString("MM");
            }
            else
            {
                // A refused password raises the tester's failure counter and then throws, so no
                // reader object exists after a failed login.
                m_dbConn.increaseLoginFailuresForTester(usr);
                throw new LoginException(Properties.Resources.universalTestReader_loginFailed);
            }
        }


        /// <summary>
        /// For LIVE_USER testers, creates and returns the first free four-digit subfolder of path,
        /// e.g. with 0001 and 0002 present it creates path\0003; other user types get path back
        /// unchanged and nothing is created.
        /// </summary>
        public string getRecPath(string path)
        {
            if (m_user_type == LIVE_USER)
            {
                // The do-while runs at least once, so the 0000 start value is always replaced and
                // numbering begins at 0001.
                int postfix = 0;
                string pathToReturn = "0000";
                bool exists = false;
                do 
                {
                    postfix++;
                    pathToReturn = path + "\\" + postfix.ToString("0000");
                    exists = Directory.Exists(pathToReturn);
                }while(exists);

                Directory.CreateDirectory(pathToReturn);
                return pathToReturn;
            }
            
            return path;
        }

        /// <summary>
        /// key is the record index, not the test id; the cached record is updated first, then the
        /// database.
        /// </summary>
        public void SetTestStatus(int key, int status_id)
        {
            m_dbData[key].status = status_id;
            m_dbConn.setStatus(m_user, m_dbData[key].test_id, status_id);
        }

        /// <summary>
        /// Stores the results folder
        /// results/&lt;year&gt;/&lt;month&gt;/&lt;user&gt;/&lt;name&gt;_&lt;id&gt;/, e.g. user u
        /// and test t with id 7 end in u/t_7/; SetAllStimuliResultsPaths builds the same string, so
        /// both must change together.
        /// </summary>
        public void SetTestResultsPath(int key)
        {
            string path = @"results/" + YearFolder + @"/" + MonthFolder + @"/" + User +
                @"/" + m_dbData[key].name + "_" + m_dbData[key].test_id.ToString() + @"/";
            m_dbConn.setResultsPath(m_user, m_dbData[key].test_id, path);

        }

        /// <summary>
        /// Start and end times come from the local clock in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        public void SetTestStartDate(int key)
        {
            string start_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            m_dbConn.setStartDate(m_user, m_dbData[key].test_id, start_date);

        }
        public void SetTestEndDate(int key)
        {
            string end_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            m_dbConn.setEndDate(m_user, m_dbData[key].test_id, end_date);
        }
        public string GetTestStatusString(int status_id)
        {
            return m_dbConn.getStatus(status_id);
        }
        public string GetTestTypeString(int type_id)
        {
            return m_dbConn.getType(type_id);
        }
        public int GetAuxPanelId()
        {
            return m_dbConn.getAuxPanelId(m_user);
        }
        public string GetPanelLink()
        {
            return m_dbConn.getPanelLink(m_user);
        }
        public string GetSpeedsterLink()
        {
            return m_dbConn.getSpeedsterLink(m_user);
        }
        public string GetSurveyArgs()
        {
            return m_dbConn.getSurveyArgs(m_user);
        }
        public string GetTesterBrowser()
        {
            return m_dbConn.getTesterBrowser(m_user);
        }
        /// <summary>
        /// The deadline is read from the database on each call, not from the record's deadline
        /// string.
        /// </summary>
        public DateTime GetDeadline(int key)
        {
            return m_dbConn.getDeadline(m_user, m_dbData[key].test_id);
        }
        public string GetLanguage()
        {
            return m_dbConn.getLanguage(m_user);
        }
        public void setSpeedster(int key)
        {
            m_dbConn.setSpeedster(m_user, m_dbData[key].test_id);
        }
        /// <summary>
        /// Like SetTestStatus, updates the cached record and then the database.
        /// </summary>
        public void SetAttemptCount(int key, int attemptCount)
        {
            m_dbData[key].attempt_count = attemptCount;
            m_dbConn.setAttemptCount(m_user, m_dbData[key].test_id, attemptCount);
        }
        public void SetStartTask(int key, string taskName)
        {
            m_dbConn.setStartTask(m_user, m_dbData[key].test_id, taskName);
        }
        public void SetDummyStimuli(int stimuliId)
        {
            m_dbConn.setStimuliUsabilityToDummy(m_user, stimuliId);
        }
        public void IncTotalTestsDone()
        {
            m_dbConn.increaseTotalTestsDoneForTester(m_user);
        }
        public void IncCreditCount(int test_id, int creditCount)
        {
            m_dbConn.increaseCreditCount(m_user, test_id, creditCount);
        }
        /// <summary>
        /// A null list does nothing. Otherwise the base names of all files directly inside each
        /// listed folder are quoted and comma-joined, e.g. a.csv and b.avi give 'a','b', and stored
        /// with the test's results folder.
        /// </summary>
        public void SetAllStimuliResultsPaths(int key, string[] localResultsDirNames)
        {
            if (localResultsDirNames != null)
            {
                int[] stimuliIds = m_dbConn.getTestStimuliIds(m_dbData[key].test_id);
                string stimuliInString = "";

                foreach (string currDir in localResultsDirNames)
                {
                    // Each file adds its own entry, so a.csv and a.avi give 'a','a'; subfolders
                    // are not searched.
                    string[] filesFromDir = Directory.GetFiles(currDir);
                    foreach (string file in filesFromDir)
                    {
                        stimuliInString += "'" + Path.GetFileNameWithoutExtension(file) + "'" + ",";
                    }
                }

                // The trailing comma is removed only when at least one file was found; with none,
                // the empty string is passed on.
                if(stimuliInString.Trim().Length > 0)
                {
                    stimuliInString = stimuliInString.Remove(stimuliInString.Length - 1);
                }
               
                // Must match the path built in SetTestResultsPath.
                string path = @"results/" + YearFolder + @"/" + MonthFolder + @"/" + User +
                    @"/" + m_dbData[key].name + "_" + m_dbData[key].test_id.ToString() + @"/";

                m_dbConn.setStimuliResultsPath(m_user, path, stimuliInString);
            }
        }
        /// <summary>
        /// True when any file's base name equals stimuli or stimuli followed by _corrected; the
        /// scan stops at the first match, and an empty list gives false.
        /// </summary>
        bool stimuliFoundInFileList(string stimuli, string[] fileList)
        {
            int count = 0;
            bool success = false;
            while (count < fileList.Length && success == false)
            {
                string currFileName = Path.GetFileNameWithoutExtension(fileList[count]);
                success = currFileName.CompareTo(stimuli) == 0 || currFileName.CompareTo(stimuli + "_corrected") == 0;
                count++;
            }

            return success;
        }
        /// <summary>
        /// Each id's position in the array becomes its order number, starting at 0, with one
        /// database call per id.
        /// </summary>
        public void SetStimuliOrder(int[] stimuliIds)
        {
            for (int i = 0; i < stimuliIds.Length; i++)
            {
                m_dbConn.setStimuliOrder(m_user,  stimuliIds[i], i);
            }
        }
        public int[] GetGroupStimuli(int key)
        {
            return m_dbConn.getGroupStimuliIds( m_dbData[key].test_id, m_user);
        }
        public string[] GetGroupTasks(int key)
        {
            return m_dbConn.getGroupTasks(m_dbData[key].test_id, m_user);
        }
        /// <summary>
        /// The connector returns the id of the inserted or spliced stimulus row, and that row's
        /// name is looked up and returned.
        /// </summary>
        public string InsertOrSpliceFreeBrowsingStimuli(int key, string url, int ordinal_no, string task_name)
        {
             
            int id = m_dbConn.insertOrSpliceStimuli(m_dbData[key].test_id, m_dbData[key].name, m_user, url, ordinal_no, task_name);
            return m_dbConn.getStimuliName(id); 
           
        }
        public void closeDbConnection()
        {
            if (m_dbConn!=null)
            {
                m_dbConn.closeConnection();
            }
        }

        /// <summary>
        /// Sends a login request and returns the first field of the reply, or SERVER_UNREACHABLE on
        /// any exception, including a reply too short to split. downloadTestFile does not check
        /// this result.
        /// </summary>
        public string login(string serverAddress, string userName, string passWord, string operation)
        {

            File.AppendAllText("DB_error.log", "HttpManager(login) ->  serverAddress = " + serverAddress + Environment.NewLine);

            // Fields are separated by a delimiter built from the current tick count, so each
            // request has its own separator; an operation other than UPLOAD or DOWNLOAD sends an
            // empty body.
            string postDelim = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response;
            // Create a new Uploader object
            WebClient myUploader = new WebClient();

            try
            {
                
                string requeststring = "";
                if (operation == "UPLOAD")
                {
                    requeststring = postDelim + "LOGIN_UPLOAD" + postDelim +
                         userName + postDelim + passWord + postDelim;
                }
                else if(operation == "DOWNLOAD")
                {
                    requeststring = postDelim + "LOGIN_DOWNLOAD" + postDelim + userName +
                       postDelim + passWord + postDelim;
                }
                
                response = myUploader.UploadString(serverAddress, requeststring);
                // The first non-empty reply line is taken as the server's delimiter. Splitting on
                // it framed by line breaks and dropping empty pieces turns a reply of break, D,
                // break, OK, break, D, break into just OK.
                string timestamp = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0];
                response = response.Split(new string[] { "\r\n" + timestamp + "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0];
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = " + response + Environment.NewLine);

            }
            catch (Exception ex)
            {
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = SERVER_UNREACHABLE" + Environment.NewLine);
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  Exception message = " + ex.Message + Environment.NewLine);
                response = "SERVER_UNREACHABLE";
                myUploader.Dispose();
                return response;
            }

            myUploader.Dispose();

            return response;
        }

        /// <summary>
        /// Same framing as login; only the DOWNLOAD variant carries the test name. Failures return
        /// SERVER_UNREACHABLE without being logged.
        /// </summary>
        public string logout(string serverAddress, string userName, string passWord, string testName, string operation)
        {
            File.AppendAllText("DB_error.log", "HttpManager(logout) ->  serverAddress = " + serverAddress + Environment.NewLine);
            string postDelim = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response;

            // Create a new Uploader object
            WebClient myUploader = new WebClient();
            try
            {
                string requeststring = "";
                if (operation == "UPLOAD")
                {
                    requeststring = postDelim + "LOGOUT_UPLOAD" + postDelim + userName +
                                    postDelim + passWord + postDelim;
                }
                else if(operation == "DOWNLOAD")
                {
                    requeststring = postDelim + "LOGOUT_DOWNLOAD" + postDelim +
                                        userName + postDelim + passWord + postDelim + testName + postDelim;
                }
                
                response = myUploader.UploadString(serverAddress, requeststring);
                // Get only first line (timestamp from server)
                string timestamp = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0];
                response = response.Split(new string[] { "\r\n" + timestamp + "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0];
            }
            catch (Exception)
            {
                response = "SERVER_UNREACHABLE";
                myUploader.Dispose();
                return response;
            }

            myUploader.Dispose();

            return response;
        }

        /// <summary>
        /// Reads year and month from the dash-separated server delimiter: outer dashes are trimmed
        /// and the last two parts become year and month, e.g. --A-B-C-- gives year C and month B.
        /// With fewer than two parts the indexing throws and both fall back to the local clock.
        /// </summary>
        private void setMonthAndYearFromHttp(string timestamp)
        {
            try
            {
                char[] charsToTrim = { '-' };
                timestamp = timestamp.Trim(charsToTrim);
                string[] dateParts = timestamp.Split(charsToTrim, StringSplitOptions.RemoveEmptyEntries);
                this.m_year = dateParts[dateParts.Length - 1];
                this.m_month = dateParts[dateParts.Length - 2];
            }
            catch 
            {
                this.m_year = DateTime.Now.ToString("yyyy");
                this.m_month = DateTime.Now.ToString("MM");
            }
        }
        /// <summary>
        /// Asks the server for the named archive. On FILE_EXISTS the second reply field is the
        /// address to fetch; it is saved to fileLocalPath and FILE_DOWNLOADED is returned. Any
        /// other first field is returned as it came, and any exception, including a failed fetch,
        /// gives SERVER_UNREACHABLE.
        /// </summary>
        public string downloadHttpTest(string serverAddress, string userName, string passWord, string testName, string fileLocalPath)
        {
            File.AppendAllText("DB_error.log", "HttpManager(downloadFile) ->  serverAddress = " + serverAddress + Environment.NewLine);
            string postDelim = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response = "EMPTY";

            // Create a new Uploader object
            WebClient myUploader = new WebClient();

            try
            {
                // Create the post data for request
                string requestString = postDelim + "DOWNLOAD_FILE" + postDelim +
                            userName + postDelim + passWord + postDelim + testName + postDelim;
                File.AppendAllText(Settings.Default.errorsLogFileName, "WEB CLIENT REQUEST: DOWNLOAD_FILE " + userName + " " + testName + System.Environment.NewLine);
                response = myUploader.UploadString(serverAddress, requestString);
                File.AppendAllText(Settings.Default.errorsLogFileName, "WEB CLIENT RESPONSE: " + response + System.Environment.NewLine);
                // Get only first line (timestamp from server)
                string timestamp = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0];
                string[] responseParts = response.Split(new string[] { "\r\n" + timestamp + "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Runs before the reply is checked, so YearFolder and MonthFolder take the
                // server's values even when no file is sent.
                this.setMonthAndYearFromHttp(timestamp);
               
                response = responseParts[0];
                if (response == "FILE_EXISTS")
                {
                    // DownloadFile writes the archive over any existing file at fileLocalPath.
                    myUploader.DownloadFile(responseParts[1], fileLocalPath);
                    response = "FILE_DOWNLOADED";
                }
            }
            catch (Exception ex)
            {
                response = "SERVER_UNREACHABLE";
                File.AppendAllText(Settings.Default.errorsLogFileName, "WEB CLIENT ERR: " + ex.Message + System.Environment.NewLine);
                
                myUploader.Dispose();
                return response;
            }
            myUploader.Dispose();
            return response;
        }
        /// <summary>
        /// Login, download and logout for record key, saving the archive &lt;name&gt;_&lt;id&gt; to
        /// localPath; returns true on success and throws otherwise.
        /// </summary>
        public bool downloadTestFile(int key, string localPath)
        {
            File.AppendAllText(Settings.Default.errorsLogFileName, "DOWNLOAD STARTED" + System.Environment.NewLine);
            string serverAddr = Settings.Default.server_addr + "promoTesterUpDownload/request.php";
            // The password sent is the hash stored in the database, not the one typed at login.
            string pwd = m_dbConn.getSha512Pass(m_user);
            string fileName = m_dbData[key].name + "_" + m_dbData[key].test_id.ToString();
            try
            {
                File.AppendAllText(Settings.Default.errorsLogFileName, "PRE LOGINA" + System.Environment.NewLine);
                login(serverAddr, m_user, pwd, "DOWNLOAD");
                File.AppendAllText(Settings.Default.errorsLogFileName, "POSLE LOGINA" + System.Environment.NewLine);
                string result = downloadHttpTest(serverAddr, m_user, pwd, fileName, localPath);
                File.AppendAllText(Settings.Default.errorsLogFileName, "RESPONSE : " + result + System.Environment.NewLine);
                if (result.CompareTo("FILE_DOWNLOADED") == 0)
                {
                    File.AppendAllText(Settings.Default.errorsLogFileName, "HTTP DOWNLOAD OK" + System.Environment.NewLine);
                    return true;
                }
                else
                {
                    File.AppendAllText(Settings.Default.errorsLogFileName, "HTTP DOWNLOAD FAILURE" + System.Environment.NewLine);
                    // This exception is caught by the catch below and wrapped again, so the final
                    // message holds the connection-error text twice before the server reply.
                    throw new Exception(Resources.universalTestReader_connectionError + " " + result);
                }
            }
            catch (Exception e)
            {
                File.AppendAllText(Settings.Default.errorsLogFileName, "HTTP DOWNLOAD FAILURE" + System.Environment.NewLine);
                throw new Exception(Resources.universalTestReader_connectionError + " " + e.Message);
            }
            finally
            {
                // Runs after both the successful return and the throw, so the logout is sent in
                // every case.
                logout(serverAddr, m_user, pwd, fileName, "DOWNLOAD");
            }
        }
        /// <summary>
        /// Counts every entry, directory entries included; an empty archive gives 0.
        /// </summary>
        public int CheckZipFileCount(string zipFilePath)
        {
            int retVal = 0;
            ZipEntry ent;
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                while ((ent = s.GetNextEntry()) != null)
                {
                    retVal++;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Packs only the files directly inside filePath, under their bare names, at maximum
        /// compression; subfolders are left out and an existing file at zipFilePath is overwritten.
        /// </summary>
        public void ZipFile(string filePath, string zipFilePath)
        {
            // find all files in directory
            if (filePath == "" || zipFilePath == "")
            {
                throw new Exception(Resources.directory_error);
            }

            if (!Directory.Exists(filePath))
            {
                throw new Exception(Resources.directory_error);
            }

            try
            {
                string[] fileNames = Directory.GetFiles(filePath);
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFilePath)))
                {

                    s.SetLevel(9); // 0 - store only to 9 - means best compression
                    byte[] buffer = new byte[4096];
                    foreach (string file in fileNames)
                    {

                        // Using GetFileName makes the result compatible with XP
                        // as the resulting path is not absolute.
                        ZipEntry entry = new ZipEntry(Path.GetFileName(file));

                        // Setup the entry data as required.

                        // Crc and size are handled by the library for seakable streams
                        // so no need to do them here.

                        // Could also use the last write time or similar for the file.
                        entry.DateTime = DateTime.Now;
                        s.PutNextEntry(entry);

                        using (FileStream fs = File.OpenRead(file))
                        {

                            // Using a fixed size buffer here makes no noticeable difference for output
                            // but keeps a lid on memory usage.
                            int sourceBytes;
                            do
                            {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }

                    // Finish/Close arent needed strictly as the using statement does this automatically
                    // Finish is important to ensure trailing information for a Zip file is appended.  Without this
                    // the created file would be invalid.
                    s.Finish();

                    // Close is important to wrap things up and unlock the file.
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                
                // Only the message is carried over into the new exception.
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Extracts into a folder named after the archive, next to it, e.g. C:\t\a.zip into C:\t\a,
        /// recreating entry subfolders. Existing files are overwritten; Thumbs.db and
        /// directory-only entries are skipped.
        /// </summary>
        public void UnzipFile(string zipFilePath)
        {
            File.AppendAllText(Settings.Default.errorsLogFileName, "UNZIP START" + System.Environment.NewLine);
            if (zipFilePath == "")
            {
                throw new Exception(Resources.zipFileError);
            }

            // The using closes the archive even when an entry is rejected; files already written
            // stay in place.
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                // Manually determine output directory
                string outputDir = System.IO.Path.GetDirectoryName(zipFilePath);

                // Determine directory given the name of the zip file
                string fileNameExDir = Path.GetFileNameWithoutExtension(zipFilePath);

                // Full directory path given the given the name of the zip file
                outputDir = outputDir + @"\" + fileNameExDir;

                // Create new directory if it does not currently exist
                Directory.CreateDirectory(outputDir);

                ZipEntry thisEntry;
                while ((thisEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = System.IO.Path.GetDirectoryName(thisEntry.Name);
                    if (directoryName.Length > 0)
                    {
                        // The trailing separator lets a folder that resolves to the output folder
                        // itself, such as a . entry, pass IsInsideFolder's prefix test; a path
                        // resolving outside it throws zipFileError.
                        if (!IsInsideFolder(outputDir, outputDir + @"\" + directoryName + @"\"))
                        {
                            throw new Exception(Resources.zipFileError);
                        }
                        Directory.CreateDirectory(outputDir + @"\" + directoryName);
                        directoryName += @"\";
                    }

                    string fileName = System.IO.Path.GetFileName(thisEntry.Name);

                    // Full path to current iteration
                    string fullFileName = outputDir + @"\" + directoryName + fileName;
                    File.AppendAllText(Settings.Default.errorsLogFileName, "ZIP - FILE: " + fullFileName + System.Environment.NewLine);
                    // A directory entry has an empty file name and is only used for the folder
                    // creation above.
                    if (fileName != String.Empty && fileName != "Thumbs.db") 
                    {
                        // An entry whose full path resolves outside the output folder stops
                        // extraction with zipFileError.
                        if (!IsInsideFolder(outputDir, fullFileName))
                        {
                            throw new Exception(Resources.zipFileError);
                        }
                        using (FileStream streamWriter = File.Create(fullFileName))
                        {

                            // Used to determine end-of-file during copy
                            int size = 2048;

                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // Write our buffer
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths and tests a case-insensitive prefix. The separator appended to the
        /// base keeps a sibling such as C:\t\ab from matching base C:\t\a.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes a folder with all its contents when one exists at filePath, otherwise deletes a
        /// file of that name.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
            }
            else
            {
                File.Delete(filePath);
            }
        }



    }
}
