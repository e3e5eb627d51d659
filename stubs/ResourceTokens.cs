// Stand-in for the protector's type-token lookup, which hides a type behind a metadata token of
// another build. No token table is here: every token resolves to the licensed type, the one that
// carries [LicenseProvider(typeof(LicenseKeyProvider))].
using System;
using System.ComponentModel;
using Licensing;

namespace Resources
{
	internal static class ResourceTokens
	{
		internal static RuntimeTypeHandle ResolveTypeHandle(int token)
		{
			foreach (Type type in typeof(LicenseKeyProvider).Assembly.GetTypes())
			{
				foreach (LicenseProviderAttribute attribute in type.GetCustomAttributes(typeof(LicenseProviderAttribute), false))
				{
					if (attribute.LicenseProvider == typeof(LicenseKeyProvider))
						return type.TypeHandle;
				}
			}
			throw new TypeLoadException();
		}
	}
}
