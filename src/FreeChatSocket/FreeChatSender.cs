using System;
using System.Net;
using System.Net.Sockets;
using FreeChat;

namespace FreeChatSocket
{
	/// <summary>
	/// Sends FreeChat messages to a remote server.
	/// </summary>
	public class FreeChatSender : FreeChatBase
	{
		/// <summary>
		/// Handles a FreeChatMessage
		/// </summary>
		public delegate void SendProc(FreeChatMessage Msg);
		private int iPort;
		private SendProc sendOKHandlers;
		private SendProc sendErrorHandlers;
		private Socket sockTarget;
		
		/// <summary>
		/// The port at which the remote server to which this object is sending messages is listening.
		/// </summary>
		public int Port {get {return iPort;} set { iPort = value;}}
		/// <summary>
		/// Called after a message is successfully sent.
		/// </summary>
		public event SendProc SendOK
		{
			add 
			{
				// Adding and removing handlers is serialized on this instance.
				lock(this)
				{
					sendOKHandlers += value;
				}
			}
			remove 
			{
				lock(this)
				{
					sendOKHandlers -= value;
				}
			}
		}
		/// <summary>
		/// Called if there is an error sending a message.
		/// </summary>
		public event SendProc SendError
		{
			add 
			{
				lock(this)
				{
					sendErrorHandlers += value;
				}
			}
			remove 
			{
				lock(this)
				{
					sendErrorHandlers -= value;
				}
			}
		}
		/// <summary>
		/// The socket this object will use to connect to the remote server.
		/// </summary>
		public Socket Target { set {sockTarget = value;}}

		/// <summary>
		/// The constructor for this class
		/// </summary>
		public FreeChatSender()
		{
			// One TCP socket serves the sender's whole life; Destroy closes it.
			sockTarget = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}
		/// <summary>
		/// Send the specified message
		/// </summary>
		/// <param name="Msg">The message to send</param>
		/// <returns>The number of bytes in the raw packed message to send</returns>
		public int Send(FreeChatMessage Msg)
		{
			// create remote end point
			IPEndPoint ipTarget = null;

			try
			{
				// The first address found is used. Any resolution failure, including an empty
				// list, raises SendError and returns -1.
				ipTarget = new IPEndPoint(Dns.Resolve(Msg.RemoteName).AddressList[0], iPort) ;
			} 
			catch(Exception)
			{
				// invoke failure event
				if(sendErrorHandlers != null)
					sendErrorHandlers(Msg);
				return -1;
			}
			
			try
			{
				sockTarget.Connect(ipTarget);
			}
			catch(Exception)
			{
				// invoke failure event
				if(sendErrorHandlers != null)
					sendErrorHandlers(Msg);
				return -1;
			}
			// Type comes from the message's last Pack or GetSubInfo.
			switch(Msg.Type)
			{
				case (int) FreeChatMessage.MessageType.TextMessage:	

					// send message to remote host
					sockTarget.Send(Msg.PackedMessage, 0, Msg.PackedMessage.Length, 0);

					// invoke success event
					if(sendOKHandlers != null)
						sendOKHandlers(Msg);

					return Msg.PackedMessage.Length;
				// A tester only proves the connect succeeded; nothing is written, and 0 is
				// returned.
				case (int) FreeChatMessage.MessageType.ConnectionTester:
					// invoke success event
					if(sendOKHandlers != null)
						sendOKHandlers(Msg);
					return 0;
				// Unknown types return -1 after connecting, without raising either event.
				default:
					return -1;
			}
		}
		/// <summary>
		/// Dispose of this object
		/// </summary>
		/// <returns>Always 1</returns>
		public int Destroy()
		{			
			// Shutdown is called only on a connected socket; Close always runs.
			if(sockTarget.Connected)
				sockTarget.Shutdown(SocketShutdown.Both);
			sockTarget.Close();
			return 1;
		}
	}	
}
