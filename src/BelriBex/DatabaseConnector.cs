/*
 * Sends SQL text over HTTP to a server endpoint and turns the replies into values for the rest of
 * the program. Each public method builds one query string, escapes text values with SqlEscape, and
 * passes the string through ResponseTo. ResponseTo posts it as the form field query0 using the
 * single shared HttpClient and returns the response body. SELECT replies are parsed as a JSON
 * array of row objects, while UPDATE and INSERT replies are read as an integer row count. The
 * HttpClient lives from construction until CloseConnection disposes it, so CloseConnection has to
 * be the last call on an instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Markup;

namespace BelriBex
{
    public class DatabaseConnector
    {
        /// <summary>
        /// Endpoint URL built from the configured server_addr with calnelia_db_connector/ appended;
        /// nothing is inserted between the two parts, so server_addr has to end with its own slash.
        /// </summary>
        private string urlLaravel;
        /// <summary>
        /// One client for every request of this instance; once CloseConnection disposes it, further
        /// queries throw.
        /// </summary>
        private HttpClient client;

        public DatabaseConnector()
        {
            urlLaravel = Properties.Settings.Default.server_addr + "calnelia_db_connector/";
            client = new HttpClient();
        }

        public void CloseConnection()
        {
            client.Dispose();
        }

        /// <summary>
        /// Doubles backslashes and single quotes so that text can sit inside '...' in a query; for
        /// example a'b\c becomes a''b\\c. Null comes back as null, which concatenates into the
        /// query as an empty string.
        /// </summary>
        private static string SqlEscape(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Hashes the password followed by the salt as UTF-8 with SHA-512 and returns the 64 digest
        /// bytes as 128 uppercase hex digits, two per byte; for example byte 10 gives 0A.
        /// PasswordOk depends on this uppercase form.
        /// </summary>
        private string CreatePasswordHash(string password, string salt)
        {
            string passwordSalt = password + salt;
            SHA512 sha512Managed = new SHA512Managed();
            byte[] bytePasswordSalt = System.Text.Encoding.UTF8.GetBytes(passwordSalt);
            byte[] byteHash = sha512Managed.ComputeHash(bytePasswordSalt);

            string hash = string.Empty;
            foreach (byte x in byteHash)
            {
                hash += string.Format("{0:X2}", x);
            }
            sha512Managed.Clear();
            return hash;
        }

        /// <summary>
        /// Posts one query as the form field query0 and blocks on .Result for the response and then
        /// its body; a failed request surfaces as an exception from .Result, not as a null return.
        /// </summary>
        private string ResponseTo(string queryToExecute)
        {
            var values = new Dictionary<string, string>
            {
                { "query0", queryToExecute }
            };

            var content = new FormUrlEncodedContent(values);
            HttpResponseMessage response = client.PostAsync(urlLaravel, content).Result;

            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Works like ResponseTo but takes form content built by the caller, so several fields
        /// (query0, query1, ...) can go in one request.
        /// </summary>
        private string ResponseToMultiple(FormUrlEncodedContent content)
        {
            HttpResponseMessage response = client.PostAsync(urlLaravel, content).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Returns true whenever a body string comes back, whatever it contains; a request that
        /// fails throws instead of returning false.
        /// </summary>
        public bool TestConnection()
        {
            var resultString = ResponseTo("SELECT * FROM test WHERE archived=0");
            if (resultString != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored hash of the first matching non-archived tester. Any parse problem is
        /// turned into a JsonException with a fixed message, and that includes an empty result
        /// array, where index 0 throws.
        /// </summary>
        public string GetSha512Pass(string usr)
        {
            var resultString = ResponseTo("SELECT password FROM tester WHERE archived=0 AND username='" + SqlEscape(usr) + "'");
            try
            {
                dynamic obj = JArray.Parse(resultString);
                return obj[0].password;
            }
            catch
            {
                throw new JsonException(Environment.NewLine + "Can not parse user/pass from database!");
            }
        }

        /// <summary>
        /// Fetches the tester's salt and stored hash, hashes pass with that salt, and compares the
        /// result with the stored value uppercased, so a stored hash written in lowercase hex still
        /// matches. A missing user or an unreadable reply throws JsonException; only a hash
        /// mismatch gives false.
        /// </summary>
        public bool PasswordOk(string usr, string pass)
        {
            bool ret = false;
            var resultString = ResponseTo("SELECT password, salt FROM tester WHERE archived=0 AND username='" + SqlEscape(usr) + "'");
            try
            {
                dynamic obj = JArray.Parse(resultString);
                string testerSalt = obj[0].salt;
                string correctPassword = obj[0].password;
                ret = CreatePasswordHash(pass, testerSalt).CompareTo(correctPassword.ToUpper()) == 0;
            }
            catch
            {
                throw new JsonException(Environment.NewLine + "Can not parse user/pass from database!");
            }
            return ret;
        }

        /// <summary>
        /// Joins tester, tester_has_test and test for one username, keeping only tests that are not
        /// archived, and maps each returned row object to a DataRecord. Each assignment casts the
        /// JSON value to the field's type through dynamic binding; a user with no linked tests
        /// gives an empty array.
        /// </summary>
        public DataRecord[] GetDataForUser(string usr)
        {
            List<DataRecord> ret = new List<DataRecord>();
            foreach (dynamic obj in JArray.Parse(ResponseTo("SELECT tester.aux_panel_id, tester.panel_link, tester.speedster_link, tester.survey_args, tester.tester_browser, tester.insight_code, tester.app_language, tester.aux_user_type_id, test.id, test.name, test.aux_test_type_id,  test.duration, test.test_path, test.version, test.description, test.use_web_emoviewer, test.send_screen_video, aux_test_status_id, deadline, attempt_count, current_task FROM tester, tester_has_test, test WHERE test.archived=0 AND tester.username = '" + SqlEscape(usr) + "' AND tester_has_test.tester_username = tester.username AND tester_has_test.test_id = test.id")).Children<JObject>())
            {
                DataRecord rec = new DataRecord();
                rec.testId = obj.id;
                rec.testPath = obj.test_path;
                rec.testName = obj.name;
                rec.testTypeId = obj.aux_test_type_id;
                rec.testDuration = obj.duration;
                rec.testVersion = obj.version;
                rec.testDescription = obj.description;
                // Flag columns become bool by comparison with 1, so 0 or any other value gives
                // false.
                rec.testUseWebEmoviewer = (obj.use_web_emoviewer == 1);
                rec.testSendScreenVideo = (obj.send_screen_video == 1);

                rec.testerPanelId = obj.aux_panel_id;
                rec.testerPanelLink = obj.panel_link;
                rec.testerSpeedsterLink = obj.speedster_link;
                rec.testerSurveyArgs = obj.survey_args;
                rec.testerBrowser = obj.tester_browser;
                rec.testerInsightCode = obj.insight_code;
                rec.testerAppLanguage = obj.app_language;
                rec.testerTypeId = obj.aux_user_type_id;
                rec.deadline = obj.deadline;
                rec.attemptCount = obj.attempt_count;
                rec.currentTaskName = obj.current_task;
                rec.testingStatus = obj.aux_test_status_id;
                ret.Add(rec);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// This and the following Set and Increase methods share one pattern: send an UPDATE, read
        /// the body as an integer row count, and return true when at least one row changed. A null
        /// body converts to 0 and gives false; a non-numeric body makes Convert.ToInt32 throw
        /// FormatException.
        /// </summary>
        public bool SetStatus(string usr, int test_id, int status)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET aux_test_status_id = " + status.ToString() + " WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetAttemptCount(string usr, int test_id, int attempt_count)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET attempt_count = " + attempt_count.ToString() + " WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetCurrentTask(string usr, int test_id, string taskName)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET current_task = '" + SqlEscape(taskName) + "' WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetStartDate(string usr, int test_id, string start_date)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET start_date = '" + SqlEscape(start_date) + "' WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetEndDate(string usr, int test_id, string end_date)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET end_date = '" + SqlEscape(end_date) + "' WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetResultsPath(string usr, int test_id, string results_path)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET results_path = '" + SqlEscape(results_path) + "' WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetSpeedster(string usr, int test_id)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET speedster = 1 WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool SetStimuliUsabilityToDummy(string usr, int stimuli_id)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_stimuli SET aux_stimuli_usability_id = 1 WHERE stimuli_id = " + stimuli_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        /// <summary>
        /// stimuli_names is placed into the IN list as given, so callers pass a comma-separated
        /// list of already quoted names such as 'a','b'. An empty string returns false without
        /// sending a request. Each matched row gets ftp_path followed by its stimulus name; with
        /// ftp_path res/ and name 12 the paths become res/12.csv and res/12_corrected.csv.
        /// </summary>
        public bool SetStimuliResultsPath(string usr, string ftp_path, string stimuli_names)
        {
            if (stimuli_names != "")
            {
                string queryToExecute = "UPDATE tester_has_stimuli, stimuli " +
                                        "SET stimuli_results_path= CONCAT('" + SqlEscape(ftp_path) + "', stimuli.name, '.csv') " +
                                        ",`stimuli_corrected_results_path`= CONCAT('" + SqlEscape(ftp_path) + "', stimuli.name, '_corrected.csv') " +
                                        "WHERE tester_username = '" + SqlEscape(usr) + "' AND stimuli_id = stimuli.id AND stimuli.name IN (" + stimuli_names + ")";
                var rowsAfected = Convert.ToInt32(ResponseTo(queryToExecute));
                return rowsAfected > 0;
            }
            else { return false; }
        }

        public bool SetStimuliOrder(string usr, int stimuli_id, int ordinal_no)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_stimuli SET ordinal_no = " + ordinal_no.ToString() + " WHERE stimuli_id = " + stimuli_id.ToString() + " AND tester_username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        /// <summary>
        /// The increment happens on the server inside the same statement, so the counter does not
        /// have to be read first.
        /// </summary>
        public bool IncreaseTotalTestsDoneForTester(string usr)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester SET total_tests_done = total_tests_done + 1 WHERE username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        public bool IncreaseLoginFailuresForTester(string usr)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester SET pt_login_failed_count = pt_login_failed_count + 1 WHERE username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        /// <summary>
        /// credit_count is added to the stored value, so a negative argument lowers it.
        /// </summary>
        public bool IncreaseCreditCount(string usr, int test_id, int credit_count)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester_has_test SET credit_count = credit_count + " + credit_count.ToString() + " WHERE tester_username = '" + SqlEscape(usr) + "' AND test_id = " + test_id.ToString()));
            return rowsAfected > 0;
        }

        public bool SetLastLoginDatetime(string usr)
        {
            // The timestamp comes from this machine's local clock, not UTC, in the pattern
            // yyyy-MM-dd HH:mm:ss.
            var rowsAfected = Convert.ToInt32(ResponseTo("UPDATE tester SET pt_last_login = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE username = '" + SqlEscape(usr) + "'"));
            return rowsAfected > 0;
        }

        /// <summary>
        /// Returns an empty array when the test has no linked stimuli.
        /// </summary>
        public int[] GetTestStimuliIds(int test_id)
        {
            List<int> ret = new List<int>();
            foreach (dynamic obj in JArray.Parse(ResponseTo("SELECT stimuli_id FROM test_has_stimuli WHERE test_id = " + test_id.ToString())).Children<JObject>())
            {
                int stimuliId = obj.stimuli_id;
                ret.Add(stimuliId);
            }
            return ret.ToArray();
        }

        public string GetStimuliName(int stimuli_id)
        {
            // Throws when no stimulus has this id, because the empty array has no element 0.
            dynamic obj = JArray.Parse(ResponseTo("SELECT name FROM stimuli WHERE id = " + stimuli_id.ToString()));
            return obj[0].name;
        }

        /// <summary>
        /// Stimulus ids of the group the tester belongs to for this test, found through
        /// tester_has_test.group_id.
        /// </summary>
        public int[] GetGroupStimuliIds(int test_id, string username)
        {
            List<int> ret = new List<int>();
            foreach (dynamic obj in JArray.Parse(ResponseTo("SELECT stimuli_id FROM `group`, group_has_stimuli, tester_has_test WHERE `group`.id=group_has_stimuli.group_id AND tester_has_test.group_id = `group`.id AND tester_has_test.test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(username) + "'")).Children<JObject>())
            {
                int stimuliId = obj.stimuli_id;
                ret.Add(stimuliId);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Task names of the tester's group for this test, resolved through
        /// tester_has_test.group_id in the same way as GetGroupStimuliIds.
        /// </summary>
        public string[] GetGroupTasks(int test_id, string username)
        {
            List<string> ret = new List<string>();
            foreach (dynamic obj in JArray.Parse(ResponseTo("SELECT task_name FROM `group`, group_has_task, tester_has_test WHERE `group`.id=group_has_task.group_id AND tester_has_test.group_id = `group`.id AND tester_has_test.test_id = " + test_id.ToString() + " AND tester_username = '" + SqlEscape(username) + "'")).Children<JObject>())
            {
                string task_name = obj.task_name;
                ret.Add(task_name);
            }
            return ret.ToArray();
        }

        private int GetLastStimuliId()
        {
            // Takes the largest id in stimuli as the id of the row that InsertOrSpliceStimuli has
            // just inserted.
            dynamic obj = JArray.Parse(ResponseTo("SELECT MAX(id) AS max_id FROM stimuli"));
            return obj[0].max_id;
        }

        /// <summary>
        /// Looks for a stimulus linked to this test with the given url and task name. Returns the
        /// first match's id, or -1 when there is no match.
        /// </summary>
        private int GetStimuliIdByUrlAndTaskName(int test_id, string url, string task_name)
        {
            int ret = -1;

            dynamic obj = JArray.Parse(ResponseTo("SELECT id FROM stimuli, test_has_stimuli WHERE stimuli_id = id AND test_id = " + test_id.ToString() + " AND url = '" + SqlEscape(url) + "' AND task_name = '" + SqlEscape(task_name) + "'"));

            if (obj.Count > 0)
            {
                ret = obj[0].id;
            }
            return ret;
        }

        /// <summary>
        /// Links an existing stimulus to a tester with usability 0, empty result paths and the
        /// given order; returns the stimulus id on success, otherwise -1.
        /// </summary>
        private int InsertStimuliForTester(int stimuli_id, string username, int ordinal_no)
        {
            var rowsAfected = Convert.ToInt32(ResponseTo("INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) VALUES ('" + SqlEscape(username) + "'," + stimuli_id.ToString() + ",  0, '', ''," + ordinal_no.ToString() + ")"));
            if (rowsAfected > 0)
            {
                return stimuli_id;
            }
            return -1;
        }

        /// <summary>
        /// Reuses a stimulus already linked to the test with the same url and task name, or creates
        /// a new one; in both cases the stimulus is then linked to the tester at ordinal_no.
        /// Returns the stimulus id, or -1 when an insert reports no rows.
        /// </summary>
        public int InsertOrSpliceStimuli(int test_id, string test_name, string username, string url, int ordinal_no, string task_name)
        {
            int stimuliId = GetStimuliIdByUrlAndTaskName(test_id, url, task_name);

            if (stimuliId == -1)
            {
                // The new row starts with an empty name and src_path and with
                // freebrowsing_generated set to 1; the name is filled in once the id is known.
                var rowsAfected = Convert.ToInt32(ResponseTo("INSERT INTO stimuli(`name`, `src_path`, `url`, `freebrowsing_generated`, `aux_stimuli_type_id`, `aux_stimuli_status_id`, `archived`) VALUES ('', '', '" + SqlEscape(url) + "', 1, 0, 1, 0)"));
                if (rowsAfected > 0)
                {
                    // Example: if the insert created id 57, the update below sets name to 57 and
                    // src_path to stimuli/emptyStimulus.jpg.
                    stimuliId = GetLastStimuliId();

                    var SQLupdate = "UPDATE stimuli SET name = '" + stimuliId.ToString()+ "', src_path = 'stimuli/emptyStimulus.jpg' WHERE id = " + stimuliId.ToString();
                    var SQLinsert = "INSERT INTO test_has_stimuli(`test_id`, `stimuli_id`, `task_name`) VALUES (" + test_id.ToString() + "," + stimuliId.ToString() + ", '" + SqlEscape(task_name) + "')";
                    var SQLinsert2 = "INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) VALUES ('" + SqlEscape(username) + "'," + stimuliId.ToString() + ",  0, '', ''," + ordinal_no.ToString() + ")";

                    // The three statements go in one post as query0, query1 and query2. The reply
                    // is read as one count, and any positive value counts as success.
                    var values = new Dictionary<string, string>
                    {
                        { "query0", SQLupdate },
                        { "query1", SQLinsert },
                        { "query2", SQLinsert2 }
                    };
                    var content = new FormUrlEncodedContent(values);

                    var rowsAfected2 = Convert.ToInt32(ResponseToMultiple(content));
                    if (rowsAfected2 > 0)
                    {
                        return stimuliId;
                    }
                }
            }
            else
            {
                // For an existing stimulus only the tester link is added, with the same columns
                // that InsertStimuliForTester writes.
                var rowsAfected = Convert.ToInt32(ResponseTo("INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) VALUES ('" + SqlEscape(username) + "'," + stimuliId.ToString() + ",  0, '', ''," + ordinal_no.ToString() + ")"));
                if (rowsAfected > 0)
                {
                    return stimuliId;
                }
            }
            return -1;
        }
    }
}
