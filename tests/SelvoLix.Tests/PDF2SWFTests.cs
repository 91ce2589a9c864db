using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SelvoLix.Tests
{
    public class PDF2SWFTests
    {
        private const string ConverterPath = "C:\\Program Files\\SWFTools\\pdf2swf.exe";

        [Fact]
        public void ConvertsWithTheConverterAndThrowsNotFoundWithoutIt()
        {
            string work = Path.Combine(Path.GetTempPath(), "selvolix-pdf-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(work);
            // 2000 pages: the converter's page notices are more than a pipe's buffer holds.
            var pages = new StringBuilder();
            for (int page = 2; page <= 2001; page++)
                pages.Append(page).Append(" 0 obj << /Type /Page >> endobj\n");
            File.WriteAllText(Path.Combine(work, "report.pdf"), "%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\n" + pages + "trailer << /Root 1 0 R >>\n%%EOF\n");

            // Under Mono, File.Exists looks for a file literally named with the backslashes in the
            // current directory, while Process.Start runs ./C:/Program Files/SWFTools/pdf2swf.exe.
            string cwd = Directory.GetCurrentDirectory();
            string literal = Path.Combine(cwd, ConverterPath);
            string folders = Path.Combine(cwd, "C:");
            string exe = Path.Combine(folders, "Program Files", "SWFTools", "pdf2swf.exe");
            bool madeFolders = !Directory.Exists(folders);
            try
            {
                var missing = Assert.ThrowsAny<Exception>(() => PDF2SWF.ConvertPDF("report.pdf", "report.swf", work));
                Assert.EndsWith("Not Found", missing.Message);

                string stub = Path.Combine(StandIn.RepositoryRoot(), "stubs", "pdf2swf");
                Symlink(stub, literal);
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                Symlink(stub, exe);

                var convert = Task.Run(() => PDF2SWF.ConvertPDF("report.pdf", "report.swf", work));
                Assert.True(convert.Wait(TimeSpan.FromSeconds(30)), "pdf2swf did not finish");
                Assert.True(convert.Result);

                byte[] swf = File.ReadAllBytes(Path.Combine(work, "report.swf"));
                Assert.Equal("FWS", Encoding.ASCII.GetString(swf, 0, 3));
            }
            finally
            {
                File.Delete(literal);
                if (madeFolders && Directory.Exists(folders))
                    Directory.Delete(folders, true);
                else if (File.Exists(exe))
                    File.Delete(exe);
                Directory.Delete(work, true);
            }
        }

        private static void Symlink(string target, string link)
        {
            using (var ln = Process.Start(new ProcessStartInfo("ln", "-sf \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
            {
                ln.WaitForExit();
                Assert.Equal(0, ln.ExitCode);
            }
        }
    }
}
