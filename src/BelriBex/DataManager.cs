using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using ICSharpCode.SharpZipLib.Zip;
using System.Net;

namespace BelriBex
{
    /// <summary>
    /// This class manages acquisition and storage of test data.
    /// </summary>
    public class DataManager
    {
        #region testing status constants

        /// <summary>
        /// Testing status constants:
        /// NEW             = test is just created
        /// READY           = test has been read
        /// READY_TO_UPLOAD = test results are ready to be uploaded
        /// DONE            = test has been completed
        /// </summary>
        public const int STATUS_NEW = 0;
        public const int STATUS_READY = 1;
        public const int STATUS_READY_TO_UPLOAD = 2;
        public const int STATUS_DONE = 3;

        #endregion
        #region data members

        private string mUser;
        private string mMonth;
        private string mYear;

        private DatabaseConnector mDbConn;
        private DataRecord[] mDbData;

        #endregion
        #region properties

        public string User
        {
            get
            {
                return mUser;
            }
        }

        public string MonthFolder
        {
            get
            {
                return mMonth;
            }
        }

        public string YearFolder
        {
            get
            {
                return mYear;
            }
        }

        public DataRecord DbData
        {
            get
            {
                return mDbData[0];
            }
        }

        #endregion
        #region constructors and initialization

        /// <summary>
        /// DataManager constructor. It tries to log into database based on
        /// input arguments. If it fails, LoginException is thrown.
        /// </summary>
        /// <param name="usr">
        /// username
        /// </param>
        /// <param name="pwd">
        /// password
        /// </param>
        // KODIRANJE FAJLOVA ZA ZIP
        public DataManager(string usr, string pwd)
        {
            ZipConstants.DefaultCodePage = 437;
            mDbConn = new DatabaseConnector();
            if (mDbConn.PasswordOk(usr, pwd))
            {
                mUser = usr;
                mDbData = mDbConn.GetDataForUser(usr);
                mDbConn.SetLastLoginDatetime(usr);
                mYear = DateTime.Now.ToString("yyyy");
                mMonth = DateTime.Now.ToString("MM");
            }
            else
            {
                mDbConn.IncreaseLoginFailuresForTester(usr);
                throw new LoginException(Properties.Resources.dataManager_loginFailed);
            }
        }

        #endregion
        #region SetData methods

        /// <summary>
        /// Sets the status of the current test, both
        /// locally and in database. Valid values for
        /// status_id are:
        /// 0 - NEW
        /// 1 - READY
        /// 2 - READY_TO_UPLOAD
        /// 3 - DONE
        /// </summary>
        /// <param name="status_id">
        /// new status id for integer
        /// </param>
        public void SetTestStatus(int status_id)
        {
            mDbData[0].testingStatus = status_id;
            mDbConn.SetStatus(mUser,
                mDbData[0].testId,
                status_id);
        }

        /// <summary>
        /// Sets the results path for current test.
        /// </summary>
        public void SetTestResultsPath()
        {
            string path = "results/" + YearFolder + "/" + MonthFolder + "/" + User + "/"
                + mDbData[0].testName + "_" + mDbData[0].testId.ToString() + "/";
            mDbConn.SetResultsPath(mUser,
                mDbData[0].testId,
                path);
        }

        /// <summary>
        /// Sets the start date of the current test.
        /// </summary>
        public void SetTestStartDate()
        {
            string date =
              DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            mDbConn.SetStartDate(mUser,
                mDbData[0].testId,
                date);
        }

        /// <summary>
        /// Sets the end date of the current test.
        /// </summary>
        public void SetTestEndDate()
        {
            string date =
              DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            mDbConn.SetEndDate(mUser,
                mDbData[0].testId,
                date);
        }

        /// <summary>
        /// Marks the tester as speedster for the current test.
        /// </summary>
        public void setSpeedster()
        {
            mDbConn.SetSpeedster(mUser,
                mDbData[0].testId);
        }

        /// <summary>
        /// Sets the attempt count to the current test,
        /// both locally and in Database.
        /// </summary>
        /// <param name="attemptCount">
        /// new attempt count
        /// </param>
        public void SetAttemptCount(int attemptCount)
        {
            mDbData[0].attemptCount = attemptCount;
            mDbConn.SetAttemptCount(mUser,
                mDbData[0].testId,
                attemptCount);
        }

        /// <summary>
        /// Sets the current task name of the current test,
        /// both locally and in Database.
        /// </summary>
        /// <param name="taskName">
        /// new task name
        /// </param>
        public void SetCurrentTask(string taskName)
        {
            mDbData[0].currentTaskName = taskName;
            mDbConn.SetCurrentTask(mUser,
                mDbData[0].testId,
                taskName);
        }

        /// <summary>
        /// Sets the usability of the given stimuli to "dummy".
        /// </summary>
        /// <param name="stimuliId">
        /// stimuli id
        /// </param>
        public void SetDummyStimuli(int stimuliId)
        {
            mDbConn.SetStimuliUsabilityToDummy(mUser, stimuliId);
        }

        /// <summary>
        /// Increases the number of total tests done for tester in DB.
        /// </summary>
        public void IncTotalTestsDone()
        {
            mDbConn.IncreaseTotalTestsDoneForTester(mUser);
        }

        /// <summary>
        /// Increases the credit count for the tester for the current test in DB.
        /// </summary>
        /// <param name="creditCount">
        /// amount of increase
        /// </param>
        public void IncCreditCount(int creditCount)
        {
            mDbConn.IncreaseCreditCount(mUser, mDbData[0].testId, creditCount);
        }

        public void SetAllStimuliResultsPaths(string[] localResultsDirNames)
        {
            if (localResultsDirNames != null)
            {
                int[] stimuliIds = mDbConn.GetTestStimuliIds(mDbData[0].testId);
                string notLikeStr = "";
                foreach (var localResultsDirName in localResultsDirNames)
                {
                    var localResultsFiles = Directory.GetFiles(localResultsDirName);
                    foreach (string stimuli in localResultsFiles)
                        notLikeStr += ("'" + Path.GetFileNameWithoutExtension(stimuli).Replace("'", "''") + "',");
                }
                if (notLikeStr.Trim().Length > 0) notLikeStr = notLikeStr.Remove(notLikeStr.Length - 1);

                string path = "results/" + YearFolder + "/" + MonthFolder + "/" + User + "/"
                            + mDbData[0].testName + "_" + mDbData[0].testId.ToString() + "/";
                mDbConn.SetStimuliResultsPath(mUser, path, notLikeStr);
            }
        }

        bool StimuliFoundInFileList(string stimuli, string[] fileList)
        {
            int i = 0;
            bool found = false;
            while (i < fileList.Length && !found)
            {
                string fileName = Path.GetFileNameWithoutExtension(fileList[i]);
                found = (fileName.CompareTo(stimuli) == 0 || fileName.CompareTo(stimuli + "_corrected") == 0);
                i++;
            }
            return found;
        }

        public void SetStimuliOrder(int[] stimuliIds)
        {
            for (int i = 0; i < stimuliIds.Length; i++)
            {
                mDbConn.SetStimuliOrder(mUser, stimuliIds[i], i);
            }
        }

        public int[] GetGroupStimuli()
        {
            return mDbConn.GetGroupStimuliIds(mDbData[0].testId, mUser);
        }

        public string[] GetGroupTasks()
        {
            return mDbConn.GetGroupTasks(mDbData[0].testId, mUser);
        }

        public string InsertOrSpliceFreeBrowsingStimuli(string url, int ordinal_no, string task_name)
        {
            int id = mDbConn.InsertOrSpliceStimuli(mDbData[0].testId, mDbData[0].testName, mUser, url, ordinal_no, task_name);
            return mDbConn.GetStimuliName(id);
        }

        public void CloseDbConnection()
        {
            if (mDbConn != null)
            {
                mDbConn.CloseConnection();
            }
        }
        #endregion

        /// <summary>
        /// Reports the current tester and test as completed to the server.
        /// Returns the server response or an empty string on failure.
        /// </summary>
        public string SendUserAndTestToCompletedList()
        {
            using (HttpClient client = new HttpClient())
            try
            {
                string serverUrl = Properties.Settings.Default.server_addr + "track/completed_testers.php";

                var values = new Dictionary<string, string>
                {
                    { "tester_id", mUser },
                    { "test_id", mDbData[0].testId.ToString() },
                    { "test_completed", "1" }
                };

                var content = new FormUrlEncodedContent(values);

                var response = client.PostAsync(serverUrl, content);
                return response.Result.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Tries to log user to server with given server address.
        /// Returns server response if success, or SERVER_UNREACHABLE
        /// if failure happened.
        /// </summary>
        /// <param name="serverAddress">
        /// Server address
        /// </param>
        /// <param name="userName">
        /// User name
        /// </param>
        /// <param name="passWord">
        /// User password
        /// </param>
        /// <param name="operation">
        /// UPLOAD or DOWNLOAD
        /// </param>
        /// <returns>
        /// Server response or SERVER_UNREACHABLE if failure
        /// </returns>
        private string Login(string serverAddress, string userName, string passWord, string operation)
        {

            File.AppendAllText("DB_error.log", "HttpManager(login) ->  serverAddress = " + serverAddress + Environment.NewLine);
            string delimitier = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response;
            WebClient client = new WebClient();
            try
            {
                string content = "";
                if (operation == "UPLOAD")
                {
                    content = delimitier + "LOGIN_UPLOAD"
                    + delimitier + userName + delimitier + passWord + delimitier;
                }
                else if (operation == "DOWNLOAD")
                {
                    content = delimitier + "LOGIN_DOWNLOAD"
                    + delimitier + userName + delimitier + passWord + delimitier;
                }

                response
                  = client.UploadString(serverAddress,
                  content);

                string[] resParts = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string responseDelimiter = resParts[0];

                string[] parts = response.Split(new string[] { "\r\n" + responseDelimiter + "\r\n" },
                      StringSplitOptions.RemoveEmptyEntries);
                response = parts[0];

                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = " + response + Environment.NewLine);
            }
            catch (Exception ex)
            {
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = SERVER_UNREACHABLE" + Environment.NewLine);
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  Exception message = " + ex.Message+Environment.NewLine);
   
                response = "SERVER_UNREACHABLE";
                client.Dispose();
                return response;
            }
            client.Dispose();
            return response;
        }

        /// <summary>
        /// Method that logs out user from the system on the
        /// server side.
        /// </summary>
        /// <param name="serverAddress">
        /// url of the server
        /// </param>
        /// <param name="userName">
        /// name of the authorized user, current session user
        /// </param>
        /// <param name="passWord">
        /// password of the credentials
        /// </param>
        /// <param name="testName">
        /// name of the test
        /// </param>
        /// <param name="operation">
        /// UPLOAD or DOWNLOAD
        /// </param>
        /// <returns>
        /// Server response as a string or a
        /// SERVER_UNREACHABLE string
        /// </returns>
        private string Logout(string serverAddress, string userName,
            string passWord, string testName, string operation)
        {

            File.AppendAllText("DB_error.log", "HttpManager(logout) ->  serverAddress = " + serverAddress + Environment.NewLine);
            string delimiter = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response;
            WebClient client = new WebClient();
            try
            {
                string content = "";
                if (operation == "UPLOAD")
                {
                    content = delimiter + "LOGOUT_UPLOAD" + delimiter + userName + delimiter + passWord + delimiter;
                }
                else if (operation == "DOWNLOAD")
                {
                    content = delimiter + "LOGOUT_DOWNLOAD" + delimiter + userName + delimiter + passWord + delimiter + testName + delimiter;
                }
            
                response
                   = client.UploadString(serverAddress,
                   content);

                string[] resParts = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string responseDelimiter = resParts[0];

                string[] parts = response.Split(new string[] { "\r\n" + responseDelimiter + "\r\n" },
                      StringSplitOptions.RemoveEmptyEntries);
                response = parts[0];
            }
            catch (Exception ex)
            {
                response = "SERVER_UNREACHABLE";
                client.Dispose();
                return response;
            }
            client.Dispose();
            return response;
        }

        private void SetMonthAndYearFromHttp(string timestamp)
        {
            try
            {
                char[] delimiters = new char[] { '-' };
                timestamp = timestamp.Trim(delimiters);
                string[] timestampParts = timestamp.Split(delimiters,
                  StringSplitOptions.RemoveEmptyEntries);
                mYear = timestampParts[timestampParts.Length - 1];
                mMonth = timestampParts[timestampParts.Length - 2];
            }
            catch
            {
                mYear = DateTime.Now.ToString("yyyy");
                mMonth = DateTime.Now.ToString("MM");
            }
        }

        private string DownloadHttpTest(string serverAddress, string userName,
            string passWord, string testName, string fileLocalPath)
        {

            File.AppendAllText("DB_error.log", "HttpManager(downloadFile) ->  serverAddress = " + serverAddress + Environment.NewLine);
            string delimiter = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response = "EMPTY";
            WebClient client = new WebClient();
            try
            {
                string content = delimiter + "DOWNLOAD_FILE"
                      + delimiter + userName + delimiter + passWord + delimiter + testName + delimiter;

                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "WEB CLIENT REQUEST: " + delimiter + "DOWNLOAD_FILE"
                      + delimiter + userName + delimiter + testName + delimiter + Environment.NewLine);

                response
                  = client.UploadString(serverAddress,
                  content);


                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "WEB CLIENT RESPONSE: " + response + Environment.NewLine);

                string[] respParts = response.Split(new string[] { "\r\n" },
                  StringSplitOptions.RemoveEmptyEntries);
                string responseDelimiter = respParts[0];

                string[] parts = response.Split(new string[] { "\r\n" + responseDelimiter + "\r\n" },
                      StringSplitOptions.RemoveEmptyEntries);
                SetMonthAndYearFromHttp(respParts[0]);
                response = parts[0];
                if (response == "FILE_EXISTS")
                {
                    client.DownloadFile(parts[1], fileLocalPath);
                    response = "FILE_DOWNLOADED";
                }
            }
            catch (Exception ex)
            {
                response = "SERVER_UNREACHABLE";

                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "WEB CLIENT ERR: " + ex.Message + Environment.NewLine);

                client.Dispose();
                return response;
            }
            client.Dispose();
            return response;
        }

        public bool DownloadTestFile(string localPath)
        {
            File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "DOWNLOAD STARTED" + Environment.NewLine);

            string serverAddress = Properties.Settings.Default.server_addr + "promoTesterUpDownload/request.php";
            string authPass = mDbConn.GetSha512Pass(mUser);
            string testName = mDbData[0].testName + "_" + mDbData[0].testId.ToString();
            try
            {
                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "PRE LOGINA" + Environment.NewLine);

                Login(serverAddress, mUser, authPass, "DOWNLOAD");

                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "POSLE LOGINA" + Environment.NewLine);

                string httpResponse = DownloadHttpTest(serverAddress, mUser,
                  authPass, testName, localPath);

                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "RESPONSE : " + httpResponse + Environment.NewLine);

                if (httpResponse.CompareTo("FILE_DOWNLOADED") != 0)
                {
                    File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "HTTP DOWNLOAD FAILURE" + Environment.NewLine);
                    throw new Exception(Properties.Resources.dataManager_connectionError
                  + " " + httpResponse);
                }
                else
                {
                    File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "HTTP DOWNLOAD OK" + Environment.NewLine);
                    return true;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "HTTP DOWNLOAD FAILURE" + Environment.NewLine);
                throw new Exception(Properties.Resources.dataManager_connectionError
                  + " " + ex.Message);
            }
            finally
            {
                Logout(serverAddress, mUser, authPass, testName, "DOWNLOAD");
            }
        }
    }
}
