/*
 * Runs the built dedundancio program as a child process through dotnet on folders laid out under a
 * fresh temp directory, then checks its console output, the files it leaves behind and its CSV
 * report. xUnit makes a new instance of the class for each test, so every test gets its own root
 * and proxy port, and Dispose deletes that root afterwards. Start launches any built assembly with
 * redirected input and output; Run adds the usual pattern of closing input, reading all output and
 * waiting. MakeFile builds the folder trees that the tests scan.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Dedundancio.Tests
{
    /// <summary>
    /// Runs the built program as its own process on folders made in a temp directory. Every run
    /// sets http_proxy to a port on 127.0.0.1, closed unless a test starts the update stand-in there.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Made when the instance is built, so each test starts from an empty directory; Dispose
        /// removes it with everything beneath it.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("dedundancio-").FullName;
        readonly string scan;
        int proxyPort = FreePort();

        public ProgramTests()
        {
            // Only a path: the folder comes into being when MakeFile first writes a file under
            // "scan/".
            scan = Path.Combine(root, "scan");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Binding to port 0 makes the system pick an unused loopback port; the listener is stopped
        /// straight away, so the port is free again when a test later hands it to UpdateServer.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The dll is looked up in the test output directory, so dedundancio.dll and
        /// UpdateServer.dll must be copied there. ArgumentList passes each argument whole, so a
        /// path with spaces inside "{...}" stays one argument. UseShellExecute must be false for
        /// the redirection to work.
        /// </summary>
        Process Start(string dll, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["http_proxy"] = "http://127.0.0.1:" + proxyPort;
            return Process.Start(info);
        }

        /// <summary>
        /// Standard input is closed first, so any read of a line by the program sees end of input
        /// instead of blocking. Output is read to its end before WaitForExit, so the child can't
        /// stall on a full pipe while the test waits; the test fails if the process takes over 60
        /// s.
        /// </summary>
        string Run(params string[] args)
        {
            using (Process process = Start("dedundancio.dll", args))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        /// <summary>
        /// Paths are relative to root; parent folders are created as needed, and the full path is
        /// returned for later assertions.
        /// </summary>
        string MakeFile(string relativePath, string content)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void UsageWithoutArgumentsAndWithHelp()
        {
            Assert.Contains("No command line parameter given", Run());

            string help = Run("-help");
            Assert.Contains("SYNTAX:", help);
            Assert.Contains("PARAMETERS:", help);
            Assert.Contains("-rm_doubles", help);
        }

        [Fact]
        public void ScanReportsCopyInSubfolderOnlyWithRecursion()
        {
            string original = MakeFile("scan/original.txt", "same");
            MakeFile("scan/other.txt", "other");
            MakeFile("scan/sub/copy.txt", "same");

            // With -r all three files are hashed; the test expects the file in the scan root to
            // count as the original and the one in sub as its double.
            string output = Run("-startdir={" + scan + "}", "-r", "-report_level=all");
            Assert.Contains("    other.txt", output);
            Assert.Contains("copy.txt double! ", output);
            Assert.Contains("(same like " + original + ")", output);
            Assert.Contains("3 files processed", output);

            // At the effective level, files without a double are left out of the listing.
            output = Run("-startdir={" + scan + "}", "-r", "-report_level=effective");
            Assert.DoesNotContain("other.txt", output);
            Assert.Contains("copy.txt double! ", output);

            // Without -r the subfolder is not entered, so only the two top-level files are
            // counted.
            output = Run("-startdir={" + scan + "}", "-report_level=all");
            Assert.DoesNotContain("copy.txt", output);
            Assert.Contains("2 files processed", output);

            Assert.Contains("No start directory specified", Run("-r"));
        }

        [Fact]
        public void HashCoversContentPastTheFirstBlock()
        {
            // Both files are 4096 'a' plus four more characters, 4100 bytes each, so size alone
            // can't tell them apart; only hashing past the first 4096 bytes keeps other_tail.txt
            // from being flagged.
            string block = new string('a', 4096);
            MakeFile("scan/big.txt", block + "tail");
            MakeFile("scan/sub/other_tail.txt", block + "TAIL");
            MakeFile("scan/sub/big_copy.txt", block + "tail");

            string output = Run("-startdir={" + scan + "}", "-r", "-report_level=all");
            Assert.Contains("big_copy.txt double! ", output);
            Assert.DoesNotContain("other_tail.txt double!", output);
        }

        [Fact]
        public void RemoveDoublesKeepsTheOriginal()
        {
            string original = MakeFile("scan/original.txt", "same");
            string copy = MakeFile("scan/sub/copy.txt", "same");

            string output = Run("-startdir={" + scan + "}", "-r", "-rm_doubles");
            Assert.True(File.Exists(original));
            Assert.False(File.Exists(copy));
            Assert.Contains("1 doubles removed", output);

            // Files that can't be read don't stop the rest of their folder; with two of them, the
            // count shows it in any listing order.
            string other = Path.Combine(root, "other");
            MakeFile("other/original.txt", "again");
            string otherCopy = MakeFile("other/sub/copy.txt", "again");
            // Both links point to a path that doesn't exist, so opening them fails; 4 is the two
            // text files plus the two links.
            File.CreateSymbolicLink(Path.Combine(other, "sub", "broken1"), Path.Combine(root, "missing"));
            File.CreateSymbolicLink(Path.Combine(other, "sub", "broken2"), Path.Combine(root, "missing"));
            output = Run("-startdir={" + other + "}", "-r", "-rm_doubles");
            Assert.False(File.Exists(otherCopy));
            Assert.Contains("4 files processed", output);
        }

        [Fact]
        public void RemoveEmptyFiles()
        {
            string first = MakeFile("scan/empty1.txt", "");
            string second = MakeFile("scan/empty2.txt", "");
            string full = MakeFile("scan/full.txt", "content");

            // Without -r only the scan root is walked; the two empty files are removed as empty
            // files and not also counted as doubles of each other.
            string output = Run("-startdir={" + scan + "}", "-rm_empty_files");
            Assert.False(File.Exists(first));
            Assert.False(File.Exists(second));
            Assert.True(File.Exists(full));
            Assert.Contains("2 empty files removed", output);
            Assert.DoesNotContain("doubles removed", output);
        }

        [Fact]
        public void LinkDoublesToTheOriginal()
        {
            string original = MakeFile("scan/original.txt", "same");
            string copy = MakeFile("scan/sub/copy.txt", "same");

            string output = Run("-startdir={" + scan + "}", "-r", "-lnk_doubles");
            // The link is a symbolic link written next to the copy with ".lnk" appended; without
            // -rm_doubles the copy itself stays.
            Assert.Equal(original, new FileInfo(copy + ".lnk").LinkTarget);
            Assert.True(File.Exists(copy));
            Assert.Contains("1 doubles replaced with link", output);

            string other = Path.Combine(root, "other");
            string otherOriginal = MakeFile("other/original.txt", "again");
            string otherCopy = MakeFile("other/sub/copy.txt", "again");
            // Both flags together create the link and then remove the copy.
            output = Run("-startdir={" + other + "}", "-r", "-lnk_doubles", "-rm_doubles");
            Assert.Equal(otherOriginal, new FileInfo(otherCopy + ".lnk").LinkTarget);
            Assert.False(File.Exists(otherCopy));
            Assert.Contains("1 doubles removed", output);
        }

        [Fact]
        public void WhatifChangesNothingButCounts()
        {
            string original = MakeFile("scan/original.txt", "same");
            string copy = MakeFile("scan/sub/copy.txt", "same");
            string empty = MakeFile("scan/empty.txt", "");

            // Every action is counted as if it had been done, but no file is deleted and no link
            // is made.
            string output = Run("-startdir={" + scan + "}", "-r", "-whatif", "-rm_doubles", "-rm_empty_files", "-lnk_doubles");
            Assert.True(File.Exists(original));
            Assert.True(File.Exists(copy));
            Assert.True(File.Exists(empty));
            Assert.False(File.Exists(copy + ".lnk"));
            Assert.Contains("1 doubles replaced with link", output);
            Assert.Contains("1 doubles removed", output);
            Assert.Contains("1 empty files removed", output);
        }

        [Fact]
        public void ExcludeListSkipsFilesAndFolders()
        {
            MakeFile("scan/keep.txt", "keep");
            MakeFile("scan/skip_me.txt", "skip");
            MakeFile("scan/skipped_dir/inner.txt", "inner");
            // One entry per line, with a blank line between them; the test expects "skip_me" to
            // exclude skip_me.txt and "skipped_dir" to exclude the whole folder.
            string list = MakeFile("exclude.txt", "skip_me\n\nskipped_dir\n");

            string output = Run("-exclude_list_file={" + list + "}", "-startdir={" + scan + "}", "-r", "-report_level=all");
            Assert.Contains(Path.Combine(scan, "skip_me.txt") + " [excluded]", output);
            Assert.Contains(Path.Combine(scan, "skipped_dir") + " [excluded]", output);
            Assert.DoesNotContain("inner.txt", output);
            // Only keep.txt is left: inner.txt is never reached because its folder is skipped.
            Assert.Contains("1 files processed", output);

            string empty = MakeFile("empty_exclude.txt", "");
            // An existing but empty list excludes nothing, so all three files are counted.
            output = Run("-exclude_list_file={" + empty + "}", "-startdir={" + scan + "}", "-r");
            Assert.Contains("3 files processed", output);

            // A list path that doesn't exist stops the run before scanning, so no start line is
            // printed.
            output = Run("-exclude_list_file={" + Path.Combine(root, "missing.txt") + "}", "-startdir={" + scan + "}");
            Assert.Contains("Exclude file does not exist or is empty!", output);
            Assert.DoesNotContain("Started at", output);
        }

        [Fact]
        public void UnreadableExcludeListIsAParseError()
        {
            MakeFile("scan/file.txt", "content");

            // On Linux this file exists, but reading it from its start fails, so the failure
            // surfaces while the list is being read as part of command line parsing.
            string output = Run("-exclude_list_file={/proc/self/mem}", "-startdir={" + scan + "}");
            Assert.Contains("------ Error: Command line parse error -----", output);
            Assert.Contains("------------------------------------------------ : ", output);
            Assert.DoesNotContain("files processed", output);
        }

        [Fact]
        public void CsvReportNamesTheOriginalOfADouble()
        {
            string original = MakeFile("scan/original.txt", "same");
            string copy = MakeFile("scan/sub/copy.txt", "same");
            string csv = Path.Combine(root, "report.csv");

            Run("-startdir={" + scan + "}", "-r", "-report_level=all", "-report_to_csv={" + csv + "}");
            // The report starts with the big-endian UTF-16 byte order mark FE FF and is read back
            // in that encoding.
            byte[] bytes = File.ReadAllBytes(csv);
            Assert.Equal(new byte[] { 0xFE, 0xFF }, bytes[..2]);
            string[] rows = File.ReadAllLines(csv, Encoding.BigEndianUnicode);
            Assert.Equal("\"File/Path\";\"SizeBytes\";\"SHA1\";\"LastAccessTime\";\"LastWriteTime\";\"CreationTime\";\"SameLike\";\"SameLikeLAT\";\"SameLikeLWT\";\"SameLikeCT\"", rows[0]);
            // The header plus one row for each of the two files.
            Assert.Equal(3, rows.Length);

            string[] originalRow = Array.Find(rows, row => row.StartsWith("\"" + original + "\"")).Split(';');
            // The four SameLike columns, from index 6 on, are empty strings for a file that has no
            // original.
            Assert.Equal(new[] { "\"\"", "\"\"", "\"\"", "\"\"" }, originalRow[6..]);
            string[] copyRow = Array.Find(rows, row => row.StartsWith("\"" + copy + "\"")).Split(';');
            Assert.Equal("\"" + original + "\"", copyRow[6]);
            // SameLikeLWT is the original's local last write time as "yyyy-MM-dd HH:mm:ss": the
            // sortable "s" format with its T replaced by a space.
            Assert.Equal("\"" + File.GetLastWriteTime(original).ToString("s").Replace("T", " ") + "\"", copyRow[8]);
        }

        [Fact]
        public void PauseWaitsForEnter()
        {
            MakeFile("scan/file.txt", "content");

            using (Process process = Start("dedundancio.dll", "-startdir={" + scan + "}", "-pause"))
            {
                string line;
                // Output is read up to the summary line; the program must still be running a
                // second later and only exit once a line is written to its input.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("files processed")) { }
                Assert.NotNull(line);
                Assert.False(process.WaitForExit(1000));
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(60000));
            }
        }

        [Fact]
        public void UpdateCheckReportsANewerRelease()
        {
            MakeFile("scan/file.txt", "content");
            string list = MakeFile("releases.json", "[{\"104000\":[\"Dedundancio\",\"1.4.0.0\",\"v1.4\"]},{\"103000\":[\"Dedundancio\",\"1.3.0.0\",\"v1.3\"]}]");

            using (Process server = Start("UpdateServer.dll", proxyPort.ToString(), list))
            {
                try
                {
                    // Waiting for the "Listening" line makes sure the server is accepting before
                    // dedundancio connects through the proxy port.
                    Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
                    Assert.Contains("NEW UPDATE available", Run("-startdir={" + scan + "}"));

                    // The server reads the file afresh on each request, so rewriting it changes
                    // the next answer without a restart.
                    File.WriteAllText(list, "[{\"103000\":[\"Dedundancio\",\"1.3.0.0\",\"v1.3\"]}]");
                    string output = Run("-startdir={" + scan + "}");
                    Assert.DoesNotContain("NEW UPDATE available", output);
                    Assert.DoesNotContain("Update Check:", output);
                }
                finally
                {
                    // The server loops forever, so it is killed even when an assertion fails.
                    server.Kill();
                }
            }
        }
    }
}
