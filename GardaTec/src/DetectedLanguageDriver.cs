/*
 * Value type pairing a driver id with a score, with field-wise equality. Two instances are equal
 * only when both Id (ordinal string comparison) and Score match.
 */
using System;
using System.Collections.Generic;

public struct DetectedLanguageDriver : IEquatable<DetectedLanguageDriver>
{
	public DetectedLanguageDriver(string id, int score)
	{
		Id = id;
		Score = score;
	}

	public string Id { get; set; }
	public int Score { get; set; }

	public override string ToString() => $"DetectedLanguageDriver {{ ID = {Id}, Score = {Score.ToString()} }}";

	public static bool operator !=(DetectedLanguageDriver left, DetectedLanguageDriver right) => !(left == right);
	public static bool operator ==(DetectedLanguageDriver left, DetectedLanguageDriver right) => left.Equals(right);

	public override int GetHashCode()
	{
		// The Id hash is multiplied by a fixed constant before Score's hash is added, so swapping
		// values between fields changes the result. A null Id contributes 0 under the default
		// comparer.
		return EqualityComparer<string>.Default.GetHashCode(Id) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Score);
	}

	public override bool Equals(object obj) => obj is DetectedLanguageDriver other && Equals(other);

	public bool Equals(DetectedLanguageDriver other)
	{
		return EqualityComparer<string>.Default.Equals(Id, other.Id) && EqualityComparer<int>.Default.Equals(Score, other.Score);
	}

	/// <summary>
	/// Enables positional deconstruction, for example var (id, score) = driver; gives the Id and
	/// the Score.
	/// </summary>
	public void Deconstruct(out string id, out int score)
	{
		id = Id;
		score = Score;
	}
}
