/*
 * Reads, writes and checks a machine-wide license record kept as one file under the common
 * application data folder, and exchanges form posts with a license server. A SKU packs a license
 * type and a deployment type into one byte, split with TypeMask and DeployMask, and the name, id
 * and comparison helpers work on those two parts. GetActivationRecord loads the file and checks it
 * against its own key, and SaveActivationRecord writes it and leaves it read-only. The activate,
 * deactivate and validate calls post to Licensing.SiteAddress, hand the reply to
 * ProcessLicenseServerResponse, and then save or delete the local record. Most failures come back
 * as null or false, but wherever a reason string is set it is rethrown as an exception.
 */
namespace BlobInstallMgr
{
  using System;
  using System.Collections.Generic;
  using System.Windows.Forms;
  using System.Xml;
  using System.IO;
  using System.Reflection;
  using System.Text;
  using System.Net;
  using System.Net.Cache;
  using System.Security.AccessControl;
  using System.Runtime.InteropServices;

  public static partial class Licensing
  {
    #region Product ID Wrappers

    /// <summary>
    /// Treats a missing record, or one whose SKU is NONE, as Free, so callers without a license
    /// still get a name.
    /// </summary>
    public static string GetSKUTypeName(ActivationRecord ar)
    {
      if( ar == null || ar.Sku == SKU.NONE )
        return Licensing.GetSKUTypeName(SKU.SKUTYPE_FREE);

      return Licensing.GetSKUTypeName(ar.Sku);
    }

    /// <summary>
    /// Looks only at the type bits selected by TypeMask and ignores any deploy bits. NONE is mapped
    /// to Free first, and type bits that match no case give "Unknown".
    /// </summary>
    public static string GetSKUTypeName(SKU Sku)
    {
      if( Sku == SKU.NONE )
        return Licensing.GetSKUTypeName(SKU.SKUTYPE_FREE);

      byte ByteSKU = (byte)Sku;

      switch( ByteSKU & (byte)SKU.TypeMask )
      {
      case (byte)SKU.SKUTYPE_FREE:
        return "Free";

      case (byte)SKU.SKUTYPE_TRIAL:
        return "Trial";

      case (byte)SKU.SKUTYPE_LITE:
        return "Lite";

      case (byte)SKU.SKUTYPE_PREMIUM:
        return "Premium";
      }

      return "Unknown";
    }

    /// <summary>
    /// A missing record or a NONE SKU is reported as Home, in the same way GetSKUTypeName defaults
    /// to Free.
    /// </summary>
    public static string GetSKUDeployName(ActivationRecord ar)
    {
      if( ar == null || ar.Sku == SKU.NONE )
        return Licensing.GetSKUDeployName(SKU.SKUTYPE_HOME);

      return Licensing.GetSKUDeployName(ar.Sku);
    }

    /// <summary>
    /// This overload has no NONE shortcut, unlike GetSKUTypeName. The result depends only on the
    /// bits selected by DeployMask, and values that match no case give "Unknown".
    /// </summary>
    public static string GetSKUDeployName(SKU Sku)
    {
      byte ByteSKU = (byte)Sku;

      switch( ByteSKU & (byte)SKU.DeployMask )
      {
      case (byte)SKU.SKUTYPE_HOME:
        return "Home";

      case (byte)SKU.SKUTYPE_CORP:
        return "Corporate";

      case (byte)SKU.SKUTYPE_ENTERPRISE:
        return "Enterprise";

      case (byte)SKU.SKUTYPE_CLOUD:
        return "Cloud";
      }

      return "Unknown";
    }

    /// <summary>
    /// Builds a combined name and drops whichever part is zero. For example, Corporate deploy bits
    /// with Premium type bits give "Corporate Premium", while a SKU holding only Trial type bits
    /// gives "Trial".
    /// </summary>
    public static string GetSKUName(SKU sku)
    {
      byte ByteSKU = (byte)sku;

      if( ByteSKU == (byte)SKU.NONE )
        return "Unknown";

      if( (ByteSKU & (byte)SKU.DeployMask) == 0 )
        return Licensing.GetSKUTypeName(sku);

      if( (ByteSKU & (byte)SKU.TypeMask) == 0 )
        return Licensing.GetSKUDeployName(sku);

      return Licensing.GetSKUDeployName(sku) + " " + Licensing.GetSKUTypeName(sku);
    }

    /// <summary>
    /// Always joins both parts, using the null and NONE defaults of the record overloads, so a null
    /// record yields "Home Free".
    /// </summary>
    public static string GetSKUName(ActivationRecord ar)
    {
      return Licensing.GetSKUDeployName(ar) + " " + GetSKUTypeName(ar);
    }

    /// <summary>
    /// Maps a type and deploy pair to the numeric item id that is sent to the license server as
    /// item_id. Any pair not listed, such as a Trial SKU or an Enterprise or Cloud SKU, returns -1,
    /// and callers then send the name from GetSKUName instead.
    /// </summary>
    public static int GetSKUId(SKU sku)
    {
      SKU lic = (sku & SKU.TypeMask);
      SKU dep = (sku & SKU.DeployMask);

      if( (lic == SKU.SKUTYPE_FREE) )
      {
        switch( dep )
        {
        case SKU.SKUTYPE_HOME:
          return 176;
        }
      }

      if( (lic == SKU.SKUTYPE_LITE) )
      {
        switch( dep )
        {
        case SKU.SKUTYPE_HOME:
          return 170;
        case SKU.SKUTYPE_CORP:
          return 1669;
        }
      }

      if( (lic == SKU.SKUTYPE_PREMIUM) )
      {
        switch( dep )
        {
        case SKU.SKUTYPE_HOME:
          return 164;
        case SKU.SKUTYPE_CORP:
          return 1675;
        }
      }

      return -1;
    }

    /// <summary>
    /// Orders two SKUs by their type bits alone and returns -1, 0 or 1 as lic1 is below, equal to
    /// or above lic2 in the enum's numeric order. Deploy bits never affect the result, so Home
    /// Premium and Corporate Premium compare equal.
    /// </summary>
    public static int CompareSKUs(SKU sku1, SKU sku2)
    {
      SKU lic1 = (sku1 & SKU.TypeMask);
      SKU lic2 = (sku2 & SKU.TypeMask);

      if( lic1 == lic2 )
        return 0;

      int retval = -1;

      if( lic1 > lic2 )
        retval = -retval;

      return retval;
    }

    #endregion

    #region License Validation Functions

    /// <summary>
    /// Returns null for every failure: a missing or empty file, an exception, a key that fails
    /// LicenseKey.ValidateKey, or a stored SKU whose type bits differ from those derived from the
    /// key. The reader and the stream are closed in the finally block on every path.
    /// </summary>
    public static ActivationRecord GetActivationRecord()
    {
      FileStream Fs = null;
      BinaryReader Br = null;

      try
      {
        string LicenseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        LicenseDir += "\\" + "Obrotec";

        string LicenseFileName = LicenseDir + "\\" + "License";

        if( !File.Exists(LicenseFileName) )
          return null;

        // Opening with FileShare.ReadWrite lets the read succeed while another handle has the file
        // open for writing.
        Fs = File.Open(LicenseFileName,
                       FileMode.Open, // needs to matches that in SaveActivationRecord()
                       FileAccess.Read,
                       FileShare.ReadWrite);

        if( Fs == null )
          return null;

        long lFileSize = Fs.Length;

        if( lFileSize <= 0 )
          return null;

        Br = new BinaryReader(Fs);

        if( Br == null )
          return null;

        int FileSize = (int)lFileSize;
        byte[] FileByteArray = new byte[FileSize];

        if( FileByteArray == null )
          return null;

        // The whole file is read into one buffer, and the ActivationRecord constructor parses that
        // buffer.
        Br.Read(FileByteArray, 0, FileSize);

        ActivationRecord xActivation = new ActivationRecord(FileByteArray);

        if( xActivation == null )
          return null;

        // Verify license contents

        string reason = null;

        // The stored SKU is not accepted on its own: the key is validated first, and the key's own
        // SKU is then recomputed from it.
        if( !String.IsNullOrEmpty(xActivation.Key) &&
            LicenseKey.ValidateKey(xActivation.Key, ref reason) )
        {
          SKU skuActual = LicenseKey.GetSKU(xActivation.Key);

          // XOR leaves set bits only where the two SKUs differ, and the TypeMask ignores any
          // deploy-type mismatch. UpdateActivationRecordDeploymentType depends on this, because it
          // rewrites only the deploy bits.
          if( ((byte)(xActivation.Sku ^ skuActual) & (byte)SKU.TypeMask) != 0 ) // but match only on SKU type (last 3 bits)
            return null;

          return xActivation;
        }
        else
          return null;
      }
      catch( Exception )
      {
      }
      finally
      {
        if( Br != null )
          Br.Close();

        if( Fs != null )
          Fs.Close();
      }

      return null;
    }

    /// <summary>
    /// Writes the serialized record to the license file and marks the file read-only. If the file
    /// cannot be opened or the write fails, a reason is set and the finally block throws it, so
    /// callers see an exception rather than false. A null record or an empty serialization returns
    /// false without touching the file.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool SaveActivationRecord(ActivationRecord ar)
    {
      if( ar == null )
        return false;

      string reason = null;
      FileStream Fs = null;
      BinaryWriter Bw = null;

      byte[] FileByteArray = ar.ToBytes();

      if( FileByteArray != null && FileByteArray.Length > 0 )
      {
        FileSecurity fileSecurity = null;

        try
        {
          //
          // try getting inherited security settings from the parent folder
          //

          string userroamfolder = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
          // Probes for the security settings that a new file would inherit, first in the
          // Containers subfolder and, if that is absent, in the ALLUSERSPROFILE folder itself.
          userroamfolder += "\\" + "Obrotec" + "\\" + "Containers";

          if ( !Directory.Exists(userroamfolder) )
            userroamfolder = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");

          string tempfile;

          if ( Directory.Exists(userroamfolder) )
          {
            // A fresh GUID-based name is drawn until it does not already exist, so the probe never
            // overwrites an existing file.
            do
            {
              tempfile = userroamfolder + "\\" + "Temp-" + Guid.NewGuid().ToString() + ".txt";
            } while( File.Exists(tempfile) );

            //
            // 2. create a temp file - then get its security settings
            //
            FileStream fs = File.Create(tempfile);
            if ( fs != null )
            {
              // The access control of the temporary file is captured before the file is closed and
              // deleted. It is used only when the license file is created anew, and any failure
              // here leaves fileSecurity null.
              fileSecurity = File.GetAccessControl(tempfile);
              fs.Close();
              File.Delete(tempfile);
            }
          }
        }
        catch ( Exception )
        {
          // we don't need to bother anyone with this error
        }

        string LicenseDir = null;
        string LicenseFileName = null;

        try
        {
          LicenseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

          bool bFolderExists = Directory.Exists(LicenseDir);

          LicenseDir += "\\" + "Obrotec";
          LicenseFileName = LicenseDir + "\\" + "License";

          // The license folder is created on the first save.
          if( !Directory.Exists(LicenseDir) )
            Directory.CreateDirectory(LicenseDir);

          FileMode fm = FileMode.OpenOrCreate;

          // An existing file is truncated rather than recreated, so its current security stays in
          // place. The read-only mark left by an earlier save must be cleared first, or the open
          // would fail.
          if( File.Exists(LicenseFileName) )
          {
            fm = FileMode.Truncate; // file will be erased and recreated
            // make sure its not read-only

            FileAttributes attributes = File.GetAttributes(LicenseFileName);
            if( (attributes & FileAttributes.ReadOnly) != 0 )
            {
              attributes = attributes & ~FileAttributes.ReadOnly; // clear read-only attrib
              File.SetAttributes(LicenseFileName, attributes);
            }

            Fs = File.Open(LicenseFileName,
                           FileMode.Truncate, // both read-only & _SHARE_READ cant be mixed with FILE_MODE_TRUNCATE|_FILE_MODE_CREATE
                           FileAccess.ReadWrite,
                           FileShare.ReadWrite);
          }
          else
          {
            // Only a newly created file receives the captured security, which is null if the probe
            // failed.
            Fs = File.Create(LicenseFileName, 4096 /* default buffer size */, System.IO.FileOptions.None /* dont encrypt */, fileSecurity);
          }

          if( Fs == null )
          {
            reason = "Cannot open or create file \"" + LicenseFileName + "\" to save Blob license info. Please try again later.";
            return false;
          }
          else
          {
            // Position the read-write pointer to the offset from the beginning
            Fs.Position = 0;

            // Writing starts at offset 0 of the truncated or new file, and both the writer and the
            // stream are flushed before true is returned.
            Bw = new BinaryWriter(Fs);
            Bw.Write(FileByteArray);
            Bw.Flush();
            Fs.Flush();

            return true;
          }
        }
        catch( Exception )
        {
          if( !String.IsNullOrEmpty(LicenseFileName) )
            reason = "Cannot save Blob license info to \"" + LicenseFileName + "\". Please try again later.";

          return false;
        }
        finally
        {
          if( Bw != null )
            Bw.Close();

          if( Fs != null )
            Fs.Close();

          // This runs on every path, failures included: the file is closed and then marked
          // read-only, so every later save or delete has to clear that attribute first.
          if( File.Exists(LicenseFileName) )
          {
            FileAttributes attributes = File.GetAttributes(LicenseFileName);
            if ( (attributes & FileAttributes.ReadOnly) == 0 )
            {
              attributes = attributes | FileAttributes.ReadOnly;
              File.SetAttributes(LicenseFileName, attributes);
            }
          }

          // Throwing here replaces the false returned above with an exception that carries the
          // message.
          if( !String.IsNullOrEmpty(reason) )
            throw new Exception(reason);
        }
      }

      return false;
    }

    /// <summary>
    /// Clears the read-only mark that SaveActivationRecord leaves and then deletes the file.
    /// Returns false if there is no file or if any step fails.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool DeleteActivationRecord()
    {
      try
      {
        string path = GetActivationRecordFilePath();

        if( !File.Exists(path) )
          return false;

        // make sure its not read-only
        FileAttributes attributes = File.GetAttributes(path);
        if( (attributes & FileAttributes.ReadOnly) != 0 )
        {
          attributes = attributes & ~FileAttributes.ReadOnly; // clear read-only attrib
          File.SetAttributes(path, attributes);
        }

        File.Delete(path);
        return true;
      }
      catch( Exception )
      {
      }

      return false;
    }

    /// <summary>
    /// Builds the same path that GetActivationRecord and SaveActivationRecord compose inline, and
    /// returns null if building it throws.
    /// </summary>
    public static string GetActivationRecordFilePath()
    {
      try
      {
        string LicenseFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        LicenseFileName += "\\" + "Obrotec";

        LicenseFileName += "\\" + "License";

        return LicenseFileName;
      }
      catch( Exception )
      {
      }

      return null;
    }

    /// <summary>
    /// Replaces only the deploy bits of the stored SKU with those of sku and keeps every other bit.
    /// For example, a Home Premium record updated with a Corporate SKU becomes Corporate Premium.
    /// Returns null when no valid record exists.
    /// </summary>
    public static ActivationRecord UpdateActivationRecordDeploymentType(SKU sku)
    {
      ActivationRecord ar = null;

      try
      {
        ar = Licensing.GetActivationRecord();

        if( ar == null )
          return null;

        SKU OldSKU = ar.Sku;

        // The deploy bits are cleared before the new ones are ORed in, so the type bits survive.
        // GetActivationRecord compares only the type bits against the key, so the rewritten record
        // still loads.
        byte ByteUnits = (byte)(OldSKU & ~SKU.DeployMask);

        ar.Sku = (SKU)ByteUnits;
        ar.Sku = (SKU)(((byte)(sku & SKU.DeployMask)) | ByteUnits);

        // If the save reports failure, the in-memory SKU is restored; the record is returned in
        // either case.
        if( !SaveActivationRecord(ar) )
          ar.Sku = OldSKU;

        return ar;
      }
      catch( Exception )
      {
      }

      return ar;
    }

    /// <summary>
    /// Picks a built-in trial key from the deploy bits of sku, builds a record for this machine
    /// from that key and saves it. NONE deploy bits return null, and only Home and Corporate have
    /// trial keys here. Returns the saved record, or null on any failure.
    /// </summary>
    public static ActivationRecord CreateTrialActivationRecord(SKU sku)
    {
      byte ByteSKU = (byte)((byte)sku & (byte)SKU.DeployMask);

      if( ByteSKU == (byte)SKU.NONE )
        return null;

      string trialkey = null;

      switch( ByteSKU ) // deploy types
      {
      case (byte)SKU.SKUTYPE_HOME:
        trialkey = "BJ43-RGVV-AHRL-4MPB"; // Blob Home Trial
        break;
      case (byte)SKU.SKUTYPE_CORP:
        trialkey = "CM4R-YHAK-AETD-6MMN"; // Blob Corporate Trial
        break;
      }

      try
      {
        ActivationRecord ar = new ActivationRecord();
        ar.Key = trialkey;
        // The SKU, the maximum major version and the expiry span all come from the key, so the
        // record passes the key check in GetActivationRecord.
        ar.Sku = LicenseKey.GetSKU(ar.Key);

        string HostName = Environment.MachineName;
        ar.HostName = HostName;
        ar.LicensedToName = HostName;
        ar.CreatedOn = DateTime.Now;
        ar.MajorVersion = 1;
        ar.MaxMajorVersion = LicenseKey.GetMaxMajorVersion(ar.Key);

        ar.ExpiresInDays = LicenseKey.GetExpiresInDays(ar.Key);

        if( Licensing.SaveActivationRecord(ar) )
          return ar;
        else
          return null;
      }
      catch( Exception )
      {
      }

      return null;
    }

    /// <summary>
    /// Works like CreateTrialActivationRecord but uses built-in free keys and covers all four
    /// deploy types.
    /// </summary>
    public static ActivationRecord CreateFreeActivationRecord(SKU sku)
    {
      byte ByteSKU = (byte)((byte)sku & (byte)SKU.DeployMask);

      if( ByteSKU == (byte)SKU.NONE )
        return null;

      string freekey = null;

      switch( ByteSKU ) // deploy types
      {
      case (byte)SKU.SKUTYPE_HOME:
        freekey = "BGMF-S4ZV-AJ7B-T92K"; // "Blob Home Free"
        break;
      case (byte)SKU.SKUTYPE_CORP:
        freekey = "CGDD-MU4P-AK3T-R95C"; // "Blob Corporate Free"
        break;
      case (byte)SKU.SKUTYPE_ENTERPRISE:
        freekey = "DGSC-A3DT-AHNG-594T"; // "Blob Enterprise Free"
        break;
      case (byte)SKU.SKUTYPE_CLOUD:
        freekey = "EEK4-2NVE-AGUL-Z97C"; // "Blob Cloud Free"
        break;
      }

      try
      {
        ActivationRecord ar = new ActivationRecord();

        ar.Key = freekey;
        ar.Sku = LicenseKey.GetSKU(ar.Key);

        string HostName = Environment.MachineName;
        ar.HostName = HostName;
        ar.LicensedToName = HostName;
        ar.CreatedOn = DateTime.Now;
        ar.MajorVersion = 1;
        ar.MaxMajorVersion = LicenseKey.GetMaxMajorVersion(ar.Key);

        ar.ExpiresInDays = LicenseKey.GetExpiresInDays(ar.Key);

        if( Licensing.SaveActivationRecord(ar) )
          return ar;
        else
          return null;
      }
      catch( Exception )
      {
      }

      return null;
    }

    /// <summary>
    /// Pushes a trial record into the past so that it reads as expired. Returns true if the trial
    /// has already expired, otherwise the result of the save. Returns false for a missing or
    /// non-trial record or on any exception.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool ExpireTrialActivationRecord()
    {
      try
      {
        ActivationRecord ar = Licensing.GetActivationRecord();

        if( ar != null && ((byte)ar.Sku & (byte)SKU.TypeMask) == (byte)SKU.SKUTYPE_TRIAL )
        {
          DateTime ExpiryDate = ar.GetExpiryDate();

          if( ExpiryDate < DateTime.Today )
          {
            return true;
          }
          else
          {
            // so expiry date is not earlier than today. change creation date
            if( ar.CreatedOn > DateTime.Today.AddDays(-2) )
              ar.CreatedOn = DateTime.Today.AddDays(-2);

            // CreatedOn has just been moved back to at most two days before today, so the elapsed
            // span is at least 2 and ExpiresInDays is at least 1. For example, a trial created
            // today gets CreatedOn of today minus 2, TimeDiffDays 2 and ExpiresInDays 1, while one
            // created ten days ago keeps its date and gets 9.
            int TimeDiffDays = (DateTime.Today - ar.CreatedOn).Days;
            ar.ExpiresInDays = TimeDiffDays - 1;

            return Licensing.SaveActivationRecord(ar);
          }
        }
      }
      catch( Exception )
      {
      }

      return false;
    }

    /// <summary>
    /// Only Lite and Premium records are checked against their expiry date. Free and Trial records,
    /// and a missing or unreadable record, all give false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool HasProductExpired()
    {
      ActivationRecord ar = Licensing.GetActivationRecord();

      if( ar != null )
      {
        byte ByteSku = (byte)((byte)ar.Sku & (byte)SKU.TypeMask);

        if( ByteSku == (byte)SKU.SKUTYPE_LITE || ByteSku == (byte)SKU.SKUTYPE_PREMIUM )
        {
          DateTime expirydate = ar.GetExpiryDate();

          if( expirydate < DateTime.Today )
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Produces a fixed name and version 1.1 followed by the executing assembly's build number; for
    /// example, build 42 makes the string end in "v1.1.42". A negative or unavailable build number
    /// gives ".0".
    /// </summary>
    public static string GetUserAgent()
    {
      string UserAgent = "Blob v" + 1 + "." + 1;

      try
      {
        Version ve = Assembly.GetExecutingAssembly().GetName().Version;

        int build = (ve != null && ve.Build >= 0 ? ve.Build : 0);

        UserAgent += "." + build;
      }
      catch( Exception )
      {
      }

      return UserAgent;
    }

    /// <summary>
    /// Posts an activate_license request, parses the reply and saves the resulting record. On any
    /// failure the catch sets a reason and the finally block throws it, so callers get an exception
    /// with a generic message rather than false. A normal true or false return comes only from
    /// SaveActivationRecord.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool ActivateKey(string key, SKU sku, [MarshalAs(UnmanagedType.U1)] bool bSecure)
    {
      string uri = null;
      string uri_params, uri_private, xmlresponse;
      uri_params = uri_private = xmlresponse = uri;
      string reason = null;

      try
      {
        if( String.IsNullOrEmpty(key) )
          throw new Exception("Invalid (empty) license key");

        // Create the web request
        uri = Licensing.SiteAddress + "/edd-sl";

        // When bSecure is false, every "https" in the address is replaced with "http".
        if( !bSecure )
          uri = uri.Replace("https", "http");

        HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

        request.Method = "POST";

        // Disable caching for retrieved content
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

        request.UserAgent = Licensing.GetUserAgent();

        // The id from GetSKUId is preferred. A result of -1 means no id is known for this SKU, so
        // the product name is sent instead.
        int id = Licensing.GetSKUId(sku);

        if( id == -1 )
        {
          uri_params = "edd_action=activate_license&item_name=" + Licensing.GetSKUName(sku)
                     + "&license=" + key
                     + "&url=" + Environment.MachineName; // if no id found, use name
        }
        else
        {
          uri_params = "edd_action=activate_license&item_id=" + id
                     + "&license=" + key
                     + "&url=" + Environment.MachineName;
        }

        AddPostData(request, uri_params);

        // Create the response and get the server response.
        HttpWebResponse response = request.GetResponse() as HttpWebResponse;

        if( response != null && response.StatusCode == HttpStatusCode.OK )
        {
          StreamReader sreader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

          if( sreader == null )
            throw new Exception("Cannot read server response");

          xmlresponse = sreader.ReadToEnd();
          sreader.Close(); // frees the connection for the next request

          ValueType ActivationStatus = 0;
          // Passing false marks the reply as an activation rather than a deactivation. A null
          // record means the server rejected the key.
          ActivationRecord ar = ProcessLicenseServerResponse(xmlresponse, key, sku, ref ActivationStatus, false);

          if( ar == null )
            throw new Exception("This license key is invalid or has already been used");

          return Licensing.SaveActivationRecord(ar);
        }
        else
          throw new Exception("Server returned error response");
      }
      catch( Exception )
      {
        reason = "Cannot activate license key \"" + key + "\".";
        return false;
      }
      finally
      {
        if( !String.IsNullOrEmpty(reason) )
          throw new Exception(reason);
      }
    }

    /// <summary>
    /// Public entry point that always uses the secure address.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool ActivateKey(string key, SKU sku)
    {
      return Licensing.ActivateKey(key, sku, true);
    }

    /// <summary>
    /// Mirrors ActivateKey but sends deactivate_license, passes true as the deactivation flag to
    /// ProcessLicenseServerResponse, and on success removes the local license file. As with
    /// activation, failures surface as an exception thrown from the finally block.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool DeactivateKey(string key, SKU sku, [MarshalAs(UnmanagedType.U1)] bool bSecure)
    {
      string uri = null;
      string uri_params, uri_private, xmlresponse;
      uri_params = uri_private = xmlresponse = uri;
      string reason = null;

      try
      {
        if( String.IsNullOrEmpty(key) )
          throw new Exception("Invalid (empty) license key");

        // Create the web request
        uri = Licensing.SiteAddress + "/edd-sl";

        if( !bSecure )
          uri = uri.Replace("https", "http");

        HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

        request.Method = "POST";

        // Disable caching for retrieved content
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

        request.UserAgent = Licensing.GetUserAgent();

        int id = Licensing.GetSKUId(sku);

        if( id == -1 )
        {
          uri_params = "edd_action=deactivate_license&item_name=" + Licensing.GetSKUName(sku)
                    + "&license=" + key
                    + "&url=" + Environment.MachineName; // if no id found, use name
        }
        else
        {
          uri_params = "edd_action=deactivate_license&item_id=" + id
                     + "&license=" + key
                     + "&url=" + Environment.MachineName;
        }

        AddPostData(request, uri_params);

        // Create the response and get the server response.
        HttpWebResponse response = request.GetResponse() as HttpWebResponse;

        if( response != null && response.StatusCode == HttpStatusCode.OK )
        {
          StreamReader sreader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

          if( sreader == null )
            throw new Exception("Cannot read server response");

          xmlresponse = sreader.ReadToEnd();
          sreader.Close(); // frees the connection for the next request

          ValueType ActivationStatus = 0;
          ActivationRecord ar = ProcessLicenseServerResponse(xmlresponse, key, sku, ref ActivationStatus, true);

          if( ar == null )
            throw new Exception("The license key could not be deactivated");

          // The result comes from DeleteActivationRecord, so it is false when no local file
          // existed, even though the server accepted the deactivation.
          return Licensing.DeleteActivationRecord();
        }
        else
          throw new Exception("Server returned error response");
      }
      catch( Exception )
      {
        reason = "Cannot de-activate license key \"" + key + "\".";
        return false;
      }
      finally
      {
        if( !String.IsNullOrEmpty(reason) )
          throw new Exception(reason);
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool DeactivateKey(string key, SKU sku)
    {
      return Licensing.DeactivateKey(key, sku, true);
    }

    /// <summary>
    /// Posts a check_license request for key and returns the parsed record. An empty key throws at
    /// once, before any request is made. Every later failure sets a reason that the finally block
    /// throws, so the null returned by the catch never reaches the caller.
    /// </summary>
    private static ActivationRecord ValidateLicenseKeyWithServer(string key, SKU sku, [MarshalAs(UnmanagedType.U1)] bool bSecure)
    {
      string skuname = GetSKUName(sku);
      int sku_id = Licensing.GetSKUId(sku);

      if( String.IsNullOrEmpty(key) )
      {
        string errmsg = "Your \"" + skuname + "\" license key is invalid.";
        throw new Exception(errmsg);
      }

      string uri = null;
      string uri_params, uri_private, xmlresponse;
      uri_params = uri_private = xmlresponse = uri;
      string reason = null;

      try
      {
        // Create the web request
        uri = Licensing.SiteAddress + "/edd-sl";

        if( !bSecure )
          uri = uri.Replace("https", "http");

        HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

        request.Method = "POST";

        // Disable caching for retrieved content
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

        request.UserAgent = Licensing.GetUserAgent();

        if( sku_id == -1 )
        {
          // use sku name if we dont have ID's for the sku type
          uri_params = "edd_action=check_license&item_name=" + skuname
                    + "&license=" + key
                    + "&url=" + Environment.MachineName;  // if no id found, use name
        }
        else
        {
          // use sku IDs to validate key
          uri_params = "edd_action=check_license&item_id=" + sku_id
                    + "&license=" + key
                    + "&url=" + Environment.MachineName;
        }

        AddPostData(request, uri_params);

        // Create the response and get the server response.
        HttpWebResponse response = request.GetResponse() as HttpWebResponse;

        if( response != null && response.StatusCode == HttpStatusCode.OK )
        {
          StreamReader sreader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

          if( sreader == null )
            throw new Exception("Cannot read server response");

          xmlresponse = sreader.ReadToEnd();
          sreader.Close(); // frees the connection for the next request

          ValueType ActivationStatus = 0;
          ActivationRecord ar = ProcessLicenseServerResponse(xmlresponse, key, sku, ref ActivationStatus, false);

          if( ar == null )
            throw new Exception("This license key is invalid");

          // When ProcessLicenseServerResponse sets the status to 1, the key is also activated on
          // the server and saved locally. This always goes through the secure public ActivateKey,
          // whatever bSecure is.
          if( (int)ActivationStatus == 1 )
          {
            // activate on server and locally as well
            if( !ActivateKey(key, sku) )
              throw new Exception("This license key could not be activated");
          }

          // fine - all checkpoints are passed.
          return ar;
        }
        else
          throw new Exception("Server returned error response");
      }
      catch( Exception )
      {
        reason = "Cannot validate license key \"" + key + "\".";
        return null;
      }
      finally
      {
        if( !String.IsNullOrEmpty(reason) )
          throw new Exception(reason);
      }
    }

    public static ActivationRecord ValidateLicenseKeyWithServer(string key, SKU sku)
    {
      return ValidateLicenseKeyWithServer(key, sku, true);
    }

    /// <summary>
    /// Returns true without a server call when there is no record or when the record's type bits
    /// are NONE, Free or Trial. Otherwise the stored key is checked with the server, and a rejected
    /// key surfaces as an exception rather than as false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool ValidateLicenseKey()
    {
      ActivationRecord ar = Licensing.GetActivationRecord();
      // This runs before the null check; the record overload copes with a null record by falling
      // back to its defaults.
      string skuname = Licensing.GetSKUName(ar);

      if( ar != null )
      {
        byte ByteSku = (byte)((byte)ar.Sku & (byte)SKU.TypeMask);

        // if in trail or Free activation mode, no need to validate key
        switch( ByteSku )
        {
          case (byte)SKU.NONE:
          case (byte)SKU.SKUTYPE_FREE:
          case (byte)SKU.SKUTYPE_TRIAL:
            return true;
        }

        if( String.IsNullOrEmpty(ar.Key) )
        {
          string errmsg = "Your \"" + skuname + "\" license key is invalid.";
          throw new Exception(errmsg);
        }

        SKU sku = ar.Sku;

        return (Licensing.ValidateLicenseKeyWithServer(ar.Key, sku) != null);
      }

      // If no ActivationRecord, it means we are in Free mode, which doesnt need licensing
      return true;
    }


    /// <summary>
    /// Allows at most five container metadata files. A missing metadata folder counts as zero files
    /// and passes, while an exception gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool VerifyFreeSKU()
    {
      try
      {
        Dictionary<string, DateTime> Containers = GetContainerMetadataInfo();
        int num_containers = (Containers == null ? 0 : Containers.Count);

        return (num_containers <= 5);
      }
      catch( Exception )
      {
      }

      return false;
    }

    /// <summary>
    /// Sends postData as a UTF-8 form body and closes the request stream, which has to happen
    /// before the caller calls GetResponse. Returns false for a null request, empty data or any
    /// write failure.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private static bool AddPostData(WebRequest request, string postData)
    {
      if( request != null && !String.IsNullOrEmpty(postData) )
      {
        try
        {
          byte[] Data = System.Text.Encoding.UTF8.GetBytes(postData);
          request.Method = "POST";
          request.ContentType = "application/x-www-form-urlencoded";
          Stream RequestStream = request.GetRequestStream();
          RequestStream.Write(Data, 0, Data.Length);
          RequestStream.Close();
          RequestStream = null;

          return true;
        }
        catch( Exception )
        {
        }

        return false;
      }

      return false;
    }

    /// <summary>
    /// Maps each container metadata file's full path to its creation time. Returns null when the
    /// Metadata folder is missing or holds no matching files, and an empty map when files exist but
    /// none qualifies.
    /// </summary>
    private static Dictionary<string, DateTime> GetContainerMetadataInfo()
    {
      FileStream File = null;
      string extn = null;
      string filename_key = null;
      XmlDocument xdoc = null;
      XmlNode fileNode = null;
      XmlNodeList xnLocalData = null;

      DateTime stampTime = DateTime.MinValue;
      string sCreatedOn = null;

      Dictionary<string, DateTime> FileCreationDates = new Dictionary<string, DateTime>();

      try
      {
        string metaPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        metaPath += @"\" + "Obrotec" + @"\" + "Metadata";

        if( !Directory.Exists(metaPath) )
          return null;

        string filePattern = "*." + "xml";
        string[] files = Directory.GetFiles(metaPath, filePattern);

        if( files != null && files.Length > 0 )
        {
          extn = "." + "xml";
          List<string> MetaFiles = new List<string>();

          foreach( string file in files )
          {
            string fileextn = Path.GetExtension(file);

            // A three-letter extension pattern given to Directory.GetFiles can also match longer
            // extensions, so the exact .xml extension is checked again here, ignoring case.
            if( String.Compare(fileextn, extn, true) == 0 )
              MetaFiles.Add(file);
          }

          if( MetaFiles != null && MetaFiles.Count > 0 )
          {
            foreach( string filename in MetaFiles )
            {
              File = null;
              stampTime = DateTime.MinValue;
              sCreatedOn = null;

              // A file that cannot be opened or parsed is skipped, and the loop moves on to the
              // next file.
              try
              {
                File = System.IO.File.Open(filename,
                          FileMode.Open,
                          System.IO.FileAccess.Read,
                          System.IO.FileShare.ReadWrite);

                if( File == null )
                  continue;

                xdoc = new XmlDocument();
                xdoc.PreserveWhitespace = true;
                File.Position = 0; // move to 0th offset

                xdoc.Load(File);

                fileNode = xdoc.DocumentElement;

                // A file counts only if its root element is Containers and it has at least one
                // Container child; any other file is closed and skipped.
                if( fileNode != null &&
                    String.Compare(fileNode.Name, "Containers") == 0 &&
                    fileNode["Container"] != null )
                {
                  // The first CreatedOn element anywhere in the document is used. A missing, empty
                  // or unparseable value falls back to the file system creation time.
                  xnLocalData = xdoc.GetElementsByTagName("CreatedOn");

                  if( xnLocalData != null && xnLocalData.Count > 0 )
                    sCreatedOn = xnLocalData[0].InnerText;

                  if( String.IsNullOrEmpty(sCreatedOn) || !DateTime.TryParse(sCreatedOn, out stampTime) )
                    stampTime = System.IO.File.GetCreationTime(filename);

                  FileCreationDates[filename] = stampTime;
                }
                else
                {
                  File.Close();
                  File = null;
                }
              }
              catch( Exception )
              {
              }
              finally
              {
                if( File != null )
                  File.Close();
              }
            }
          }
          else
            return null;
        }
        else
          return null;
      }
      catch( Exception )
      {
      }

      // An exception outside the per-file loop still returns the entries collected up to that
      // point.
      return FileCreationDates;
    }

    #endregion
  }
}
