/*
 * Builds packets with Pack, reads them back by assigning PackedMessage to a new message, and
 * checks what GetSubInfo, GetRealMessage and the message fields give. GetSubInfo returns 0 for a
 * header it accepts and -1 otherwise, and these tests call it before GetRealMessage, which fills
 * Message. PackedText also gives the listener tests raw packets to send over a socket. The cases
 * are a whole packet, a first chunk, malformed headers, and a remote name too long for its field.
 */
using System;
using System.Text;
using FreeChat;
using Xunit;

namespace FreeChat.Tests
{
	/// <summary>
	/// The packet format of FreeChatMessage
	/// </summary>
	public class FreeChatMessageTests
	{
		private static FreeChatMessage Received(byte[] btPacket)
		{
			FreeChatMessage Msg = new FreeChatMessage();
			Msg.PackedMessage = btPacket;
			return Msg;
		}

		public static byte[] PackedText(string strText, string strRemoteName)
		{
			FreeChatMessage Msg = new FreeChatMessage();
			Msg.Message = strText;
			// Pack must return exactly the length of the packet it builds.
			Assert.Equal(Msg.Pack((int)FreeChatMessage.MessageType.TextMessage, strRemoteName), Msg.PackedMessage.Length);
			return Msg.PackedMessage;
		}

		[Fact]
		public void PackedTextComesBackWhole()
		{
			FreeChatMessage Msg = Received(PackedText("hello, 你好", "peer"));
			Assert.Equal(0, Msg.GetSubInfo());
			Assert.Equal((int)FreeChatMessage.MessageType.TextMessage, Msg.Type);
			Assert.Equal("peer", Msg.RemoteName);
			// 0 means the whole message is present; Message then holds the text, non-ASCII
			// characters included.
			Assert.Equal(0, Msg.GetRealMessage());
			Assert.Equal("hello, 你好", Msg.Message);
		}

		[Fact]
		public void FirstChunkGivesTheWholeLengthButNoMessage()
		{
			byte[] btPacket = PackedText(new string('x', 500) + Guid.NewGuid(), "peer");
			byte[] btChunk = new byte[40];
			Array.Copy(btPacket, btChunk, btChunk.Length);
			FreeChatMessage Msg = Received(btChunk);
			Assert.Equal(0, Msg.GetSubInfo());
			// MessageLength counts what follows the first 32 bytes of the packet, as this assert
			// expects: a packet of 100 bytes would give 68.
			Assert.Equal(btPacket.Length - 32, Msg.MessageLength);
			// The header is read, but with the body missing GetRealMessage returns -1.
			Assert.Equal(-1, Msg.GetRealMessage());
		}

		[Fact]
		public void MalformedPacketsAreRefused()
		{
			// a connection test reaches the listener as a buffer of no bytes
			FreeChatMessage Msg = Received(new byte[1024]);
			Assert.Equal(-1, Msg.GetSubInfo());
			Assert.Equal((int)FreeChatMessage.MessageType.ConnectionTester, Msg.Type);

			// Headers that end early, with or without a name after them, are refused.
			Assert.Equal(-1, Received(Encoding.UTF8.GetBytes("7\0")).GetSubInfo());
			Assert.Equal(-1, Received(Encoding.UTF8.GetBytes("1\0peer")).GetSubInfo());
			foreach(string strLength in new string[]{"-5", "ab"})
			{
				byte[] btPacket = PackedText("hello", "peer");
				// The ten bytes from offset 22 are replaced by a negative or a non-numeric length,
				// and both must be refused.
				Array.Clear(btPacket, 22, 10);
				Encoding.UTF8.GetBytes(strLength).CopyTo(btPacket, 22);
				Assert.Equal(-1, Received(btPacket).GetSubInfo());
			}

			// a compressed text cut short, its length field telling what is left, gives no text
			byte[] btCut = new byte[42];
			Array.Copy(PackedText(new string('x', 500) + Guid.NewGuid(), "peer"), btCut, btCut.Length);
			Array.Clear(btCut, 22, 10);
			Encoding.UTF8.GetBytes("10").CopyTo(btCut, 22);
			Msg = Received(btCut);
			// The changed length is accepted, but GetRealMessage then leaves Message empty.
			Assert.Equal(0, Msg.GetSubInfo());
			Msg.GetRealMessage();
			Assert.Equal("", Msg.Message);
		}

		[Fact]
		public void RemoteNameLongerThanItsFieldIsCut()
		{
			foreach(FreeChatMessage.MessageType Type in new FreeChatMessage.MessageType[]{FreeChatMessage.MessageType.TextMessage, FreeChatMessage.MessageType.ConnectionTester})
			{
				FreeChatMessage Msg = new FreeChatMessage();
				Msg.Message = "hello";
				// Packing must succeed for both types, and the name read back must start with the
				// first six characters.
				Assert.True(Msg.Pack((int)Type, "一二三四五六七") > 0);
				FreeChatMessage msgReceived = Received(Msg.PackedMessage);
				Assert.Equal(0, msgReceived.GetSubInfo());
				Assert.StartsWith("一二三四五六", msgReceived.RemoteName);
			}
		}
	}
}
