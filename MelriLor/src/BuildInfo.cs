using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using MelriLor.Shared;

class BuildInfo
{
#region for_menus
public const string CopyrightNotice="Copyright (c) 2025-2026 Dravidor Software Inc.";
public const string CompanyName="Dravidor Software Inc.";
public const string ProductName="CodeVROOM";
public const string NullPlaceholder=null;
public const string AssemblyVersion="0.7.0.1";
public const int RevisionNumber=1;
/// <summary>
/// The splash screen shows BuildVersion as its version text.
/// </summary>
public const string BuildVersion="0.7.0.349";
#endregion

}
