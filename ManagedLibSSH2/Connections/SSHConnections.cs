/*
 * Manages saved SSH connection profiles and the local keys used to log in with them.
 * SSHConnectionSettings is an XML-serializable profile that either writes itself to its FileName
 * or passes itself to a SaveCallback. SavedConnectionStore loads every profile in one directory
 * and reloads when the write time of a marker file is newer than its last scan; Save and Remove
 * rewrite that marker after a change. KeyFactory opens RSA or DSA keys held in CryptoAPI key
 * containers, and these keys build SSH public key blobs and sign data through ISigner. The rest of
 * the file declares interfaces, enums and small structs with no logic.
 */
using ZalmeZa.Debugging;
using ManagedLibSSH2.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using ZalmeZa.Terminal.LowLevel;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Documents;
using ZalmeZa.Debugging.Tracing.Annotations;
using ManagedLibSSH2.Connections;

namespace ManagedLibSSH2.Connections
{
    /// <summary>
    /// One saved connection profile. XmlSerializer writes its public fields and properties to the
    /// file; members marked XmlIgnore exist only in memory and come back empty after a load.
    /// </summary>
    public class SSHConnectionSettings
    {
		public string HostName { get; set; }
		public string UserName { get; set; }
		public AuthType AuthenticationType { get; set; }
		public string ExplicitKeyFile { get; set; }
		public bool EmulateSCPWithCat;
		public string ProxyAuth { get; set; }
		public string ProxyServer { get; set; }
		public int ProxyPort { get; set; }
		/// <summary>
		/// Written to the XML as base64 like any other public byte array, but
		/// IsEquivalentToExceptPassword does not compare it.
		/// </summary>
		public byte[] EncryptedSavedPassword;
		public bool EnableCompression { get; set; }
		public bool AutoConfirmSudo;
		public int IconIndex;
		/// <summary>
		/// The initializer runs before XmlSerializer fills the object, so a file with no element
		/// for this property loads as true.
		/// </summary>
		public bool EnableOnTheFlyTAR { get; set; } = true;
		public string ConnectionAlias { get; set; }
		public string Icon;
		public bool SuppressKeyMismatchWarning { get; set; }

		public int KeepaliveInterval { get; set; }
		public PublicKeyType KeyType;
		[XmlIgnore]
		public string FileName;
		[XmlIgnore]
		public Action<SSHConnectionSettings> SaveCallback;
		[XmlIgnore]
		public bool BypassHostKeyCheck;
		public bool IsShared;
		/// <summary>
		/// Windows FILETIME value set by UpdateLastConnectionTime.
		/// </summary>
		public long LastConnectionTime;
		public bool SuppressAutoProbing { get; set; }

		/// <summary>
		/// Compares the listed members with ordinal, case-sensitive string equality, so "Server"
		/// and "server" count as different here even though HostNamesEqual treats them as the same.
		/// Members not checked, including the password, KeyType, Icon, IsShared and
		/// LastConnectionTime, do not affect the result. other must not be null.
		/// </summary>
		public bool IsEquivalentToExceptPassword(SSHConnectionSettings other)
		{
			if(other.HostName != HostName)
				return false;
			if(other.UserName != UserName)
				return false;
			if(other.AuthenticationType != AuthenticationType)
				return false;
			if(other.ExplicitKeyFile != ExplicitKeyFile)
				return false;
			if(other.ProxyAuth != ProxyAuth)
				return false;
			if(other.ProxyServer != ProxyServer)
				return false;
			if(other.ProxyPort != ProxyPort)
				return false;
			if(other.EnableCompression != EnableCompression)
				return false;
			if(other.EnableOnTheFlyTAR != EnableOnTheFlyTAR)
				return false;
			if(other.ConnectionAlias != ConnectionAlias)
				return false;
			if(other.SuppressKeyMismatchWarning != SuppressKeyMismatchWarning)
				return false;
			if(other.KeepaliveInterval != KeepaliveInterval)
				return false;
			return true;
		}
		public override string ToString() => UserName + "@" + HostName;
		/// <summary>
		/// Either delegates to SaveCallback or serializes to FileName. Only the file path updates
		/// the shared timestamp, which is what lets SavedConnectionStore instances see the change.
		/// </summary>
		public void Save()
		{
			if (SaveCallback != null)
			{
				SaveCallback(this);
				return;
			}
			XmlSerializer s = new XmlSerializer(typeof(SSHConnectionSettings));
			// A null FileName throws before any file is created. File.Create truncates an existing
			// file, so a failed serialization can leave it partly written.
			using (FileStream fs = File.Create(FileName ?? throw new System.InvalidOperationException("Cannot save SSH connection settings without a file name")))
				s.Serialize(fs, this);
			// Runs only after serialization succeeds. Errors while touching the timestamp are
			// swallowed, so the saved file stays in place even if other stores miss the change.
			try
			{
				SavedConnectionStore.WriteTimestamp(Path.GetDirectoryName(FileName));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Cuts at the first colon: "host:22" becomes "host", "host" is returned unchanged, and
		/// null stays null.
		/// </summary>
		public static string StripPortNumber(string host)
		{
			if (host == null)
				return null;
			int pos = host.IndexOf(':');
			if (pos == -1)
				return host;

			return host.Substring(0, pos);
		}
		/// <summary>
		/// Ignores case and any port suffix, so "Server:2222" and "server" are equal. Two nulls
		/// compare equal, and null against a non-null name does not.
		/// </summary>
		public static bool HostNamesEqual(string hostName1, string hostName2)
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(StripPortNumber(hostName1), StripPortNumber(hostName2)) == 0;
		}

		[XmlIgnore]
		public string DisplayName
		{
			// A non-empty alias wins; an empty-string alias falls back to user@host.
			get
			{
				if (!string.IsNullOrEmpty(ConnectionAlias))
					return ConnectionAlias;
				return UserName + "@" + HostName;
			}
		}

		/// <summary>
		/// Stores the current local time as a UTC-based FILETIME. It saves only when FileName is
		/// set, so a profile that has only a SaveCallback is updated in memory but not saved. Save
		/// errors are ignored.
		/// </summary>
		public void UpdateLastConnectionTime()
		{
			LastConnectionTime = DateTime.Now.ToFileTime();
			try
			{
				if (!string.IsNullOrEmpty(FileName))
					Save();
			}
			catch { }
		}

		/// <summary>
		/// Clone this object through XML serialization.
		/// </summary>
		public SSHConnectionSettings CloneSlow()
			=> XmlSerializationHelper.FromXmlString<SSHConnectionSettings>(XmlSerializationHelper.ToXmlString(this, new Type[0]), new Type[0]);

		/// <summary>
		/// Create a shallow copy for this object
		/// </summary>
		public SSHConnectionSettings ShallowClone() => MemberwiseClone() as SSHConnectionSettings;
	}
}


/// <summary>
/// In-memory index of the *.sshconnection and *.rawconnection files in one directory. Every read
/// path calls UpdateConnectionsIfNeeded first, so edits made through another store instance or
/// process appear on the next access.
/// </summary>
public class SavedConnectionStore
{
	/// <summary>
	/// Time of the last full scan; compared with the timestamp file's write time.
	/// </summary>
	private DateTime lastEnumTimestamp;
	private string _connectionsPath;

	/// <summary>
	/// Handed out directly by Connections, so callers see later reloads and saves in place.
	/// </summary>
	private List<SSHConnectionSettings> _connections = new List<SSHConnectionSettings>();
	private List<RawConnectionSettings> _rawConnections = new List<RawConnectionSettings>();
	public const string PasswordsContainerName = "com.dravidor.smartty.passwords";
	/// <summary>
	/// Only this file's last write time is used, never its contents.
	/// </summary>
	private const string _updateTimestampFile = "_update_timestamp.txt";

	/// <summary>
	/// With no path given, uses a SavedConnections folder under GlobalSettings.DataDirectory. The
	/// first scan happens here, so the object is filled before its first use.
	/// </summary>
	public SavedConnectionStore(string connectionsPath = null)
	{
		if (connectionsPath == null)
			_connectionsPath = Path.Combine(GlobalSettings.DataDirectory, "SavedConnections");
		else
			_connectionsPath = connectionsPath;
		TryReloadConnections();
	}

	/// <summary>
	/// Rebuilds both lists from scratch. A file that fails to open or deserialize is skipped
	/// without notice. If the directory step itself throws, the lists can be left empty or partial
	/// and lastEnumTimestamp keeps its old value, so the next check tries again.
	/// </summary>
	void TryReloadConnections()
	{
		try
		{
			_connections.Clear();
			_rawConnections.Clear();
			Directory.CreateDirectory(_connectionsPath);
			XmlSerializer ser = new XmlSerializer(typeof(SSHConnectionSettings));
			XmlSerializer ser2 = new XmlSerializer(typeof(RawConnectionSettings));
			// The profiles are loaded and added in the order Directory.GetFiles returns the files.
			foreach (string file in Directory.GetFiles(_connectionsPath, "*.sshconnection"))
				try
				{
					// FileShare.ReadWrite lets the read succeed while another writer still has the
					// file open.
					using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read,
						FileShare.ReadWrite))
					{
						SSHConnectionSettings s = (SSHConnectionSettings)ser.Deserialize(fs);
						// FileName is not in the XML, so the loaded object learns its own path
						// here; without it, Save and Remove would not know which file to write or
						// delete.
						s.FileName = file;
						_connections.Add(s);
					}
				}
				catch
				{
				}
			foreach (string file in Directory.GetFiles(_connectionsPath, "*.rawconnection"))
				try
				{
					using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read,
						FileShare.ReadWrite))
					{
						RawConnectionSettings s = (RawConnectionSettings)ser2.Deserialize(fs);
						s.FileName = file;
						_rawConnections.Add(s);
					}
				}
				catch
				{
				}
			// Set after both loops so that any timestamp written during the scan is still newer
			// and causes one more reload.
			lastEnumTimestamp = DateTime.Now;
		}
		catch
		{
		}
	}

	/// <summary>
	/// Reloads only when the marker file was written after the last scan. A Save through this store
	/// also rewrites the marker, so the next access can reload and return new objects rather than
	/// the instances held before.
	/// </summary>
	void UpdateConnectionsIfNeeded()
	{
		string updateTime = Path.Combine(_connectionsPath, _updateTimestampFile);
		if (File.Exists(updateTime))
		{
			DateTime dt = File.GetLastWriteTime(updateTime);
			if (dt > lastEnumTimestamp)
				TryReloadConnections();
		}
		else
		{
			// If the marker is missing, the store scans once and creates it so that later calls
			// have something to compare against.
			TryReloadConnections();
			WriteTimestamp(_connectionsPath);
		}
	}

	/// <summary>
	/// Overwrites the marker in dir. The write itself is what matters, because it moves the last
	/// write time forward. Exceptions reach the caller; the callers in this file catch them.
	/// </summary>
	internal static void WriteTimestamp(string dir)
	{
		File.WriteAllText(Path.Combine(dir, _updateTimestampFile), 
			"The timestamp of this file indicates the last time some of the settings files here were changed");
	}

	/// <summary>
	/// Replaces each of backslash, slash, &lt;, &gt;, :, |, space, ; &amp; and = with an
	/// underscore, so "my host:22" becomes "my_host_22". Null gives an empty string. Other
	/// characters, such as '@', pass through.
	/// </summary>
	public static string SanitizeFileName(string s)
	{
		if (s == null)
			return "";
		char[] chars = s.ToCharArray();
		const string invalidChars = "\\/<>:| ;&=";
		for (int i = 0; i < chars.Length; i++)
			if (invalidChars.IndexOf(chars[i]) != -1)
				chars[i] = '_';
		return new string(chars);
	}

	public void Save(SSHConnectionSettings settings, Action<string> logCallback = null)
	{
		if (logCallback != null)
			logCallback("Saving connection settings...");
		settings.FileName = Path.Combine(_connectionsPath, string.Format("{0}@{1}.sshconnection",
			SanitizeFileName(settings.UserName), SanitizeFileName(settings.HostName)));

		if (logCallback != null)
			logCallback("Settings file name:" + settings.FileName);
		// Compares paths without regard to case, which matches how Windows paths behave. The i--
		// re-examines the index after a removal, so every duplicate is dropped, not only the
		// first.
		for (int i = 0; i < _connections.Count; i++)
			if (StringComparer.InvariantCultureIgnoreCase.Compare(_connections[i].FileName, settings.FileName) == 0)
			{
				if (logCallback != null)
					logCallback(string.Format("Found the same settings at position {0}. Removing...",
						i));
				_connections.RemoveAt(i--);
			}

		_connections.Add(settings);
		if (logCallback != null)
			logCallback("Saving connection index to " + settings.FileName + "...");
		// If the profile has a SaveCallback, this calls the callback instead of writing the file,
		// even though FileName was just assigned.
		settings.Save();
	}

	/// <summary>
	/// Returns the live list, not a copy.
	/// </summary>
	public IEnumerable<SSHConnectionSettings> Connections
	{
		get
		{
			UpdateConnectionsIfNeeded();
			return _connections;
		}
	}

	public IEnumerable<RawConnectionSettings> RawConnections
	{
		get
		{
			UpdateConnectionsIfNeeded();
			return _rawConnections;
		}
	}

	/// <summary>
	/// List.Remove matches by reference because the class does not override Equals, so conn must be
	/// an instance from the current list. Deleting the file and updating the timestamp are
	/// best-effort; failures are ignored.
	/// </summary>
	public void Remove(SSHConnectionSettings conn)
	{
		_connections.Remove(conn);
		if (conn.FileName != null)
			try
			{
				File.Delete(conn.FileName);
				WriteTimestamp(_connectionsPath);
			}
			catch
			{
			}
	}

	/// <summary>
	/// Exact case-insensitive match on both names. Unlike FindByHost, a port suffix counts, so
	/// "srv" does not match "srv:22". Returns the first match. Any exception, including a failed
	/// refresh, gives null.
	/// </summary>
	public SSHConnectionSettings Find(string hostName, string userName)
	{
		try
		{
			UpdateConnectionsIfNeeded();
			foreach (SSHConnectionSettings conn in _connections)
				if (StringComparer.InvariantCultureIgnoreCase.Compare(conn.HostName, hostName) == 0 &&
					StringComparer.InvariantCultureIgnoreCase.Compare(conn.UserName, userName) == 0)
					return conn;
			return null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Port-insensitive host match, so it can return several profiles for different users or ports.
	/// A null host returns an empty list, after the refresh has run.
	/// </summary>
	public List<SSHConnectionSettings> FindByHost(string hostName)
	{
		UpdateConnectionsIfNeeded();
		List<SSHConnectionSettings> rv = new List<SSHConnectionSettings>();
		if (hostName == null)
			return rv;
		foreach (SSHConnectionSettings conn in _connections)
			if (SSHConnectionSettings.HostNamesEqual(conn.HostName, hostName))
				rv.Add(conn);
		return rv;
	}

	/// <summary>
	/// Replaces entries that have the same FileNameBase. Entries whose Settings is null are never
	/// treated as duplicates. settings.Settings must not be null, because it is dereferenced both
	/// here and when the path is built.
	/// </summary>
	public void SaveRaw(RawConnectionSettings settings)
	{
		for (int i = 0; i < _rawConnections.Count; i++)
			if (_rawConnections[i].Settings != null &&
				_rawConnections[i].Settings.Connection.FileNameBase ==
				settings.Settings.Connection.FileNameBase)
				_rawConnections.RemoveAt(i--);

		_rawConnections.Add(settings);

		// The path comes only from FileNameBase, so two raw profiles with the same base share one
		// file.
		settings.FileName = Path.Combine(_connectionsPath, string.Format("{0}.rawconnection",
			settings.Settings.Connection.FileNameBase));
		settings.Save();
	}

	/// <summary>
	/// Removes by reference and deletes the file if it has a path; deletion errors are swallowed.
	/// </summary>
	public void RemoveRaw(RawConnectionSettings conn)
	{
		_rawConnections.Remove(conn);
		if (conn.FileName != null)
			try
			{
				File.Delete(conn.FileName);
			}
			catch
			{
			}
	}
}

/// <summary>
/// Helpers shared by the key classes and their callers.
/// </summary>
public static class KeyExtensions
{
    public static string FormatAuthorizedKey(this IPackageInfo keyPair, string keyName)
    {
        // Produces a one-line authorized-keys entry: the algorithm name, a space, the base64
        // public blob, a space, then keyName.
        return keyPair.Algorithm + " " + Convert.ToBase64String(keyPair.GetPublicBlob()) + " " + keyName;
    }

    /// <summary>
    /// Treats the enum's zero value as unset. For example, Input 0 with OverriddenValue RSA gives
    /// RSA; a non-zero Input is returned unchanged.
    /// </summary>
    public static PublicKeyType WithFallback(this PublicKeyType Input, PublicKeyType OverriddenValue)
    {
        return (Input == 0 ? OverriddenValue : Input);
    }
}

public class SshKeyBase
{
    /// <summary>
    /// Appends value as an SSH mpint: a 4-byte big-endian length followed by the bytes. If the top
    /// bit of the first byte is set, one zero byte goes in front so the number stays positive.
    /// </summary>
    public static void AppendMpint(ref byte[] packet, byte[] value)
    {
        // off is the encoded length, for example 2 for {0x7F, 0x01} and 3 for {0x80, 0x01}.
        int off = value.Length;
        if ((value[0] & 0x80) != 0)
            ++off; //Need a leading 0

        int len = packet.Length;
        // The new elements are zero-filled, which supplies the leading zero byte without an
        // explicit write.
        Array.Resize(ref packet, packet.Length + off + 4);

        // HostToNetworkOrder followed by GetBytes gives the big-endian length on either byte
        // order, for example 00 00 00 03.
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(off)).CopyTo(packet, len);

        // Right-aligns the value in the grown buffer, so with off = 3 and two value bytes the byte
        // after the length stays 0.
        value.CopyTo(packet, packet.Length - value.Length);
    }
}

/// <summary>
/// DSA key held in a named key container. The key is its own single signer and signs SHA-1 hashes.
/// </summary>
public class DssKey : SshKeyBase, IPackageInfo, ISigner
{
    private DSACryptoServiceProvider dsa;
    private readonly ISigner[] _publicKeyConfigs;
    private readonly string _containerName;

    public ISigner[] Signers
    {
        get { return _publicKeyConfigs; }
    }

    public DssKey(string containerName, bool allowCreate = true)
    {
        _containerName = containerName;
        this.dsa = OpenKeyInContainer(ContainerName, allowCreate);

        // The only signer offered is this object, so the public blob and signature format always
        // use ssh-dss.
        ISigner[] publicKeyConfigs = new DssKey[] { this };

        _publicKeyConfigs = publicKeyConfigs;
    }

    /// <summary>
    /// Opens or creates the named container. When allowCreate is false, a missing container gives
    /// null instead of an exception, and the constructor stores that null as it is.
    /// </summary>
    private static DSACryptoServiceProvider OpenKeyInContainer(string containerName, bool allowCreate = true)
    {
        CspParameters csp = new CspParameters
        {
            KeyContainerName = containerName,
            ProviderType = 13
        };

        // UseExistingKey makes the provider fail instead of generating a new key when the
        // container is empty.
        if (!allowCreate)
            csp.Flags |= CspProviderFlags.UseExistingKey;


        try
        {
            return new DSACryptoServiceProvider(csp);
        }
        catch (CryptographicException e)
        {
            if (Marshal.GetHRForException(e) == -2146893802 && !allowCreate)   // NTE_BAD_KEYSET
                return null;

            // Any other crypto failure is reported as a corrupt container, keeping the original
            // exception as the inner one.
            throw new CryptoContainerException(e);
        }
        catch
        {
            // Non-crypto errors also give a null provider.
            return null;
        }
    }

    public string Algorithm
    {
        get { return "ssh-dss"; }
    }

    public string ContainerName
    {
        get { return _containerName; }
    }

    /// <summary>
    /// Hashes the whole data array with SHA-1 and signs the hash. On success the signature is
    /// copied into a buffer from Ssh2Interop.Api.Alloc for the session and 0 is returned. Any
    /// failure returns -1 with both outputs left as zero.
    /// </summary>
    public int TrySign(IntPtr session, out IntPtr signature, out IntPtr signatureLength, byte[] data, Int32 dataLength, IntPtr abstractor)
    {
        signature = IntPtr.Zero;
        signatureLength = IntPtr.Zero;
        try
        {
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                sha1.Initialize();
                byte[] hash = sha1.ComputeHash(data);
                byte[] byteSignature = dsa.CreateSignature(hash);

                signatureLength = (IntPtr)byteSignature.Length;
                signature = Ssh2Interop.Api.Alloc(session, signatureLength);
                Marshal.Copy(byteSignature, 0, signature, (int)signatureLength);

                return 0;
            }
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Builds the SSH public key blob: the length-prefixed name "ssh-dss", then p, q, g and y as
    /// mpints, in that order.
    /// </summary>
    public byte[] GetPublicBlob()
    {
        DSAParameters dsaParameters = dsa.ExportParameters(false);

        byte[] data = Encoding.UTF8.GetBytes(this.Algorithm);

        // A 4-byte big-endian length for the name comes first; the name bytes are then copied to
        // the end of the grown array.
        byte[] packet = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length));
        Array.Resize(ref packet, packet.Length + data.Length);
        data.CopyTo(packet, packet.Length - data.Length);

        AppendMpint(ref packet, dsaParameters.P);
        AppendMpint(ref packet, dsaParameters.Q);
        AppendMpint(ref packet, dsaParameters.G);
        AppendMpint(ref packet, dsaParameters.Y);

        return packet;
    }

    /// <summary>
    /// Writes the full parameter set, private part included, as XML to the stream.
    /// </summary>
    public void Export(FileStream wsti)
    {
        DSAParameters dsaParameters = dsa.ExportParameters(true);
        XmlSerializer s = new XmlSerializer(typeof(DSAParameters));
        s.Serialize(wsti, dsaParameters);
    }

    /// <summary>
    /// Loads parameters written by Export into the current provider, replacing its key.
    /// </summary>
    public void Import(FileStream wsti)
    {
        XmlSerializer s = new XmlSerializer(typeof(DSAParameters));
        DSAParameters parameters = (DSAParameters)s.Deserialize(wsti);
        dsa.ImportParameters(parameters);
    }

    /// <summary>
    /// Turning off persistence before Clear removes the key from the container. Reopening with
    /// allowCreate true then generates a new key under the same container name, so the public key
    /// changes.
    /// </summary>
    public void ResetKey() //Remove from container
    {
        dsa.PersistKeyInCsp = false;
        dsa.Clear();
        dsa = OpenKeyInContainer(ContainerName, true);
    }
}

/// <summary>
/// RSA key in a named container. It signs through SignatureAlgorithm objects rather than through
/// itself.
/// </summary>
public class RsaKey : SshKeyBase, IPackageInfo
{
    private RSACryptoServiceProvider rsa;
    private readonly int nbits;
    private readonly ISigner[] _publicKeyConfigs;
    private readonly string _containerName;

    public ISigner[] Signers 
    {
        get { return _publicKeyConfigs; }
    }
    
    public RsaKey(string containerName, int nbits, bool allowCreate = true)
    {
        _containerName = containerName;
        this.nbits = nbits;
        this.rsa = CreateProvider(ContainerName, nbits, allowCreate);

        // Offers the signers in order of preference: rsa-sha2-512 with SHA-512, then rsa-sha2-256
        // with SHA-256, then plain ssh-rsa with SHA-1.
        ISigner[] publicKeyConfigs = new[] { new SignatureAlgorithm(this, "rsa-sha2-512", "SHA512"), new SignatureAlgorithm(this, "rsa-sha2-256", "SHA256"), new SignatureAlgorithm(this, Algorithm, "SHA1") };
        _publicKeyConfigs = publicKeyConfigs;
    }

    /// <summary>
    /// One signature scheme over the parent key. Its public blob carries the scheme name in place
    /// of "ssh-rsa".
    /// </summary>
    class SignatureAlgorithm : ISigner
    {
        RsaKey _parent;
        string _signatureAlgorithm;
        string _hashAlgorithm;

        public SignatureAlgorithm(RsaKey parent, string signatureAlgorithm, string hashAlgorith)
        {
            _parent = parent;
            _signatureAlgorithm = signatureAlgorithm;
            _hashAlgorithm = hashAlgorith;
        }

        public int TrySign(IntPtr session, out IntPtr signature, out IntPtr signatureLength, byte[] data, Int32 dataLength, IntPtr abstractor)
        {
            signature = IntPtr.Zero;
            signatureLength = IntPtr.Zero;
            try
            {
                // The hash name selects both the hasher and the PKCS#1 formatter, so these two
                // always agree.
                using (var hasher = System.Security.Cryptography.HashAlgorithm.Create(_hashAlgorithm))
                using (var rsa = System.Security.Cryptography.RSA.Create())
                {
                    byte[] hash = hasher.ComputeHash(data);

                    // Copies the private key out of the container provider into a short-lived RSA
                    // object and signs with that. The result is copied to the session buffer, and
                    // the method returns 0 on success or -1 on failure, as DssKey does.
                    rsa.ImportParameters(_parent.rsa.ExportParameters(true));

                    var RSAalg = new System.Security.Cryptography.RSAPKCS1SignatureFormatter(rsa);
                    RSAalg.SetHashAlgorithm(_hashAlgorithm);
                    byte[] byteSignature = RSAalg.CreateSignature(hash);

                    signatureLength = (IntPtr)byteSignature.Length;
                    signature = Ssh2Interop.Api.Alloc(session, signatureLength);
                    Marshal.Copy(byteSignature, 0, signature, (int)signatureLength);

                    return 0;
                }
            }
            catch
            {
                return -1;
            }
        }

        public byte[] GetPublicBlob()
        {
            return _parent.CreatePublicKeyBlob(_signatureAlgorithm);
        }
    }
    public string Algorithm
    {
        get { return "ssh-rsa"; }
    }

    public string ContainerName
    {
        get { return _containerName; }
    }

    public byte[] GetPublicBlob()
    {
		return CreatePublicKeyBlob(Algorithm);
    }

	/// <summary>
	/// Length-prefixed algorithm name, then the exponent and the modulus as mpints, the order SSH
	/// uses for RSA keys.
	/// </summary>
	byte[] CreatePublicKeyBlob(string signatureAlgorithm)
	{
		RSAParameters rsaParameters = rsa.ExportParameters(false);

		byte[] data = Encoding.UTF8.GetBytes(signatureAlgorithm);

		byte[] packet = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length));
		Array.Resize(ref packet, packet.Length + data.Length);
		data.CopyTo(packet, packet.Length - data.Length);

		AppendMpint(ref packet, rsaParameters.Exponent);
		AppendMpint(ref packet, rsaParameters.Modulus);

		return packet;
	}

	public void Export(FileStream wsti)
    {
        RSAParameters rsaParameters = rsa.ExportParameters(true);
        XmlSerializer s = new XmlSerializer(typeof(RSAParameters));
        s.Serialize(wsti, rsaParameters);
    }

    public void Import(FileStream wsti)
    {
        XmlSerializer s = new XmlSerializer(typeof(RSAParameters));
        RSAParameters parameters = (RSAParameters)s.Deserialize(wsti);
        rsa.ImportParameters(parameters);
    }

    public void ResetKey() //Remove from container
    {
        rsa.PersistKeyInCsp = false;
        rsa.Clear();
        rsa = CreateProvider(ContainerName, nbits, true);
    }

    /// <summary>
    /// Same open-or-create logic as the DSA version, with a requested key size; nbits applies only
    /// when a new key is generated. Corruption is reported as a plain Exception, not as
    /// CryptoContainerException.
    /// </summary>
    public static RSACryptoServiceProvider CreateProvider(string containerName, int nbits, bool allowCreate = true)
    {
        CspParameters csp = new CspParameters
        {
            KeyContainerName = containerName,
            ProviderType = 1
        };

        if (!allowCreate)
            csp.Flags |= CspProviderFlags.UseExistingKey;


        try
        {
            return new RSACryptoServiceProvider(nbits, csp);
        }
        catch (CryptographicException e)
        {
            if (Marshal.GetHRForException(e) == -2146893802 && !allowCreate)  // NTE_BAD_KEYSET
                return null;

            throw new Exception("Cryptographic container is corrupt (" + e.Message + "). Consider resetting containers by emptying %APPDATA%\\Microsoft\\Crypto.", e);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Wraps a CryptographicException from opening a container and keeps it as InnerException.
/// </summary>
public class CryptoContainerException : Exception
{
    public CryptoContainerException(CryptographicException e)
        : base(
            "Cryptographic container is corrupt (" + e.Message +
            "). Consider resetting containers by emptying %APPDATA%\\Microsoft\\Crypto.", e)
    {
    }
}

/// <summary>
/// Builds keys whose container names are containerPrefix followed by "rsa" or "dsa", so factories
/// with different prefixes never share keys.
/// </summary>
public class KeyFactory
{
    public readonly string containerPrefix;

    public KeyFactory(string prefix)
    {
        this.containerPrefix = prefix;
    }

    public static readonly KeyFactory Default = new KeyFactory("com.dravidor.smartty.");

    /// <summary>
    /// RSA keys are requested at 2048 bits. With allowCreate false, a missing container produces a
    /// key object whose provider is null.
    /// </summary>
    public IPackageInfo Create(PublicKeyType keyType, bool allowCreate = true)
    {
        switch (keyType)
        {
            case PublicKeyType.RSA:
                return new RsaKey(containerPrefix + "rsa", 2048, allowCreate);
            case PublicKeyType.DSA:
                return new DssKey(containerPrefix + "dsa", allowCreate);
        }
        // Reached for any key type other than RSA and DSA, including the zero value.
        throw new ArgumentException("Invalid SSH key type: " + keyType);
    }
}

/// <summary>
/// Values rise from None to High.
/// </summary>
public enum DiagnosticLevel
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

/// <summary>
/// Callback taking two typed arguments and returning nothing.
/// </summary>
public delegate void PairHandler<T1, T2>(T1 first, T2 second);

public interface IStreamSession : IDisposable
{
    DateTime StartTime { get; }
    IndexRange Context { get; }
    IAddressResolver Header { get; }
    ITracepointGroup[] Frames { get; }
    int Count { get; }
    bool IsComplete { get; }
    ISizedItem Resolve(EventFilterFactory filter, ITraceEvent startEvent = null, ITraceEvent endEvent = null);
}

public interface ILineSink
{
    void WriteLine(string line);
}

public interface IByteSink : IDisposable
{
    int Write(byte[] buffer, int length);
    void SetPosition(long position);
}

/// <summary>
/// Each member is one bit, so they combine, for example Read | Write = 0x3.
/// </summary>
[Flags]
public enum FileAccessFlags
{
    Read = 0x1,
    Write = 0x2,
    Execute = 0x4,
    Append = 0x10,
    Hidden = 0x20,
}

public interface ICommandSource : ILogContext
{
    ISystematicHolder Owner { get; }
    IAttachable Run(string command, ICommandHost host = null);
    IScopedLogContext Query(string command, ICommandHost host = null);
}

/// <summary>
/// In this file's implementations, GetPublicBlob returns an SSH wire-format public key, and TrySign
/// returns 0 with an allocated signature or -1 with both outputs zero.
/// </summary>
public interface ISigner
{
    byte[] GetPublicBlob();
    int TrySign(IntPtr session, out IntPtr signature, out IntPtr signatureLength, byte[] data, int dataLength, IntPtr abstractor);
}

public interface IPresentableItem
{
    object PresentableControl { get; }
    event EventHandlerWithArgs<IPresentableItem> RequestingClose;
    void OnIsDisplayedChanged(bool isDisplayed);
}

public interface IRequestResolver
{
    RequestResolution Resolve(IObserverSource source);
}

public interface IItemsProvider
{
    IEnumerable<ITreeItem> Items { get; }
}

public enum ViewMode
{
    Default = 0,
    Compact = 1,
    Detailed = 2,
}

/// <summary>
/// The non-zero values are distinct bits although the enum is not marked Flags.
/// </summary>
public enum ChangeKind
{
    None = 0,
    Added = 1,
    Removed = 2,
    Modified = 4,
}

public enum StatusCode
{
    Ok = 0,
    Pending = 1,
    Warning = 2,
    Error = 3,
    Cancelled = 4,
}

/// <summary>
/// Single-bit values that combine, for example Bold | Italic = 0x3.
/// </summary>
[Flags]
public enum TextStyleFlags
{
    None = 0x0,
    Bold = 0x1,
    Italic = 0x2,
    Underline = 0x4,
    Strikethrough = 0x8,
    Monospace = 0x10,
    Highlighted = 0x20,
    Hidden = 0x40,
}

public interface IConverter<T1, T2>
{
    T1 Convert(ConversionSource source);
}

public interface IViewSession : INotifyPropertyChanged
{
    void AddEntry(ConnectionState3 state);
    void Clear(ProgressStage stage);
    string ViewSessionLogText { get; }
    bool Confirm(bool value, bool force);
}

public interface ITreeNode : CheckedNode
{
    string Label { get; }
    string Path { get; }
    string Kind { get; }
    bool IsExpanded { get; }
    ITreeNode[] GetChildren();
}

public interface IStreamProvider
{
    void Open(int id);
    Stream OpenStream(int id, SpinMode mode);
    void Close(int id);
}

public interface IValueFormatter
{
    TraceEventFlags Flags { get; }
    Enum Icon { get; }
    string Format(PortableValueFormattingOptions options);
    bool IsSameValue(IValueFormatter other);
    ILabeledItem2[] AvailableDetails { get; }
}

public struct FieldInfoPair
{
    public string name;
    public FileVersion[] fields;
}

public interface ISourceDocument : IOutlineNode, ITextExtractor, IOffsetConverter, ILineLocator
{
    SourceCoordinates GetSourceCoordinates();
}

public interface IEnabledItem : IEditRequestor
{
    bool IsEnabled { get; }
}

public interface IRawBytesSource
{
    byte[] GetBytes();
}

public interface IMarkerSet : IDisposable
{
    void Add3(IPersistentNode node);
    bool Contains2(IPersistentNode node);
}

public enum SortOrder
{
    Ascending = 0,
    Descending = 1,
}

public interface IDocumentLocator
{
    IEvaluator Locate(int line, int column);
    ThreadFrameLabel? FindKey(ExpressionSnapshotID id);
}

public interface ICompletionSource : IEditingContext, IDisposable
{
    ISourceIndex Complete(IEnumerable<string> items, int count);
    TextEdit[] GetItems(IRangeDescriber describer, SourceCoordinates position, string text, out SourceCoordinates end);
}

public interface ITreeRow
{
    NodeSlot GetChildren(Alignment2 alignment = Alignment2.Stretch);
    bool IsExpanded { get; }
    void SetIsExpandedFromGUIThread(bool isExpanded, ExpansionChangeSource state);
    IObjectHolder Tree { get; }
}

public interface IRuleChecker
{
    bool Check(IEditRequestor requestor, params TextEdit[] edits);
}

public interface IRangeResolver
{
    SourceCoordinates ResolveRange(IEditRequestor requestor, params TextEdit[] edits);
}

public struct ArgumentInfo
{
    public string name;
    public string typeName;
    public object value;
}

public interface ITerminalEndpoint
{
    string Name { get; }
    string Detail1 { get; }
    string Detail2 { get; }
    LowLevelTerminalEndpointIcon Icon { get; }
    IWorkspaceProvider Endpoint { get; }
    bool Matches(ITerminalEndpoint other);
}

public interface IIndexedCollection<T1> : IStreamSource3
{
    int Count { get; }
    int Capacity { get; }
    int TryAdd(T1 item, SwitchState state, bool flag, out bool added);
    T1 GetAt(int index, SwitchState state);
}

public interface IScopedResource : IDisposable
{
    ICommandRunner2 Scope { get; }
}

public interface IIndexLookup
{
    int IndexOf(ExtendedPath path);
}

public interface IStreamPair : IDisposable
{
    int Read(byte[] buffer, int offset, int count);
    int Write(byte[] buffer, int offset, int count);
}

public interface IStructurallyEditableDocument : IDisposable
{
    bool IsDirty { get; }
    IPipeline Parse(EditSet edits, RootedSemanticOutlineNode[] nodes);
    StructurallyEditableDocumentCheckpoint CreateCheckpoint(ReadOptions2 options);
    void Undo();
    void Redo();
}

public interface IListener : IScrollState
{
    void Notify(WheelEventArgs e);
}

public interface IBlockWriter : IDisposable
{
    void WriteBlock(byte[] buffer, int offset, int count);
}

public interface ITracepointInfo
{
    PersistentTracepointLocation Location { get; }
    SourceLocation3 Endpoint { get; }
    TracepointTypeIcon Icon { get; }
    string Name { get; }
    string Description { get; }
}

public interface IDebugSession : IRangeResolver
{
    TextLine2 GetFrame(int index);
    int ThreadId { get; }
    event EventHandler<DocumentEventArgs> StateChanged;
    IEventDispatcher<IDebugSession, EditEventArgs, ErrorCode> Breakpoints { get; }
    bool IsRunning { get; set; }
    event ItemHandler<IDebugSession, bool> Stopped;
    object State { get; }
    IDisposable Attach(IUndoGroupRequestor requestor, string name = null, bool flag = false);
    string[] GetNames(bool all);
}

public interface IDocumentNode : INamed3
{
    DocumentPath Path { get; }
    HighlightRange[] GetChildren();
}

/// <summary>
/// The constraint guarantees that every value Create returns can be disposed.
/// </summary>
public interface IResourceFactory<T1, T2> where T2 : IDisposable
{
    T2 Create(T1 key);
}

/// <summary>
/// Stored in one byte, so every value lies between 0 and 255.
/// </summary>
public enum WireCode : byte
{
    Reserved1 = 241,
    Reserved2 = 242,
    Reserved3 = 243,
    Reserved4 = 244,
    Terminator = 255,
}

public enum Polarity
{
    Negative = 0,
    Positive = 1,
}

public interface IChannelSession : IDisposable
{
    event EventHandler<ChannelDataEventArgs> DataReceived;
    Stream InputStream { get; }
    Stream OutputStream { get; }
    int Width { get; }
    int Height { get; }
    bool Resize(int size);
    void Flush();
    void SetSize(int width, int height);
    bool IsOpen();
}

public enum ToggleState
{
    Off = 0,
    On = 1,
}

public interface IFullSession : ISelectionManager, ISession4, ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
    IPositionMapper Open(int id, Severity2 severity = Severity2.Info);
}

public interface IEditorState
{
    string Title { get; }
    bool IsDirty { get; set; }
    bool IsReadOnly { get; set; }
    int Version { get; }
    bool CanUndo { get; }
    event EventHandler Saved;
    event EventHandler Changed;
    void SetCaret(bool visible, SourceCoordinates? position = null);
    void SetModified(bool modified);
    void Insert(TextEditOperation operation);
    void Remove(TextEditOperation operation);
}

/// <summary>
/// Values rise from Trace to Error.
/// </summary>
public enum LogSeverity
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warning = 3,
    Error = 4,
}

public interface INamed
{
    string DisplayName { get; }
}

public interface IAnnotationSummary
{
    AIControlStepSummary[] ControlSteps { get; }
    AIToolCallSummary[] ToolCalls { get; }
    string Summary { get; }
}

public interface IObservableCollection
{
    IDebugState[] Items { get; }
    event EventHandler<ArrayChangedEventArgs<IDebugState>> ItemsChanged;
    PresentableThreadInfo Selection { get; }
    NameHolder Filter { get; }
    event EventHandler Refreshed;
    int Count { get; }
    StatusMessage Sorting { get; }
    void Reset();
    void AddRange(OutputFlags[] flags);
}
