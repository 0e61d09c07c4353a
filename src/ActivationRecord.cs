/*
 * Holds one machine's activation details and converts them to and from an opaque byte blob.
 * ToBytes writes the fields as a BlobActivationRecord XML document, encodes it as UTF-16 and
 * protects it with Windows DPAPI at LocalMachine scope plus a fixed entropy string, and the
 * byte-array constructor reverses each step. Every failure on either path is swallowed, so a bad
 * blob yields a record holding only the defaults from Initialize() and a failed save yields null.
 * GetExpiryDate combines the stored day count with limits from the SKU and from the license key
 * through LicenseKey.GetExpiresInDays.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;

public sealed class ActivationRecord
{
    public SKU Sku;
    public string Key;
    public string HostName;
    public string LicensedToName;
    public string LicensedToEmail;
    /// <summary>
    /// DateTime.MinValue marks an unknown creation time, for which GetExpiryDate returns
    /// DateTime.MaxValue.
    /// </summary>
    public DateTime CreatedOn;
    public int MajorVersion;
    public int MaxMajorVersion;
    /// <summary>
    /// Days after CreatedOn that the activation lasts; negative means no expiry in GetExpiryDate,
    /// and the default is 45.
    /// </summary>
    public int ExpiresInDays;

    /// <summary>
    /// Restores a record saved by ToBytes; Unprotect succeeds only with the same entropy and, under
    /// LocalMachine scope, on the machine that protected it. Null, empty or unreadable blobs leave
    /// the defaults in place.
    /// </summary>
    public ActivationRecord(byte[] blob)
    {
        this.Initialize();
        if ((blob != null) && (blob.Length > 0))
        {
            try
            {
                Encoding unicode = Encoding.Unicode;
                // Must match the entropy in ToBytes byte for byte, otherwise Unprotect throws and
                // the catch below keeps the defaults.
                byte[] optionalEntropy = unicode.GetBytes("ACTIVATION-ENTROPY-PLACEHOLDER");
                byte[] buffer3 = ProtectedData.Unprotect(blob, optionalEntropy, DataProtectionScope.LocalMachine);
                if ((buffer3 != null) && (buffer3.Length > 0))
                {
                    // UTF-16 here mirrors the Encoding.Unicode that ToBytes uses before
                    // protecting.
                    string xml = unicode.GetString(buffer3);
                    if (!string.IsNullOrEmpty(xml))
                    {
                        this.Initialize(xml);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public ActivationRecord()
    {
        this.Initialize();
    }

    /// <summary>
    /// Clamps ExpiresInDays in place, so the field itself changes and a later ToBytes saves the
    /// reduced value. Example: a stored 120 on a SKU whose low three bits equal 2 drops to 90, then
    /// a key granting 45 days drops it to 45, giving CreatedOn plus 45 days.
    /// </summary>
    public DateTime GetExpiryDate()
    {
        if (((((byte) this.Sku) & 7) == 2) && (this.ExpiresInDays > 90))
        {
            this.ExpiresInDays = 90;
        }
        if (!string.IsNullOrEmpty(this.Key))
        {
            int expiresInDays = LicenseKey.GetExpiresInDays(this.Key);
            // A key value of -1 or 0 never tightens the limit, since only positive counts smaller
            // than the current one are applied.
            if ((expiresInDays > 0) && (this.ExpiresInDays > expiresInDays))
            {
                this.ExpiresInDays = expiresInDays;
            }
        }
        DateTime minValue = DateTime.MaxValue;
        // An unset CreatedOn (MinValue) skips the date math and the method reports
        // DateTime.MaxValue.
        if ((this.CreatedOn > DateTime.MinValue) && (this.CreatedOn < DateTime.MaxValue))
        {
            // A negative day count means the record does not expire.
            if (this.ExpiresInDays < 0)
            {
                return DateTime.MaxValue;
            }
            try
            {
                // AddDays throws when the result leaves the DateTime range; the catch leaves
                // MaxValue as the answer.
                minValue = this.CreatedOn.AddDays((double) this.ExpiresInDays);
            }
            catch (Exception)
            {
            }
            return minValue;
        }
        return minValue;
    }

    /// <summary>
    /// Returns null when XML generation or protection fails, so callers must check before storing.
    /// </summary>
    public byte[] ToBytes()
    {
        byte[] targetId = null;
        string xml = this.ToXml();
        if (string.IsNullOrEmpty(xml))
        {
            return null;
        }
        try
        {
            Encoding unicode = Encoding.Unicode;
            byte[] bytes = unicode.GetBytes(xml);
            if (bytes == null)
            {
                return null;
            }
            byte[] optionalEntropy = unicode.GetBytes("ACTIVATION-ENTROPY-PLACEHOLDER");
            targetId = ProtectedData.Protect(bytes, optionalEntropy, DataProtectionScope.LocalMachine);
        }
        catch (Exception)
        {
        }
        return targetId;
    }

    /// <summary>
    /// Resets every field first, so fields missing from the XML or failing to parse keep their
    /// defaults; an exception partway through leaves the fields read so far in place.
    /// </summary>
    private void Initialize(string xml)
    {
        this.Initialize();
        if (!string.IsNullOrEmpty(xml))
        {
            try
            {
                string str;
                int num;
                DateTime time;
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the parser from fetching external entities or DTDs.
                doc.XmlResolver = null;
                doc.PreserveWhitespace = true;
                doc.LoadXml(xml);
                XmlElement documentElement = doc.DocumentElement;
                // Only a root named BlobActivationRecord is accepted; any other document leaves a
                // default record.
                if ((documentElement != null) && (string.Compare(documentElement.Name, "BlobActivationRecord") == 0))
                {
                    num = 0;
                    str = this.ReadXMLElement(doc, "Sku");
                    if (!string.IsNullOrEmpty(str) && int.TryParse(str, out num))
                    {
                        // The parsed int is narrowed to a byte before the enum cast, so 258
                        // becomes 2.
                        this.Sku = (SKU) ((byte) num);
                    }
                    // Absent text elements come back as empty strings, not null.
                    this.Key = this.ReadXMLElement(doc, "LicenseKey");
                    this.HostName = this.ReadXMLElement(doc, "HostName");
                    this.LicensedToName = this.ReadXMLElement(doc, "LicensedToName");
                    this.LicensedToEmail = this.ReadXMLElement(doc, "LicensedToEmail");
                    str = this.ReadXMLElement(doc, "CreatedOn");
                    if (!string.IsNullOrEmpty(str) && DateTime.TryParse(str, out time))
                    {
                        this.CreatedOn = time;
                    }
                    str = this.ReadXMLElement(doc, "Version");
                    if (!string.IsNullOrEmpty(str) && int.TryParse(str, out num))
                    {
                        this.MajorVersion = num;
                    }
                    str = this.ReadXMLElement(doc, "MaxVersion");
                    if (!string.IsNullOrEmpty(str) && int.TryParse(str, out num))
                    {
                        this.MaxMajorVersion = num;
                    }
                    str = this.ReadXMLElement(doc, "ExpiresInDays");
                    if (!string.IsNullOrEmpty(str) && int.TryParse(str, out num))
                    {
                        this.ExpiresInDays = num;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void Initialize()
    {
        this.Sku = SKU.None;
        this.Key = null;
        this.HostName = null;
        this.LicensedToName = null;
        this.LicensedToEmail = null;
        this.CreatedOn = DateTime.MinValue;
        this.MajorVersion = 0;
        this.MaxMajorVersion = 0;
        // Default lifetime of 45 days, also the fallback used by LicenseKey.GetExpiresInDays.
        this.ExpiresInDays = 0x2d;
    }

    /// <summary>
    /// Returns the inner text of the first element with that tag anywhere in the document, not only
    /// among the root's children, or an empty string when none exists.
    /// </summary>
    private string ReadXMLElement(XmlDocument doc, string name)
    {
        if ((doc != null) && !string.IsNullOrEmpty(name))
        {
            XmlNodeList elementsByTagName = doc.GetElementsByTagName(name);
            if ((elementsByTagName != null) && (elementsByTagName.Count > 0))
            {
                return elementsByTagName[0].InnerText;
            }
            return string.Empty;
        }
        return string.Empty;
    }

    private void WriteXmlSegment(XmlWriter writer, string name, string value)
    {
        if ((writer != null) && !string.IsNullOrEmpty(name))
        {
            // Null values become empty elements so every tag is written.
            if (value == null)
            {
                value = string.Empty;
            }
            writer.WriteStartElement(name);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Builds the XML in memory and reads it back as a string; returns null if any write throws.
    /// </summary>
    private string ToXml()
    {
        XmlWriter writer = null;
        string str = null;
        System.IO.StreamReader reader = null;
        try
        {
            System.IO.MemoryStream inStream = new System.IO.MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.ConformanceLevel = ConformanceLevel.Document;
            // The stream holds UTF-8 bytes that the StreamReader below decodes; ToBytes then
            // re-encodes the string as UTF-16.
            settings.Encoding = Encoding.UTF8;
            writer = XmlWriter.Create(inStream, settings);
            writer.WriteStartDocument(true);
            writer.WriteStartElement("BlobActivationRecord");
            byte num = (byte) this.Sku;
            this.WriteXmlSegment(writer, "Sku", num.ToString());
            this.WriteXmlSegment(writer, "LicenseKey", this.Key);
            this.WriteXmlSegment(writer, "HostName", this.HostName);
            this.WriteXmlSegment(writer, "LicensedToName", this.LicensedToName);
            this.WriteXmlSegment(writer, "LicensedToEmail", this.LicensedToEmail);
            // The "f" pattern has no seconds and follows the current culture, so a reload through
            // DateTime.TryParse restores CreatedOn only to the minute.
            this.WriteXmlSegment(writer, "CreatedOn", this.CreatedOn.ToString("f"));
            int majorVersion = this.MajorVersion;
            this.WriteXmlSegment(writer, "Version", majorVersion.ToString());
            majorVersion = this.MaxMajorVersion;
            this.WriteXmlSegment(writer, "MaxVersion", majorVersion.ToString());
            majorVersion = this.ExpiresInDays;
            this.WriteXmlSegment(writer, "ExpiresInDays", majorVersion.ToString());
            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Flushing before the rewind makes the whole document visible to the reader.
            writer.Flush();
            inStream.Position = 0L;
            reader = new System.IO.StreamReader(inStream);
            str = reader.ReadToEnd();
        }
        catch (Exception)
        {
        }
        finally
        {
            if (writer != null)
            {
                writer.Close();
            }
            if (reader != null)
            {
                reader.Close();
            }
        }
        return str;
    }
}
