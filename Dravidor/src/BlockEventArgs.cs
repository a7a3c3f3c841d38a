/*
 * Event arguments that carry one IScrollDeltaApplier payload to event handlers.
 */
using System;

public class BlockEventArgs : EventArgs
{
	private IScrollDeltaApplier payload;
	public IScrollDeltaApplier Payload {
		get { return payload; }
		set { payload = value; }
	}
}
