using System;
using System.Collections.Generic;
using System.Threading;

namespace DravidorDevTools.Terminal.LowLevel
{
	public enum ConnectionStateEnum
	{
		Disconnected,
		Connecting,
		Connected,
		Error,
	}

	/// <summary>Serial settings whose baud rate is typed first and applied when the editor is left.</summary>
	public interface ISerialTerminalSettingsModel
	{
		void CommitBaudRate();
	}

	public delegate void ConnectionDataHandler(object sender, byte[] data, int length);
	public delegate void ConnectionStateHandler(object sender, ConnectionStateEnum state, string text);

	/// <summary>The device connections that are open, so that they can be listed and closed together.</summary>
	public class ConnectionFactory
	{
		readonly List<ConnectionSession> _Sessions = new List<ConnectionSession>();

		public event EventHandler SessionsChanged;

		public ConnectionSession[] Sessions
		{
			get
			{
				lock (_Sessions)
					return _Sessions.ToArray();
			}
		}

		internal void Register(ConnectionSession session)
		{
			lock (_Sessions)
				_Sessions.Add(session);
			SessionsChanged?.Invoke(this, EventArgs.Empty);
		}

		internal void Unregister(ConnectionSession session)
		{
			lock (_Sessions)
				_Sessions.Remove(session);
			SessionsChanged?.Invoke(this, EventArgs.Empty);
		}

		public void CloseAll()
		{
			foreach (var session in Sessions)
				session.Dispose();
		}
	}

	/// <summary>
	/// One attempt to talk to a device: opens the connection on a thread of its own, reads from it
	/// until it closes, and reports data and state changes on the UI dispatcher. Writes go straight
	/// to the connection.
	/// </summary>
	public class ConnectionSession : IDisposable
	{
		readonly UiDispatcher _Invoker;
		readonly ConnectionFactory _Tracker;
		readonly int _Options;
		volatile bool _Disposed;
		bool _CanSend;

		public ConnectionSession(ConnectionFactory2 connection, UiDispatcher invoker, int options, ConnectionFactory tracker)
		{
			Connection = connection;
			_Invoker = invoker;
			_Options = options;
			_Tracker = tracker;
		}

		public ConnectionFactory2 Connection { get; }

		public event ConnectionDataHandler DataReceived;
		public event ConnectionStateHandler ConnectionStateChanged;
		public event EventHandler CanSendChanged;

		public bool CanSend => _CanSend;

		void Post(Action action)
		{
			if (_Invoker == null)
				action();
			else
				_Invoker.Async(() =>
				{
					if (!_Disposed)
						action();
				}, DispatchPriority.Normal);
		}

		void ReportState(ConnectionStateEnum state, string text)
		{
			bool canSend = state == ConnectionStateEnum.Connected;
			Post(() =>
			{
				ConnectionStateChanged?.Invoke(this, state, text);
				if (canSend != _CanSend)
				{
					_CanSend = canSend;
					CanSendChanged?.Invoke(this, EventArgs.Empty);
				}
			});
		}

		/// <summary>Starts connecting; the outcome comes as ConnectionStateChanged events.</summary>
		public void TryConnectAsync()
		{
			_Tracker?.Register(this);
			ReportState(ConnectionStateEnum.Connecting, null);
			new Thread(Run) { IsBackground = true, Name = "Device connection " + Connection.Name }.Start();
		}

		void Run()
		{
			try
			{
				Connection.Open();
			}
			catch (Exception ex)
			{
				ReportState(ConnectionStateEnum.Error, ex.Message);
				return;
			}
			ReportState(ConnectionStateEnum.Connected, null);
			var buffer = new byte[4096];
			try
			{
				while (!_Disposed)
				{
					int done = Connection.Read(buffer, 0, buffer.Length);
					if (done <= 0)
						break;
					var data = new byte[done];
					Array.Copy(buffer, data, done);
					Post(() => DataReceived?.Invoke(this, data, done));
				}
				if (!_Disposed)
					ReportState(ConnectionStateEnum.Disconnected, null);
			}
			catch (Exception ex)
			{
				if (!_Disposed)
					ReportState(ConnectionStateEnum.Error, ex.Message);
			}
		}

		/// <summary>Sends bytes typed or pasted by the user to the device.</summary>
		public void ProcessUserOutput(byte[] data, int length)
		{
			if (_Disposed || length <= 0)
				return;
			try
			{
				Connection.Write(data, 0, length);
			}
			catch (Exception ex)
			{
				ReportState(ConnectionStateEnum.Error, ex.Message);
			}
		}

		/// <summary>
		/// Closes the link on the user's request. Returns true when a live link was closed (the
		/// caller then reports the "Disconnected" state itself), false when there was nothing to close.
		/// </summary>
		public bool Disconnect(string reason)
		{
			if (_Disposed)
				return false;
			Dispose();
			return true;
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			_Tracker?.Unregister(this);
			Connection.Dispose();
		}
	}
}

/// <summary>
/// A tool window that can reset the device it is connected to (the serial terminal sends the
/// reset sequence of its endpoint); the window's Reset command is enabled by CanResetTarget.
/// </summary>
public interface IResettableTarget
{
	bool CanResetTarget { get; }
	void ResetTarget();
}
