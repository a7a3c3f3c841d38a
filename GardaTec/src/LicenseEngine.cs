// STAND-IN for the licensing engine. The product's licensing (registration keys checked against
// the vendor's licence server, trials, the licence file and the features it unlocks) is a service
// reached over the wire; no licence server is available to this build, so this stand-in always
// refuses: it holds no licence (en71 and GetLicensedProductInfo give null, GetLicenseID gives
// null), and registering a key or starting a trial fails. The licence checks of the callers stay
// in force: features that need a licence stay locked.
using System;

/// <summary>The licensing engine of the IDE (stand-in: never licensed, see the top of the file).</summary>
public class LicenseEngine
{
	public LicenseEngine(object diagnostics, string keyServerUrl, Guid productId, int productVersion, object eula)
	{
		KeyServerUrl = keyServerUrl;
		ProductId = productId;
		ProductVersion = productVersion;
	}

	/// <summary>Where registration keys are checked.</summary>
	public string KeyServerUrl { get; }
	public Guid ProductId { get; }
	public int ProductVersion { get; }

	/// <summary>The current licence; null when there is none (always, here). <paramref name="refresh"/> asks to read it again.</summary>
	public LicenseInfo en71(bool refresh) => null;

	/// <summary>Who the product is licensed to, and until when; null when unlicensed (always, here).</summary>
	public LicensedProductInfo GetLicensedProductInfo(bool refresh) => null;

	/// <summary>The ID of the licence, as the model server is told it; null without a licence (always, here).</summary>
	public byte[] GetLicenseID() => null;

	/// <summary>Registers a key with the licence server; the server cannot be reached, so the key is refused.</summary>
	public void RegisterKey(string key)
	{
		throw new InvalidOperationException("The registration key could not be checked: the licence server (" + KeyServerUrl + ") cannot be reached. The key was not registered.");
	}

	/// <summary>Starts the trial of the advanced features; the licence server cannot be reached, so the trial is refused.</summary>
	public void StartTrial(object options)
	{
		throw new InvalidOperationException("The trial could not be started: the licence server (" + KeyServerUrl + ") cannot be reached.");
	}
}

/// <summary>A licence: the features it unlocks (w742, ExtraFlags bits).</summary>
public class LicenseInfo
{
	public ExtraFlags w742;
}

/// <summary>Who a licensed product is licensed to, and when its support (or trial) ends.</summary>
public class LicensedProductInfo
{
	public string LicenseeOrganization;
	public string ContactPerson;
	public DateTime Expiration;
}

/// <summary>
/// The licensing of builds made without licence checks. This product is not such a build: nothing
/// creates one, so the callers' checks (`is kut`) never let features through.
/// </summary>
public sealed class kut
{
	kut()
	{
	}
}
