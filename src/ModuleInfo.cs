/*
 * Lists the files under the site's /Modules folder as module records holding a name and a UTC
 * creation time. getModuleInfoList maps the virtual path to disk through the current HTTP context,
 * so it needs a request in progress, and FileList walks the folder tree to collect full file
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web;

namespace SelvoLix
{
    class ModuleInfo
    {

        public ModuleInfo()
        {
        }


        //Get List
        public static List<LANSARAModule> getModuleInfoList()
        {
            FileList myfilelist = new FileList(HttpContext.Current.Server.MapPath("/Modules"));

            // ModuleName is the file name without extension, so "Modules\Billing\Report.dll" gives
            // "Report"; BuildDate is the file's creation time.
            return myfilelist.Files.Select(f => new LANSARAModule()
            {
                ModuleName = Path.GetFileNameWithoutExtension(f),
                BuildDate = File.GetCreationTimeUtc(f)
            }).ToList();

        }

        //Called from static method getModuleInfoList()
        internal class FileList
        {
            private List<string> _files = new List<string>();

            public FileList()
            {
            }


            public FileList(string path)
            {
                loadPath(path);
            }


            public void loadPath(string path)
            {
                _files.Clear();
                DirSearch(path);
            }

            public List<string> Files
            {
                get { return _files; }
                // The setter ignores its value.
                set { }
            }

            // Recursive method.
            private void DirSearch(string sDir)
            {
                try
                {
                    // Only files inside subfolders, at any depth, are collected; files lying
                    // directly in the starting folder are not.
                    foreach (string d in Directory.GetDirectories(sDir))
                    {
                        foreach (string f in Directory.GetFiles(d))
                        {
                            _files.Add(f);
                        }
                        DirSearch(d);
                    }
                }
                catch (System.Exception excpt)
                {
                    // An error stops the walk of this folder's remaining subfolders; it is written
                    // to the console and the files found so far are kept.
                    Console.WriteLine(excpt.Message);
                }
            } //end of DirSearch

        }
    }

    class LANSARAModule
    {
        //Fields
        private string _moduleName;
        private DateTime _buildDate;

        //Constructor
        public LANSARAModule()
        { }


        // Full Constructor
        public LANSARAModule(string moduleName, DateTime buildDate)
        {
            _moduleName = moduleName;
            _buildDate = buildDate;
        }


        //Properties

        public string ModuleName
        {
            get { return _moduleName; }
            set { _moduleName = value; }
        }


        public DateTime BuildDate
        {
            get { return _buildDate; }
            set { _buildDate = value; }
        }



    }

}
