using System;
using System.Text;

namespace FreeChat 
{
	/// <summary>
	/// A message object for transmission between FreeChat clients
	/// </summary>
	public class FreeChatMessage : FreeChatBase
	{
		/// <summary>
		/// An enum of the types of FreeChat Messages
		/// </summary>
		public enum MessageType : int {ConnectionTester, TextMessage}
		private string strRealMessage;
		private byte[] bytesPackedMessage;
		private int iType;
		private int iMessageLength;
		private string strRemoteName;
		/// <summary>
		/// The text of this message
		/// </summary>
		public string Message {get {return strRealMessage;} set {strRealMessage = value;}}
		/// <summary>
		/// The prepared (packed) messsage, suitable for transmission.
		/// </summary>
		public byte[] PackedMessage {get {return bytesPackedMessage;} set {bytesPackedMessage = value;}}
		/// <summary>
		/// The type of the message
		/// </summary>
		public int Type {get {return iType;}}
		/// <summary>
		/// The length of the message in bytes
		/// </summary>
		public int MessageLength {get {return iMessageLength;}}
		/// <summary>
		/// The target machine of this message
		/// </summary>
		public string RemoteName {get {return strRemoteName;}}
		/// <summary>
		/// Constructor
		/// </summary>
		public FreeChatMessage()
		{
		}
		/// <summary>
		/// Make this message suitable for transmission
		/// </summary>
		/// <param name="Type">The type of this message</param>
		/// <param name="RemoteName">The remote machine to which this message will be sent</param>
		/// <returns>The length of the byte array which was created from this message for sending; -1 if there is a problem.</returns>
		public int Pack(int Type, string RemoteName)
		{
			// Remote name and type are stored before validation, so they change even when -1 is
			// returned.
			strRemoteName = RemoteName;
			iType = Type;
			switch(Type)
			{
					// text message
				case (int) MessageType.TextMessage:
					
					// Got any text?
					if(strRealMessage == null)return -1;
					// text it is
					byte[] btmsg = UTF8Encoding.UTF8.GetBytes(strRealMessage);
					// The length field records the compressed size, not the UTF-8 size. Example:
					// "hi" is 2 UTF-8 bytes, but the field holds the length of Compress' output.
					// GetRealMessage reverses this with Decompress.
					byte[] btcmsg = Compress(btmsg);
					int iLen = btcmsg.Length;
					iMessageLength = iLen;

					// set length field

					byte[] btLen = UTF8Encoding.UTF8.GetBytes(iLen.ToString());
					// New arrays are zero-filled, so a shorter digit string is padded with '\0' to
					// the fixed field width.
					byte[] bytLen = new byte[iByteLengthOfMessageLength];
					Array.Copy(btLen, 0, bytLen, 0, btLen.Length);

					// set type field
					byte[] btType = UTF8Encoding.UTF8.GetBytes(Type.ToString());
					byte[] bytType = new byte[iByteLengthOfMessageType];
					Array.Copy(btType, 0, bytType, 0, btType.Length);

					// set remote name field
					byte[] btRemoteName = UTF8Encoding.UTF8.GetBytes(RemoteName);
					byte[] bytRemoteName = new byte[iByteLengthOfRemoteName];
					// Names longer than the field are cut to its width. Shorter names are padded
					// with '\0', which GetSubInfo trims.
					Array.Copy(btRemoteName, 0, bytRemoteName, 0, Math.Min(btRemoteName.Length, iByteLengthOfRemoteName));

					// make the header
					byte[] bytHeader = new byte[iByteLengthOfMessageType + iByteLengthOfMessageLength + iByteLengthOfRemoteName + iLen];
					Array.Copy(bytType, 0, bytHeader, 0, iByteLengthOfMessageType);
					Array.Copy(bytRemoteName, 0, bytHeader, iByteLengthOfMessageType, iByteLengthOfRemoteName);
					// The wire order is type, remote name, length, payload. The length field goes
					// after the name even though the allocation sums it earlier; GetSubInfo and
					// GetRealMessage read these exact offsets.
					Array.Copy(bytLen, 0, bytHeader, iByteLengthOfMessageType + iByteLengthOfRemoteName, iByteLengthOfMessageLength);
					Array.Copy(btcmsg, 0, bytHeader, iByteLengthOfMessageType + iByteLengthOfMessageLength + iByteLengthOfRemoteName, iLen);

					bytesPackedMessage = bytHeader;
					return bytHeader.Length;
				case (int) MessageType.ConnectionTester:
					iMessageLength = 0;

					// set type field
					byte[] btType2 = UTF8Encoding.UTF8.GetBytes(Type.ToString());
					byte[] bytType2 = new byte[iByteLengthOfMessageType];
					Array.Copy(btType2, 0, bytType2, 0, btType2.Length);

					// set remote name field
					byte[] btRemoteName2 = UTF8Encoding.UTF8.GetBytes(RemoteName);
					byte[] bytRemoteName2 = new byte[iByteLengthOfRemoteName];
					Array.Copy(btRemoteName2, 0, bytRemoteName2, 0, Math.Min(btRemoteName2.Length, iByteLengthOfRemoteName));

					// make the header
					byte[] bytHeader2 = new byte[iByteLengthOfMessageType + iByteLengthOfRemoteName];
					Array.Copy(bytType2, 0, bytHeader2, 0, iByteLengthOfMessageType);
					Array.Copy(bytRemoteName2, 0, bytHeader2, iByteLengthOfMessageType, iByteLengthOfRemoteName);

					bytesPackedMessage = bytHeader2;
					return bytHeader2.Length;
				default:
					return -1;
			}
		}
		/// <summary>
		/// Get type,  length, and remote target from the prepared message
		/// </summary>
		/// <returns>-1 if the packed message is null, empty, malformed or of an unknown type, 0 otherwise</returns>
		public int GetSubInfo()
		{
			if(PackedMessage == null) return -1;
			if(PackedMessage.Length == 0) return -1;
			// These checks run before any copy, so Array.Copy never reads past a short buffer.
			if(PackedMessage.Length < iByteLengthOfMessageType) return -1;
			
			// extract message type
			byte[] bytTypeField = new byte[iByteLengthOfMessageType];
			Array.Copy(PackedMessage, 0, bytTypeField, 0, iByteLengthOfMessageType);
			string strType = UTF8Encoding.UTF8.GetString(bytTypeField);
			int iType = ToNumber(strType);
			// ToNumber gives -1 for unparsable text, and any negative parse is rejected here too.
			if(iType < 0) return -1;
			this.iType=iType;

			switch(iType)
			{
					// connection tester
				case (int) MessageType.ConnectionTester:
					// Each type has its own minimum size; a tester needs no length field.
					if(PackedMessage.Length < iByteLengthOfMessageType + iByteLengthOfRemoteName) return -1;
					byte[] bytRemoteName2 = new byte[iByteLengthOfRemoteName];
					Array.Copy(PackedMessage, iByteLengthOfMessageType, bytRemoteName2, 0, iByteLengthOfRemoteName);
					this.strRemoteName = UTF8Encoding.UTF8.GetString(bytRemoteName2).TrimEnd('\0');
					break;
					// text message
				case (int) MessageType.TextMessage:
					if(PackedMessage.Length < iByteLengthOfMessageType + iByteLengthOfRemoteName + iByteLengthOfMessageLength) return -1;
					byte[] bytRemoteName = new byte[iByteLengthOfRemoteName];
					Array.Copy(PackedMessage, iByteLengthOfMessageType, bytRemoteName, 0, iByteLengthOfRemoteName);
					this.strRemoteName = UTF8Encoding.UTF8.GetString(bytRemoteName).TrimEnd('\0');

					// extract message length
					byte[] bytLengthField = new byte[iByteLengthOfMessageLength];
					Array.Copy(PackedMessage, iByteLengthOfMessageType + iByteLengthOfRemoteName, bytLengthField, 0, iByteLengthOfMessageLength);
					string strLengthField = UTF8Encoding.UTF8.GetString(bytLengthField);
					int iParsedLength = ToNumber(strLengthField);
					// A negative or unreadable length rejects the whole message. The upper bound
					// is checked later in GetRealMessage.
					if(iParsedLength < 0) return -1;
					this.iMessageLength = iParsedLength;
					break;
				default:
					return -1;
			}
			return 0;
		}
		/// <summary>
		/// Read a number field of the packed message
		/// </summary>
		/// <returns>The number; -1 if the field holds none</returns>
		private static int ToNumber(string strField)
		{
			// Any conversion failure, including overflow beyond int range, maps to -1. Callers
			// therefore treat every negative result as invalid.
			try
			{
				return Convert.ToInt32(strField);
			}
			catch(Exception)
			{
				return -1;
			}
		}
		/// <summary>
		/// Get the real embedded message
		/// </summary>
		/// <returns>0 if there is a text message waiting</returns>
		public int GetRealMessage()
		{
			// This depends on iType and iMessageLength having been set by GetSubInfo or Pack
			// first.
			switch(iType)
			{
				case (int) MessageType.TextMessage:
					if(PackedMessage == null) return -1;
					if(PackedMessage.Length < iByteLengthOfMessageType + iByteLengthOfRemoteName + iByteLengthOfMessageLength) return -1;
					// The payload must fit in what follows the header. Example: with header size H
					// and a packed length of H+10, only lengths 0 to 10 are accepted.
					if(iMessageLength < 0 || iMessageLength > PackedMessage.Length - (iByteLengthOfMessageType + iByteLengthOfRemoteName + iByteLengthOfMessageLength)) return -1;
					byte[] bytCompressedMessageData = new byte[iMessageLength];
					Array.Copy(PackedMessage, iByteLengthOfMessageType + iByteLengthOfRemoteName + iByteLengthOfMessageLength, bytCompressedMessageData, 0, MessageLength);
					byte[] bytMessageData = Decompress(bytCompressedMessageData);
					strRealMessage = UTF8Encoding.UTF8.GetString(bytMessageData);
					break;
				default:
					return -1;
			}
			return 0;
		}
	}	
}
