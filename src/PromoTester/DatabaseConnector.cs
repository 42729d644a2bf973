/*
 * Sends raw SQL text to an HTTP endpoint and turns the endpoint's JSON replies into typed values
 * for tester accounts, tests and stimuli. Every query goes through responseTo, which sends one
 * statement as form field "query0", or responseToMultiple, which sends several statements as
 * "query0", "query1" and so on. Both POST to the one address built in the constructor, using a
 * shared HttpClient that closeConnection disposes. SELECT replies are read as a JSON array of row
 * objects, mostly taking row 0, while UPDATE and INSERT replies go through Convert.ToInt32 and
 * count as success when greater than zero. Passwords are checked by salted SHA-512, and the FTP
 * password is stored Rijndael-encrypted with its key and IV kept beside it as Base64.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;

namespace PromoTester
{
    public class DatabaseConnector
    {
        /// <summary>
        /// Full POST address built once in the constructor; every query in this class goes to it.
        /// </summary>
        private string urlLaravel;
        /// <summary>
        /// One client is reused for every request. After closeConnection disposes it, any further
        /// query from this instance throws.
        /// </summary>
        private HttpClient client;
        
        /// <summary>
        /// Reads the server address from the application settings and delegates to the other
        /// constructor.
        /// </summary>
        public DatabaseConnector() : this(Properties.Settings.Default.server_addr) { }

        public DatabaseConnector(string serverAddr)
        {
            // The path segment is joined with plain concatenation, so serverAddr has to end with
            // the separator the endpoint expects.
            urlLaravel = serverAddr + "calnelia_db_connector/";
            client = new HttpClient();
        }

        /// <summary>
        /// Call this only when the instance is no longer needed, because the client cannot be
        /// reopened.
        /// </summary>
        public void closeConnection() { client.Dispose(); }

        private string escapeSql(string value)
        {
            // Doubles backslashes, then single quotes, so a value sits inside a quoted SQL literal
            // as text. For example, O'Brien\x becomes O''Brien\\x. Null comes back as null, and
            // concatenating null into the query string adds nothing, so the literal ends up as ''.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        private string CreatePasswordHash(string password, string salt)
        {
            // Password and salt are joined with no separator before hashing, and passwordOk relies
            // on exactly this order.
            string passwordAndSalt = password + salt;
            HashAlgorithm algorithm = new SHA512Managed();
            byte[] plainTextWithSaltBytes = System.Text.Encoding.UTF8.GetBytes(passwordAndSalt);
            // SHA-512 always yields 64 bytes, whatever the input length.
            byte[] byteHash = algorithm.ComputeHash(plainTextWithSaltBytes);
            string hash = string.Empty;
            // Each byte becomes two uppercase hex digits, so the result is always 128 characters.
            // For example, byte 0x0a becomes "0A". Because the digits are uppercase, passwordOk
            // uppercases the stored hash before comparing.
            for (int i = 0; i < byteHash.Length; ++i)
                hash += byteHash[i].ToString("X2");
            // Releases the hash object's resources once the digest has been read.
            algorithm.Clear();
            return hash;
        }

        /// <summary>
        /// Encrypts with the given key and IV using the algorithm's default mode and padding, then
        /// returns Base64. With 16-byte blocks and padding, a 10-byte UTF-8 text gives 16 cipher
        /// bytes and 24 Base64 characters. A 16-byte text gets a whole extra padding block, giving
        /// 32 bytes and 44 characters. An empty or null text throws.
        /// </summary>
        private string encryptStringWithRijndael(string plainText, byte[] Key, byte[] IV)
        {
            // Check arguments. 
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("Key");
            byte[] encrypted;
            // Create an Rijndael object 
            // with the specified key and IV. 
            using (Rijndael rijAlg = Rijndael.Create())
            {
                // The key must be a length Rijndael accepts (16, 24 or 32 bytes), or this setter
                // throws. setFtpPass always supplies 16 bytes.
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The CryptoStream writes into the MemoryStream, and the StreamWriter above it
                    // encodes the text as UTF-8 by default.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer also closes the CryptoStream, which flushes the
                        // final padded block into msEncrypt.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // Read only after the writer's using block has ended, because reading
                        // earlier would leave out the last block. MemoryStream.ToArray still works
                        // after the stream has been closed.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream, as Base64 text that keeps every byte. 
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses encryptStringWithRijndael and needs the same key and IV that produced the
        /// cipher. getFtpCredentials reads these from the stored Base64 columns.
        /// </summary>
        private string decryptStringWithRijndael(string cipherString, byte[] Key, byte[] IV)
        {
            // Decoding happens before the argument checks, so malformed Base64 throws a
            // FormatException here, and a null string throws from FromBase64String itself.
            byte[] cipherText = Convert.FromBase64String(cipherString);
            // Check arguments. 
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("Key");

            // Declare the string used to hold 
            // the decrypted text. 
            string plaintext = null;

            // Create an Rijndael object 
            // with the specified key and IV. 
            using (Rijndael rijAlg = Rijndael.Create())
            {
                //Settings 
                rijAlg.Key = Key;
                // A key or IV that differs from the one used to encrypt gives either a padding
                // error on the last block or unreadable text.
                rijAlg.IV = IV;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);
                // Create the streams used for decryption. 
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    // Read mode pulls cipher bytes from msDecrypt and hands plain bytes up to the
                    // reader.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // The reader detects the encoding and falls back to UTF-8, which matches
                        // the writer's default in the encrypt method.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream 
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            // Holds the complete text, because ReadToEnd drives the decryptor through the final
            // block, where the padding is removed.
            return plaintext;
        }

        /// <summary>
        /// Used by every single-statement call in this class. The caller parses the returned text:
        /// as a JSON row array for SELECTs, or as an integer for writes.
        /// </summary>
        public string responseTo(string queryToExecute)
        {
            var dict = new Dictionary<string, string>
            {
                { "query0", queryToExecute }
            };

            // Form encoding escapes the SQL text for the POST body, so the quotes and spaces in
            // the query reach the endpoint unchanged.
            var contentToSend = new FormUrlEncodedContent(dict);
            //POST
            HttpResponseMessage response = client.PostAsync(urlLaravel, contentToSend).Result;
            // Blocks until the body arrives and returns it whatever the HTTP status code. A
            // transport failure surfaces here as an AggregateException from Result.
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The caller builds the form fields, and insertOrSpliceStimuli sends three statements as
        /// query0 to query2 in one request. The reply is returned as raw text, just as in
        /// responseTo.
        /// </summary>
        public string responseToMultiple(FormUrlEncodedContent content)
        {
            //POST
            HttpResponseMessage response = client.PostAsync(urlLaravel, content).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        //For the purpose of testing the database connection
        public bool testConnection() { return responseTo("SELECT * FROM test WHERE archived=0") != null; }

        public string getSha512Pass(string usr)
        {
            // Only active rows (archived=0) are searched. If several rows match, the first one
            // returned wins.
            string response = responseTo("SELECT password FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'");
            try
            {
                // Any failure inside this try, whether a non-JSON reply or an empty array that
                // makes results[0] fail, is turned into the JsonException below.
                dynamic results = JArray.Parse(response);
                return results[0]["password"];
            }
            catch
            {
                // The original exception is dropped, and callers see only this message, which
                // starts with a line break.
                throw new Newtonsoft.Json.JsonException(Environment.NewLine + "Can not parse user/pass from database!");
            }
        }

        /// <summary>
        /// Returns true only when the hash of pass plus the stored salt equals the stored hash. A
        /// wrong password returns false, while an unknown user or an unreadable reply throws.
        /// </summary>
        public bool passwordOk(string usr, string pass)
        {
            bool result = false;
            string response = responseTo("SELECT password, salt FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'");
            try
            {
                dynamic results = JArray.Parse(response);
                string salt = results[0]["salt"];
                string sha512pass = results[0]["password"];
                // Salt comes from the same row as the stored hash, so each tester's hash is
                // rebuilt with that tester's own salt.
                string passwordHash = this.CreatePasswordHash(pass, salt);
                // Uppercasing the stored value lets a lowercase hex hash in the database match the
                // uppercase output of CreatePasswordHash. For example, "ab12..." is compared as
                // "AB12...".
                result = passwordHash.CompareTo(sha512pass.ToUpper()) == 0;
            }
            catch
            {
                // Errors from hashing are also replaced by this exception, because they happen
                // inside the same try.
                throw new Newtonsoft.Json.JsonException(Environment.NewLine + "Can not parse user/pass from database!");
            }

            return result;
        }

        /// <summary>
        /// Each call makes a new 128-bit key and IV, so the key, IV and cipher stored by an earlier
        /// call are all overwritten together in one UPDATE. An empty pass throws from the encrypt
        /// method before anything is sent.
        /// </summary>
        public bool setFtpPass(string usr, string pass)
        {
            using (Rijndael rijAlg = Rijndael.Create())
            {
                // The key size is set before GenerateKey so that the new key is 16 bytes. The
                // block size stays at its default, so the IV is 16 bytes as well.
                rijAlg.KeySize = 128;
                rijAlg.GenerateKey();
                rijAlg.GenerateIV();

                string realCipherPassword = this.encryptStringWithRijndael(pass, rijAlg.Key, rijAlg.IV);

                // The IV is stored in ftp_salt, and getFtpCredentials reads it back from there as
                // the IV.
                string ftpCommand = string.Format("UPDATE tester SET ftp_pass = '{0}', ftp_key = '{1}', ftp_salt = '{2}' WHERE archived=0 AND username='{3}'",
                    escapeSql(realCipherPassword), escapeSql(Convert.ToBase64String(rijAlg.Key)), escapeSql(Convert.ToBase64String(rijAlg.IV)), escapeSql(usr));
                // The reply is read as an affected-row count, and text that is not a number makes
                // Convert.ToInt32 throw.
                return Convert.ToInt32(responseTo(ftpCommand)) > 0;
            }
        }

        /// <summary>
        /// Returns a two-element array: index 0 holds the FTP user and index 1 the decrypted
        /// password. Both are empty strings when the user or cipher field reads as null.
        /// </summary>
        public string[] getFtpCredentials(string usr)
        {
            string[] toReturn = new string[2];
            var response = responseTo(string.Format("SELECT ftp_user, ftp_pass, ftp_key, ftp_salt FROM tester WHERE archived=0 AND username='{0}'", escapeSql(usr)));
            // Unlike getSha512Pass, parse or index errors here are not wrapped, so a missing
            // tester throws straight to the caller.
            dynamic results = JArray.Parse(response);

            if (results[0]["ftp_user"] != null && results[0]["ftp_pass"] != null)
            {
                toReturn[0] = results[0]["ftp_user"];
                // The cipher, key and IV must all come from the same setFtpPass call, or
                // decryption fails or yields garbage.
                toReturn[1] = this.decryptStringWithRijndael((string)results[0]["ftp_pass"], Convert.FromBase64String((string)results[0]["ftp_key"]), Convert.FromBase64String((string)results[0]["ftp_salt"]));
            }
            else
            {
                toReturn[0] = "";
                toReturn[1] = "";
            }

            return toReturn;
        }

        public string getInsightCode(string usr)
        {
            // Reads from the first active row with this username. An empty reply array makes
            // results[0] throw.
            var response = responseTo("SELECT insight_code FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            return results[0]["insight_code"];
        }

        public int getUserType(string usr)
        {
            var response = responseTo("SELECT aux_user_type_id FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            // The JSON value is converted to int through IConvertible.
            return Convert.ToInt32(results[0]["aux_user_type_id"]);
        }

        public string getLanguage(string usr)
        {
            // The value is returned as stored, and a JSON null comes back as null.
            var response = responseTo("SELECT app_language FROM tester WHERE archived=0 AND username='" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            return results[0]["app_language"];
        }

        /// <summary>
        /// Builds one DataRecord per test assigned to the tester, joining tester_has_test with
        /// test. A tester with no tests gets an empty array.
        /// </summary>
        public DataRecord[] getDataForUser(string usr)
        {
            List<DataRecord> dataRecords = new List<DataRecord>();
            var response = responseTo("SELECT test.id, test.name, aux_test_type_id, aux_test_status_id, duration, deadline, test_path, version, description, attempt_count, current_task, use_web_emoviewer, send_screen_video FROM tester_has_test, test WHERE test.archived=0 AND tester_has_test.tester_username = '"
                + escapeSql(usr) + "' AND tester_has_test.test_id = test.id");

            // Columns are read back by name without the table prefix, which is why test.id is read
            // as "id".
            foreach (dynamic item in JArray.Parse(response).Children<JObject>())
            {
                DataRecord dataRecord = new DataRecord();
                dataRecord.test_id = item["id"];
                dataRecord.path = item["test_path"];
                dataRecord.name = item["name"];
                dataRecord.type = item["aux_test_type_id"];
                dataRecord.status = item["aux_test_status_id"];
                dataRecord.duration = item["duration"];
                // The deadline is turned into short-date text using the current culture, so its
                // format depends on the machine's settings.
                dataRecord.deadline = ((DateTime)item["deadline"]).ToShortDateString();
                dataRecord.version = item["version"];
                dataRecord.test_description = item["description"];
                dataRecord.attempt_count = item["attempt_count"];
                // The explicit string cast lets a JSON null current_task become null.
                dataRecord.start_task_name = (string)item["current_task"];
                // Any value other than 1, including null, gives false.
                dataRecord.use_web_emoviewer = (item["use_web_emoviewer"] == 1) ? true : false;
                dataRecord.send_screen_video = (item["send_screen_video"] == 1) ? true : false;
                dataRecords.Add(dataRecord);
            }

            return dataRecords.ToArray();
        }

        public int getStatusForUser(string usr, int test_id)
        {
            // Fetches and rebuilds every assigned test on each call, then returns the status of
            // the first record with a matching id.
            foreach (DataRecord dataRecord in this.getDataForUser(usr))
            {
                if (dataRecord.test_id == test_id)
                    return dataRecord.status;
            }
            // -1 means the test is not assigned to this tester.
            return -1;
        }

        public string getType(int type_id)
        {
            // The int id is placed in the SQL unquoted, so no escaping is needed. An unknown id
            // gives an empty array, and the indexer then throws.
            var response = responseTo("SELECT type FROM aux_test_type WHERE id = " + type_id.ToString());
            dynamic results = JArray.Parse(response);
            return results[0]["type"];
        }

        public string getStatus(int status_id)
        {
            // Same lookup pattern as getType, but reads the name column of the status table.
            var response = responseTo("SELECT name FROM aux_test_status WHERE id = " + status_id.ToString());
            dynamic results = JArray.Parse(response);
            return results[0]["name"];
        }

        public int getAuxPanelId(string usr)
        {
            // Unlike the getters above, this one and the next three do not filter on archived, so
            // archived rows also match.
            var response = responseTo("SELECT aux_panel_id FROM tester WHERE username = '" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            return (Convert.ToInt32(results[0]["aux_panel_id"]));
        }

        public string getPanelLink(string usr)
        {
            var response = responseTo("SELECT panel_link FROM tester WHERE username = '" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            // Returns the value as stored, including null.
            return results[0]["panel_link"];
        }

        public string getSpeedsterLink(string usr)
        {
            var response = responseTo("SELECT speedster_link FROM tester WHERE username = '" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            // Same single-column lookup as getPanelLink, for speedster_link.
            return results[0]["speedster_link"];
        }

        public string getSurveyArgs(string usr)
        {
            var response = responseTo("SELECT survey_args FROM tester WHERE username = '" + escapeSql(usr) + "'");
            dynamic results = JArray.Parse(response);
            // Same single-column lookup, for survey_args.
            return results[0]["survey_args"];
        }

        public string getTesterBrowser(string usr)
        {
            string results = "";
            var response = responseTo("SELECT tester_browser FROM tester WHERE username = '" + escapeSql(usr) + "'");
            dynamic auxResult = JArray.Parse(response);
            results = auxResult[0]["tester_browser"];
            // Maps null to an empty string, so callers always get a string when the row exists.
            results = results == null ? "" : results;

            return results;
        }

        public DateTime getDeadline(string usr, int test_id)
        {
            // Reads the deadline per assignment from tester_has_test, not from the test table used
            // by getDataForUser.
            var queryToExecute = "SELECT deadline FROM tester_has_test WHERE tester_username = '" + escapeSql(usr) + "' AND test_id = " + test_id.ToString();
            var response = responseTo(queryToExecute);
            dynamic results = JArray.Parse(response);
            return Convert.ToDateTime(results[0]["deadline"]);
        }

        //Updates
        public bool setStatus(string usr, int test_id, int status)
        {
            // Each setter below returns true only when the endpoint reports more than zero
            // affected rows. An unknown tester and test pair therefore gives false.
            var queryToExecute = "UPDATE tester_has_test SET aux_test_status_id = " + status.ToString() + " WHERE test_id = "
                + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setAttemptCount(string usr, int test_id, int attempt_count)
        {
            // Stores the given count as a value rather than incrementing it, so the caller
            // supplies the full new number.
            var queryToExecute = "UPDATE tester_has_test SET attempt_count = " + attempt_count.ToString() + " WHERE test_id = "
                + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setStartTask(string usr, int test_id, string taskName)
        {
            // The task name is quoted and escaped. getDataForUser reads it back as
            // start_task_name.
            var queryToExecute = "UPDATE tester_has_test SET current_task = '" + escapeSql(taskName) + "' WHERE test_id = "
                + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setStartDate(string usr, int test_id, string start_date)
        {
            // The date is stored as whatever text the caller passes, so the caller must send a
            // format the database accepts.
            var queryToExecute = "UPDATE tester_has_test SET start_date = '" + escapeSql(start_date) +
                "' WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setEndDate(string usr, int test_id, string end_date)
        {
            // Same pattern as setStartDate, for end_date.
            var queryToExecute = "UPDATE tester_has_test SET end_date = '"
                + escapeSql(end_date) + "' WHERE test_id = " + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setResultsPath(string usr, int test_id, string results_path)
        {
            // Stores the caller's path text for one test assignment.
            var queryToExecute = "UPDATE tester_has_test SET results_path = '" + escapeSql(results_path) + "' WHERE test_id = "
                + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setSpeedster(string usr, int test_id)
        {
            // Sets the flag to 1. Nothing in this class clears it again.
            string queryToExecute = "UPDATE tester_has_test SET speedster = 1 WHERE test_id = "
                + test_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setStimuliUsabilityToDummy(string usr, int stimuli_id)
        {
            // Sets the usability id to the fixed value 1 for one stimulus of one tester.
            string queryToExecute = "UPDATE tester_has_stimuli SET aux_stimuli_usability_id = 1 WHERE stimuli_id = "
                + stimuli_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setStimuliResultsPath(string usr, string ftp_path, string stimuli_names)
        {
            // Builds two paths per stimulus from the prefix and the stimulus name. For example,
            // prefix "res/u1/" and stimulus "s3" give "res/u1/s3.csv" and
            // "res/u1/s3_corrected.csv". stimuli_names goes into IN (...) exactly as given, so the
            // caller passes an already quoted, comma-separated list.
            string queryToExecute = "UPDATE tester_has_stimuli, stimuli SET stimuli_results_path= CONCAT('"
                + escapeSql(ftp_path) + @"', stimuli.name, '.csv') ,`stimuli_corrected_results_path`= CONCAT('" + escapeSql(ftp_path) + "', stimuli.name, '_corrected.csv') " +
                @"WHERE tester_username = '" + escapeSql(usr) + "' AND stimuli_id = stimuli.id AND stimuli.name IN (" + stimuli_names + ")";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setStimuliOrder(string usr, int stimuli_id, int ordinal_no)
        {
            // Sets the position of one stimulus in this tester's order.
            var queryToExecute = "UPDATE tester_has_stimuli SET ordinal_no = " + ordinal_no.ToString() + " WHERE stimuli_id = "
                + stimuli_id.ToString() + " AND tester_username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool increaseTotalTestsDoneForTester(string usr)
        {
            // The increment runs in SQL, so the client never reads the old count.
            var queryToExecute = "UPDATE tester SET total_tests_done = total_tests_done + 1 WHERE username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool increaseLoginFailuresForTester(string usr)
        {
            // Same in-SQL increment, for the failed-login counter.
            var queryToExecute = "UPDATE tester SET pt_login_failed_count = pt_login_failed_count + 1 WHERE username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool increaseCreditCount(string usr, int test_id, int credit_count)
        {
            // Adds credit_count to the stored value, so a negative argument lowers it.
            string queryToExecute = "UPDATE tester_has_test SET credit_count = credit_count + " + credit_count.ToString() +
                    " WHERE tester_username = '" + escapeSql(usr) + "' AND test_id = " + test_id.ToString();
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        public bool setLastLoginDatetime(string usr) { 
            // Uses the local clock, formatted as a datetime literal.
            var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var queryToExecute = "UPDATE tester SET pt_last_login = '" + date + "' WHERE username = '" + escapeSql(usr) + "'";
            return Convert.ToInt32(responseTo(queryToExecute)) > 0;
        }

        //Aux test stimuli
        public int[] getTestStimuliIds(int test_id)
        {
            // Collects every stimulus id linked to the test. A test with none gives an empty
            // array.
            List<int> test_stimuli_ids = new List<int>();
            var queryToExecute = "SELECT stimuli_id FROM test_has_stimuli WHERE test_id = " + test_id.ToString();
            var response = responseTo(queryToExecute);

            foreach (dynamic item in JArray.Parse(response).Children<JObject>())
            {
                int stimuli_id = item["stimuli_id"];
                test_stimuli_ids.Add(stimuli_id);
            }
            return test_stimuli_ids.ToArray();
        }

        public string getStimuliName(int stimuli_id)
        {
            // Plain id lookup. An unknown id makes results[0] throw.
            var response = responseTo("SELECT name FROM stimuli WHERE id = " + stimuli_id.ToString());
            dynamic results = JArray.Parse(response);
            return results[0]["name"];
        }

        public int[] getGroupStimuliIds(int test_id, string username)
        {
            List<int> group_stimuli_ids = new List<int>();
            // Picks the stimuli of the group this tester is assigned to for this test, through
            // tester_has_test.group_id.
            var queryToExecute = "SELECT stimuli_id FROM `group`, group_has_stimuli, tester_has_test WHERE `group`.id=group_has_stimuli.group_id " +
                "AND tester_has_test.group_id = `group`.id AND tester_has_test.test_id = " + test_id.ToString() + " AND tester_username = '" + escapeSql(username) + "'";
            var response = responseTo(queryToExecute);

            foreach (dynamic item in JArray.Parse(response).Children<JObject>())
            {
                int stimuli_id = item["stimuli_id"];
                group_stimuli_ids.Add(stimuli_id);
            }
            return group_stimuli_ids.ToArray();
        }

        public string[] getGroupTasks(int test_id, string username)
        {
            List<string> group_tasks = new List<string>();
            // Same join as getGroupStimuliIds, but through group_has_task, returning task names in
            // reply order.
            var queryToExecute = "SELECT task_name FROM `group`, group_has_task, tester_has_test WHERE `group`.id=group_has_task.group_id " +
                "AND tester_has_test.group_id = `group`.id AND tester_has_test.test_id = " + test_id.ToString() + " AND tester_username = '" + escapeSql(username) + "'";
            var response = responseTo(queryToExecute);

            foreach (dynamic item in JArray.Parse(response).Children<JObject>())
            {
                string name = item["task_name"];
                group_tasks.Add(name);
            }
            return group_tasks.ToArray();
        }

        // Freebrowsing
        //-----------------------------------------------------------------------
        private int getLastStimuliId()
        {
            // Returns the highest stimulus id in the whole table. insertOrSpliceStimuli calls it
            // right after inserting a row and takes the result as that row's id.
            var queryToExecute = "SELECT MAX(id) AS max_id FROM stimuli";
            var response = responseTo(queryToExecute);
            dynamic results = JArray.Parse(response);
            return Convert.ToInt32(results[0]["max_id"]);
        }

        private int getStimuliIdByUrlAndTaskName(int test_id, string url, string task_name)
        {
            // -1 is the "not found" value that insertOrSpliceStimuli checks for.
            int stimuli_id = -1;
            var queryToExecute = "SELECT id FROM stimuli, test_has_stimuli WHERE stimuli_id = id AND test_id = " + test_id.ToString()
                + " AND url = '" + escapeSql(url) + "' AND task_name = '" + escapeSql(task_name) + "'";
            var response = responseTo(queryToExecute);
            dynamic results = JArray.Parse(response);

            // An empty array leaves -1, and when several rows match, the first one wins.
            if (results.Count > 0)
                stimuli_id = Convert.ToInt32(results[0]["id"]);
            return stimuli_id;
        }

        private int insertStimuliForTester(int stimuli_id, string username, int ordinal_no)
        {
            // Inserts a tester link with usability 0 and empty result paths, the same row
            // insertOrSpliceStimuli builds.
            var queryToExecute = "INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) " +
                "VALUES ('" + escapeSql(username) + "'," + stimuli_id.ToString() + ",  0, '', ''," + ordinal_no.ToString() + ")";
            // Returns the stimulus id on success and -1 otherwise, so the id doubles as a success
            // flag.
            bool inserted = Convert.ToInt32(responseTo(queryToExecute)) > 0;
            if (!inserted)
                return -1;
            return stimuli_id;
        }

        /// <summary>
        /// Finds the stimulus for this test by URL and task name, or creates it, and then links it
        /// to the tester at ordinal_no. It returns the stimulus id, or -1 if an insert reply is not
        /// a positive count.
        /// </summary>
        public int insertOrSpliceStimuli(int test_id, string test_name, string username, string url, int ordinal_no, string task_name)
        {
            // A match means only the tester link is missing, which is handled in the else branch.
            int stimuli_id = getStimuliIdByUrlAndTaskName(test_id, url, task_name);
            if (stimuli_id == -1)
            {
                // The new stimulus starts with an empty name and src_path, is marked as
                // freebrowsing-generated, and is filled in by the batch below.
                var queryToExecute = "INSERT INTO stimuli(`name`, `src_path`, `url`, `freebrowsing_generated`, `aux_stimuli_type_id`, `aux_stimuli_status_id`, `archived`) " +
                    "VALUES ('', '', '" + escapeSql(url) + "', 1, 0, 1, 0)";
                bool inserted = Convert.ToInt32(responseTo(queryToExecute)) > 0;
                if (inserted)
                {
                    // Example: if the insert created row 57, MAX(id) returns 57, and the batch
                    // names the stimulus '57'.
                    stimuli_id = getLastStimuliId();
                    var queryToExecute1 = "UPDATE stimuli SET name = '" + stimuli_id.ToString() + "', src_path = 'stimuli/emptyStimulus.jpg' WHERE id = " + stimuli_id.ToString();
                    var queryToExecute2 = "INSERT INTO test_has_stimuli(`test_id`, `stimuli_id`, `task_name`) VALUES (" + test_id.ToString() + "," + stimuli_id.ToString() + ", '" + escapeSql(task_name) + "')";
                    var queryToExecute3 = "INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) " +
                        "VALUES ('" + escapeSql(username) + "'," + stimuli_id.ToString() + ",  0, '', ''," + ordinal_no.ToString() + ")";

                    // The three statements go in one request as query0 to query2: naming the
                    // stimulus, linking it to the test under task_name, and linking it to the
                    // tester.
                    var contentToSend = new FormUrlEncodedContent(new[] {
                                                new KeyValuePair<string, string>("query0", queryToExecute1),
                                                new KeyValuePair<string, string>("query1", queryToExecute2),
                                                new KeyValuePair<string, string>("query2", queryToExecute3)});

                    // Success depends on the batch reply read as an integer being greater than
                    // zero.
                    bool existent = Convert.ToInt32(responseToMultiple(contentToSend)) > 0;
                    if (existent)
                        return stimuli_id;
                }
            }
            else
            {
                // The stimulus already exists for this test, so only the tester link is inserted.
                var queryToExecute = "INSERT INTO `tester_has_stimuli`(`tester_username`, `stimuli_id`, `aux_stimuli_usability_id`, `stimuli_results_path`, `stimuli_corrected_results_path`, `ordinal_no`) " +
                    "VALUES ('" + escapeSql(username) + "'," + stimuli_id.ToString() + ",  0, '', ''," + ordinal_no.ToString() + ")";
                bool existent = Convert.ToInt32(responseTo(queryToExecute)) > 0;
                if (existent)
                    return stimuli_id;
            }
            // Reached when an insert reply is zero or less.
            return -1;
        }
    }
}
