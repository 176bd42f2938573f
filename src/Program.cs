/*
 * Scans a directory tree for files with identical content. It can delete or shortcut the later
 * copies and delete zero-length files. Main parses the command line into static option fields,
 * then processDirectory walks the tree and hands each file to processFile. processFile hashes the
 * file with SHA-1 and looks the hash up in GlobalFileRegistry: the first file with a given hash is
 * kept as the reference and every later one is a double. Per-file results go into the shared
 * ConsoleLine and ReportManager objects, which are reset before each file and printed after it,
 * while static counters feed the final summary.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Resources; // Muss man für .RESOURCES BRAUCHEN!!

// Externe Component
using IWshRuntimeLibrary;

namespace de_rentarix_dedundancio
{
    /// <summary>
    /// All state is static; parseCmdLineArguments sets the options once before processing, and the
    /// counters and registry then accumulate over the whole run.
    /// </summary>
    class dedundancio
    {
        /// <summary>
        /// Root of the scan; Main does not scan while it is empty, and it is itself never checked
        /// against the exclude list.
        /// </summary>
        public static string StartDirectory = "";

        public static bool doCsvReport = false;
        public static string CsvReportFile = "";

        /// <summary>
        /// Ends up true only when the exclude list yields at least one pattern; while false,
        /// isExcluded returns false at once.
        /// </summary>
        public static bool useExcludeList = false;
        /// <summary>
        /// Regex alternation built by readInExcludeList from the list's lines.
        /// </summary>
        public static string ExcludeFilesPregPatternString = null;
        public static string ExcludeListFile = "";

        public static bool searchRecursively = false;
        public static bool removeDoubles = false;
        public static bool linkDoubles = false;
        public static bool removeEmptyFiles = false;
        /// <summary>
        /// In test mode removeFile and createDesktopLink skip the file system work but still count
        /// and set flags, so the reports and the summary show what a real run would do.
        /// </summary>
        public static bool whatif_Testmode = false;

        /// <summary>
        /// none prints no per-file lines; all describes every file; effective describes only
        /// doubles and empty files that were removed.
        /// </summary>
        public enum ReportLevel { none, all, effective };
        public static ReportLevel ReportVerbosity = ReportLevel.none;

        /// <summary>
        /// removeFile raises DoublesRemoved on every call, so processFile takes one back for each
        /// deleted empty file and counts it in EmptyFilesRemoved instead.
        /// </summary>
        public static long DoublesRemoved = 0;
        public static long EmptyFilesRemoved = 0;
        public static long FilesLinked = 0;
        public static Boolean pauseAtEnd = false;

        /// <summary>
        /// Counts files that passed the exclude check, including ones whose processing then threw.
        /// </summary>
        public static int TotalFiles = 0;

        /// <summary>
        /// Maps a lowercase hex SHA-1 to the FileMemoryEntry of the first file seen with that
        /// content. It lives for the whole run, so copies in different directories are matched, and
        /// only first occurrences are added, so all later copies refer to the same kept file.
        /// </summary>
        public static Hashtable GlobalFileRegistry = new Hashtable();

        /// <summary>
        /// Reads text from the embedded StatusMessages resources; here it supplies only the parse
        /// error prefix.
        /// </summary>
        static System.Resources.ResourceManager rm =
          new System.Resources.ResourceManager("de_rentarix_dedundancio.StatusMessages", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Windows Script Host shell object, used only to create .lnk shortcut files.
        /// </summary>
        static IWshRuntimeLibrary.WshShellClass Wsh = new IWshRuntimeLibrary.WshShellClass();
        /// <summary>
        /// Both reporters are single shared instances whose fields describe the file being
        /// processed, which is why processFile resets them first.
        /// </summary>
        public static ConsoleLine ConsLine = new ConsoleLine();
        public static ReportManager CsvReport = new ReportManager();

        static String ProductURL = @"http://www.tools-vendor.example/.net/dedundancio";
        static String UpdateInfoURL = @"http://www.tools-vendor.example/updateinfo.php?app=dedundancio";

        /// <summary>
        ///  NEW UPDATE AVAILABLE ? 
        /// </summary>
        /// <param name="CurrentVersion"></param>
        /// <returns>boolean</returns>
        private static bool NewUpdateAvailable(String CurrentVersion, Boolean forceCheck = false)
        {
            String CheckVersion = CurrentVersion;

            try
            {
                // CurrentVersion numerisch machen
                long CV;
                String[] CVsplit = CheckVersion.Split('.');
                if (CVsplit[1].Length == 1) CVsplit[1] = "0" + CVsplit[1];
                if (CVsplit[3].Length == 1) CVsplit[3] = "0" + CVsplit[3];
                CheckVersion = CVsplit[0] + CVsplit[1] + CVsplit[2] + CVsplit[3];
                CV = Convert.ToInt64(CheckVersion);

                // AvailableVersion aus dem Netz
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(UpdateInfoURL);
                using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream());
                string output = streamReader.ReadToEnd();
                // Group 1 is the number that keys a JSON-like entry whose first array element is
                // Dedundancio; it is read as a number and compared with CV.
                Regex regex = new Regex(@"{""([0-9]*)"":\[""Dedundancio"",""([^""]*)"",");
                MatchCollection matches = regex.Matches(output);
                // One listed number above the local one is enough; with no match the result stays
                // false.
                foreach (Match match in matches)
                {
                    long AV = Convert.ToInt64(match.Groups[1].Value);

                    if (AV > CV)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, parsing and version-format failures only print a message, so the scan
                // goes ahead without the update notice.
                Console.WriteLine("Update Check: " + ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// SHOW HELP MESSAGE
        /// </summary>
        private static void showHelp()
        {

            Console.WriteLine("Dedundancio v1.3 - Cleaning up doubles and empty files.");
            Console.WriteLine("Copyright (c) 2012 by Sam Sample, Sample Software Services. All rights reserved.");
            Console.WriteLine();
            Console.WriteLine("SYNTAX:");
            Console.WriteLine();
            ConsLine.ConsoleWriteWithColor("dedundancio.exe -startdir={...} [-r] [-rm_doubles][-rm_empty_files][-lnk_doubles] [-report_level={all|effective}] [-help][-whatif] ", ConsoleColor.Cyan); Console.WriteLine();
            Console.WriteLine();


            Console.WriteLine();
            Console.WriteLine("PARAMETERS:");
            Console.WriteLine();
            Console.WriteLine("  -whatif                    Testmode (does not touch anything)");
            Console.WriteLine();
            Console.WriteLine("  -startdir={...}            Directory where to start processing");
            Console.WriteLine("  -r                         Step recursively into subdirs");
            Console.WriteLine();
            Console.WriteLine("  -exclude_list_file={...}   List with of pathes / files for exclude");
            Console.WriteLine();
            Console.WriteLine("  -rm_doubles                Remove doubles if found");
            Console.WriteLine("  -rm_empty_files            Remove empty files (0 Bytes)");
            Console.WriteLine("  -lnk_doubles               Generate link to the original file");
            Console.WriteLine();
            Console.WriteLine("  -report_level=all          Report all found files");
            Console.WriteLine("  -report_level=effective    Report \"touched\" files only");
            Console.WriteLine("  -report_level=none         Report nothing");
            Console.WriteLine();
            Console.WriteLine("  -report_to_csv={...}     Write report into CSV file");
            Console.WriteLine();
            Console.WriteLine("For more details or later version visit: http://www.tools-vendor.example/.net/dedundancio. ");
            // Exiting here means -help stops parsing at once and no scan runs, whatever other
            // options were given.
            System.Environment.Exit(0); // Exit
        }

        /// <summary>
        /// READ IN FILENAMES TO EXCLUDE
        /// </summary>
        private static void readInExcludeList()
        {
            // Joins the trimmed, non-blank lines of the list into one regex alternation, so each
            // line is itself a regular expression matched anywhere in a path.
            StringBuilder sb = new StringBuilder();
            Boolean first = true;
            using (StreamReader reader = new StreamReader(ExcludeListFile))
            {
                string value;

                while ((value = reader.ReadLine()) != null)
                {
                    // A blank line would add an empty alternative that matches every path.
                    if (value.Trim().Length == 0) continue;
                    if (first == true) { sb.Append(value.Trim()); first = false;}
                    else { sb.Append("|" + value.Trim());}
                }
            }
            // Doubling every backslash lets Windows paths match literally: the lines C:\Temp and
            // backup give C:\\Temp|backup.
            ExcludeFilesPregPatternString = sb.ToString().Replace(@"\", @"\\");
            // A list without patterns excludes nothing.
            useExcludeList = sb.Length > 0;
        }

        /// <summary>
        /// FILE IS ON EXCLUDE LIST ??
        /// </summary>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        private static Boolean isExcluded(String FilePath)
        {
            if (useExcludeList == false) return false;

            Regex r;
            String pattern = ExcludeFilesPregPatternString;
            // A new Regex is built from the combined pattern on every call; the match is
            // unanchored and case-sensitive, so any path containing a pattern is excluded.
            r = new Regex(pattern);
            MatchCollection matches = r.Matches(FilePath);

            // The exclusion is printed whatever the report level.
            if (matches.Count > 0)
            {
                ConsLine.ConsoleWriteWithColor("\r\n" + FilePath + " [excluded]\r\n", ConsoleColor.Green);
                return true;
            }

            return false;
        }

        /// <summary>
        /// PARSE COMMAND LINE ARGUMENTS
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static Boolean parseCmdLineArguments(string[] args)
        {
            ReportVerbosity = ReportLevel.none;
            string CLA = "";
            String Key, Value = null;

            // Joining the arguments with spaces lets the regex below rebuild braced values that
            // the shell split at spaces.
            foreach (string arg in args)
            {
                CLA = CLA + arg + " ";
            }

            // Only an empty argument array gives zero length, since each argument adds at least a
            // space; the process then exits with code 0.
            if (CLA.Length <= 0)
            {
                ConsLine.ConsoleWriteWithColor("No command line parameter given. Use -help for detailed info.", ConsoleColor.Cyan);
                System.Environment.Exit(0);
            }

            try
            {
                String inputs = CLA;
                // Three alternatives, tried in order: -key={value} allows spaces in the value
                // (groups 1 and 2), -key=value (groups 3 and 4), and a bare -flag (group 5). For
                // -startdir={C:\My Docs} -r -report_level=all the matches yield startdir with
                // C:\My Docs, then r, then report_level with all.
                String pattern = @"-(\S*)={([^}]*)}|-(\S*)=(\S*)|-([^- ]*)";

                Regex regex = new Regex(pattern);

                MatchCollection matches = regex.Matches(inputs);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        // Only the braced form's key is lowered; keys from the other two forms
                        // must already be lower case to reach a case below.
                        Key = match.Groups[1].Value.Trim().ToLower();
                        // For a bare flag, Value keeps group 2's empty string, so it is never
                        // null.
                        Value = match.Groups[2].Value.Trim();
                        Value = Value.Replace("{", "");
                        Value = Value.Replace("}", "");

                        if (match.Groups[3].Value.Length > 0)
                        {
                            Key = match.Groups[3].Value;
                            Value = match.Groups[4].Value;
                        }

                        if (match.Groups[5].Value.Length > 0)
                        {
                            Key = match.Groups[5].Value;
                        }

                        // Options take effect in command-line order: a repeated option overwrites
                        // the earlier one, and unknown keys are ignored.
                        switch (Key)
                        {
                            case "?":
                            case "help":
                                showHelp();
                                break;

                            case "startdir":
                                StartDirectory = Value;
                                break;

                            case "report_to_csv":
                                CsvReportFile = Value;
                                if (CsvReportFile.Length > 0) doCsvReport = true;
                                break;

                            // A missing list file ends parsing with false at once, so later
                            // options are not applied and Main does not scan.
                            case "exclude_list_file":
                                ExcludeListFile = Value;
                                if ((ExcludeListFile.Length > 0) && (File.Exists(ExcludeListFile)))
                                {
                                    useExcludeList = true;
                                    readInExcludeList();
                                }
                                else
                                {
                                    ConsLine.ConsoleWriteWithColor("Exclude file does not exist or is empty!\r\n", ConsoleColor.Red);
                                    return false;
                                }
                                break;

                            case "r":
                                searchRecursively = true;
                                break;

                            case "rm_doubles":
                                removeDoubles = true;
                                break;

                            case "rm_empty_files":
                                removeEmptyFiles = true;
                                break;

                            case "lnk_doubles":
                                linkDoubles = true;
                                break;

                            case "report_level":
                                // Any value other than all or effective, including none, leaves
                                // the level at none as set at the start.
                                switch (Value.ToLower() )
                                {
                                    case "all":
                                        ReportVerbosity = ReportLevel.all;
                                        break;

                                    case "effective":
                                        ReportVerbosity = ReportLevel.effective;
                                        break;
                                }
                                break;

                            case "whatif":
                                whatif_Testmode = true;
                                break;

                            case "pause":
                                // Main honours this even if parsing fails later, as long as -pause
                                // came before the failure.
                                pauseAtEnd = true;
                                break;
                        }
                    }
                }
                else
                {
                    // Reached only when the command line contains no hyphen at all; parsing still
                    // returns true.
                    Console.WriteLine("'" + pattern + "' in '" + inputs + "' not found");
                }

                ConsLine.ConsoleWriteWithColor("Using command line options: " + CLA + "\r\n\r\n", ConsoleColor.Cyan);
            }
            catch (Exception ex)
            {
                // Parse failures, including an exception while reading the exclude list, print the
                // resource message and return false.
                Console.WriteLine(rm.GetString("Err_ParseError") + " : " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// GET FILE HASH
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        private static String EncodeTo_SHA1(String FileName)
        {
            using (Stream source = File.OpenRead(FileName))
            {
                using (var hasher = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] data;
                    int bytesRead;
                    byte[] buffer = new byte[4096];
                    long sourceSize = source.Length;

                    // Reads in 4096-byte chunks, one chunk ahead: a chunk goes to TransformBlock
                    // only once the next read returns data, so the last non-empty chunk is the one
                    // passed to TransformFinalBlock. A 10000-byte file reads as 4096, 4096, 1808
                    // and 0 bytes, giving two TransformBlock calls and a final block of 1808
                    // bytes.
                    bytesRead = source.Read(buffer, 0, buffer.Length);

                    do
                    {
                        int bytesRead_Prev = bytesRead;
                        byte[] buffer_prev = buffer;
                        // A fresh array is needed because buffer_prev still refers to the old one,
                        // which this Read must not overwrite before it is hashed.
                        buffer = new byte[4096];
                        bytesRead = source.Read(buffer, 0, buffer.Length);

                        // For an empty file the first read already returned 0, so the first pass
                        // finalises with zero bytes and yields the hash of empty input.
                        if (bytesRead == 0)
                        {
                            hasher.TransformFinalBlock(buffer_prev, 0, bytesRead_Prev);
                            break;
                        }
                        else
                        {
                            hasher.TransformBlock(buffer_prev, 0, bytesRead_Prev, buffer_prev, 0);
                        }

                    } while (bytesRead != 0);

                    data = hasher.Hash;

                    // Formats the 20-byte digest as 40 lowercase hex characters; this string is
                    // the registry key.
                    StringBuilder sBuilder = new StringBuilder();

                    foreach (byte c in data)
                    {
                        sBuilder.AppendFormat("{0:x2}", c);
                    }

                    return sBuilder.ToString();
                }
            }
        }

        // determine the hash value of single file
        private static String getFileHash(String FileName)
        {
            return EncodeTo_SHA1(FileName);
        }

        /// <summary>
        /// Decides duplicates by hash alone. The first file with a given SHA-1 is registered with
        /// its full path and timestamps, and the method returns false. Any later file with the same
        /// hash returns true, with the registered entry in EFE and its path in ExistingFileName.
        /// Doubles are not added, so traversal order decides which copy is kept.
        /// </summary>
        private static Boolean isDouble(String FileName, out String ExistingFileName, out String Hash, out FileMemoryEntry EFE)
        {
            String HashValue = getFileHash(FileName);
            Hash = HashValue;

            if (GlobalFileRegistry.Contains(HashValue))
            {
                EFE = (FileMemoryEntry)GlobalFileRegistry[HashValue];
                ExistingFileName = EFE.FileName;
                return true;
            }
            else
            {
                ExistingFileName = "";
                EFE = new FileMemoryEntry();
                EFE.FileName = FileName;
                EFE.FileHash = HashValue;
                // Timestamps are captured now, so CSV rows for later doubles show the kept file's
                // times as they were when it was first met.
                FileInfo FI = new FileInfo(FileName);
                EFE.FileCreationTime = FI.CreationTime;
                EFE.FileLastAccessTime = FI.LastAccessTime;
                EFE.FileLastWriteTime = FI.LastWriteTime;
                GlobalFileRegistry.Add(HashValue, EFE);

                return false;
            }
        }

        // set windows link to the original Single instance of the file
        private static bool createDesktopLink(String RefToFileName, String LnkFileName)
        {
            if (whatif_Testmode == false)
            {
                // The shortcut is the double's full name plus .lnk, so a.txt gets a.txt.lnk beside
                // it, pointing at the kept copy; its icon is app.ico in the program's directory.
                IWshShortcut link = (IWshShortcut)Wsh.CreateShortcut(LnkFileName + ".lnk");
                link.TargetPath = RefToFileName;
                link.Description = "Link to " + RefToFileName;
                link.IconLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\app.ico";
                link.Save();
            }

            // Counting and flagging also happen in test mode; the method always returns true.
            FilesLinked++;
            ConsLine.isLinked = true;
            CsvReport.isLinked = true;
            return true;
        }

        private static bool removeFile(String FileName)
        {
            if (whatif_Testmode == false)
            {
                File.Delete(FileName);
            }

            // Every removal counts as a double here, empty files included; processFile moves those
            // to EmptyFilesRemoved.
            DoublesRemoved++;
            ConsLine.isRemoved = true;
            CsvReport.isRemoved = true;

            return true;
        }

        /// <summary>
        /// Handles one file: excluded files are skipped uncounted, and zero-length files are
        /// removed when -rm_empty_files is set. Any other file is hashed and, if it duplicates an
        /// earlier one, linked and/or removed as requested. The reporters are filled according to
        /// the report level and printed at the end.
        /// </summary>
        private static void processFile(string path)
        {
            if (isExcluded(path)) return;
            TotalFiles++;

            FileInfo FI = new FileInfo(path);

            // Clearing the shared reporters keeps details of the previous file out of this file's
            // output.
            ConsLine.reset();
            CsvReport.reset();

            // In all mode the file's own details are filled first, so every file gets a line even
            // when nothing else applies.
            if (ReportVerbosity == ReportLevel.all)
            {
                ConsLine.FileName = FI.Name;
                CsvReport.FileFullName = FI.FullName;
                CsvReport.LastAccessTime = FI.LastAccessTime;
                CsvReport.LastWriteTime = FI.LastWriteTime;
                CsvReport.CreationTime = FI.CreationTime;
                CsvReport.FileSize = FI.Length;
            }

            // Without -rm_empty_files, empty files take the hashing path; they all share the hash
            // of empty input, so the first is kept and every later empty file counts as a double.
            if (FI.Length == 0 && removeEmptyFiles)
            {
                ConsLine.isEmpty = true;
                CsvReport.isEmpty = true;
                removeFile(FI.FullName);
                // removeFile counted this as a double; the decrement moves it to the empty-file
                // counter.
                DoublesRemoved--;
                EmptyFilesRemoved++;

                if (ReportVerbosity == ReportLevel.effective)
                {
                    // FI loaded its attributes when Length was read above, so the timestamps are
                    // still available after the delete; FHash stays undefined because removed
                    // empty files are never hashed.
                    ConsLine.FileName = FI.Name;
                    CsvReport.FileFullName = FI.FullName;
                    CsvReport.LastAccessTime = FI.LastAccessTime;
                    CsvReport.LastWriteTime = FI.LastWriteTime;
                    CsvReport.CreationTime = FI.CreationTime;
                    CsvReport.FileSize = 0;
                }
            }
            else
            {
                String ExistingFileName;
                String Hash;
                FileMemoryEntry EFE;

                // Doubles are described at every report level, so effective mode reports them too.
                if (isDouble(FI.FullName, out ExistingFileName, out Hash, out EFE))
                {
                    ConsLine.FileName = FI.Name;
                    CsvReport.FHash = Hash;
                    CsvReport.FileFullName = FI.FullName;
                    CsvReport.LastAccessTime = FI.LastAccessTime;
                    CsvReport.LastWriteTime = FI.LastWriteTime;
                    CsvReport.CreationTime = FI.CreationTime;
                    CsvReport.FileSize = FI.Length;

                    ConsLine.isDouble = true;
                    CsvReport.isDouble = true;

                    ConsLine.FileSameLikeName = ExistingFileName;
                    CsvReport.FileSameLikeFullName = ExistingFileName;

                    CsvReport.FileSameLikeCT = EFE.FileCreationTime;
                    CsvReport.FileSameLikeLAT = EFE.FileLastAccessTime;
                    CsvReport.FileSameLikeLWT = EFE.FileLastWriteTime;

                    // With both options the shortcut is created before the double is deleted; it
                    // is a separate .lnk file and remains afterwards.
                    if (linkDoubles)
                    {
                        createDesktopLink(ExistingFileName, FI.FullName);
                    }
                    if (removeDoubles)
                    {
                        removeFile(FI.FullName);
                    }
                }
                else if (ReportVerbosity == ReportLevel.all)
                {
                    ConsLine.FileName = FI.Name;
                    CsvReport.FHash = Hash;
                    CsvReport.FileFullName = FI.FullName;
                    CsvReport.LastAccessTime = FI.LastAccessTime;
                    CsvReport.LastWriteTime = FI.LastWriteTime;
                    CsvReport.CreationTime = FI.CreationTime;
                    CsvReport.FileSize = FI.Length;
                }
            }

            // ReportManager writes a row only when FileFullName is set, so in effective mode
            // untouched files produce no CSV row.
            if (ReportVerbosity != ReportLevel.none)
            {
                ConsLine.FormattedOutput();
                if (doCsvReport)
                {
                    CsvReport.FormattedOutput();
                }
            }
        }

        /// <summary>
        /// Processes a directory's files before its subdirectories, depth first, so a copy in a
        /// parent directory is met, and kept, before copies further down.
        /// </summary>
        private static void processDirectory(string targetDirectory)
        {
            string CurrentSubDirectory = "";
            string CurrentFileName = "";
            Console.WriteLine("\r\n" + targetDirectory + "\\");

            // Process the list of files found in the directory.
            try
            {
                // A failure on one file is reported and the remaining files are still processed.
                string[] fileEntries = Directory.GetFiles(targetDirectory);
                foreach (string fileName in fileEntries)
                {
                    CurrentFileName = fileName;
                    try
                    {
                        processFile(CurrentFileName);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception processing file " + CurrentFileName + " : " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when listing the directory fails; CurrentFileName is then still empty,
                // so the message names no file.
                Console.WriteLine("Exception processing file " + CurrentFileName + " : " + ex.Message);
            }

            if (searchRecursively == true)
            {
                // Recurse into subdirectories of this directory.
                try
                {
                    string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);

                    foreach (string subdirectory in subdirectoryEntries)
                    {
                        CurrentSubDirectory = subdirectory;
                        // Subdirectories go through the same exclude patterns as files, so a
                        // matching directory is skipped with everything below it.
                        if (!isExcluded(CurrentSubDirectory))
                        {
                            processDirectory(CurrentSubDirectory);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures inside a subdirectory are caught by its own call; this catch mainly
                    // handles a failed subdirectory listing, which skips all of them.
                    Console.WriteLine("Exception processing dir " + CurrentSubDirectory + " : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs the job in order: parse the options, check for an update, open the CSV report,
        /// scan, close the report and print the summary. Scanning starts only when parsing
        /// succeeded, a start directory was given and any requested CSV file could be opened.
        /// </summary>
        private static void Main(string[] args)
        {
            Boolean CSVReportOpenOK = true;

            if (parseCmdLineArguments(args))
            {
                if (StartDirectory.Length > 0)
                {
                    if (whatif_Testmode)
                    {
                        ConsLine.ConsoleWriteWithColor("Program was started in test mode using the option -whatif. Therefore none of the examined files will be modified...\r\n\r\n", ConsoleColor.White);
                    }
                    ConsLine.ConsoleWriteWithColor("\r\n\r\nStarted at " + DateTime.Now.ToString() + "\r\n\r\n", ConsoleColor.Cyan);
                    // The update check needs network access and only ever adds a notice; its
                    // failures are printed and otherwise ignored.
                    if (NewUpdateAvailable(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()))
                    {
                        ConsLine.ConsoleWriteWithColor("\r\n\r\nNEW UPDATE available, please visit " + ProductURL + "\r\n\r\n", ConsoleColor.Red);
                    }

                    if (doCsvReport)
                    {
                        try
                        {
                          // Only an IOException is caught here; it blocks the scan, but the Close
                          // and summary below still run.
                          CsvReport.openCsvFile(CsvReportFile);
                        }
                        catch (IOException ex)
                        {
                          ConsLine.ConsoleWriteWithColor("\r\n\rError could not access to " + CsvReportFile + ex.Message + "\r\n\r\n", ConsoleColor.Red);
                          CSVReportOpenOK = false;
                        }
                    }

                    if (CSVReportOpenOK == true)
                    {
                        processDirectory(StartDirectory);
                    }

                    if (doCsvReport)
                    {
                        // Close checks for a null writer, so it is also called after opening
                        // failed.
                        CsvReport.Close();
                    }
                    ConsLine.ConsoleWriteWithColor("\r\n\r\nFinnished at " + DateTime.Now.ToString() + "\r\n\r\n", ConsoleColor.Cyan);

                    Console.WriteLine(); Console.WriteLine();
                    // Each summary line appears only when its counter is non-zero.
                    if (TotalFiles > 0) ConsLine.ConsoleWriteWithColor(TotalFiles + " files processed\r\n", ConsoleColor.Cyan);
                    if (FilesLinked > 0) ConsLine.ConsoleWriteWithColor(FilesLinked + " doubles replaced with link\r\n", ConsoleColor.Cyan);
                    if (DoublesRemoved > 0) ConsLine.ConsoleWriteWithColor(DoublesRemoved + " doubles removed\r\n", ConsoleColor.Cyan);
                    if (EmptyFilesRemoved > 0) ConsLine.ConsoleWriteWithColor(EmptyFilesRemoved + " empty files removed\r\n", ConsoleColor.Cyan);
                }
                else
                {
                    ConsLine.ConsoleWriteWithColor("No start directory specified. (Use parameter -startdir={...} to tell the program where to start!) \r\n", ConsoleColor.Cyan);
                }
            }

            // Honoured even when parsing failed or no start directory was given.
            if (pauseAtEnd)
            {
                Console.ReadLine();
            }
        }
    }

    /// <summary>
    /// Writes one semicolon-separated, quoted CSV row per reported file in big-endian UTF-16,
    /// overwriting any existing file. processFile fills the public fields between reset and
    /// FormattedOutput, and the header written by openCsvFile names the ten columns in row order.
    /// </summary>
    class ReportManager
    {
        public String FileFullName;
        public DateTime CreationTime;
        public DateTime LastWriteTime;
        public DateTime LastAccessTime;
        public long FileSize;

        public DateTime FileSameLikeCT;
        public DateTime FileSameLikeLWT;
        public DateTime FileSameLikeLAT;
        public String FileSameLikeFullName;

        public Boolean isDouble;
        public Boolean isEmpty;
        public Boolean isRemoved;
        public Boolean isLinked;

        public String FHash = "undefined";

        public StreamWriter writer;
        private String ReportFileName;

        /// <summary>
        /// Flushes and disposes the writer if Close was never called; any exception, such as from a
        /// writer that is null or already closed, is swallowed.
        /// </summary>
        ~ReportManager()
        {
            try
            {
                writer.Flush();
                if (writer != null) writer.Dispose();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Always returns true; failures surface as exceptions from the StreamWriter constructor
        /// for Main to handle.
        /// </summary>
        public bool openCsvFile(String CsvFileName)
        {
            ReportFileName = CsvFileName;
            writer = new StreamWriter(CsvFileName, false, Encoding.BigEndianUnicode);
            writer.WriteLine("\"File/Path\";\"SizeBytes\";\"SHA1\";\"LastAccessTime\";\"LastWriteTime\";\"CreationTime\";\"SameLike\";\"SameLikeLAT\";\"SameLikeLWT\";\"SameLikeCT\"");
            return true;
        } // (CsvFileName)

        public void reset()
        {
            FileFullName = FileSameLikeFullName = "";
            FHash = "undefined";
            FileSize = 0;
            isDouble = isEmpty = isRemoved = isLinked = false;
            // Tick 0 marks a timestamp as unset, and FormattedOutput prints the same-like times as
            // empty while they hold it.
            LastAccessTime = LastWriteTime = CreationTime = FileSameLikeCT = FileSameLikeLAT = FileSameLikeLWT = new DateTime(0);
        }

        public void FormattedOutput()
        {
            if (FileFullName.Length > 0)
            {
                // Timestamps use the sortable s format with T replaced by a space, giving
                // yyyy-MM-dd HH:mm:ss; the file's own times are always printed.
                writer.Write("\"" + FileFullName + "\";\"" + FileSize + "\";\"" + FHash + "\";\"" + LastAccessTime.ToString("s").Replace("T", " ") + "\";\"" + LastWriteTime.ToString("s").Replace("T", " ") + "\";\"" + CreationTime.ToString("s").Replace("T", " ") + "\";\"" + FileSameLikeFullName + "\"");
                String SameLikeTime;

                SameLikeTime = FileSameLikeLAT.ToString("s").Replace("T", " ");
                // A same-like time still at the reset value means there is no kept copy, so only
                // doubles fill these three columns.
                if (SameLikeTime == "0001-01-01 00:00:00") SameLikeTime = "";
                writer.Write(";\"" + SameLikeTime + "\"");

                SameLikeTime = FileSameLikeLWT.ToString("s").Replace("T", " ");
                if (SameLikeTime == "0001-01-01 00:00:00") SameLikeTime = "";
                writer.Write(";\"" + SameLikeTime + "\"");

                SameLikeTime = FileSameLikeCT.ToString("s").Replace("T", " ");
                if (SameLikeTime == "0001-01-01 00:00:00") SameLikeTime = "";
                writer.WriteLine(";\"" + SameLikeTime + "\"");
            }
        }

        public void Close()
        {
            if (writer != null)
            {
                // Flushing before closing pushes the last rows to the file; a writer left null by
                // a failed open is skipped.
                writer.Flush();
                writer.Close();
            }
        }
    }

    /// <summary>
    /// Console counterpart of ReportManager: holds the current file's name and flags and prints
    /// them as one coloured line, with a second line naming the kept copy for doubles.
    /// </summary>
    class ConsoleLine
    {
        public String FileName;
        public String FileSameLikeName;

        public Boolean isDouble;
        public Boolean isEmpty;
        public Boolean isRemoved;
        public Boolean isLinked;

        public void ConsoleWriteWithColor(String WriteThis, ConsoleColor FC)
        {
            // The previous foreground colour is restored after writing, so each coloured write
            // leaves the console colour unchanged; all program messages go through here.
            ConsoleColor FCS = Console.ForegroundColor;

            Console.ForegroundColor = FC;
            Console.Write(WriteThis);
            Console.ForegroundColor = FCS;
        }

        public void reset()
        {
            FileName = FileSameLikeName = "";
            isDouble = isEmpty = isRemoved = isLinked = false;
        }

        public void FormattedOutput()
        {
            if (FileName.Length < 0)
            {
                Console.WriteLine();
            }
            else
            {
                    ConsoleWriteWithColor("    " + FileName, ConsoleColor.White);
                    if (isDouble) ConsoleWriteWithColor(" double! ", ConsoleColor.Yellow);
                    if (isEmpty) ConsoleWriteWithColor(" empty! ", ConsoleColor.Yellow);
                    if (isRemoved) ConsoleWriteWithColor("[removed]", ConsoleColor.Yellow);
                    if (isLinked) ConsoleWriteWithColor("[linked]", ConsoleColor.Yellow);

                    if (isDouble)
                    {
                        Console.WriteLine();
                        // FileSameLikeName holds the kept copy's full path, since isDouble
                        // registers files by full path.
                        ConsoleWriteWithColor("    (same like " + FileSameLikeName + ")", ConsoleColor.Gray);
                    }
            }
            Console.WriteLine();
        }
    } // class 
}
