/*
 * Reads the service name and description straight from the executable's .config file with
 * XmlReader, outside the normal configuration system. The constructor first copies the appSettings
 * element's markup, then scans that copy's add elements for the two keys. ProjectInstaller uses
 * the result to register the service.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;

using System.ServiceProcess;
using System.Configuration.Install;


namespace RevampZentevikService
{
    class CServiceConfig
    {
        private string m_strServiceName;
        private string m_strServiceDescription;

        public string ServiceName { get {return m_strServiceName;} }
        public string ServiceDescription { get { return m_strServiceDescription; } }

        public CServiceConfig()
        {
            m_strServiceName = string.Empty;
            m_strServiceDescription = string.Empty;

            // For an assembly at C:\Svc\Service.exe this gives C:\Svc\Service.exe.config. If that
            // file can't be opened, XmlReader.Create throws and the constructor fails.
            string strConfigFile = System.IO.Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "exe.config");
            string strAppSettings = string.Empty;
            string strServiceName = string.Empty;
            string strServiceDescription = string.Empty;

            XmlReaderSettings xrs = new XmlReaderSettings();
            // With DTDs refused and no resolver set, the file can't pull in external entities.
            xrs.DtdProcessing = DtdProcessing.Prohibit;
            xrs.XmlResolver = null;

            XmlReader xr = XmlReader.Create(strConfigFile, xrs);
            // ReadOuterXml moves the reader past the element, so the loop ends after the last
            // appSettings. If there is more than one, the markup of the last is kept.
            while(xr.ReadToFollowing("appSettings")) { strAppSettings = xr.ReadOuterXml(); }
            xr.Close();

            // Scans only the copied appSettings markup; keys other than ServiceName and
            // ServiceDescription are ignored. Without appSettings there is nothing to scan.
            xr = XmlReader.Create(new System.IO.StringReader(strAppSettings), xrs);
            while (strAppSettings.Length > 0 && !xr.EOF)
            {
                if (xr.NodeType == XmlNodeType.Element)
                {
                    // Element names match without regard to case, but the key values must match
                    // exactly, case included.
                    if (xr.Name.ToLower() == "add")
                    {
                        //keep reading until we find our key or until we don't
                        if (xr.GetAttribute("key") == "ServiceName")
                        { strServiceName = xr.GetAttribute("value"); }
                        else if (xr.GetAttribute("key") == "ServiceDescription")
                        { strServiceDescription = xr.GetAttribute("value"); }
                        xr.Read();
                    }
                    else
                    { xr.Read(); }
                }
                else
                { xr.Read(); }
            }
            xr.Close();

            // An empty or missing name falls back to a fixed one. The description has no fallback
            // and stays empty.
            if (!string.IsNullOrEmpty(strServiceName))
            { m_strServiceName = strServiceName; }
            else
            { m_strServiceName = "RevampZentevikService"; }

            if (!string.IsNullOrEmpty(strServiceDescription))
            { m_strServiceDescription = strServiceDescription; }

        }//CServiceConfig

    }//class CServiceConfig

}//namespace RevampZentevikService
