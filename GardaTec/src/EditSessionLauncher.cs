/*
 * Shows a modal dialog asking for a registration key, checks its form with IsValidKey and hands it
 * to the licensing engine; cancelling throws OperationCanceledException.
 */
using System;

public static class EditSessionLauncher
{
	public const string BuyNowLink = "https://product.example/buy";
	/// <summary>Asks for a registration key (of the form the product issues) and registers it with the licensing engine; cancelling throws OperationCanceledException.</summary>
	public static void DisplayModal(ErrorReporter2 context, LicenseEngine settings)
	{
		// The validator throws to reject bad input while the dialog is open, and a null result
		// means the user cancelled.
		string key = context.ShowModel(new Dravidor.GUI.Portable.Dialogs.Common.StringInputDialog.ModelImpl("Enter Registration Key", "Please enter the registration key below", "Registration key:", null, k => { if (!IsValidKey(k)) throw new Exception("Invalid registration key"); }));
		if (key == null)
			throw new OperationCanceledException();

		try
		{
			settings.RegisterKey(key);
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
	}
	
	static bool IsValidKey(string key)
	{
		if (key == null)
			key = "";
		// Keys starting with TX are accepted without decoding.
		if (key.StartsWith("TX"))
			return true;
		try
		{
			// Integer halving drops a trailing odd character, so 25 hex characters still give 12
			// bytes; non-hex input throws and returns false.
			byte[] bytes = new byte[key.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = byte.Parse(key.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
			if (bytes.Length != 12)
				return false;
			// The sum wraps modulo 256: with eleven 0x01 bytes, 13 + 11 = 24, so the last byte
			// must be 0x18.
			byte sum = 13;
			for(int i=0;i<11;i++)
				sum += bytes[i];
			if(sum != bytes[11])
				return false;
		}
		catch
		{
			return false;
		}
		return true;
	}
}
