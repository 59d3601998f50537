/*
 * Collects operating system, machine, processor, disk and documents-folder details at construction
 * and formats them as text for the debug log. Most values come from SystemInfo's WMI and registry
 * helpers. The name setter and the service-pack getter reshape raw values, while ToString prints
 * the fields it uses in a fixed order.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using CyteRix.Utilities;
using System.IO;

namespace RalraRex.Utilities
{
    public class MySystemInformation
    {

        string _operatingSystemName;
        /// <summary>
        /// Keeps only the text before the first "|". For example, "Name A|rest" becomes "Name A". A
        /// value with no "|", an empty string or null makes Substring or IndexOf throw, and the
        /// name becomes "na".
        /// </summary>
        public string operatingSystemName { get{return _operatingSystemName;} set
            {
                try
                {
                    int index=value.IndexOf("|");
                    _operatingSystemName=value.Substring(0,index);
                }
                catch(Exception){_operatingSystemName="na";}
            }
        }
        string _operatingSystemVersion;
        public string operatingSystemVersion { get { return _operatingSystemVersion; } set { _operatingSystemVersion = value; } }
        
        /// <summary>
        /// These have no public setter and are filled only by init.
        /// </summary>
        string _operatingSystemServicePackMinor;
        string _operatingSystemServicePackMajor;

        string _operatingSystemArchitecture;
        public string operatingSystemArchitecture { get { return _operatingSystemArchitecture; } set { _operatingSystemArchitecture = value; } }

        string _systemManufacturer;
        public string systemManufacturer { get { return _systemManufacturer; } set { _systemManufacturer = value; } }

        string _processorName;
        public string processorName { get { return _processorName; } set { _processorName = value; } }

        string _diskInformation;
        public string diskInformation { get { return _diskInformation; } set { _diskInformation = value; } }

        public string documentsPath { get; set; }

        /// <summary>
        /// Joins major and minor as text. "0" and "0" give "00", which reads as "No Service Pack",
        /// as does two empty strings. "3" and "0" give "30".
        /// </summary>
        public string  operatingSystemServicePack
        {
            get 
            {
                string value = _operatingSystemServicePackMajor + _operatingSystemServicePackMinor;
                if(value.Length==0 || value=="00")
                    value="No Service Pack";
                return value;  
            }
        }


        /// <summary>
        /// All queries run here. Calling init again refreshes every field.
        /// </summary>
        public MySystemInformation()
        {
            init();
        }

        public void init()
        {




             // Goes through the setter above, so only the part before "|" is stored.
             operatingSystemName                = SystemInfo.getWin32Property("Win32_OperatingSystem", "Name");
             operatingSystemVersion             = SystemInfo.getWin32Property("Win32_OperatingSystem", "Version");
            _operatingSystemServicePackMajor    = SystemInfo.getWin32Property("Win32_OperatingSystem", "ServicePackMajorVersion");
            _operatingSystemServicePackMinor    = SystemInfo.getWin32Property("Win32_OperatingSystem", "ServicePackMinorVersion");
             operatingSystemArchitecture        = SystemInfo.getWin32Property("Win32_OperatingSystem", "OSArchitecture");
             systemManufacturer                 = SystemInfo.getWin32Property("Win32_ComputerSystem",  "Manufacturer");
             diskInformation                    = SystemInfo.getDiskInformation();
             processorName                      = SystemInfo.getProcessorName();
            // Personal is the user's documents folder.
            documentsPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            try
            {
                // Normalizes the path. If that throws, the raw value from GetFolderPath is kept.
                documentsPath = Path.GetFullPath(documentsPath);
            }
            catch(Exception)
            {
                
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("operating system: " + operatingSystemName);
            sb.AppendLine("operating system version: " + operatingSystemVersion);
            // Prints the raw major and minor values separated by a space, not the text that
            // operatingSystemServicePack would give.
            sb.AppendLine("os service pack: " + _operatingSystemServicePackMajor + " " + _operatingSystemServicePackMinor);
            sb.AppendLine("architecture: " + operatingSystemArchitecture);
            sb.AppendLine("processor: " + processorName);
            sb.AppendLine("disk info: " + diskInformation);
            sb.AppendLine("docpath: " + documentsPath);
            return sb.ToString();
        }

        
    }
}
