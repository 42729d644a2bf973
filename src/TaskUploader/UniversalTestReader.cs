/*
 * Handles the server side of an upload: user data from a database connector, a chunked HTTP upload
 * protocol with text framing, a form post to a results web app, and zip packing and unpacking. The
 * constructor loads the user's records and type once, and later calls reuse them. uploadTestFile
 * drives the protocol as login, then httpUpload in 512000-byte packages, then logout in a finally
 * block. Each request is framed by a border line built from the current tick count.
 * sendDataToWebApp reports an uploaded video and needs at least one loaded record, whose name it
 * sends as the test name.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace TaskUploader
{
    /// <summary>
    /// One test record as returned for a user by the database connector; the only field read here
    /// is name, taken from the first record.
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
    /// <summary>
    /// Each instance is tied to one user and one server address, both fixed at construction.
    /// </summary>
    public class UniversalTestReader
    {
        public const int STATUS_NEW = 0;
        public const int STATUS_READY = 1;
        public const int STATUS_READY_TO_UPLOAD = 2;
        public const int STATUS_DONE = 3;

        private string m_user;
        private int m_user_type;
        private DatabaseConnector m_dbConn;
        /// <summary>
        /// Loaded in the constructor; DbData returns this same array, so callers see and can change
        /// its elements.
        /// </summary>
        private DataRecord[] m_dbData;
        private string serverAddress;

        public string User
        {
            get
            {
                return m_user;
            }
        }

        public int UserType
        {
            get
            {
                return m_user_type;
            }
        }

        public DataRecord[] DbData
        {
            get
            {
                return m_dbData;
            }
        }

        /// <summary>
        /// Sets SharpZipLib's static default code page for entry names, which applies process-wide
        /// and so also to ZipFile, UnzipFile and CheckZipFileCount. It then creates the database
        /// connector and loads the user's records and type; failures there propagate to the caller.
        /// </summary>
        public UniversalTestReader(string serverAddr, string usr)
        {            
            ICSharpCode.SharpZipLib.Zip.ZipConstants.DefaultCodePage = 437;
            m_dbConn = new DatabaseConnector(serverAddr);
            m_user = usr;
            m_dbData = m_dbConn.getDataForUser(usr);
            m_user_type = m_dbConn.getUserType(usr);
            serverAddress = serverAddr;
        }

        /// <summary>
        /// Maps the stored server address to a region code by exact, case-sensitive comparison with
        /// three known addresses. Any other text, including an address without the trailing slash,
        /// gives an empty string, which is sent as is.
        /// </summary>
        private string getServerLocationString(string serverAddr)
        {
            if (serverAddr.CompareTo("https://eu.test-server.example/") == 0)
                return "EU";
            else if (serverAddr.CompareTo("https://us.test-server.example/") == 0)
                return "US";
            else if (serverAddr.CompareTo("https://cn.test-server.example/") == 0)
                return "CN";            
            else
                return "";
        }

        /// <summary>
        /// Posts a form to url and returns true only when the response body, trimmed and
        /// lower-cased, is exactly ok. Transport and other errors are logged to webEmoV.log and
        /// give false.
        /// </summary>
        public bool sendDataToWebApp(string url, string stimuliName, string video_full_path, bool sendScreenVideo)
        {            
            string server = getServerLocationString(serverAddress);
            // The flag is inverted: true sends 0 and false sends 1.
            string stimuliViewed = sendScreenVideo ? "0" : "1";
            WebClient webClient = new WebClient();
            NameValueCollection formData = new NameValueCollection();
            formData["user_id"] = m_user;
            // Reads the first loaded record outside the try, so an empty record array throws to
            // the caller instead of returning false.
            formData["test_name"] = m_dbData[0].name;
            formData["stimuli_name"] = stimuliName;
            formData["stimuli_viewed"] = stimuliViewed;
            formData["video_url_full_path"] = video_full_path;
            formData["server"] = server;
            File.AppendAllText("webEmoV.log", DateTime.Now.ToString() + "Server location:" + server + " - data before sending: [" + m_user + " ," + m_dbData[0].name + " ," + stimuliName + " ," + stimuliViewed + " ," + video_full_path + "]" + Environment.NewLine);
            byte[] responseBytes;
            try
            {
                // UploadValues sends the fields as a url-encoded POST body.
                responseBytes = webClient.UploadValues(url, formData);
                string responseString = Encoding.Default.GetString(responseBytes);
                File.AppendAllText("webEmoV.log", DateTime.Now.ToString() + " Data sent, response: " + responseString + Environment.NewLine + "----------" + Environment.NewLine);
                webClient.Dispose();                
                return responseString.Trim().ToLower().CompareTo("ok") == 0;
            }
            catch (WebException exc)
            {
                webClient.Dispose();
                string resData = "";
                if (exc.Response != null)
                {
                    // An HTTP error status can still carry a response, and its body is added to
                    // the log to show what the server returned.
                    using (StreamReader responseReader = new StreamReader(exc.Response.GetResponseStream(), Encoding.UTF8))
                        resData = responseReader.ReadToEnd();
                }
                File.AppendAllText("webEmoV.log", DateTime.Now.ToLongDateString() + " Data NOT sent, error: " + exc.Message + " " + exc.StackTrace + Environment.NewLine + "RESPONSE: " + resData + Environment.NewLine + "----------" + Environment.NewLine);
                return false;
            }
            catch (Exception exc)
            {
                webClient.Dispose();
                File.AppendAllText("webEmoV.log", DateTime.Now.ToLongDateString() + " Data NOT sent, error: " + exc.Message + " " + exc.StackTrace + Environment.NewLine + "----------" + Environment.NewLine);
                return false;
            }        
        }

        /// <summary>
        /// Succeeds only with a FILE_UPLOADED result and otherwise throws, so it never returns
        /// false. serverAddr must end with a slash for the script path to be appended correctly.
        /// The login result is not checked, so a failed login shows up as a failing upload.
        /// </summary>
        public bool uploadTestFile(string serverAddr, string localFilePath, string destFolder)
        {
            string uploadURL = serverAddr + "promoTesterUpDownload/request.php";
            string pass = m_dbConn.getSha512Pass(m_user);
            try
            {                                
                login(uploadURL, m_user, pass);
                string result = httpUpload(uploadURL, m_user, pass, localFilePath, destFolder, 512000);

                if (result.CompareTo("FILE_UPLOADED") == 0)
                {
                    return true;
                }
                else
                    throw new Exception(result);
            }
            catch (Exception exc)
            {
                // The rethrown exception keeps only the message, which for a protocol failure is
                // the result code, such as SERVER_UNREACHABLE.
                throw new Exception(exc.Message);
            }
            finally
            {
                // Logout is sent on success and on failure alike, including after a failed login.
                logout(uploadURL, m_user, pass, destFolder);
            }
        }

        /// <summary>
        /// Sends LOGIN_UPLOAD, the user name and the password as text fields, each followed by the
        /// border, and returns the first field of the reply. Any failure, including a reply of an
        /// unexpected shape, comes back as SERVER_UNREACHABLE instead of an exception.
        /// </summary>
        private string login(string serverAddress, string userName, string passWord)
        {
            File.AppendAllText("DB_error.log", "HttpManager(login) ->  serverAddress = " + serverAddress + Environment.NewLine);

            // The border embeds the current tick count so it is unlikely to occur inside a field,
            // and it begins and ends with CRLF.
            string border = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";

           
            string httpResponse;
            WebClient webClient = new WebClient();
            try
            {
                string requestData = border
                                + "LOGIN_UPLOAD" + border
                                + userName + border
                                + passWord + border;

                httpResponse = webClient.UploadString(serverAddress, requestData);
                // The reply is framed the same way: its first non-empty line is taken as the
                // server's border, and splitting on that line wrapped in CRLF yields the fields,
                // the first of which is the status.
                string[] splitResponse = httpResponse.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string responseBorder = splitResponse[0];
                splitResponse = httpResponse.Split(new string[] { "\r\n" + responseBorder + "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                httpResponse = splitResponse[0];
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = " + httpResponse + Environment.NewLine);
            }
            catch (Exception exc)
            {
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = SERVER_UNREACHABLE" + Environment.NewLine);
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  Exception message = " + exc.Message + Environment.NewLine);
                httpResponse = "SERVER_UNREACHABLE";
                webClient.Dispose();
                return httpResponse;
            }
            webClient.Dispose();
            return httpResponse;
        }

        /// <summary>
        /// Works like login, but sends LOGOUT_UPLOAD and the destination folder as an extra field;
        /// errors are not logged and give SERVER_UNREACHABLE.
        /// </summary>
        private string logout(string serverAddress, string userName, string passWord, string destFolder)
        {
            File.AppendAllText("DB_error.log", "HttpManager(logout) ->  serverAddress = " + serverAddress + Environment.NewLine);

            string border = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";

            string httpResponse;

            WebClient webClient = new WebClient();
            try
            {
                string requestData = border
                                    + "LOGOUT_UPLOAD" + border //logout
                                    + userName + border
                                    + passWord + border
                                    + destFolder + border;

                httpResponse = webClient.UploadString(serverAddress, requestData);
                string[] splitResponse = httpResponse.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string responseBorder = splitResponse[0];
                splitResponse = httpResponse.Split(new string[] { "\r\n" + responseBorder + "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                httpResponse = splitResponse[0];

            }
            catch (Exception)
            {
                httpResponse = "SERVER_UNREACHABLE";
                webClient.Dispose();
                return httpResponse;
            }
            webClient.Dispose();
            return httpResponse;
        }

        /// <summary>
        /// Sends the file in packages of packageLenght bytes. Each POST carries a text header
        /// (command, credentials, file name, folder, last write time, 1-based package number,
        /// package count) followed by the raw bytes. Network errors come back as a result string,
        /// not an exception, but a file that cannot be opened throws from the FileStream
        /// constructor.
        /// </summary>
        private string httpUpload(string serverAddress, string userName, string password, string pathToFile, string destinationFolder, int packageLenght)
        {
            string border = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            WebClient wc = new WebClient();

            // The file name is whatever follows the last backslash, so only backslash-separated
            // paths are split.
            string[] filePathArray = pathToFile.Split('\\');
            string testFileName = filePathArray[filePathArray.Length - 1];

            // Formatted with the current culture and sent as text in every header.
            string last_write_time = System.IO.File.GetLastWriteTime(pathToFile).ToString();

            FileStream inFile = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);

            // The package count rounds up: a 1,200,000-byte file in 512000-byte packages gives 3,
            // the last holding 176000 bytes. An empty file gives 0, so the loop is skipped and
            // FILE_UPLOADED is returned without contacting the server.
            int number_of_packages = Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(inFile.Length) / packageLenght));
            int current_package = 0;
            int curAttempts = 0;
            while (current_package < number_of_packages)
            {
                // Uses the full package size unless fewer bytes remain. Reads continue from the
                // stream's current position, which the Seek below resets when the server asks for
                // a resend.
                byte[] data = new byte[inFile.Length - (current_package * packageLenght) >= packageLenght ? packageLenght : inFile.Length - (current_package * packageLenght)];
                inFile.Read(data, 0, data.Length);

                string requestData = border
                                        + "UPLOAD" + border
                                        + userName + border
                                        + password + border
                                        + testFileName + border
                                        + destinationFolder + border
                                        + last_write_time + border
                                        + (current_package + 1) + border
                                        + number_of_packages + border;

                byte[] requestDataBytes = Encoding.UTF8.GetBytes(requestData);

                byte[] sendData = new byte[data.Length + requestDataBytes.Length];

                // Header bytes come first, then the file bytes directly after the final border.
                Array.Copy(requestDataBytes, sendData, requestDataBytes.Length);
                Array.Copy(data, 0, sendData, requestDataBytes.Length, data.Length);

                try
                {
                    byte[] response = wc.UploadData(serverAddress, sendData);
                    string httpResponse = Encoding.UTF8.GetString(response);
                    string[] splitResponse = httpResponse.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string responseBorder = splitResponse[0];
                    splitResponse = httpResponse.Split(new string[] { "\r\n" + responseBorder + "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    // The server replies PACKAGE_RECEIVED with, as the second field, the 1-based
                    // number of the package it expects next. After package 1 is sent
                    // (current_package 0), a reply of 2 moves on, while a reply of 1 rewinds to
                    // index 0 and resends, counting an attempt. Three mismatches with no success
                    // in between end with PACKAGE_UPLOAD_FAILED.
                    if (splitResponse[0] == "PACKAGE_RECEIVED")
                    {
                        string package_number = splitResponse[1];
                        if (Int32.Parse(package_number) - 1 != current_package + 1)
                        {
                            curAttempts++;
                            if (curAttempts < 3)
                            {
                                current_package = Int32.Parse(package_number) - 1;
                                inFile.Seek(current_package * packageLenght, SeekOrigin.Begin);
                            }
                            else
                            {
                                inFile.Dispose();
                                wc.Dispose();
                                return "PACKAGE_UPLOAD_FAILED";
                            }
                            continue;
                        }
                        else
                        {
                            current_package++;
                            curAttempts = 0;
                        }
                    }
                    else
                    {
                        inFile.Dispose();
                        wc.Dispose();
                        return "NO_PACKAGE_RECEIVED!";
                    }
                }
                catch (Exception )
                {
                    // A network error, or a reply that lacks the expected fields or number, ends
                    // the upload as SERVER_UNREACHABLE.
                    inFile.Dispose();
                    wc.Dispose();
                    return "SERVER_UNREACHABLE";
                }
            }
            inFile.Dispose();
            wc.Dispose();
            return "FILE_UPLOADED";           
        }




        /// <summary>
        /// Counts every entry in the archive, directory entries included.
        /// </summary>
        public int CheckZipFileCount(string zipFilePath)
        {
            int count = 0;
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Packs only the top-level files of filePath at the highest compression level, each under
        /// its bare file name with the current time as its timestamp. An empty path or a missing
        /// folder throws before anything is created. An existing archive is overwritten, and errors
        /// while writing are rethrown with their message only.
        /// </summary>
        public void ZipFile(string filePath, string zipFilePath)
        {
            if (filePath == "" || zipFilePath == "")
            {
                throw new Exception("Dir error!");
            }
            if (!Directory.Exists(filePath))
            {
                throw new Exception("Dir error!");
            }
            try
            {
                string[] filenames = Directory.GetFiles(filePath);
                using (ZipOutputStream zipoutputstream = new ZipOutputStream(File.Create(zipFilePath)))
                {
                    zipoutputstream.SetLevel(9);
                    byte[] buffer = new byte[4096];
                    foreach (string file in filenames)
                    {
                        ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                        entry.DateTime = DateTime.Now;
                        zipoutputstream.PutNextEntry(entry);
                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            // The last pass writes zero bytes, which adds nothing to the entry.
                            do
                            {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                zipoutputstream.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                    zipoutputstream.Finish();
                    zipoutputstream.Close();
                }
            }
            catch (Exception exc)
            {
                throw new Exception(exc.Message);
            }
        }

        /// <summary>
        /// Extracts into a folder beside the archive, named after it, so C:\in\r1.zip goes into
        /// C:\in\r1. Directory or file entries whose resolved path leaves that folder abort with an
        /// exception. Thumbs.db entries are skipped, and existing files are overwritten.
        /// </summary>
        public void UnzipFile(string zipFilePath)
        {
            if (zipFilePath == "")
            {
                throw new Exception("Zip error!");
            }
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                string curDir = Path.GetDirectoryName(zipFilePath);
                string folderName = Path.GetFileNameWithoutExtension(zipFilePath);
                curDir = curDir + "\\" + folderName;
                Directory.CreateDirectory(curDir);
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = Path.GetDirectoryName(theEntry.Name);
                    // Entry names can include subfolders, which are created first and then
                    // prefixed to the file name.
                    if (directoryName.Length > 0)
                    {
                        if (!isInsideFolder(curDir, curDir + "\\" + directoryName + "\\"))
                        {
                            throw new Exception("Zip error!");
                        }
                        Directory.CreateDirectory(curDir + "\\" + directoryName);
                        directoryName += "\\";
                    }
                    string fileName = Path.GetFileName(theEntry.Name);
                    string fullFileName = curDir + "\\" + directoryName + fileName;
                    // Directory entries have an empty file name and only create their folder.
                    if (fileName != String.Empty)
                    {
                        if (!isInsideFolder(curDir, fullFileName))
                        {
                            throw new Exception("Zip error!");
                        }
                        if (fileName != "Thumbs.db")
                        {
                            using (FileStream streamWriter = File.Create(fullFileName))
                            {
                                int size = 2048;
                                byte[] data = new byte[2048];
                                while (true)
                                {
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
        }
        /// <summary>
        /// Resolves both paths and compares the prefix case-insensitively. The base gets a trailing
        /// separator so a sibling such as C:\out2 does not match C:\out, and a path equal to the
        /// base without a trailing separator also fails.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Closes the connector created by the constructor.
        /// </summary>
        public void closeDbConn()
        {
            m_dbConn.closeConnection();
        }
        /// <summary>
        /// Deletes the path with all its contents if it is a folder, otherwise deletes it as a
        /// file.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            if (System.IO.Directory.Exists(filePath))
            {
                System.IO.Directory.Delete(filePath, true);
            }
            else
            {
                System.IO.File.Delete(filePath);
            }
        }
    }
}
