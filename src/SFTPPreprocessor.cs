using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PririVio
{
    [
        Guid("ED53696F-0ED2-4030-ACF6-02D95A2731A0"),
        ProgId("PririVio.SFTPPreprocessor"),
        ClassInterface(ClassInterfaceType.None),
        ComVisible(true)
    ]
    public class SFTPPreprocessor : SQLSuiteEventLib.IReportEventPreprocessor
    {
        public void ProcessFile(string inputFileName, string outputFileName, string reportGuid)
        {
            string FilePath = @"C:\PririVio\SFTPPreprocessor";
            string PathPrefix = "";
            bool VESMode = false;

            if (!(Directory.Exists(FilePath)))
            {
                Directory.CreateDirectory(FilePath);
            }

            // The log is opened in append mode before the try, so a failure here is neither caught
            // nor logged.
            StreamWriter outfile = new StreamWriter(FilePath + @"\PririVio.SFTPPreprocessor.log", true);

            outfile.WriteLine(DateTime.Now + " PririVio SFTPPreprocessor Log Started!");

            // Braces are removed so the GUID can be part of a file name.
            reportGuid = reportGuid.Replace("{", "");
            reportGuid = reportGuid.Replace("}", "");

            outfile.WriteLine(DateTime.Now + " Parameters passed are (input,output,guid): " + inputFileName + "," + outputFileName + "," + reportGuid);
            try
            {
                if (!(Directory.Exists(FilePath + @"\ENCRYPTION_QUEUE")))
                {
                    Directory.CreateDirectory(FilePath + @"\ENCRYPTION_QUEUE");
                }
                if (!(Directory.Exists(FilePath + @"\TEMP")))
                {
                    Directory.CreateDirectory(FilePath + @"\TEMP");
                }
                
                //Sometimes the preprocessor is being run from differnt machines - EG GPO deployed from one machine but data is being generated from another.
                //This breaks some stuff as paths could be named differently. To support this multiple machine (EG VES) mode, we use a machine name sensing
                //and if the machine name is called VTS-whatever then assume multiple machine mode. Then append the practice code at the end.

                outfile.WriteLine(DateTime.Now.ToString() + " Multiple host system check...");

                // These hosts set VESMode but leave PathPrefix empty, so their queue stays local.
                if (Environment.MachineName.ToUpper() == "HCS-APO001" || Environment.MachineName.ToUpper() == "DCS-APO001") //Machine is not VES, but EVMERIA SERVER. We append the practice code to the filename, but write to local queue.
                {
                    outfile.WriteLine(DateTime.Now.ToString() + " VES host EVMERIA SERVER detected (support manual upload method)...");
                    VESMode = true;
                }

                string[] splitInputFilePath = inputFileName.Split(Path.DirectorySeparatorChar);

                string PracticeCode = "";

                foreach (string c in splitInputFilePath)
                {
                    if (c.Length == 6)
                    {
                        //check if last 5 are numeric
                        double ignore;
                        // Only the last five characters must parse as a double, and the first may
                        // be anything. With C:\Data\A12345\report.pdf the code is "A12345". If
                        // several segments match, the last one wins.
                        bool valid = double.TryParse(c.Substring(1, 5), out ignore);
                        if (valid == true)
                        {
                            PracticeCode = c;
                        }
                    }
                }

                // This runs after the path scan so that, on these hosts, the INI file name takes
                // priority over the path.
                if (Environment.MachineName.ToUpper().StartsWith("VTS-")) //Check the first 4 characters of the machine name, if VTS- then assume its a VES multiple host system.
                {
                    outfile.WriteLine(DateTime.Now.ToString() + " VES Terminal Server detected, obtaining Practice Code from SQL Suite configuration file and modifying encryption queue path for EVMERIA SERVER...");
                    VESMode = true;
                    PathPrefix = @"\\APOLLOSVR"; // On VES, destination is on the evmeria server.

                    //Check the ini file names for the practice code:
                    string iniFolder = @"O:\EvmeriaShared\Apollosoft\SQLSuite"; // hardcoding here because the INI file used to have an extra folder many years ago
                    if (Directory.Exists(iniFolder))
                    {
                        string[] PracticeCodeFiles = Directory.GetFiles(iniFolder);
                        foreach (string practiceCodeFile in PracticeCodeFiles)
                        {
                            // Loop throug all PracticeCodes in APOLLOSVR
                            if (Path.GetExtension(practiceCodeFile).ToUpper() == ".INI" && Path.GetFileName(practiceCodeFile).Length == 16)
                            {
                                // Is practice code .ini file
                                string result = Path.GetFileName(practiceCodeFile).Substring(6, 6); // Get the practice code from the ini file part of the path
                                //check if last 5 are numeric
                                double ignore;
                                bool valid = double.TryParse(result.Substring(1, 5), out ignore);
                                if (valid == true)
                                {
                                    // The last matching INI file wins, and it replaces any code
                                    // found in the input path.
                                    PracticeCode = result;
                                }
                            }
                        }
                    }
                }

                if (PracticeCode != "")
                {
                    outfile.WriteLine(DateTime.Now.ToString() + " Multiple hosts detected, appending Practice Code to file...");
                    outfile.WriteLine(DateTime.Now.ToString() + " Practice Code for this file is: " + PracticeCode);
                    // The trailing underscore keeps the practice code a separate field in the
                    // queue file name.
                    PracticeCode = PracticeCode + "_";
                }

                // With no code found in VES mode, nothing is queued, but the output copy below
                // still runs.
                if (VESMode && PracticeCode == "") // Didn't find Practice Code in VES
                {
                    outfile.WriteLine(DateTime.Now.ToString() + " Practice Code not found on multiple host system (VES). Unable to continue.");
                }
                else
                {
                    // A fresh GUID keeps queue names unique even when the same report is processed
                    // twice. An example name is ReportGuid_NewGuid_A12345_report.pdf, with the
                    // practice code segment omitted when none was found.
                    string encryptionGuid = Guid.NewGuid().ToString();
                    if (PathPrefix == "")
                    {
                        PathPrefix = FilePath;
                    }



                    //Copy File to ENCRYPTION QUEUE
                    string encryptionPath = PathPrefix + @"\ENCRYPTION_QUEUE\" + reportGuid + "_" + encryptionGuid + "_" + PracticeCode + Path.GetFileName(inputFileName);

                    outfile.WriteLine(DateTime.Now.ToString() + " Copying file to ENCRYPTION_QUEUE folder (" + encryptionPath + ")...");
                    File.Copy(inputFileName, encryptionPath, true);
                    outfile.WriteLine(DateTime.Now.ToString() + " Copy complete.");

                }

                //We still have to copy it back out to stop the EventLib from entering into the F1 Rule:

                outfile.WriteLine(DateTime.Now.ToString() + " Copying file to keep A2 EventLib happy (F1 Rule legacy support).");
                if (!(Directory.Exists(Path.GetDirectoryName(outputFileName))))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(outputFileName));
                }
                // A failed queue copy throws past this step, so the output copy never happens.
                File.Copy(inputFileName, outputFileName, true);
                outfile.WriteLine(DateTime.Now.ToString() + " Copy complete.");
                outfile.WriteLine(DateTime.Now.ToString() + " All Done!");
            }
            catch (Exception ex)
            {
                // The exception is logged, then passed on so the caller sees the failure.
                outfile.WriteLine(DateTime.Now.ToString() + " " + ex);
                throw;
            }
            finally
            {
                // Closing flushes the log even after a failure.
                outfile.Close();
            }
        }
    }
}
