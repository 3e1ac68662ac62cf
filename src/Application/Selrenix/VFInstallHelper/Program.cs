/*
 * Prepares an installed application for use. It reads an application name and an install path from
 * the command line and opens install.log in the install path. It then runs a converter executable
 * to create a settings file under the common application data folder when none exists, grants the
 * built-in Users group full control over that data folder tree, and points two .exe.config files
 * at the settings file. The steps run in this order because the config files receive the path that
 * the conversion step returns. Progress lines go through WriteEntry and WriteResult, which share
 * the static log writer and only write to the log once it is open.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;

namespace VFInstallHelper
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("==================================================");
            Console.WriteLine("|           TelbeRen Installation Helper         |");
            Console.WriteLine("|------------------------------------------------|");
            Console.WriteLine("|            Version: 1.0 (2010-07-07)           |");
            Console.WriteLine("==================================================");
            Console.ResetColor();

            try
            {
                WriteEntry("Detecting ValiFrame application directory");

                // CommonApplicationData is the machine-wide folder shared by all users, so the
                // settings and the permission changes below apply to every account.
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string path = Path.Combine(appDataPath, @"TelbeRen\ValiFrame");

                WriteResult(EntryE.Ok);

                // setup parameter variables
                string applicationName = "";
                string installPath = "";

                // parse commandline for setting variables
                for (int i = 0; i < args.Length; i++)
                {
                    // Matching uses Contains on the lowercased argument, so "-app", "/APP" or
                    // "--app" all work, and the following argument is consumed as the value; "app"
                    // is tested first, so an argument containing both substrings sets the
                    // application name.
                    if (args[i].ToLower().Contains("app") && i + 1 != args.Length)
                    {
                        applicationName = args[i + 1];
                        i++;
                    }
                    else if (args[i].ToLower().Contains("ip") && i + 1 != args.Length)
                    {
                        installPath = args[i + 1];
                        i++;
                    }
                }

                // check whether both, application name and install path are specified
                if (applicationName == "" || installPath == "")
                {
                    // If either value is missing, the usage text is shown and 0 is returned, the
                    // same code as success, before any log file is created.
                    DisplayUsage();

                    Wait();

                    // Every return in Main is preceded by Wait, so the process always blocks on a
                    // key press and needs an interactive console.
                    return 0;
                }

                // setup log file
                m_Writer = new StreamWriter(Path.Combine(installPath, "install.log"));

                // trigger the converter executable to convert the registry key to xml files
                // if not yet existing
                string configFilePath = ConvertRegistryToSettingFile(applicationName, path, installPath);

                try
                {
                    // to secure ValiFrame from various problems we adjust the write permission on the folder
                    WriteEntry("Adjusting security permissions for data folder");
                    // Only access denial is handled here; any other exception from the permission
                    // walk falls through to the outer catch, which also returns -1.
                    AdjustFolderSecurityPermissions(path);
                    WriteResult(EntryE.Ok);
                }
                catch (UnauthorizedAccessException e)
                {
                    WriteResult(EntryE.Fail);
                    Console.WriteLine("Could not adjust security permissions!" + e);
                    Wait();
                    return -1;
                }

                // modify app.config files    
                try
                {
                    WriteEntry("Modifying app.config files");
                    ModifyAppConfigFiles(configFilePath, installPath);
                    WriteResult(EntryE.Ok);
                }
                catch (Exception e)
                {
                    WriteResult(EntryE.Fail);
                    Console.WriteLine(e.ToString());
                    Wait();
                    return -1;
                }

                Wait();

                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                
                Wait();

                return -1;
            }
        }

        private static void Wait()
        {
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();
        }

        private static void ModifyAppConfigFiles(string configFilePath, string installPath)
        {
            string valiFrameConfigPath = Path.Combine(installPath, "ValiFrame.exe.config");
            string stationConfiguratorConfigPath = Path.Combine(installPath, "StationConfigurator.exe.config");

            // Both files must exist in the install path; a missing file throws from the
            // StreamReader, and the caller reports FAIL.
            ModifyAppConfigFile(valiFrameConfigPath, configFilePath);
            ModifyAppConfigFile(stationConfiguratorConfigPath, configFilePath);
        }

        private static void ModifyAppConfigFile(string path, string configFilePath)
        {
            // open file
            StreamReader reader = new StreamReader(path);
            string config = reader.ReadToEnd();
            reader.Close();

            // check whether it has our entry or not
            int index = config.IndexOf("ConfigFilePath");

            // modify xml
            XmlDocument doc = new XmlDocument();
            // Loading the raw text into XmlDocument with default settings drops insignificant
            // whitespace, so the rewritten file loses its original indentation.
            doc.LoadXml(config);

            XmlNodeList nodes = doc.SelectNodes("//add[@key='ConfigMode']");
            // The attribute is changed only when exactly one add element anywhere in the document
            // has this key; with zero or duplicate matches the setting is left unchanged. The
            // matched element must carry a value attribute.
            if (nodes.Count == 1)
            {
                // set config mode
                nodes[0].Attributes["value"].Value = "Xml";
            }

            nodes = doc.SelectNodes("//add[@key='ConfigFilePath']");
            if (nodes.Count == 1)
            {
                // set config file path
                nodes[0].Attributes["value"].Value = configFilePath;
            }

            // InnerXml serializes the whole modified document, which then overwrites the original
            // file in place.
            config = doc.InnerXml;

            StreamWriter writer = new StreamWriter(path);
            writer.Write(config);
            writer.Close();
        }

        private static string ConvertRegistryToSettingFile(string applicationName, string path, string installPath)
        {
            // For example, application name HDMI gives <data folder>\Settings\HDMI.vset, and this
            // path is returned even when the file already exists.
            string xmlPath = Path.Combine(path, "Settings\\" + applicationName + ".vset");

            string arguments = string.Format("-rk \"{0}\" -path \"{1}\"", @"SOFTWARE\TelbeRen\ValiFrame", xmlPath);

            // An existing settings file is never regenerated, so repeated runs keep earlier
            // conversions.
            if (!File.Exists(xmlPath))
            {
                ProcessStartInfo converterStartInfo = new ProcessStartInfo(Path.Combine(installPath, "VFRegistryToXml2Converter.exe"),
                                                                           arguments);
                converterStartInfo.CreateNoWindow = true;

                Process process = Process.Start(converterStartInfo);
                // The call blocks until the converter exits, so the later steps run only after
                // conversion has finished; the exit code is not read, and the path is returned
                // whether or not the file was produced.
                process.WaitForExit();
            }

            return xmlPath;
        }

        private static void DisplayUsage()
        {
            Console.WriteLine("Specify application name with parameter -app (e.g. -app HDMI)");
            Console.WriteLine(@"Specify install path with parameter -ip (e.g. -ip 'C:\Program Files\TelbeRen\ValiFrame\HDMI)'");
        }

        static void AdjustFolderSecurityPermissions(string path)
        {
            // Get the current folder ACL
            DirectoryInfo folderInfo = new DirectoryInfo(path);
            DirectorySecurity folderAcl = folderInfo.GetAccessControl();

            // Add a new ACL
            SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Translating the well-known SID yields the local account name, which stays correct on
            // localized systems where the Users group has a different name.
            NTAccount usersAccount = (NTAccount)usersSid.Translate(typeof(NTAccount));
            // The rule is built without inheritance flags, so it covers only this folder object.
            // That is why each file and each subfolder is updated explicitly and the method
            // recurses.
            folderAcl.AddAccessRule(new FileSystemAccessRule(usersAccount, FileSystemRights.FullControl, AccessControlType.Allow));

            folderInfo.SetAccessControl(folderAcl);

            foreach (FileInfo file in folderInfo.GetFiles())
            {
                Console.WriteLine("change security permissions for file '" + file.FullName + "'");
                // Get the current file ACL
                FileSecurity acl = file.GetAccessControl();

                acl.AddAccessRule(new FileSystemAccessRule(usersAccount, FileSystemRights.FullControl, AccessControlType.Allow));
                file.SetAccessControl(acl);
            }

            foreach (DirectoryInfo dir in folderInfo.GetDirectories())
            {
                // Recursion walks the whole tree depth-first, and each level resolves the Users
                // account again.
                AdjustFolderSecurityPermissions(dir.FullName);
            }
        }

        /// <summary>
        /// Stays null until Main opens install.log, so early entries, such as the detection step,
        /// appear only on the console.
        /// </summary>
        private static StreamWriter m_Writer = null;

        static void WriteEntry(string entry)
        {
            // Padding to window width minus 10 aligns the bracketed result on the same line; on an
            // 80-column console, entries are padded to 70 characters, and longer entries are left
            // unpadded.
            Console.Write(entry.PadRight(Console.WindowWidth - 10, ' '));

            if (m_Writer != null)
            {
                m_Writer.WriteLine(entry);
                m_Writer.Flush();
            }
        }


        public enum EntryE
        {
            Ok,
            Fail
        }

        static void WriteResult(EntryE type)
        {
            Console.Write("[");

            switch (type)
            {
                case EntryE.Ok:
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.Write("OK");
                    break;
                case EntryE.Fail:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Write("FAIL");
                    break;
                default:
                    break;
            }
            Console.ResetColor();

            Console.WriteLine("]");

            if (m_Writer != null)
            {
                // The log receives the enum name ("Ok" or "Fail") on its own line, after the entry
                // text that WriteEntry logged.
                m_Writer.WriteLine(type.ToString());
                m_Writer.Flush();
            }
        }
    }
}
