using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TestApp_UDTT.Tests
{
    // Runs the built program as its users do: `dotnet TestApp_UDTT.dll <control file>` in a fresh folder.
    public class ProgramTests
    {
        /// <summary>
        /// Path.Combine returns this path unchanged where it is rooted, as on Windows; elsewhere it
        /// is a file name inside the run's folder.
        /// </summary>
        const string EchoLog = @"d:\northwind\datafiles\bcxsql_error_Line.csv";

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestApp_UDTT." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static Process Start(string folder, string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        static string Run(string folder, params string[] args)
        {
            using (var process = Start(folder, "TestApp_UDTT.dll", args))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        // A 615-character journal line: reference, yyyymmdd date, 11-digit amount, then the debit-side
        // codes (offsets 27-307 and 595) and the credit-side codes (307-587 and 605).
        static string JournalLine(string reference, string date, string amount)
        {
            // The lengths add up as 8 + 8 + 11 = 27, then +280 = 307, +280 = 587, +8 = 595, +10 =
            // 605 and +10 = 615.
            return reference + date + amount + "DEBITFN".PadRight(280) + "CREDITFN".PadRight(280)
                + new string(' ', 8) + "DEBITPROJ".PadRight(10) + "CREDITPROJ".PadRight(10);
        }

        static string[] Post(string folder, string connectionString, params string[] journal)
        {
            File.WriteAllLines(Path.Combine(folder, "journal.txt"), journal);
            File.WriteAllText(Path.Combine(folder, "control.txt"),
                "short|line" + Environment.NewLine + connectionString + "|journal.txt|result.txt|AB" + Environment.NewLine);
            string output = Run(folder, "control.txt");
            // The program ends with DONE whether or not the database call worked, so the test
            // checks this first and leaves the outcome to the result file.
            Assert.EndsWith("DONE", output.TrimEnd());
            return output.Split(Environment.NewLine);
        }

        [Fact]
        public void FailedDatabaseCallIsReportedAfterTheRowsAreEchoed()
        {
            string folder = NewFolder();
            // Nothing is expected to answer on port 1, so the call fails within the 2-second
            // timeout and the result file gets the SqlException.
            Post(folder, "Data Source=127.0.0.1,1;Connect Timeout=2",
                JournalLine("12345678", "20240315", "00000123456"), JournalLine("87654321", "20241130", "00000000100"));

            string[] echo = File.ReadAllLines(Path.Combine(folder, EchoLog));
            Assert.Equal("WARN: Control file line has fewer than 4 values: 'short|line'", echo[0]);
            Assert.Equal(5, echo.Length);
            // Each journal line gives two rows, debit then credit; the date 20240315 gives period
            // 202403, and the amount 00000123456 reads as 1234.56, so two decimals are implied.
            Assert.StartsWith("1, 202403, 40, 01, AB1234AB5678, Northwind Payroll, Northwind Payroll, Northwind Payroll, 20240315, DEBITFN ", echo[1]);
            Assert.EndsWith(", DEBITPROJ , null, null, null, null, null, null, null, 1234.56, 0, null", echo[1]);
            Assert.StartsWith("2, 202403, 40, 01, AB1234AB5678, Northwind Payroll, Northwind Payroll, Northwind Payroll, 20240315, CREDITFN ", echo[2]);
            Assert.EndsWith(", CREDITPROJ, null, null, null, null, null, null, null, 0, 1234.56, null", echo[2]);
            Assert.StartsWith("3, 202411, 40, 01, AB8765AB4321, ", echo[3]);
            // The second line's amount 00000000100 reads as 1 by the same rule.
            Assert.EndsWith(", 1, 0, null", echo[3]);
            Assert.StartsWith("4, 202411, 40, 01, AB8765AB4321, ", echo[4]);
            Assert.EndsWith(", 0, 1, null", echo[4]);

            string[] result = File.ReadAllLines(Path.Combine(folder, "result.txt"));
            Assert.Equal("ERROR TYPE: System.Data.SqlClient.SqlException", result[0]);
            Assert.StartsWith("Message: ", result[1]);
        }

        [Fact]
        public void MissingControlFileEndsTheRunAfterTheBanner()
        {
            string folder = NewFolder();
            string noParameters = Run(folder);
            Assert.Contains("No Parameters", noParameters);
            // The run with no arguments and the run naming a missing file both must stop before
            // building the DataTable.
            foreach (string output in new[] { Run(folder, "missing.txt"), noParameters })
            {
                Assert.Contains("*** START OF PROCESSING ***", output);
                Assert.DoesNotContain("Preparing DataTable", output);
                Assert.EndsWith("DONE", output.TrimEnd());
            }
        }

        [Fact]
        public void JournalPostsThroughTheLedgerProcedure()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string folder = NewFolder();
            using (var server = Start(folder, "SqlServer.dll", port.ToString()))
            {
                try
                {
                    server.StandardOutput.ReadLine();
                    string[] output = Post(folder, $"Data Source=127.0.0.1,{port};User ID=sa;Password=x;Connect Timeout=5",
                        JournalLine("12345678", "20240315", "00000123456"), JournalLine("87654321", "20240315", "000001x3456"), "");

                    string[] echo = File.ReadAllLines(Path.Combine(folder, EchoLog)).Skip(1).ToArray();
                    Assert.Equal("WARN: Journal line 3 has fewer than 615 characters: ''", echo[4]);
                    echo = echo[..4];
                    Assert.Equal(new[] { "1", "2", "3", "4" }, echo.Select(row => row.Split(", ")[0]));
                    Assert.Equal(new[] { "1234.56, 0", "0, 1234.56", "0, 0", "0, 0" }, echo.Select(row => string.Join(", ", row.Split(", ")[25..27])));

                    string[] result = File.ReadAllLines(Path.Combine(folder, "result.txt"));
                    Assert.Equal("Batch Status: FAILED", result[0]);
                    Assert.Matches("^Batch Number: [0-9]+$", result[1]);
                    Assert.Equal(new[] { "Records Received: 4", "Records Validated: 2", "Records FAILED: 2" }, result[2..]);
                    Assert.Contains("             Return Status:  FAILED", output);
                    // Substring(14) drops the 14 characters of "Batch Number: ", leaving the
                    // number itself.
                    Assert.Contains("             Batch Number:  " + result[1].Substring(14), output);
                    Assert.Contains("             Records Received:  4", output);
                    Assert.Contains("             Records Validated:  2", output);
                    Assert.Contains("             Records FAILED:  2", output);
                }
                finally
                {
                    server.Kill();
                }
            }
        }
    }
}
