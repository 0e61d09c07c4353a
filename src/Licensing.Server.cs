namespace BlobInstallMgr
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Web.Script.Serialization;

  public static partial class Licensing
  {
    // The vendor site: the OBROTEC_SITE environment variable points the programs at another one.
    public static string SiteAddress
    {
      get
      {
        string site = Environment.GetEnvironmentVariable("OBROTEC_SITE");

        if( String.IsNullOrEmpty(site) )
          return "https://www.obrotec.example";

        return site.TrimEnd('/');
      }
    }

    // Reads the licence server's (Easy Digital Downloads Software Licensing) JSON answer.
    // Returns the key's activation record when the server accepts the key, else null.
    private static ActivationRecord ProcessLicenseServerResponse(string response, string key, SKU sku, ref ValueType activationStatus, [MarshalAs(UnmanagedType.U1)] bool deactivate)
    {
      if( String.IsNullOrEmpty(response) )
        return null;

      Dictionary<string, object> answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response);
      object value;

      if( answer == null || !answer.TryGetValue("license", out value) )
        return null;

      string license = value as string;

      if( deactivate )
      {
        if( license != "deactivated" )
          return null;
      }
      else if( license == "inactive" || license == "site_inactive" )
        activationStatus = 1; // a good key, but not active on this machine
      else if( license != "valid" )
        return null;

      ActivationRecord ar = new ActivationRecord();
      ar.Key = key;
      ar.Sku = LicenseKey.GetSKU(key);
      ar.HostName = Environment.MachineName;

      if( answer.TryGetValue("customer_name", out value) )
        ar.LicensedToName = value as string;

      if( answer.TryGetValue("customer_email", out value) )
        ar.LicensedToEmail = value as string;

      ar.CreatedOn = DateTime.Now;
      ar.MajorVersion = 1;
      ar.MaxMajorVersion = LicenseKey.GetMaxMajorVersion(key);
      ar.ExpiresInDays = LicenseKey.GetExpiresInDays(key);

      DateTime expires;

      if( answer.TryGetValue("expires", out value) )
      {
        if( DateTime.TryParse(value as string, out expires) )
          ar.ExpiresInDays = (expires.Date - ar.CreatedOn.Date).Days;
        else if( (value as string) == "lifetime" )
          ar.ExpiresInDays = -1;
      }

      return ar;
    }
  }
}
