/*
 * Keeps a record of SSH server host keys in KnownHosts.xml under the data directory. The
 * constructor loads the list, FindKnownHost looks up an exact host name, and Remember swaps any
 * entry for that host for the new algorithm and base64 blob. Changes stay in memory until Save
 * writes the whole list back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ManagedLibSSH2.Settings;
using ManagedLibSSH2.Connections;

//Serialized into KnownHosts.xml
public class KnownHostsStore
{
	static string KnownHostPath
	{
		get
		{
			return Path.Combine(GlobalSettings.DataDirectory, "KnownHosts.xml");
		}
	}

	List<KnownHostKey> m_Keys;
	public KnownHostsStore()
	{
		try
		{
			XmlSerializer ser = new XmlSerializer(typeof(List<KnownHostKey>));
			using (FileStream fs = File.OpenRead(KnownHostPath))
				m_Keys = (List<KnownHostKey>)ser.Deserialize(fs);
		}
		catch
		{
			// A missing or unreadable file gives an empty list, so every host then counts as
			// unknown.
			m_Keys = new List<KnownHostKey>();
		}
	}

	public KnownHostKey FindKnownHost(string hostName)
	{
		foreach (var kh in m_Keys)
			if (kh.HostName == hostName)
				return kh;
		return null;
	}

	public void Save()
	{
		try
		{
			Directory.CreateDirectory(GlobalSettings.DataDirectory);
			XmlSerializer ser = new XmlSerializer(typeof(List<KnownHostKey>));
			// File.Create truncates any existing file, so the saved list replaces the old one
			// entirely.
			using (FileStream fs = File.Create(KnownHostPath))
				ser.Serialize(fs, m_Keys);
		}
		catch
		{
		}
	}

	public void Remember(string hostName, SshSession.PublicKeyInfo ki)
	{
		foreach (var kh in m_Keys)
			if (kh.HostName == hostName)
			{
				// Breaking right after Remove stops the foreach from going on over a list it has
				// just changed; only the first match is removed.
				m_Keys.Remove(kh);
				break;
			}

		m_Keys.Add(new KnownHostKey
		{
			HostName = hostName,
			KeyType = ki.Algorithm,
			KeyBase64 = Convert.ToBase64String(ki.Blob)
		});
	}
}

namespace ManagedLibSSH2.Connections
{
	public class KnownHostKey
	{
		public string HostName;
		public string KeyType;
		public string KeyBase64;

	}
}
