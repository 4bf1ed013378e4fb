/*
 * Reads the service name and description from the executable's own .exe.config by scanning its
 * appSettings section with XmlReader, falling back to a fixed service name when none is set. The
 * installer reads both properties when it registers the service.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using DataAccess;

namespace RevampBrasavikService
{
	class CServiceConfig
	{
		private string m_strServiceName;
		public string ServiceName
		{
			get { return m_strServiceName; }
		}

		private string m_strServiceDescription;
		public string ServiceDescription
		{
			get { return m_strServiceDescription; }
		}

		public CServiceConfig()
		{
			m_strServiceName = String.Empty;
			m_strServiceDescription = String.Empty;

			//
			//	Retrieve from application configuration file.
			//
			string strAppConfigFileName = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "exe.config");
			string strAppSettingXml = String.Empty;
			string strElemValuePattern = String.Empty;

			string strServiceName = String.Empty;
			string strServiceDescription = String.Empty;

			// With DTD processing prohibited and no resolver, the config file cannot pull in
			// external entities or documents.
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			XmlReader xmlRdr = XmlReader.Create(strAppConfigFileName, settings);

			// ReadOuterXml moves the reader past the element it returns; if several appSettings
			// elements exist, only the last one's XML is kept.
			while (xmlRdr.ReadToFollowing("appSettings"))
			{
				strAppSettingXml = xmlRdr.ReadOuterXml();
			}
			xmlRdr.Close();

			// Without appSettings there is nothing to scan.
			XmlReader xmlAppSettingsRdr = XmlReader.Create(new StringReader(strAppSettingXml), settings);
			while (strAppSettingXml.Length > 0 && xmlAppSettingsRdr.EOF == false)
			{
				if (xmlAppSettingsRdr.NodeType == XmlNodeType.Element)
				{
					// The element name is matched case-insensitively, but the keys ServiceName and
					// ServiceDescription must match exactly.
					if (xmlAppSettingsRdr.Name.ToLower() == "add")
					{
						if (xmlAppSettingsRdr.GetAttribute("key") == "ServiceName")
						{
							strServiceName = xmlAppSettingsRdr.GetAttribute("value");
						}
						else if (xmlAppSettingsRdr.GetAttribute("key") == "ServiceDescription")
						{
							strServiceDescription = xmlAppSettingsRdr.GetAttribute("value");
						}

						xmlAppSettingsRdr.Read();
					}
					else
					{
						xmlAppSettingsRdr.Read();
					}
				}
				else
				{
					xmlAppSettingsRdr.Read();
				}
			}
			xmlAppSettingsRdr.Close();

			//	Service Name
			if (!String.IsNullOrEmpty(strServiceName))
			{
				m_strServiceName = strServiceName;
			}
			else
			{
				// The same default the installer uses; the description has no default and stays
				// empty when unset.
				m_strServiceName = "RevampBrasavikService";
			}

			//	Service Description
			if (!String.IsNullOrEmpty(strServiceDescription))
			{
				m_strServiceDescription = strServiceDescription;
			}
		}
	}
}
