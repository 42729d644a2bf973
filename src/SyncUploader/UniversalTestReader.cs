/*
 * Talks to the upload service and the test database for one user, and offers zip helpers. The
 * constructor loads the user's test records and user type once through DatabaseConnector, while
 * isTestDone asks again for one test's status. uploadTestFile logs in, sends the file in numbered
 * packages with httpUpload, and always logs out. Every request is a text body whose fields are
 * separated by a boundary string. The reply starts with the server's own boundary token, and the
 * first field after it is the result.
 */
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Data;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Net;

namespace SyncUploader
{
    /// <summary>
    /// One test record as returned by getDataForUser; the constructor keeps the array for DbData.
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

    public class UniversalTestReader
    {
        public const int BASIC_USER = 0;
        public const int LIVE_USER = 1;
        public const int SUPER_USER = 2;

        public const int TYPE_MIXED = 0;
        public const int TYPE_WATCH = 1;
        public const int TYPE_CLICK = 2;

        /// <summary>
        /// Status codes compared with the server's status; isTestDone treats only STATUS_DONE (3)
        /// as finished.
        /// </summary>
        public const int STATUS_NEW = 0;
        public const int STATUS_READY = 1;
        public const int STATUS_READY_TO_UPLOAD = 2;
        public const int STATUS_DONE = 3;

        private string m_user;
        private int m_user_type;
        private DatabaseConnector m_dbConn;
        private DataRecord[] m_dbData;

        public string User { get { return m_user; } }
        public int UserType { get { return m_user_type; } }
        public DataRecord[] DbData { get { return m_dbData; } }

        public UniversalTestReader(string serverAddr, string usr)
        {
            // Sets the process-wide SharpZipLib default code page used for entry names in archives
            // handled afterwards.
            ZipConstants.DefaultCodePage = 437;
            m_dbConn = new DatabaseConnector(serverAddr);

            m_user = usr;
            // Records and user type are read only here, so DbData and UserType do not refresh
            // later.
            m_dbData = m_dbConn.getDataForUser(usr);

            m_user_type = m_dbConn.getUserType(usr);
        }

        
        public bool isTestDone(int test_id)
        {
            return (m_dbConn.getStatusForUser(m_user, test_id) == STATUS_DONE);
        }

        /// <summary>
        /// Returns true only when httpUpload reports FILE_UPLOADED. Any other result, including
        /// SERVER_UNREACHABLE, is thrown as an exception carrying that text. The login reply is not
        /// inspected, and logout runs in finally after success or failure.
        /// </summary>
        public bool uploadTestFile(string serverAddr, string localFilePath, string destFolder)
        {          
            string uploadURL = serverAddr + "promoTesterUpDownload/request.php";
            string pass = m_dbConn.getSha512Pass(m_user);
            try
            {
                this.login(uploadURL, m_user, pass);

                var result = httpUpload(uploadURL, m_user, pass, localFilePath, destFolder, 512000);

                if (result.CompareTo("FILE_UPLOADED") == 0)
                {
                    return true;
                }
                else
                {
                    throw new Exception(result);
                }
            }
            catch (Exception exc)
            {
                // Rethrows with only the message, so the caller's log shows this frame's stack
                // trace.
                throw new Exception(exc.Message);
            }
            finally
            {
                this.logout(uploadURL, m_user, pass, destFolder);
            }
        }

        /// <summary>
        /// Posts LOGIN_UPLOAD, the user name and the password, each framed by a boundary built from
        /// the current tick count, and returns the first field of the reply. Any failure, including
        /// a reply too short to parse, is logged to DB_error.log and returned as SERVER_UNREACHABLE
        /// instead of thrown.
        /// </summary>
        public string login(string serverAddress, string userName, string passWord)
        {
            File.AppendAllText("DB_error.log", "HttpManager(login) ->  serverAddress = " + serverAddress + Environment.NewLine);

            string boundary = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response;

            WebClient client = new WebClient();
            try
            {
                string postString = boundary + "LOGIN_UPLOAD" + boundary + userName + boundary + passWord + boundary;

                response = client.UploadString(serverAddress, postString);

                // The reply's first non-empty line is the server's boundary token. For example,
                // "\r\nB\r\nOK\r\nB\r\n" gives token "B", and splitting on "\r\nB\r\n" leaves "OK"
                // as the first field.
                string[] split = response.Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string serverBoundary = split[0];
                boundary = "\r\n" + serverBoundary + "\r\n";
                response = response.Split(new string[1] { boundary }, StringSplitOptions.RemoveEmptyEntries)[0];

                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = " + response + Environment.NewLine);
            }
            catch (Exception exc)
            {
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  response = SERVER_UNREACHABLE" + Environment.NewLine);
                File.AppendAllText("DB_error.log", "HttpManager(login) ->  Exception message = " + exc.Message + Environment.NewLine);
                response = "SERVER_UNREACHABLE";

                client.Dispose();
                return response;
            }

            client.Dispose();
            return response;
        }

        /// <summary>
        /// Uses the same framing and reply parsing as login, with LOGOUT_UPLOAD and the destination
        /// folder as an extra field. Failures return SERVER_UNREACHABLE without logging.
        /// </summary>
        public string logout(string serverAddress, string userName, string passWord, string destFolder)
        {
            File.AppendAllText("DB_error.log", "HttpManager(logout) ->  serverAddress = " + serverAddress + Environment.NewLine);

            string boundary = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";
            string response;

            WebClient client = new WebClient();            
            try
            {
                string postString = boundary + "LOGOUT_UPLOAD" + boundary + userName + boundary + passWord + boundary + destFolder + boundary;

                response = client.UploadString(serverAddress, postString);

                string[] split = response.Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string serverBoundary = split[0];
                boundary = "\r\n" + serverBoundary + "\r\n";
                response = response.Split(new string[1] { boundary }, StringSplitOptions.RemoveEmptyEntries)[0];
            }
            catch(Exception)
            {
                response = "SERVER_UNREACHABLE";

                client.Dispose();
                return response;
            }
            
            client.Dispose();
            return response;
        }

        /// <summary>
        /// Sends the file in packages of packageLenght bytes. Each package is prefixed with a text
        /// header carrying the credentials, file name, destination, last-write time, its 1-based
        /// number and the package count. The server answers each package with PACKAGE_RECEIVED and
        /// a package number, which decides whether the loop advances or rewinds. Returns a status
        /// string rather than throwing, and every exit disposes the stream and client.
        /// </summary>
        private string httpUpload(string serverAddress, string userName, string password, string pathToFile, string destinationFolder, int packageLenght)
        {
            string boundary = "\r\n-----" + DateTime.Now.Ticks.ToString() + "-----\r\n";

            WebClient client = new WebClient();

            string[] filePathArray = pathToFile.Split('\\');
            string fileName = filePathArray[filePathArray.Length - 1];
            string lastModified = File.GetLastWriteTime(pathToFile).ToString();

            FileStream fileStream = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);

            // For example, 1,200,000 bytes in 512,000-byte packages gives Ceiling(2.34) = 3
            // packages of 512,000, 512,000 and 176,000 bytes. An empty file gives 0, so nothing is
            // sent and FILE_UPLOADED is returned.
            int fileChunks = Convert.ToInt32(Math.Ceiling(Convert.ToDecimal(fileStream.Length) / packageLenght));
            int currentPackage = 0;
            int sendPackageAttempts = 0;

            while (currentPackage < fileChunks)
            {
                // The last package holds only the remaining bytes. Each read moves the stream
                // forward, so packages follow one another unless a rewind seeks elsewhere.
                var bufferSize = (fileStream.Length - currentPackage * packageLenght) >= packageLenght ? packageLenght : fileStream.Length - currentPackage * packageLenght;
                var readBuffer = new byte[bufferSize];
                fileStream.Read(readBuffer, 0, readBuffer.Length);

                string postString = boundary + "UPLOAD" + boundary + userName + boundary + password + boundary + fileName + boundary + destinationFolder + boundary + lastModified + boundary + (currentPackage + 1).ToString() + boundary + fileChunks.ToString() + boundary;
                byte[] textData = System.Text.Encoding.UTF8.GetBytes(postString);
                byte[] postData = new byte[readBuffer.Length + textData.Length];

                Array.Copy(textData, postData, textData.Length);
                Array.Copy(readBuffer, 0, postData, textData.Length, readBuffer.Length);

                try
                {
                    var res = client.UploadData(serverAddress, postData);
                    string result = System.Text.Encoding.UTF8.GetString(res);

                    string[] split = result.Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string serverBoundary = split[0];
                    // From here on, later packages are framed with the boundary the server
                    // returned instead of the tick-based one.
                    boundary = "\r\n" + serverBoundary + "\r\n";
                    string[] resultArray = result.Split(new string[1] { boundary }, StringSplitOptions.RemoveEmptyEntries);

                    // Any reply other than PACKAGE_RECEIVED ends the upload, while a network or
                    // parsing exception ends it as SERVER_UNREACHABLE.
                    if (resultArray[0] == "PACKAGE_RECEIVED")
                    {
                        string serverPackage = resultArray[1];
                        // Success means the reply number equals the sent 1-based number plus one:
                        // after sending package 1 (currentPackage 0), a reply of 2 advances. Any
                        // other number N makes the loop seek to 0-based package N-1 and resend
                        // from there. A match resets the count, so a fourth mismatch in a row
                        // returns PACKAGE_UPLOAD_FAILED.
                        if ((Int32.Parse(serverPackage) - 1) != (currentPackage + 1))
                        {
                            if (sendPackageAttempts < 3)
                            {
                                currentPackage = Int32.Parse(serverPackage) - 1;
                                fileStream.Seek(currentPackage * packageLenght, SeekOrigin.Begin);
                                sendPackageAttempts++;
                            }
                            else
                            {
                                fileStream.Dispose();
                                client.Dispose();
                                return "PACKAGE_UPLOAD_FAILED";
                            }                          
                        }
                        else
                        {
                            currentPackage++;
                            sendPackageAttempts = 0;
                        }
                    }
                    else
                    {
                        fileStream.Dispose();
                        client.Dispose();
                        return "NO_PACKAGE_RECEIVED!";
                    }
                }
                catch
                {
                    fileStream.Dispose();
                    client.Dispose();
                    return "SERVER_UNREACHABLE";
                }
            }

            fileStream.Dispose();
            client.Dispose();
            return "FILE_UPLOADED";
        }

        /// <summary>
        /// Counts entries by stepping through them with GetNextEntry, so directory entries count as
        /// well.
        /// </summary>
        public int CheckZipFileCount(string zipFilePath)
        {
            int entryCount = 0;

            using (ZipInputStream zipfile = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                while (zipfile.GetNextEntry() != null)
                {
                    entryCount++;
                }                    
            }

            return entryCount;
        }

        /// <summary>
        /// Packs only the files directly inside filePath, not subfolders, into a new archive at
        /// zipFilePath, replacing any existing file. Entry names are bare file names, and each
        /// entry is stamped with the current time rather than the file's own. An empty path or a
        /// missing folder throws "Dir error!", and other failures are rethrown with only their
        /// message.
        /// </summary>
        public void ZipFile(string filePath, string zipFilePath)
        {
            if (filePath == "" || zipFilePath == "")
                throw new Exception("Dir error!");
            if (!Directory.Exists(filePath))
                throw new Exception("Dir error!");

            try
            {
                string[] filenames = Directory.GetFiles(filePath);

                using (ZipOutputStream OutputStream = new ZipOutputStream(File.Create(zipFilePath)))
                {
                    OutputStream.SetLevel(9);             // 9 means Best compression
                    byte[] buffer = new byte[4096];

                    foreach (string file in filenames)
                    {
                        ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                        entry.DateTime = DateTime.Now;
                        OutputStream.PutNextEntry(entry);

                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            do
                            {
                                // The final read returns 0 and writes nothing, which ends the loop
                                // once the whole file is copied.
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                OutputStream.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                    OutputStream.Finish();
                    OutputStream.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Unpacks into a folder beside the archive named after it, e.g. C:\in\pack.zip into
        /// C:\in\pack, creating subfolders for entries with paths. Thumbs.db files and entries
        /// without a file name are not written. An entry that resolves outside the target folder
        /// throws "Zip error!" at that point, leaving the entries already extracted in place.
        /// </summary>
        public void UnzipFile(string zipFilePath)
        {
            if (zipFilePath == "")
                throw new Exception("Zip error!");

            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                string Dir = Path.GetDirectoryName(zipFilePath);
                string folderName = Path.GetFileNameWithoutExtension(zipFilePath);
                Dir = Dir + "\\" + folderName;
                Directory.CreateDirectory(Dir);

                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = Path.GetDirectoryName(theEntry.Name);
                    if (directoryName.Length > 0)
                    {
                        if (!IsInsideFolder(Dir, Dir + "\\" + directoryName))
                            throw new Exception("Zip error!");
                        Directory.CreateDirectory(Dir + "\\" + directoryName);
                        directoryName += "\\";
                    }

                    string fileName = Path.GetFileName(theEntry.Name);

                    string fullFileName = Dir + "\\" + directoryName + fileName;

                    if (fileName != String.Empty && !IsInsideFolder(Dir, fullFileName))
                        throw new Exception("Zip error!");

                    if (fileName != String.Empty && fileName != "Thumbs.db")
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

        /// <summary>
        /// Compares full paths after giving the base exactly one trailing backslash, so C:\in\pack
        /// does not accept C:\in\packet\a.txt. An entry like ..\a.txt resolves to C:\in\a.txt and
        /// fails, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + "\\";
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes a directory with all its contents; any other path is deleted as a file.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            if (Directory.Exists(filePath))
                Directory.Delete(filePath, true);
            else
                File.Delete(filePath);
        }
    }
}
