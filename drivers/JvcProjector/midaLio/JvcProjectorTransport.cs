/*
 * Connects to a JVC projector over TCP and carries its commands. Configure creates the socket
 * client, which Start, Stop and SendMethod all use, so it must be called first. Start connects and
 * runs the handshake: it waits for "PJ_OK", sends a request that is fixed or built from the
 * password, and expects "PJACK". The outcome sets IsConnected and is raised through
 * ConnectionChanged. SendMethod sends one command, waits for one reply and passes it to
 * DataHandler. A send error or a missing reply goes to HandleConnectionLost, which calls Start
 * again while the reconnect flag is set.
 */
using System;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Zenvatix.SimplSharp.Encryption;
namespace midaLio
{
	internal sealed class JvcProjectorTransport : ATransportDriver
	{
		/// <summary>
		/// ISO-8859-1 maps each byte to one character, so GetByteCount equals the command's length
		/// and replies decode byte for byte.
		/// </summary>
		private static readonly System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("iso-8859-1");
		private static readonly byte[] defaultRequest = new byte[]
		{
			80,
			74,
			82,
			69,
			81
		};
		private TCPClient client;
		public JvcProjectorTransport()
		{
			base.IsEthernetTransport = true;
		}
		/// <summary>
		/// Set up the connection
		/// </summary>
		/// <param name="host">IP to connect to</param>
		/// <param name="port">Port to connect to</param>
		public void Configure(IPAddress host, ushort port)
		{
			// Replies land in the client's 1024-byte IncomingDataBuffer, and every send and
			// receive is bounded to 2000 ms.
			this.client = new TCPClient(host.ToString(), port, 1024);
			this.client.SocketSendOrReceiveTimeOutInMs = 2000;
		}
		public override void Start()
		{
			this.LogMessage("Starting connection...");
			// Set before connecting, so a later lost connection retries even after this attempt
			// fails. Only Stop clears it.
			this.reconnect = true;
			// Cleared by every failing branch, each of which also disconnects; its final value is
			// reported after the try block.
			bool flag = true;
			SocketErrorCodes num = this.client.ConnectToServer();
			// A failed connect reports the disconnection but does not retry on its own.
			if (num != SocketErrorCodes.SOCKET_OK)
			{
				this.LogMessage("Send: Failed to connect to JVC Projector");
				base.IsConnected = false;
				base.ConnectionChanged(false);
			}
			else
			{
				try
				{
					int num2 = this.client.ReceiveData();
					if (num2 > 0)
					{
						string @string = JvcProjectorTransport.encoding.GetString(this.client.IncomingDataBuffer, 0, num2);
						if (@string == "PJ_OK")
						{
							// With no password the fixed request is sent; with one,
							// BuildAuthRequest supplies it.
							byte[] request = JvcProjectorTransport.defaultRequest;
							if (!string.IsNullOrEmpty(this.Password))
							{
								request = this.BuildAuthRequest();
							}
							this.client.SendData(request, request.Length);
							num2 = this.client.ReceiveData();
							if (num2 > 0)
							{
								@string = JvcProjectorTransport.encoding.GetString(this.client.IncomingDataBuffer, 0, num2);
								if (@string != "PJACK")
								{
									if (string.IsNullOrEmpty(this.Password))
									{
										this.LogMessage("Unexpected handshake (Expected PJACK, received " + @string + ") - Are you missing the Network Password for the projector?");
									}
									else
									{
										this.LogMessage("Unexpected handshake (Expected PJACK, received " + @string + ") - Possibly incorrect Network Password?");
									}
									flag = false;
									this.client.DisconnectFromServer();
								}
								else
								{
									this.LogMessage("Projector handshake successful");
								}
							}
							else
							{
								this.LogMessage("Handshake failed - Expected PJACK but got nothing!  Connection error?");
								flag = false;
								this.client.DisconnectFromServer();
							}
						}
						else
						{
							this.LogMessage("Unexpected handshake (Expected PJ_OK, received " + @string + ")");
							flag = false;
							this.client.DisconnectFromServer();
						}
					}
					else
					{
						this.LogMessage("Handshake failed (Expected PJ_OK)");
						flag = false;
						this.client.DisconnectFromServer();
					}
				}
				catch (Exception ex)
				{
					this.LogMessage("Error during send: " + ex.Message);
					flag = false;
					this.client.DisconnectFromServer();
				}
				// Reached on every path after a successful connect, including the catch block, so
				// ConnectionChanged is raised exactly once per attempt.
				base.IsConnected = flag;
				base.ConnectionChanged(flag);
			}
		}
		private byte[] BuildAuthRequest()
		{
			byte[] result;
			if (this.UseHashedPassword)
			{
				// HashPassword already adds the "PJREQ_" prefix.
				result = System.Text.Encoding.UTF8.GetBytes(this.HashPassword(this.Password));
			}
			else
			{
				string text;
				// Plain passwords are fitted to 10 characters. For example, "abc" gets 7 NUL
				// characters appended, and "abcdefghijkl" becomes "abcdefghij".
				if (this.Password.Length < 10)
				{
					text = this.Password + new string('\0', 10 - this.Password.Length);
				}
				else
				{
					text = this.Password.Substring(0, 10);
				}
				result = System.Text.Encoding.UTF8.GetBytes("PJREQ_" + text);
			}
			return result;
		}
		private string HashPassword(string password)
		{
			Sha256 sha = new Sha256();
			// The fixed suffix is appended before hashing. The result is "PJREQ_" followed by 64
			// upper-case hex digits.
			string s = password + "JVCKWPJ";
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
			sha.AddData(bytes, 0u, (uint)bytes.Length);
			string arg = Sha256.ArrayToString(sha.GetHash());
			return "PJREQ_" + arg.ToUpper();
		}
		public override void Stop()
		{
			try
			{
				this.LogMessage("Stopping Connection...");
				this.reconnect = false;
				if (this.client != null)
				{
					this.client.DisconnectFromServer();
				}
				base.IsConnected = false;
				// Checked here so Stop works without a handler. Start and HandleConnectionLost
				// invoke it without a check.
				if (base.ConnectionChanged != null)
				{
					base.ConnectionChanged(false);
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Error("JVC Unload Error: " + ex.Message);
			}
		}
		public override void SendMethod(string command, object[] args)
		{
			SocketErrorCodes socketErrorCodes = this.client.SendData(encoding.GetBytes(command), encoding.GetByteCount(command));
			if (socketErrorCodes == SocketErrorCodes.SOCKET_OK)
			{
				// A single read is taken as the whole reply to the command.
				int num = this.client.ReceiveData();
				if (num > 0)
				{
					// SendMethods have DataHandlers for reading the direct responses to send commands.
					base.DataHandler(encoding.GetString(this.client.IncomingDataBuffer, 0, num));
					return;
				}
				// Unexpectedly didn't receive a response after sending a command
				this.LogMessage("Command timeout!");
				this.HandleConnectionLost();
				return;
			}
			this.LogMessage(string.Format("Socket error! {0}", socketErrorCodes));
			this.HandleConnectionLost();
		}
		private void HandleConnectionLost()
		{
			base.IsConnected = false;
			base.ConnectionChanged(false);
			if (this.reconnect)
			{
				ErrorLog.Notice("JVC D-ILA: Attempting a reconnect...");
				// Reconnects synchronously on the calling thread, running the full handshake
				// again.
				this.Start();
			}
		}
		// Whether we should retry the connection whenever it drops
		private bool reconnect;
		private void LogMessage(string message)
		{
			if (base.EnableLogging)
			{
				this.Log(message);
			}
		}
		public string Password = string.Empty;
		public bool UseHashedPassword;
	}
}
