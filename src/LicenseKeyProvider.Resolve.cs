using System;
using System.ComponentModel;
using System.Net;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		internal License ResolveLicense(LicenseContext context, Type type, object instance, bool allowExceptions,
			bool forceReload, bool noErrorControl, bool resetSessions, string registryPath, string dataFolder,
			NetworkCredential credentials, bool registryIncludeCurrent, bool filesIncludeCurrent, bool secureChannel)
		{
			throw new NotImplementedException();
		}
	}
}
