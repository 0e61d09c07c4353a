using System;

namespace BlobInstallMgr
{
    // An installed Blob product, as Windows Installer reports it.
    public class BlobInstance
    {
        public String ProductCode;
        public String Version;
        public String Location;
    }
}
