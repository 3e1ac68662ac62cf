// Stand-in for ValiFrame's VFRegistryToXml2Converter.exe, which can't be had here.
// Called by VFInstallHelper as: VFRegistryToXml2Converter.exe -rk KEY -path FILE
// It writes the values of HKEY_LOCAL_MACHINE\KEY, and its subkeys nested, as an XML file at FILE.
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace VFRegistryToXml2Converter
{
    class Program
    {
        static int Main(string[] args)
        {
            string registryKey = "";
            string path = "";

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-rk")
                {
                    registryKey = args[i + 1];
                }
                else if (args[i] == "-path")
                {
                    path = args[i + 1];
                }
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
            {
                if (key == null)
                {
                    Console.WriteLine("Registry key 'HKEY_LOCAL_MACHINE\\" + registryKey + "' not found");
                    return 1;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    WriteKey(writer, key);
                }
            }

            return 0;
        }

        static void WriteKey(XmlWriter writer, RegistryKey key)
        {
            writer.WriteStartElement("Key");
            writer.WriteAttributeString("Name", key.Name.Substring(key.Name.LastIndexOf('\\') + 1));

            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name);

                writer.WriteStartElement("Value");
                writer.WriteAttributeString("Name", name);
                writer.WriteAttributeString("Kind", key.GetValueKind(name).ToString());
                if (value is byte[])
                {
                    writer.WriteString(Convert.ToBase64String((byte[])value));
                }
                else if (value is string[])
                {
                    writer.WriteString(string.Join("\n", (string[])value));
                }
                else
                {
                    writer.WriteString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                }
                writer.WriteEndElement();
            }

            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    WriteKey(writer, subKey);
                }
            }

            writer.WriteEndElement();
        }
    }
}
