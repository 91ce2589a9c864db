/*
 * Converts a PDF to SWF by running an external converter at a fixed path and waiting for it to
 * exit. Both file names are joined to workingDirectory by plain concatenation, so it needs a
 * trailing separator, e.g. "C:\work\" plus "a.pdf".
 */
using System;
using System.IO;
using System.Diagnostics;

namespace SelvoLix
{
    public class PDF2SWF
    {

        public static bool ConvertPDF(string inputFile, string outputFile, string workingDirectory)
        {
            Process process = new Process();
            process.EnableRaisingEvents = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.FileName = "C:\\Program Files\\SWFTools\\pdf2swf.exe";
            process.StartInfo.Arguments = QuoteArgument(workingDirectory + inputFile) + " -o " + QuoteArgument(workingDirectory + outputFile) + " -T 9 -f";

            

            // A missing converter throws instead of returning false.
            if (File.Exists(process.StartInfo.FileName))
            {
                try
                {
                    process.Start();
                    // Its output is read and dropped, so a full pipe never blocks the converter.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                catch (Exception er)
                {
                    throw new Exception("Generate Report Preview Failed", er);
                }
            }
            else
            {
                throw new Exception(process.StartInfo.FileName + " Not Found");
            }
            // Waits with no timeout.
            process.WaitForExit();
            // A non-zero exit code means the tool wrote no SWF file.
            bool converted = process.ExitCode == 0;
            // Close releases the process resources after the exit code has been read.
            process.Close();
            return converted;
        }

        /// <summary>
        /// Removes embedded quotes and wraps the value in quotes, so a path with spaces stays one
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", string.Empty) + "\"";
        }
    }
}
