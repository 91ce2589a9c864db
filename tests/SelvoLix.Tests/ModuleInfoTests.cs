using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace SelvoLix.Tests
{
    public class ModuleInfoTests
    {
        [Fact]
        public void ListsModulesInSubfoldersOfModulesWithTheirCreationTime()
        {
            string site = Path.Combine(Path.GetTempPath(), "selvolix-site-" + Guid.NewGuid().ToString("N"));
            string outage = Path.Combine(site, "Modules", "Outage", "Outage.dll");
            string report = Path.Combine(site, "Modules", "Reports", "Report.dll");
            foreach (var file in new[] { outage, report })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "module");
            }
            File.WriteAllText(Path.Combine(site, "Modules", "Loose.dll"), "skipped");

            // Under Mono, once System.Web's HttpRuntime starts, ConfigurationManager reads the web
            // site's configuration for the rest of the AppDomain (App.config settings then read
            // null), so the HttpContext is set up in a throwaway AppDomain.
            var domain = AppDomain.CreateDomain("ModuleInfoSite", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var lister = (SiteModuleLister)domain.CreateInstanceAndUnwrap(
                    typeof(SiteModuleLister).Assembly.FullName, typeof(SiteModuleLister).FullName);
                string[] names;
                DateTime[] dates;
                lister.List(site, out names, out dates);

                Assert.Equal(new[] { "Outage", "Report" }, names);
                Assert.Equal(new[] { File.GetCreationTimeUtc(outage), File.GetCreationTimeUtc(report) }, dates);
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(site, true);
            }
        }

        public class SiteModuleLister : MarshalByRefObject
        {
            public void List(string site, out string[] names, out DateTime[] dates)
            {
                AppDomain.CurrentDomain.SetData(".appPath", site);
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));
                try
                {
                    var modules = ModuleInfo.getModuleInfoList().OrderBy(m => m.ModuleName).ToList();
                    names = modules.Select(m => m.ModuleName).ToArray();
                    dates = modules.Select(m => m.BuildDate).ToArray();
                }
                finally
                {
                    HttpContext.Current = null;
                }
            }
        }
    }
}
