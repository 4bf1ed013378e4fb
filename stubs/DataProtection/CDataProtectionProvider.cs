// Stand-in for Windows DPAPI's DataProtectionConfigurationProvider, which Mono leaves
// unimplemented: a protected-configuration provider on System.Security.Cryptography.ProtectedData
// (which Mono implements with a key of this machine's user). Each service's App.config registers
// it under configProtectedData as DataProtectionConfigurationProvider.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DataProtection
{
    public class CDataProtectionProvider : ProtectedConfigurationProvider
    {
        public override XmlNode Encrypt(XmlNode oNode)
        {
            byte[] aryCipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(oNode.OuterXml), null, DataProtectionScope.CurrentUser);

            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml("<EncryptedData><CipherData><CipherValue>" + Convert.ToBase64String(aryCipher) + "</CipherValue></CipherData></EncryptedData>");
            return oDoc.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode oEncryptedNode)
        {
            XmlNode oCipherValue = oEncryptedNode.SelectSingleNode(".//CipherValue");
            byte[] aryPlain = ProtectedData.Unprotect(Convert.FromBase64String(oCipherValue.InnerText), null, DataProtectionScope.CurrentUser);

            XmlDocument oDoc = new XmlDocument();
            oDoc.PreserveWhitespace = true;
            oDoc.LoadXml(Encoding.UTF8.GetString(aryPlain));
            return oDoc.DocumentElement;
        }
    }
}
