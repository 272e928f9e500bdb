/*
 * Reads a pipe-separated control file that gives a database connection string, a fixed-width
 * journal file, a result file and a reference prefix. It then turns each journal line into a debit
 * row and a credit row of equal amount in a DataTable. The table goes to a stored procedure as a
 * table-valued parameter, and the procedure's output status and counts are printed and written to
 * the result file. Main stores the last command-line argument in a shared static field before
 * calling writeToSP, which uses it as the control file path or falls back to a built-in default.
 * Warnings and an echo of every generated row are appended to a separate fixed log file, and the
 * run stops early when the control or journal file is missing.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;

namespace TestApp_UDTT
{
    class Program
    {
        /// <summary>
        /// Holds the one value Main hands to writeToSP, so Main must set it before the call.
        /// </summary>
        public static class Globals
        {
            /// <summary>
            /// Stays empty when no argument is given, and writeToSP then uses its default control
            /// file path.
            /// </summary>
            public static string stringcommand = "";
        }

        /// <summary>
        /// Runs the whole job in order: read the control file, build the rows from the journal,
        /// then call the procedure. A missing file or a control-file read error ends it with a
        /// return rather than an exception.
        /// </summary>
        static void writeToSP()
        {
            Console.WriteLine("*** START OF PROCESSING ***");

            DataTable dataTable = new DataTable();
            string sConnectionString = "";
            string sJournalFile = "";
            string sOutDataFile = "";
            string sLedgerdefault = "";
            // The first path is the log for warnings and row echoes, separate from the result file
            // named in the control file; the second is the control file used when no argument is
            // given.
            string sDefaultOutFile = @"d:\northwind\datafiles\bcxsql_error_Line.csv";
            string sDefaultInFile = @"d:\northwind\datafiles\bcxsqlinfile.csv";
            // Any non-empty argument replaces the default control path, even one that is only
            // spaces or quotes.
            if (Globals.stringcommand == "")
            {
                Console.WriteLine("No Parameters");
            }
            else
            {
                sDefaultInFile = Globals.stringcommand;
            }
            // Strips whitespace and then surrounding double quotes, so a quoted path works; an
            // argument of only quotes becomes empty and the run ends quietly on the next line.
            sDefaultInFile = sDefaultInFile?.Trim().Trim('\"');
            if (string.IsNullOrEmpty(sDefaultInFile)) return;
            if (!File.Exists(sDefaultInFile)) return;
            try
            {
                // FileShare.ReadWrite lets the control file be read while another process has it
                // open for writing; ASCII decoding turns any non-ASCII byte into '?'.
                using (var configFs = new FileStream(sDefaultInFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var configSr = new StreamReader(configFs, Encoding.ASCII))
                {
                    List<string> saConn = new List<string>();
                    List<string> saInFile = new List<string>();
                    List<string> saOutFile = new List<string>();
                    List<string> saLedger = new List<string>();

                    while (!configSr.EndOfStream)
                    {
                        string cfgLine = configSr.ReadLine();
                        if (cfgLine == null)
                        {
                            File.AppendAllText(sDefaultOutFile, "WARN: Null line read from control file." + Environment.NewLine);
                            break;
                        }

                        // Fields are not trimmed, so spaces around a '|' stay in the connection
                        // string, paths and prefix; fields after the fourth are ignored.
                        var values = cfgLine.Split('|');
                        if (values.Length < 4)
                        {
                            // log or skip malformed config line
                            File.AppendAllText(sDefaultOutFile, $"WARN: Control file line has fewer than 4 values: '{cfgLine}'" + Environment.NewLine);
                            continue;
                        }

                        // Every well-formed line is collected, but the current values are always
                        // read from index 0, so the first line with at least four fields wins and
                        // later lines have no effect.
                        saConn.Add(values[0]);
                        saInFile.Add(values[1]);
                        saOutFile.Add(values[2]);
                        saLedger.Add(values[3]);

                        // the first entry is used as the current one
                        sConnectionString = saConn[0];
                        sJournalFile = saInFile[0];
                        sOutDataFile = saOutFile[0];
                        sLedgerdefault = saLedger[0];
                    }
                }
            }
            catch (Exception e)
            {
                // Read errors are shown only on the console; nothing is written to either log and
                // no journal work starts.
                Console.WriteLine("ERROR TYPE: " + e.GetType()?.ToString());
                Console.WriteLine("Message: " + e.Message);
                return;
            }



            Console.WriteLine("---  Preparing DataTable...");
            dataTable.Clear();
            // Rows.Add below passes 28 values by position in exactly this column order, so adding,
            // removing or moving a column means changing both Rows.Add calls to match.
            dataTable.Columns.Add("UNIQUE_IDENTIFIER", typeof(long));
            dataTable.Columns.Add("FINANCIAL_PERIOD", typeof(string));
            dataTable.Columns.Add("LEDGER_TRANSACTION_TYPE", typeof(string));
            dataTable.Columns.Add("VENDOR_CODE", typeof(string));
            dataTable.Columns.Add("JOURNAL_REFERENCE", typeof(string));
            dataTable.Columns.Add("JOURNAL_DESCRIPTION_1", typeof(string));
            dataTable.Columns.Add("JOURNAL_DESCRIPTION_2", typeof(string));
            dataTable.Columns.Add("JOURNAL_DESCRIPTION_3", typeof(string));
            // The eight journal characters at offsets 8 to 15 are converted to this int column
            // when a row is added, so they must hold an integer.
            dataTable.Columns.Add("TRANSACTION_DATE", typeof(int));
            dataTable.Columns.Add("SCOA_FUNCTION_GUID", typeof(string));
            dataTable.Columns.Add("SCOA_FUND_GUID", typeof(string));
            dataTable.Columns.Add("SCOA_ITEM_GUID", typeof(string));
            dataTable.Columns.Add("SCOA_PROJECT_GUID", typeof(string));
            dataTable.Columns.Add("SCOA_COST_GUID", typeof(string));
            dataTable.Columns.Add("SCOA_REGION_GUID", typeof(string));
            dataTable.Columns.Add("ENTITY_COST_CENTRE_CODE", typeof(string));
            dataTable.Columns.Add("ENTITY_SUB_ITEM_CODE", typeof(string));
            dataTable.Columns.Add("ENTITY_PROJECT_CODE", typeof(string));
            dataTable.Columns.Add("FLEET_UNIT_CODE", typeof(string));
            dataTable.Columns.Add("FLEET_EXPENDITURE_INCOME_CODE", typeof(string));
            // The fleet, job, quantity and REPLACE_WITH_DEFAULT columns are given null in every
            // row built below.
            dataTable.Columns.Add("FLEET_READING", typeof(double));
            dataTable.Columns.Add("JOB_NUMBER", typeof(string));
            dataTable.Columns.Add("JOB_ACTIVITY_CODE", typeof(string));
            dataTable.Columns.Add("JOB_CATEGORY_CODE", typeof(string));
            dataTable.Columns.Add("QUANTITY", typeof(double));
            dataTable.Columns.Add("DEBIT_AMOUNT", typeof(double));
            dataTable.Columns.Add("CREDIT_AMOUNT", typeof(double));
            dataTable.Columns.Add("REPLACE_WITH_DEFAULT", typeof(bool));

            // Each journal line uses two identifiers, so line k of the accepted lines gets k*2-1
            // for its debit row and k*2 for its credit row.
            var uniqueIdentifier = 1;

            Console.WriteLine("*** PROCESSING JOURNAL ENTRIES ***");
            // If no valid control line was found this path is empty, and the run ends here as it
            // does when the journal file does not exist.
            sJournalFile = sJournalFile?.Trim().Trim('\"');
            if (!File.Exists(sJournalFile))
            {
                File.AppendAllText(sDefaultOutFile, $"WARN: Journal file not found: '{sJournalFile}'" + Environment.NewLine);
                return;
            }
            // With ASCII decoding each byte is one character, so the fixed offsets below are byte
            // offsets; a non-ASCII byte becomes '?' but keeps its position.
            using (var reader = new StreamReader(sJournalFile, Encoding.ASCII))
            {
                // i counts every line read, skipped ones included, and is only used to name lines
                // in warnings.
                for (int i = 1; !reader.EndOfStream; i++)
                {

                    string line = reader.ReadLine();
                    // A blank or short line is logged and skipped, so the other lines are still posted.
                    if (line.Length < 615)
                    {
                        File.AppendAllText(sDefaultOutFile, $"WARN: Journal line {i} has fewer than 615 characters: '{line}'" + Environment.NewLine);
                        continue;
                    }
                    string sTransactionDate, sSCOA_FUNCTION_GUID, sSCOA_FUND_GUID, sSCOA_ITEM_GUID, sSCOA_PROJECT_GUID, sSCOA_COST_GUID,
                                    sSCOA_REGION_GUID, sEntityCostCentreCode, sEntitySubItemCode, sEntityProjectCode,
                                    sCreditSCOA_FUNCTION_GUID, sCreditSCOA_FUND_GUID, sCreditSCOA_ITEM_GUID, sCreditSCOA_PROJECT_GUID,
                                    sCreditSCOA_COST_GUID, sCreditSCOA_REGION_GUID, sCreditEntityCostCentreCode, sCreditEntitySubItemCode,
                                    sCreditEntityProjectCode, sFinancialPeriod;

                    // Fixed-width layout: every line here has at least 615 characters.
                    string sPartOne = line.Substring(0, 4);
                    // The first two 4-character fields are used only to build the journal
                    // reference.
                    string sPartTwo = line.Substring(4, 4);
                    sTransactionDate = line.Substring(8, 8);
                    // Offsets 27 to 266 hold six 40-character fields for the debit row and 267 to
                    // 286 two 10-character codes; they are kept untrimmed, padding included.
                    sSCOA_FUNCTION_GUID = line.Substring(27, 40);
                    sSCOA_FUND_GUID = line.Substring(67, 40);
                    sSCOA_ITEM_GUID = line.Substring(107, 40);
                    sSCOA_PROJECT_GUID = line.Substring(147, 40);
                    sSCOA_COST_GUID = line.Substring(187, 40);
                    sSCOA_REGION_GUID = line.Substring(227, 40);
                    sEntityCostCentreCode = line.Substring(267, 10);
                    sEntitySubItemCode = line.Substring(277, 10);
                    // Offsets 307 to 566 repeat the same six 40-character and two 10-character
                    // layout for the credit row; characters 287 to 306 and 567 to 594 are never
                    // read.
                    sCreditSCOA_FUNCTION_GUID = line.Substring(307, 40);
                    sCreditSCOA_FUND_GUID = line.Substring(347, 40);
                    sCreditSCOA_ITEM_GUID = line.Substring(387, 40);
                    sCreditSCOA_PROJECT_GUID = line.Substring(427, 40);
                    sCreditSCOA_COST_GUID = line.Substring(467, 40);
                    sCreditSCOA_REGION_GUID = line.Substring(507, 40);
                    sCreditEntityCostCentreCode = line.Substring(547, 10);
                    sCreditEntitySubItemCode = line.Substring(557, 10);
                    // Both project codes sit at the end, 595 to 604 for debit and 605 to 614 for
                    // credit, which is why a line needs at least 615 characters.
                    sEntityProjectCode = line.Substring(595, 10);
                    sCreditEntityProjectCode = line.Substring(605, 10);
                    // The period is the first six of the eight date characters, so a date field
                    // "12345678" gives period "123456".
                    sFinancialPeriod = line.Substring(8, 6);
                    // The amount is nine whole digits and two decimals with an implied point:
                    // "000012345" and "67" become "000012345.67" and parse to 12345.67. A leading
                    // sign is allowed, but no inner spaces or thousands separators.
                    string wholePart = line.Substring(16, 9);
                    string decimalPart = line.Substring(25, 2);
                    // Commas become dots so the invariant-culture parse reads a decimal point.
                    string sDebitAmountNumberString = (wholePart + "." + decimalPart).Trim().Replace(',', '.');
                    double calculatedDebitAmount;
                    // A field that does not parse, such as all spaces, gives 0.0, and the line
                    // still posts two rows with a zero amount.
                    if (!double.TryParse(
                        sDebitAmountNumberString,
                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture,
                        out calculatedDebitAmount))
                    {
                        calculatedDebitAmount = 0.0;
                    }

                    string sJournalReference = sLedgerdefault + sPartOne + sLedgerdefault + sPartTwo;
                    // Keeps the first 12 characters of prefix + first 4 + prefix + next 4; with a
                    // prefix "AB", line chars "1234" and "5678" give "AB1234AB5678". A prefix shorter
                    // than 2 characters leaves the whole, shorter string.
                    sJournalReference = sJournalReference.Substring(0, Math.Min(12, sJournalReference.Length)); //string has no more than 12 characters
                    // The debit row carries the debit-side codes, the amount in DEBIT_AMOUNT and 0
                    // in CREDIT_AMOUNT; type "40", vendor "01" and the repeated description text
                    // are fixed for every row.
                    dataTable.Rows.Add(uniqueIdentifier, sFinancialPeriod,
                        "40", @"01", sJournalReference, @"Northwind Payroll", @"Northwind Payroll", @"Northwind Payroll",
                        sTransactionDate, sSCOA_FUNCTION_GUID, sSCOA_FUND_GUID, sSCOA_ITEM_GUID,
                        sSCOA_PROJECT_GUID, sSCOA_COST_GUID, sSCOA_REGION_GUID,
                        sEntityCostCentreCode, sEntitySubItemCode, sEntityProjectCode,
                        null, null, null, null, null, null, null,
                        calculatedDebitAmount, 0, null);

                    // The echo lists the row's values in column order, with the amount formatted
                    // in the current culture, unlike the invariant parse above.
                    Console.WriteLine($"{uniqueIdentifier}, {sFinancialPeriod}, 40, 01, {sJournalReference}, " +
                        $"Northwind Payroll, Northwind Payroll, Northwind Payroll, {sTransactionDate}, {sSCOA_FUNCTION_GUID}, {sSCOA_FUND_GUID}, {sSCOA_ITEM_GUID}, {sSCOA_PROJECT_GUID}," +
                        $" {sSCOA_COST_GUID}, {sSCOA_REGION_GUID}, {sEntityCostCentreCode}, {sEntitySubItemCode}, " +
                        $"{sEntityProjectCode}, null, null, null, null, null, null, null, {calculatedDebitAmount}, 0, null");

                    // Row echoes go to the same log as the warnings, not to the result file named
                    // in the control file.
                    string logLine = uniqueIdentifier + ", " + sFinancialPeriod + ", " + "40" + ", " + @"01" + ", " + sJournalReference + ", " +
                        @"Northwind Payroll" + ", " + @"Northwind Payroll" + ", " + @"Northwind Payroll" + ", " +
                        sTransactionDate + ", " + sSCOA_FUNCTION_GUID + ", " + sSCOA_FUND_GUID + ", " + sSCOA_ITEM_GUID + ", " +
                        sSCOA_PROJECT_GUID + ", " + sSCOA_COST_GUID + ", " + sSCOA_REGION_GUID + ", " + sEntityCostCentreCode +
                        ", " + sEntitySubItemCode + ", " + sEntityProjectCode + ", null, null, null, null"
                        + ", null, null, null, " + calculatedDebitAmount + ", " + "0" + ", null" + Environment.NewLine;
                    File.AppendAllText(sDefaultOutFile, logLine);
                    // Incrementing here, between the two Rows.Add calls, keeps the credit row's
                    // identifier one above its debit row.
                    uniqueIdentifier = uniqueIdentifier + 1;

                    // The credit row repeats the period, reference, date and fixed texts, takes
                    // the credit-side codes, and swaps the amount into CREDIT_AMOUNT with 0 as
                    // debit, so each line balances.
                    dataTable.Rows.Add(uniqueIdentifier, sFinancialPeriod,
                        "40", @"01", sJournalReference, @"Northwind Payroll", @"Northwind Payroll", @"Northwind Payroll",
                        sTransactionDate, sCreditSCOA_FUNCTION_GUID, sCreditSCOA_FUND_GUID, sCreditSCOA_ITEM_GUID,
                        sCreditSCOA_PROJECT_GUID, sCreditSCOA_COST_GUID, sCreditSCOA_REGION_GUID,
                        sCreditEntityCostCentreCode, sCreditEntitySubItemCode, sCreditEntityProjectCode,
                        null, null, null, null, null, null, null,
                        0, calculatedDebitAmount, null);
                    Console.WriteLine($"{uniqueIdentifier}, {sFinancialPeriod}, 40, 01, {sJournalReference}, Northwind Payroll, " +
                        $"Northwind Payroll, Northwind Payroll, {sTransactionDate}, {sCreditSCOA_FUNCTION_GUID}, {sCreditSCOA_FUND_GUID}, " +
                        $"{sCreditSCOA_ITEM_GUID}, {sCreditSCOA_PROJECT_GUID}, {sCreditSCOA_COST_GUID}, {sCreditSCOA_REGION_GUID}, {sCreditEntityCostCentreCode}, {sCreditEntitySubItemCode}, " +
                        $"{sCreditEntityProjectCode}, null, null, null, null, null, null, null, 0, {calculatedDebitAmount}, null");

                    logLine = uniqueIdentifier + ", " + sFinancialPeriod + ", " + "40" + ", " + @"01" + ", " + sJournalReference + ", " +
                        @"Northwind Payroll" + ", " + @"Northwind Payroll" + ", " + @"Northwind Payroll" + ", " +
                        sTransactionDate + ", " + sCreditSCOA_FUNCTION_GUID + ", " + sCreditSCOA_FUND_GUID + ", " + sCreditSCOA_ITEM_GUID + ", " +
                        sCreditSCOA_PROJECT_GUID + ", " + sCreditSCOA_COST_GUID + ", " + sCreditSCOA_REGION_GUID + ", " + sCreditEntityCostCentreCode +
                        ", " + sCreditEntitySubItemCode + ", " + sCreditEntityProjectCode + ", null, null, null, null"
                        + ", null, null, null, " + 0 + ", " + calculatedDebitAmount + ", null" + Environment.NewLine;
                    File.AppendAllText(sDefaultOutFile, logLine);
                    // Prepares the next line's debit identifier.
                    uniqueIdentifier = uniqueIdentifier + 1;
                }
            }
            // Marks every added row Unchanged before the table is sent.
            dataTable.AcceptChanges();

            //************************************************************************************
            //  WRITE to STORED PROCEDURE                                                   //***
            //************************************************************************************
            Console.WriteLine("--- Execution of Stored Procedure...");
            Console.WriteLine("     --- Executing Stored Procedure");

            try
            {
                // The connection string is the first field of the first valid control line;
                // reaching this point means such a line was found, since otherwise the journal
                // path was empty and the run returned.
                using (SqlConnection conn = new SqlConnection(sConnectionString))
                {
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "[dbo].[P_F_G_UPD_LEDGER_JOURNAL]";
                    // CommandTimeout is in seconds, so the call may run up to 5000 seconds before
                    // it fails.
                    cmd.CommandTimeout = 5000;

                    Console.WriteLine("     --- Building Parameter List");
                    // Empties or creates the result file, so it holds only this run's results; the
                    // catch below also appends to it.
                    File.WriteAllText(sOutDataFile, "");
                    cmd.Parameters.Clear();
                    // A DataTable passed to AddWithValue is sent as a structured, table-valued
                    // parameter.
                    cmd.Parameters.AddWithValue("@ttLedgerJournal", dataTable);
                    cmd.Parameters.AddWithValue("@chvVendorCode", @"01");
                    cmd.Parameters.AddWithValue("@bitTestRun", 0);
                    // These five output parameters are filled by the procedure and can only be
                    // read after ExecuteNonQuery returns.
                    cmd.Parameters.Add("@chvReturnStatus", SqlDbType.VarChar, 50).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intBatchNumber", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intRecordsReceived", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intRecordsValidated", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@intRecordsFailed", SqlDbType.Int).Direction = ParameterDirection.Output;
                    // Statistics must be enabled before Open and the call so that ExecutionTime
                    // covers the procedure call.
                    conn.StatisticsEnabled = true;
                    conn.Open();
                    Console.WriteLine("     --- Connection Opened");
                    cmd.ExecuteNonQuery();
                    // ExecutionTime is in milliseconds, and the integer division truncates, so
                    // 4999 ms shows as 4 seconds.
                    long executionTime = (long)conn.RetrieveStatistics()["ExecutionTime"] / 1000;
                    Console.WriteLine("     --- Completed Updating the database...");
                    // A null output value is DBNull, whose ToString gives an empty string, so the
                    // line prints with no value rather than failing.
                    Console.WriteLine("             Return Status:  " + cmd.Parameters["@chvReturnStatus"].Value.ToString());
                    Console.WriteLine("             Batch Number:  " + cmd.Parameters["@intBatchNumber"].Value.ToString());
                    Console.WriteLine("             Records Received:  " + cmd.Parameters["@intRecordsReceived"].Value.ToString());
                    Console.WriteLine("             Records Validated:  " + cmd.Parameters["@intRecordsValidated"].Value.ToString());
                    Console.WriteLine("             Records FAILED:  " + cmd.Parameters["@intRecordsFailed"].Value.ToString());
                    Console.WriteLine();
                    Console.WriteLine("             EXECUTION TIME:  " + executionTime.ToString() + " seconds");

                    // Writes the same five results to the result file in the order they were
                    // printed.
                    string logLine = "Batch Status: " + cmd.Parameters["@chvReturnStatus"].Value.ToString() + Environment.NewLine;
                    File.AppendAllText(sOutDataFile, logLine);
                    logLine = "Batch Number: " + cmd.Parameters["@intBatchNumber"].Value.ToString() + Environment.NewLine;
                    File.AppendAllText(sOutDataFile, logLine);
                    logLine = "Records Received: " + cmd.Parameters["@intRecordsReceived"].Value.ToString() + Environment.NewLine;
                    File.AppendAllText(sOutDataFile, logLine);
                    logLine = "Records Validated: " + cmd.Parameters["@intRecordsValidated"].Value.ToString() + Environment.NewLine;
                    File.AppendAllText(sOutDataFile, logLine);
                    logLine = "Records FAILED: " + cmd.Parameters["@intRecordsFailed"].Value.ToString() + Environment.NewLine;
                    File.AppendAllText(sOutDataFile, logLine);

                    conn.Dispose();
                }
            }
            catch (Exception e)
            {
                // Errors from connecting or executing are printed and appended to the result file,
                // and the method returns instead of rethrowing, so Main still prints DONE.
                Console.WriteLine("ERROR TYPE: " + e.GetType()?.ToString());
                string logLine = "ERROR TYPE: " + e.GetType()?.ToString() + Environment.NewLine;
                File.AppendAllText(sOutDataFile, logLine);
                Console.WriteLine("Message: " + e.Message);
                logLine = "Message: " + e.Message + Environment.NewLine;
                File.AppendAllText(sOutDataFile, logLine);
                return;
            }
        }
        /// <summary>
        /// Runs writeToSP once after recording the arguments; the program takes no other input.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Number of command line parameters = {0}", args.Length);
            // Each argument overwrites the last, so only the final argument is used as the control
            // file path.
            foreach (string s in args)
            {
                Console.WriteLine(s);
                Globals.stringcommand = s;
            }
            writeToSP();
            Console.WriteLine("DONE");
        }
    }
}
