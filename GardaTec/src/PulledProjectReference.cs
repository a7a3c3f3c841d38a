/*
 * Value type naming a project by document path and optional loader id. Equality is field-wise:
 * Path must be equal under DocumentPath's own equality, and LoaderId must match as an ordinal
 * string.
 */
using System;
using System.Collections.Generic;
using DravidorDevTools.Documents;

public struct PulledProjectReference : IEquatable<PulledProjectReference>
{
	public PulledProjectReference(DocumentPath path, string loaderId = null)
	{
		Path = path;
		LoaderId = loaderId;
	}

	public DocumentPath Path { get; set; }
	public string LoaderId { get; set; }

	public override string ToString() => $"PulledProjectReference {{ Path = {Path.ToString()}, LoaderID = {LoaderId} }}";

	public static bool operator !=(PulledProjectReference left, PulledProjectReference right) => !(left == right);
	public static bool operator ==(PulledProjectReference left, PulledProjectReference right) => left.Equals(right);

	public override int GetHashCode()
	{
		// Uses the same scheme as DetectedLanguageDriver: the Path hash times a constant plus the
		// LoaderId hash, where a null LoaderId adds 0.
		return EqualityComparer<DocumentPath>.Default.GetHashCode(Path) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LoaderId);
	}

	public override bool Equals(object obj) => obj is PulledProjectReference other && Equals(other);

	public bool Equals(PulledProjectReference other)
	{
		return EqualityComparer<DocumentPath>.Default.Equals(Path, other.Path) && EqualityComparer<string>.Default.Equals(LoaderId, other.LoaderId);
	}

	/// <summary>
	/// Allows var (path, loaderId) = reference; with loaderId null when none was given.
	/// </summary>
	public void Deconstruct(out DocumentPath path, out string loaderId)
	{
		path = Path;
		loaderId = LoaderId;
	}
}
