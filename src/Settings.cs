/*
 * Reads and writes single named settings stored as child elements of a root Frija element in an
 * XML file under the user's local application data folder. ReadSetting and SetSetting share the
 * same first-run path: when the file is missing, each reads an install counter from FirebaseDB,
 * puts it back incremented by one, then calls CreateSettingsFile to write the defaults. Only after
 * that does either method load the XML. ReadSetting swallows errors and returns an empty string,
 * while SetSetting lets errors reach its caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Frija
{
    public class Settings
    {
        /// <summary>
        /// Paths are joined with literal backslashes, so they are Windows-style paths.
        /// </summary>
        static string frijaApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Frija";
        static string settingsFile = frijaApp + "\\Frija.xml";

        /*used to create the config file if it does not exists*/
        private static void CreateSettingsFile()
        {
            // CreateDirectory does nothing if the folder already exists, and it makes the
            // WriteAllText below work on the very first run.
            Directory.CreateDirectory(frijaApp);
            // Empty elements such as Region read back as an empty string, not null.
            string toAdd = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Frija>\r\n\t<NightMode>False</NightMode>\r\n\t<AutoInfo>True</AutoInfo>\r\n\t<Region></Region>\r\n\t<Model></Model>\r\n\t<PDAVer></PDAVer>\r\n\t<CSCVer></CSCVer>\r\n\t<PHONEVer></PHONEVer>\r\n\t<BinaryNature>False</BinaryNature>\r\n\t<CheckCRC>True</CheckCRC>\r\n\t<AutoDecrypt></AutoDecrypt>\r\n</Frija>";
            File.WriteAllText(settingsFile, toAdd);
        }

        /*get an element from the xml*/
        public static async Task<string> ReadSetting(string element)
        {
            try
            {
                // A missing file is treated as a first install.
                if (File.Exists(settingsFile)==false)
                {
                    string usage = await FirebaseDB.get("usage/installs");
                    var total_installs = 0;
                    // A literal "null" reply means no counter exists yet, so the count starts at 0
                    // and 1 is written; a stored 41 becomes 42.
                    if (usage != null && !usage.Equals("null"))
                    {
                        var json = Newtonsoft.Json.Linq.JObject.Parse(usage);
                        total_installs = int.Parse(json.GetValue("total_installs").ToString());
                    }
                    FirebaseDB.put("usage/installs", 
                                    "total_installs", 
                                    total_installs + 1);
                    CreateSettingsFile();
                }

                // An unknown element name makes Element return null, and reading Value then
                // throws; the catch below turns that into an empty string.
                var setting = XDocument.Load(settingsFile).Element("Frija").Element(element).Value;
                return setting;
            }
            catch (Exception e)
            {
                // A missing element, malformed XML and a bad counter all give the same empty
                // result, so callers can't tell them apart from an empty setting.
                Logger.WriteLog("Error reading config file: " + e.Message);
                return string.Empty;
            }
        }

        public async static Task SetSetting(string element, string value)
        {
            // There is no try/catch here, so file, XML or counter errors propagate to the caller.
            if (File.Exists(settingsFile) == false)
            {
                string usage = await FirebaseDB.get("usage/installs");
                var total_installs = 0;
                if (usage != null && !usage.Equals("null"))
                {
                    var json = Newtonsoft.Json.Linq.JObject.Parse(usage);
                    total_installs = int.Parse(json.GetValue("total_installs").ToString());
                }
                FirebaseDB.put("usage/installs",
                                "total_installs",
                                total_installs + 1);
                CreateSettingsFile();
            }

            XDocument xml;
            xml = XDocument.Load(settingsFile);
            var ele = xml.Element("Frija").Element(element);
            // An unknown name is added as a new element, so a later ReadSetting finds it instead
            // of failing.
            if (ele == null)
            {
                xml.Element("Frija").Add(new XElement(element, value));
            }
            else
            {
                ele.Value = value;
            }
            // Save rewrites the whole file with the updated document.
            xml.Save(settingsFile);
        }
    }
}
