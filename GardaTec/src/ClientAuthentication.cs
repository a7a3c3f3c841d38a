using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Identifies the user of this computer to the evaluation server.
/// </summary>
internal class ClientInformation
{
	public ClientInformation(Action<string> log)
	{
	}

	/// <summary>
	/// 16 bytes that stay the same for the same user on the same computer.
	/// </summary>
	public byte[] GetIdentifierPixels()
	{
		var id = Environment.MachineName + "\n" + Environment.UserName;
		using (var md5 = MD5.Create())
			return md5.ComputeHash(Encoding.UTF8.GetBytes(id));
	}
}

/// <summary>
/// The key pair this computer uses for the encrypted channel to a server.
/// </summary>
internal static class ClientAuthentication
{
	/// <summary>
	/// Loads the key saved under the name, or makes a new one (and saves it when asked to).
	/// </summary>
	public static RSACryptoServiceProvider GetOrCreatePrivateKey(string name, int keySize, bool storeToPermanentStorage)
	{
		var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodeVROOM", "Keys", name + ".xml");
		var key = new RSACryptoServiceProvider(keySize);
		if (File.Exists(path))
		{
			key.FromXmlString(File.ReadAllText(path));
			return key;
		}
		if (storeToPermanentStorage)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, key.ToXmlString(true));
		}
		return key;
	}
}
