/*
 * Opens an RSA key container by name with the given key size and creates it unless createIfMissing
 * is false. If the container must already exist and opening fails with one specific HRESULT, the
 * method returns null. Any other cryptographic failure is rethrown with advice to reset the
 * containers.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

public static class RsaKeyContainerFactory
{
	public static RSACryptoServiceProvider OpenKeyContainer(string containerName, int keySize, bool createIfMissing = true)
	{
		var parameters = new CspParameters { KeyContainerName = containerName, ProviderType = 1 };
		if (!createIfMissing)
			parameters.Flags |= CspProviderFlags.UseExistingKey;
		try
		{
			return new RSACryptoServiceProvider(keySize, parameters);
		}
		catch (CryptographicException ex)
		{
			if (Marshal.GetHRForException(ex) == -2146893802 && !createIfMissing)
				return null;
			throw new Exception("Cryptographic container is corrupt (" + ex.Message + "). Consider resetting containers by emptying %APPDATA%\\Microsoft\\Crypto.", ex);
		}
	}
}
