using System;

/// <summary>Raised by <paramref name="sender"/> with the new value of what changed.</summary>
public delegate void ValueChangedHandler<TSender, TValue>(TSender sender, TValue value);

/// <summary>Raised by <paramref name="sender"/> when the status of one of its commands changed.</summary>
public delegate void StatusChangedHandler<TSender>(TSender sender, string commandName, object status);
