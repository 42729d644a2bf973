/*
 * Gathers static helpers for captured frames, files, coordinates, URLs and XML task lists. Raw
 * 24-bit RGB frame buffers become Bitmaps, H.264 MP4 files and BinaryFormatter .bin files in a
 * test-mode folder under MainWindow.localPath, and they move between byte arrays and unmanaged
 * memory. Other helpers parse sizes from names, map gaze and calibration points, zip and unzip
 * folders, and build survey URLs and open them in a browser. ShuffleList shuffles task elements
 * with Shuffle, then places fixed_position elements and pulls connected elements behind their
 * partners using the two search helpers. Apart from the settings and MainWindow.localPath, the
 * class keeps no shared mutable state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Xml;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Accord.Video.FFMPEG;
using System.Drawing.Drawing2D;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

using Newtonsoft.Json;

namespace BelriBex
{
    public static class Helper
    {
        public static readonly int WEB_SCREEN_WIDTH = 1299;

        /// <summary>
        /// Writes the frame dictionary to &lt;taskOutput&gt;.bin and the mid-period index
        /// dictionary to &lt;taskOutput&gt;_midPeriodGazes.bin inside the test-mode output folder,
        /// creating the folder first. A null dictionary just skips its file. An existing file of
        /// the same name is replaced, because SerializeObjectToFile opens with FileMode.Create.
        /// </summary>
        public static void CreateSerializedImages(Dictionary<string, List<byte[]>> videoFilesAndFrames, Dictionary<string, List<int>> videoFilesAndMidPeriodFrameIndexes, string taskOutput)
        {
            string filePath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeOutputFolderName;
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            if (videoFilesAndFrames != null)
            {
                SerializeObjectToFile(filePath + "\\" + taskOutput + ".bin", videoFilesAndFrames);
            }
            if (videoFilesAndMidPeriodFrameIndexes != null)
            {
                SerializeObjectToFile(filePath + "\\" + taskOutput + "_midPeriodGazes.bin", videoFilesAndMidPeriodFrameIndexes);
            }
        }

        /// <summary>
        /// For each stimulus key, writes its frame list as &lt;stimulus&gt;.mp4 at w×h and the
        /// given rate. When the index dictionary has that key, it also writes the key's index list
        /// as &lt;stimulus&gt;.bin in the same folder. videoFilesAndFrames must not be null, since
        /// its keys are enumerated; the index dictionary may be null.
        /// </summary>
        public static void CreateVideos(Dictionary<string, List<byte[]>> videoFilesAndFrames, Dictionary<string, List<int>> videoFilesAndMidPeriodFrameIndexes, int w, int h, int fps)
        {
            // A zero or negative rate falls back to 15 frames per second instead of being passed
            // to the writer.
            if (fps <= 0)
            {
                fps = 15;
            }
            string filePath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeOutputFolderName;
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            foreach (string stimName in videoFilesAndFrames.Keys)
            {
                if (videoFilesAndMidPeriodFrameIndexes != null && videoFilesAndMidPeriodFrameIndexes.ContainsKey(stimName))
                {
                    SerializeObjectToFile(filePath + "\\" + stimName + ".bin", videoFilesAndMidPeriodFrameIndexes[stimName]);
                }

                // The using block disposes the writer even if opening or writing throws. One file
                // is produced per stimulus, named after the dictionary key.
                using (var vFWriter = new VideoFileWriter())
                {
                    vFWriter.Open(filePath + "\\" + stimName + ".mp4", w, h, fps, VideoCodec.H264);
                    foreach (byte[] framePtr in videoFilesAndFrames[stimName])
                    {
                        // Each frame must hold raw 24-bit RGB rows with a stride of exactly w*3
                        // bytes and at least w*h*3 bytes in all. A shorter array makes the Bitmap
                        // read past its end. The array is pinned while the Bitmap points into it.
                        GCHandle pinnedFrame = GCHandle.Alloc(framePtr, GCHandleType.Pinned);
                        Bitmap bmp = new Bitmap(w, h, w * 3, PixelFormat.Format24bppRgb, pinnedFrame.AddrOfPinnedObject());
                        vFWriter.WriteVideoFrame(bmp);
                        // The Bitmap is disposed before the handle is freed, so it never refers to
                        // the array once the garbage collector is free to move it.
                        bmp.Dispose();
                        pinnedFrame.Free();
                    }
                    vFWriter.Close();
                }
            }
        }

        /// <summary>
        /// Returns the first path, in array order, whose trimmed file name begins with stimuliName,
        /// or an empty string when none matches. Matching is a prefix test, so stimulus "a1" also
        /// matches "a10.mp4" if that path comes first.
        /// </summary>
        public static string GetVideoPathFromStimuliName(string[] videoPaths, string stimuliName)
        {
            foreach (string vp in videoPaths)
            {
                if (Path.GetFileName(vp).Trim().StartsWith(stimuliName))
                {
                    return vp;
                }
            }
            return "";
        }

        /// <summary>
        /// Reads the width and height from the last "[W,H]" group in the name. For
        /// "clip[1280,720].mp4" the text after the last '[' is "1280,720].mp4", giving "1280"
        /// before the comma and "720" before the ']', so the result is 1280×720. A missing comma or
        /// ']' after the last '[' makes Substring throw ArgumentOutOfRangeException, and
        /// non-numeric parts make Int32.Parse throw FormatException.
        /// </summary>
        public static Size GetDimensionsFromVideoName(string videoName)
        {
            string dimensionW = "0";
            string dimensionH = "0";
            // With no '[' at all, LastIndexOf yields -1 and the parse starts from the beginning of
            // the name.
            int index = videoName.LastIndexOf("[");
            string newVideoName = videoName.Substring(index + 1);
            index = newVideoName.IndexOf(",");
            dimensionW = newVideoName.Substring(0, index);
            string newVideoNamePart2 = newVideoName.Substring(index + 1);
            index = newVideoNamePart2.IndexOf("]");
            dimensionH = newVideoNamePart2.Substring(0, index);
            return new Size(Int32.Parse(dimensionW), Int32.Parse(dimensionH));
        }

        /// <summary>
        /// Uses the same parse as GetDimensionsFromVideoName but returns the two numbers as X and Y
        /// of a Point, so "img[40,25]" gives (40, 25). Malformed names throw the same exceptions.
        /// </summary>
        public static Point GetCoordsFromVideoName(string videoName)
        {
            string dimensionW = "0";
            string dimensionH = "0";
            int index = videoName.LastIndexOf("[");
            string newVideoName = videoName.Substring(index + 1);
            index = newVideoName.IndexOf(",");
            dimensionW = newVideoName.Substring(0, index);
            string newVideoNamePart2 = newVideoName.Substring(index + 1);
            index = newVideoNamePart2.IndexOf("]");
            dimensionH = newVideoNamePart2.Substring(0, index);
            return new Point(Int32.Parse(dimensionW), Int32.Parse(dimensionH));
        }

        /// <summary>
        /// Copies the array into a new block from Marshal.AllocHGlobal and returns its address; the
        /// caller owns that block and must release it with Marshal.FreeHGlobal. With
        /// bmpHeaderCorrection the first 54 bytes are left out, so a 1000-byte array yields a
        /// 946-byte block.
        /// </summary>
        public static IntPtr ByteArrayToIntPtr(byte[] bytes, bool bmpHeaderCorrection)
        {
            int bmpHeaderShift = 0;
            if (bmpHeaderCorrection)
            {
                bmpHeaderShift = 54;
            }
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(bytes.Length - bmpHeaderShift);
            Marshal.Copy(bytes, bmpHeaderShift, unmanagedPointer, bytes.Length - bmpHeaderShift);
            return unmanagedPointer;
        }

        /// <summary>
        /// Copies length bytes starting at buffer into a new managed array by wrapping the memory
        /// in an UnmanagedMemoryStream; the buffer must hold at least length readable bytes. Any
        /// exception is swallowed and null is returned, so callers must check for null.
        /// </summary>
        public static unsafe Byte[] IntPtrToByteArray(IntPtr buffer, int length)
        {
            try
            {
                MemoryStream memStream = new MemoryStream(length);
                UnmanagedMemoryStream s = new UnmanagedMemoryStream((byte*)buffer, length);
                s.CopyTo(memStream);
                s.Close();
                byte[] strmBytes = memStream.ToArray();
                memStream.Close();
                return strmBytes;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Wraps caller-owned memory as a 24-bit RGB Bitmap sized from the rec_image_width and
        /// rec_image_height settings, with rows of width*3 bytes. No pixels are copied, so the
        /// memory must stay valid and hold width*height*3 bytes for as long as the Bitmap is used.
        /// </summary>
        public static Bitmap GetBitmapFromIntptr(IntPtr imgPtr)
        {
            int bmpWidth = Properties.Settings.Default.rec_image_width;
            int bmpHeight = Properties.Settings.Default.rec_image_height;
            return new Bitmap(bmpWidth, bmpHeight, bmpWidth * 3, PixelFormat.Format24bppRgb, imgPtr);
        }

        /// <summary>
        /// Converts a GDI+ Bitmap into a WPF BitmapImage by encoding it as BMP into a memory
        /// stream. The BitmapImage then decodes that stream between BeginInit and EndInit.
        /// </summary>
        public static BitmapImage ToBitmapImage(this Bitmap bitmap)
        {
            BitmapImage biOut = new BitmapImage();
            biOut.BeginInit();
            MemoryStream memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
            // Save leaves the position at the end of the stream; without rewinding, the
            // BitmapImage would find no data to decode.
            memoryStream.Seek(0, SeekOrigin.Begin);
            biOut.StreamSource = memoryStream;
            biOut.EndInit();
            return biOut;
        }

        /// <summary>
        /// Returns the centre of cell (calibPointX, calibPointY) in a gridW×gridH grid laid over
        /// the screen, using integer division. For a 1920×1080 screen and a 3×3 grid each cell is
        /// 640×360, so point (1, 2) maps to (640+320, 720+180) = (960, 900). A gridW or gridH of
        /// zero throws DivideByZeroException, and pixels left over from the division are ignored.
        /// </summary>
        public static Point CalculateCalibrationPoint(int calibPointX, int calibPointY, int screenWidth, int screenHeight, int gridW, int gridH)
        {
            int widthStep = screenWidth / gridW;
            int heightStep = screenHeight / gridH;
            int halfWidthStep = widthStep / 2;
            int halfHeightStep = heightStep / 2;
            return new Point((widthStep * calibPointX) + halfWidthStep, (heightStep * calibPointY) + halfHeightStep);
        }

        /// <summary>
        /// Returns the bitmap encoded as a complete BMP file, header included. A null bitmap gives
        /// an empty array rather than an exception.
        /// </summary>
        public static byte[] BitmapToBytes(Bitmap bmp)
        {
            if (bmp != null)
            {
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                return ms.ToArray();
            }
            return new byte[0];
        }

        /// <summary>
        /// Maps a point inside a picture box back to image coordinates, for an image fitted into
        /// the box with its aspect ratio kept. The smaller of the two ratios decides the fit. When
        /// the width ratio is smaller, the image fills the box width and is centred vertically with
        /// vShift empty pixels above it, and these are subtracted before dividing.
        /// </summary>
        public static Point ScaleGaze(Point inPoint, int imageW, int imageH, int picBoxW, int picBoxH)
        {
            Point outPoint = Point.Empty;

            double vRatio = ((double)picBoxH) / ((double)imageH);
            double hRatio = ((double)picBoxW) / ((double)imageW);

            int vShift = (int)((picBoxH - (imageH * hRatio)) / 2);
            int hShift = (int)((picBoxW - (imageW * vRatio)) / 2);

            // Example: an image of 1920×1080 in a 960×720 box gives hRatio 0.5 and vRatio 0.667,
            // so this branch runs with vShift (720 - 540) / 2 = 90. Box point (480, 450) then
            // becomes (480 / 0.5, (450 - 90) / 0.5) = (960, 720).
            if (hRatio < vRatio)
            {
                outPoint.X = (int)(inPoint.X / hRatio);
                outPoint.Y = (int)((inPoint.Y - vShift) / hRatio);
            }
            else
            {
                // Here the image fills the box height and is centred horizontally, so hShift is
                // removed from X before scaling. Equal ratios also land here, with a shift of
                // zero.
                outPoint.X = (int)((inPoint.X - hShift) / vRatio);
                outPoint.Y = (int)(inPoint.Y / vRatio);
            }

            return outPoint;
        }

        /// <summary>
        /// Builds a string of numberOfDecimalPlaces zeros; for example, 3 gives "000". A zero or
        /// negative count gives an empty string.
        /// </summary>
        public static string IntToStringFormat(int numberOfDecimalPlaces)
        {
            string format = "";
            for (int i = 0; i < numberOfDecimalPlaces; i++)
            {
                format = format + "0";
            }
            return format;
        }

        /// <summary>
        /// Returns the node itself, unless skipFIrst is set, followed by its direct element
        /// children in document order. Text, comment and other non-element children are skipped,
        /// and grandchildren are not visited. If the node is not an XmlElement, the 'as' cast puts
        /// null into the list at position 0.
        /// </summary>
        public static List<XmlElement> ReadAllXmlElements(XmlNode element, bool skipFIrst = false)
        {
            List<XmlElement> list = new List<XmlElement>();

            if (!skipFIrst)
            {
                list.Add(element as XmlElement);
            }

            for (int i = 0; i < element.ChildNodes.Count; i++)
            {
                var childNode = element.ChildNodes[i];
                if (childNode.NodeType == XmlNodeType.Element)
                {
                    list.Add(childNode as XmlElement);
                }
            }

            return list;
        }

        /// <summary>
        /// Makes the first element the parent of all the others by appending elements 1..n in list
        /// order. AppendChild moves each node out of its current parent, so the elements leave
        /// their old places in the document. All elements must belong to the same XmlDocument, and
        /// an empty list throws at xmlElements[0].
        /// </summary>
        public static XmlElement XmlElementsToXmlNodesForShuffle(List<XmlElement> xmlElements)
        {
            XmlNode newNode = null;
            XmlElement mainNode = xmlElements[0];

            for (int i = 0; i < xmlElements.Count; i++)
            {
                if (i != 0)
                {
                    newNode = xmlElements[i];
                    mainNode.AppendChild(newNode);
                }
            }
            return mainNode;
        }

        /// <summary>
        /// Works like XmlElementsToXmlNodesForShuffle but first empties the first element.
        /// Afterwards that element holds exactly the other list elements, in list order.
        /// </summary>
        public static XmlElement XmlElementsToXmlNodesForStimuliGroup(List<XmlElement> xmlElements)
        {
            XmlNode newNode = null;
            XmlElement mainNode = xmlElements[0];

            // ChildNodes is live and shrinks with each removal, so the count is taken beforehand
            // and index 0 is removed each time.
            int childCount = mainNode.ChildNodes.Count;
            for (int i = 0; i < childCount; i++)
            {
                mainNode.RemoveChild(mainNode.ChildNodes[0]);
            }

            for (int i = 0; i < xmlElements.Count; i++)
            {
                if (i != 0)
                {
                    newNode = xmlElements[i];
                    mainNode.AppendChild(newNode);
                }
            }
            return mainNode;
        }

        /// <summary>
        /// Returns the milliseconds since 1970-01-01 UTC as a double, fractional part included.
        /// </summary>
        public static double GetUnixTimestamp()
        {
            return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static double GetUnixTimestamp(DateTime date)
        {
            // ToUniversalTime treats a DateTime of Unspecified kind as local time and leaves a Utc
            // value unchanged; the 1970 epoch is then subtracted.
            return (date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Deletes a directory with all its contents when the path names one, otherwise deletes the
        /// path as a file. A missing file inside an existing folder raises no error.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            if (System.IO.Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
            }
            else
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Counts every entry in the archive by stepping through the entry headers, so folder
        /// entries are counted along with files.
        /// </summary>
        public static int CheckZipFileCount(string zipFilePath)
        {
            int fileCount = 0;
            using (var s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                while (s.GetNextEntry() != null)
                {
                    fileCount++;
                }
            }
            return fileCount;
        }

        /// <summary>
        /// Packs the files directly inside filePath into a new archive at zipFilePath, replacing
        /// any existing file there; subfolders are not included. Entries are stored by bare file
        /// name and stamped with the current local time. An empty argument or a missing folder
        /// throws with the directory_error resource text. Any failure while writing is rethrown as
        /// a plain Exception carrying only the original message.
        /// </summary>
        public static void ZipFile(string filePath, string zipFilePath)
        {

            if (filePath == "" || zipFilePath == "")
            {
                throw new Exception(Properties.Resources.directory_error);
            }

            if (!Directory.Exists(filePath))
            {
                throw new Exception(Properties.Resources.directory_error);
            }

            try
            {
                string[] filenames = Directory.GetFiles(filePath);

                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFilePath)))
                {

                    s.SetLevel(9); // 0-9, 9 being the highest compression
                    byte[] buffer = new byte[4096];

                    foreach (string file in filenames)
                    {
                        ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                        entry.DateTime = DateTime.Now;
                        s.PutNextEntry(entry);

                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            do
                            {
                                // Copies in 4096-byte chunks until Read returns 0; the last pass
                                // writes zero bytes, which adds nothing to the entry.
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }

                    // Finish writes the archive's central directory; without it the file would not
                    // be a readable zip.
                    s.Finish();
                    s.Close();
                }


            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Extracts the archive into a new folder beside the zip, named after the zip file without
        /// its extension, so data\pack.zip goes to data\pack. Progress lines are appended to the
        /// errors log file named in the settings before and during extraction.
        /// </summary>
        public static void UnzipFile(string zipFilePath)
        {
            File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "UNZIP START" + Environment.NewLine);

            if (zipFilePath == "")
            {
                throw new Exception(Properties.Resources.zipFileError);
            }

            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {

                string path = Path.GetDirectoryName(zipFilePath);
                string fileName = Path.GetFileNameWithoutExtension(zipFilePath);
                path = path + "\\" + fileName;
                Directory.CreateDirectory(path);

                // The full extraction path gets a trailing separator so that the prefix test below
                // cannot accept a sibling folder whose name merely starts with the same text, such
                // as "pack2" for "pack".
                string extractRoot = Path.GetFullPath(path);
                if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    extractRoot += Path.DirectorySeparatorChar;
                }

                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Each entry name is resolved against the extraction folder. A name that
                    // resolves outside it, for example one containing "..\", stops the extraction
                    // with the zipFileError text, and files already written stay in place.
                    string entryFullPath = Path.GetFullPath(Path.Combine(extractRoot, theEntry.Name));
                    if (!entryFullPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception(Properties.Resources.zipFileError);
                    }

                    // An entry in a subfolder gets that folder created first. directoryName then
                    // gets a trailing backslash so it can be put in front of the file name below.
                    string directoryName = Path.GetDirectoryName(theEntry.Name);
                    if (directoryName.Length > 0)
                    {
                        Directory.CreateDirectory(path + "\\" + directoryName);
                        directoryName += "\\";
                    }

                    string filePathZip = Path.GetFileName(theEntry.Name);
                    string newFilePath = path + "\\" + directoryName + filePathZip;
                    File.AppendAllText(Properties.Settings.Default.errors_log_file_name, "ZIP - FILE: " + newFilePath + Environment.NewLine);
                    // Entries with no file name part, such as folder entries, produce no file, and
                    // Thumbs.db entries are skipped.
                    if (filePathZip != String.Empty && filePathZip != "Thumbs.db")
                    {
                        using (FileStream streamWriter = File.Create(newFilePath))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // Read on a ZipInputStream returns data from the current entry
                                // only and returns 0 at its end, which ends the loop.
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
        /// Writes obj with BinaryFormatter to filePath, creating or truncating the file. obj and
        /// everything it references must be serializable, which holds for the dictionaries of
        /// byte-array and int lists passed by the methods above.
        /// </summary>
        public static void SerializeObjectToFile(string filePath, object obj)
        {
            Stream stream = File.Open(filePath, FileMode.Create);
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.Serialize(stream, obj);
            stream.Close();
        }

        /// <summary>
        /// Reads back an object written by SerializeObjectToFile and returns null when the file
        /// does not exist. Callers must handle null as well as cast the result to the expected
        /// type.
        /// </summary>
        public static object DeserializeObjectFromFile(string filePath)
        {
            object obj = null;
            if (File.Exists(filePath))
            {
                Stream stream = File.Open(filePath, FileMode.Open);
                BinaryFormatter bFormatter = new BinaryFormatter();
                obj = bFormatter.Deserialize(stream);

                stream.Close();
            }
            return obj;
        }

        /// <summary>
        /// Starts the given browser through the shell with the URL as its single argument. Any
        /// double quotes in the URL become %22, and the whole URL is wrapped in quotes so that
        /// spaces or '&amp;' stay inside one argument. A null URL becomes an empty quoted argument.
        /// Process.Start throws when the browser cannot be started, and the caller relies on that
        /// to try the next one.
        /// </summary>
        private static void StartBrowserProccess(string browser, string url)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = browser,
                WorkingDirectory = System.IO.Path.GetDirectoryName(browser),
                Arguments = "\"" + (url ?? "").Replace("\"", "%22") + "\""
            };

            Process.Start(startInfo);
        }

        /// <summary>
        /// Opens panelLink in a browser, preferring one that is already running. Running process
        /// names are matched against six browsers, each recorded once under a priority key from 1
        /// (chrome) to 6 (msedge), and the browser with the lowest key is launched. If none is
        /// running, browser names are tried in turn until one starts. An error outside those
        /// individual attempts is logged to errorsLog and gives false.
        /// </summary>
        public static bool ShowPanelLinkInCurrentBrowser(string panelLink, string errorsLog)
        {
            bool success = false;

            Dictionary<int, string> processes = new Dictionary<int, string>();

            bool chromeFlag = false;
            bool firefoxFlag = false;
            bool operaFlag = false;
            bool safariFlag = false;
            bool iexploreFlag = false;
            bool msedgeFlag = false;

            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    // The flags add each browser once even when it runs many processes, since
                    // Dictionary.Add would throw on a repeated key. continue skips the remaining
                    // checks for that process.
                    if ((process.ProcessName.CompareTo("chrome.exe") == 0 ||
                        process.ProcessName.CompareTo("chrome") == 0) && !chromeFlag)
                    {
                        processes.Add(1, "chrome");
                        chromeFlag = true;
                        continue;
                    }
                    if ((process.ProcessName.CompareTo("firefox.exe") == 0 ||
                        process.ProcessName.CompareTo("firefox") == 0) && !firefoxFlag)
                    {
                        processes.Add(2, "firefox");
                        firefoxFlag = true;
                        continue;
                    }
                    if ((process.ProcessName.CompareTo("opera.exe") == 0 ||
                        process.ProcessName.CompareTo("opera") == 0) && !operaFlag)
                    {
                        processes.Add(3, "opera");
                        operaFlag = true;
                        continue;
                    }
                    if ((process.ProcessName.CompareTo("safari.exe") == 0 ||
                        process.ProcessName.CompareTo("safari") == 0) && !safariFlag)
                    {
                        processes.Add(4, "safari");
                        safariFlag = true;
                        continue;
                    }
                    if ((process.ProcessName.CompareTo("iexplore.exe") == 0 ||
                        process.ProcessName.CompareTo("iexplore") == 0) && !iexploreFlag)
                    {
                        processes.Add(5, "iexplore");
                        iexploreFlag = true;
                        continue;
                    }
                    if ((process.ProcessName.CompareTo("MicrosoftEdge.exe") == 0 ||
                        process.ProcessName.CompareTo("MicrosoftEdge") == 0) && !msedgeFlag)
                    {
                        processes.Add(6, "msedge");
                        msedgeFlag = true;
                    }
                }

                if (processes.Count > 0)
                {
                    // Example: with Firefox and Edge processes running the keys are 2 and 6, so
                    // Firefox is started.
                    int key = processes.Keys.Min();
                    StartBrowserProccess(processes[key], panelLink);
                    success = true;
                }
                else
                {
                    // No matched browser is running. Each name is tried in order, and an exception
                    // from Process.Start just moves on to the next one; success stays false only
                    // if every attempt fails.
                    try
                    {
                        StartBrowserProccess("chrome", panelLink);
                        success = true;
                    }
                    catch { }
                    if (!success)
                    {
                        try
                        {
                            StartBrowserProccess("opera", panelLink);
                            success = true;
                        }
                        catch { }
                    }
                    if (!success)
                    {
                        try
                        {
                            StartBrowserProccess("firefox", panelLink);
                            success = true;
                        }
                        catch { }
                    }

                    if (!success)
                    {
                        try
                        {
                            StartBrowserProccess("opera", panelLink);
                            success = true;
                        }
                        catch { }
                    }
                    if (!success)
                    {
                        try
                        {
                            StartBrowserProccess("safari", panelLink);
                            success = true;
                        }
                        catch { }
                    }
                    if (!success)
                    {
                        try
                        {
                            StartBrowserProccess("iexplore", panelLink);
                            success = true;
                        }
                        catch { }
                    }
                    if (!success)
                    {
                        try
                        {
                            StartBrowserProccess("msedge", panelLink);
                            success = true;
                        }
                        catch { }
                    }
                }

            }
            catch (Exception ex)
            {
                // The log line starts with the current Unix time in milliseconds.
                File.AppendAllText(errorsLog, GetUnixTimestamp() + " Info: " + ex.Message + ex.StackTrace + Environment.NewLine);
                if (!success)
                {
                    return false;
                }
            }

            return success;
        }

        /// <summary>
        /// Returns the "userid=..." piece of the argument string, key included, up to but not
        /// including the next '&amp;'. For "a=1&amp;userid=42&amp;b=2" the result is "userid=42".
        /// If "userid=" does not occur the result is empty, and a null argument throws.
        /// </summary>
        public static string GetUseridForWebMockup(string surveyArgs)
        {
            string useridArg = "";
            string args = surveyArgs;
            int index = args.IndexOf("userid=");
            if (index > -1)
            {
                useridArg = args.Substring(index);
                index = useridArg.IndexOf("&");
                if (index > -1)
                {
                    useridArg = useridArg.Substring(0, index);
                }
            }
            return useridArg;
        }

        /// <summary>
        /// Appends the survey arguments and a pt_user parameter to srcUrl. The separator is '?'
        /// when the URL has none, nothing when its first '?' is the last character, and '&amp;'
        /// otherwise. For srcUrl "page?x=1", surveyArgs "a=1" and ptUser "u" the result is
        /// "page?x=1&amp;a=1&amp;pt_user=u". Blank arguments add only pt_user, as in
        /// "page?pt_user=u" for "page", and a null surveyArgs returns srcUrl unchanged.
        /// </summary>
        public static string GetModifiedUrlForSurveyTask(string srcUrl, string surveyArgs, string ptUser)
        {
            if (surveyArgs != null)
            {
                surveyArgs = surveyArgs.Trim();
                if (surveyArgs.Length > 0)
                {
                    surveyArgs = surveyArgs + "&pt_user=" + ptUser;
                    if (srcUrl.Contains("?"))
                    {
                        if (srcUrl.IndexOf("?") < srcUrl.Length - 1)
                        {
                            srcUrl = srcUrl + "&" + surveyArgs;
                        }
                        else
                        {
                            srcUrl = srcUrl + surveyArgs;
                        }

                    }
                    else
                    {
                        srcUrl = srcUrl + "?" + surveyArgs;
                    }
                }
                else
                {
                    if (srcUrl.Contains("?"))
                    {
                        if (srcUrl.IndexOf("?") < srcUrl.Length - 1)
                        {
                            srcUrl = srcUrl + "&pt_user=" + ptUser;
                        }
                        else
                        {
                            srcUrl = srcUrl + "pt_user=" + ptUser;
                        }
                    }
                    else
                    {
                        srcUrl = srcUrl + "?pt_user=" + ptUser;
                    }
                }
            }
            return srcUrl;
        }

        /// <summary>
        /// Splits a query-style string on '&amp;' and each piece on '='. Only pieces with exactly
        /// one '=' are kept, with key and value trimmed, so "a=1&amp;b&amp;c=2=3" keeps only a→1. A
        /// key repeated after trimming makes Dictionary.Add throw ArgumentException, and a null
        /// input throws.
        /// </summary>
        public static Dictionary<string, string> ParseParamString(string paramsStr)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            string[] pairs = paramsStr.Split('&');
            foreach (string pair in pairs)
            {
                string[] vals = pair.Split('=');
                if (vals.Length == 2)
                {
                    dict.Add(vals[0].Trim(), vals[1].Trim());
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns a shuffled copy of the list using a Fisher–Yates pass driven by cryptographic
        /// random bytes; the input list keeps its original order.
        /// </summary>
        private static List<XmlElement> Shuffle(List<XmlElement> list)
        {
            List<XmlElement> retList = new List<XmlElement>();
            retList.AddRange(list);
            System.Security.Cryptography.RNGCryptoServiceProvider provider = new System.Security.Cryptography.RNGCryptoServiceProvider();
            int n = list.Count;
            while (n > 1)
            {
                byte[] box = new byte[1];
                // Rejection sampling keeps every index equally likely: bytes at or above n * (255
                // / n) are drawn again. For n = 10 the limit is 250, so only 0..249 are used and
                // each remainder 0..9 comes from 25 byte values.
                do provider.GetBytes(box);
                while (!(box[0] < n * (Byte.MaxValue / n)));
                int k = (box[0] % n);
                // The chosen element is swapped into the last unshuffled slot, which then leaves
                // the range still to be shuffled.
                n--;
                XmlElement value = retList[k];
                retList[k] = retList[n];
                retList[n] = value;
            }
            return retList;
        }

        /// <summary>
        /// Orders a list of task elements in three steps: a random shuffle, then fixed_position
        /// placement, then keeping connected elements together.
        /// </summary>
        public static List<XmlElement> ShuffleList(List<XmlElement> list)
        {
            List<XmlElement> intermediateList = Shuffle(list);
            for (int i = 0; i < intermediateList.Count; i++)
            {
                XmlElement intermEl = intermediateList[i];

                // fixed_position is 1-based. A missing attribute becomes "0" and then -1, and an
                // unparsable or out-of-range value also leaves the element where the shuffle put
                // it. An element with fixed_position 1 is swapped into index 0 and trades places
                // with whatever was there.
                string fixedPositionStr = intermEl.HasAttribute("fixed_position") ? intermEl.Attributes["fixed_position"].Value : "0";
                int fixedPositionInt = -1;
                if (int.TryParse(fixedPositionStr, out fixedPositionInt))
                {
                    fixedPositionInt = fixedPositionInt - 1;
                }
                else
                {
                    fixedPositionInt = -1;
                }
                if (fixedPositionInt >= 0 && fixedPositionInt < intermediateList.Count)
                {
                    XmlElement temp = intermediateList[fixedPositionInt];
                    intermediateList[fixedPositionInt] = intermediateList[i];
                    intermediateList[i] = temp;
                }
            }

            List<XmlElement> finalList = new List<XmlElement>();
            finalList.AddRange(intermediateList);

            // For each element, the element whose output equals this element's connectedWith is
            // moved to just after the element whose output equals this one's; the chain then
            // continues from the moved element. Example: if A has output "a" and connectedWith
            // "b", and B has output "b", then B is removed and reinserted right after A. If B in
            // turn has connectedWith "c", then C is placed after B, and so on.
            foreach (XmlElement element in intermediateList)
            {
                string __outputName = element.HasAttribute("output") ? element.Attributes["output"].Value : "";
                string __connectedWith = element.HasAttribute("connectedWith") ? element.Attributes["connectedWith"].Value : "";

                XmlElement nextTask = SearchForElement(finalList, __connectedWith);
                while (nextTask != null)
                {
                    finalList.Remove(nextTask);
                    int connectedTaskIndex = SearchForElementIndex(finalList, __outputName);
                    if (connectedTaskIndex > -1)
                    {
                        finalList.Insert(connectedTaskIndex + 1, nextTask);
                    }

                    __outputName = nextTask.HasAttribute("output") ? nextTask.Attributes["output"].Value : "";
                    __connectedWith = nextTask.HasAttribute("connectedWith") ? nextTask.Attributes["connectedWith"].Value : "";
                    nextTask = SearchForElement(finalList, __connectedWith);
                }

            }
            return finalList;
        }

        /// <summary>
        /// Returns the first element in list order whose output attribute compares equal to the
        /// given text, skipping elements without an output attribute. It returns null when the text
        /// is null or empty or when no element matches.
        /// </summary>
        private static XmlElement SearchForElement(List<XmlElement> list, string output)
        {
            int i = 0;
            XmlElement el = null;
            if (output != null && output.Length > 0)
            {
                while (i < list.Count && el == null)
                {
                    if (list[i].HasAttribute("output"))
                    {
                        if (list[i].Attributes["output"].Value.CompareTo(output) == 0)
                        {
                            el = list[i];
                        }
                        else
                        {
                            i++;
                        }

                    }
                    else
                    {
                        i++;
                    }
                }
            }
            return el;
        }

        /// <summary>
        /// Index form of SearchForElement with the same matching rules; it returns -1 where that
        /// method returns null.
        /// </summary>
        private static int SearchForElementIndex(List<XmlElement> list, string output)
        {
            int i = 0;
            int index = -1;
            if (output != null && output.Length > 0)
            {
                while (i < list.Count && index == -1)
                {
                    if (list[i].HasAttribute("output"))
                    {
                        if (list[i].Attributes["output"].Value.CompareTo(output) == 0)
                        {
                            index = i;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Maps the rec_video_fourcc_codec setting to a fixed integer code for "divx", "xvid" or
        /// "mpeg4". The match is case-sensitive, and any other value gives -1.
        /// </summary>
        public static int GetCodecFourccCode()
        {
            int fourccCode = -1;
            if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("divx") == 0)
            {
                fourccCode = 1482049860;
            }
            else if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("xvid") == 0)
            {
                fourccCode = 1145656920;
            }
            else if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("mpeg4") == 0)
            {
                fourccCode = 1179472717;
            }
            return fourccCode;
        }

        /// <summary>
        /// Returns the bitmap height scaled by the factor that would make its width equal
        /// screenWidth, rounded to a whole pixel. For a 2600×4000 bitmap and a screen width of 1300
        /// the ratio is 0.5 and the result is 2000.
        /// </summary>
        internal static int CheckForScrollImageHeight(int screenWidth, int screenHeight, Bitmap bitmap)
        {
            double ratio = (double)screenWidth / (double)bitmap.Width;
            return (int)Math.Round(bitmap.Height * ratio);
        }
    }
}
