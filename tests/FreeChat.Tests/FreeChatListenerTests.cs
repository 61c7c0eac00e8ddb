using System;
using System.Net;
using System.Threading;
using FreeChat;
using FreeChatSocket;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeChat.Tests
{
	/// <summary>
	/// FreeChatSender and FreeChatListener over loopback
	/// </summary>
	public class FreeChatListenerTests
	{
		private FreeChatMessage msgReceived;
		private ManualResetEvent mrReceived = new ManualResetEvent(false);

		/// <summary>
		/// send a message to this machine as FreeChatMainForm.SendProc does
		/// </summary>
		/// <returns>what FreeChatSender.Send returns</returns>
		public static int Send(int iPort, FreeChatMessage.MessageType Type, string strText)
		{
			FreeChatMessage Msg = new FreeChatMessage();
			Msg.Message = strText;
			Msg.Pack((int)Type, Dns.GetHostName());
			FreeChatSender Sender = new FreeChatSender();
			Sender.Port = iPort;
			Sender.SendOK += new FreeChatSender.SendProc(Ignore);
			Sender.SendError += new FreeChatSender.SendProc(Ignore);
			int iResult = Sender.Send(Msg);
			Sender.Destroy();
			return iResult;
		}

		private static void Ignore(FreeChatMessage Msg)
		{
		}

		private FreeChatListener Run(int iPort, int iLoopMaxSize)
		{
			FreeChatListener Listener = new FreeChatListener();
			Listener.BackLog = 10;
			Listener.Port = iPort;
			Listener.LoopMaxSize = iLoopMaxSize;
			Listener.GetMessage += new FreeChatListener.MessageProc(GetMessage);
			Listener.Run();
			return Listener;
		}

		private void GetMessage(FreeChatMessage Msg)
		{
			if(Msg.Type == (int)FreeChatMessage.MessageType.TextMessage && Msg.GetRealMessage() == 0)
			{
				msgReceived = Msg;
				mrReceived.Set();
			}
		}

		private string SendAndReceive(int iPort, string strText)
		{
			Assert.True(Send(iPort, FreeChatMessage.MessageType.TextMessage, strText) > 0);
			Assert.True(mrReceived.WaitOne(10000));
			Assert.Equal(Dns.GetHostName(), msgReceived.RemoteName);
			return msgReceived.Message;
		}

		[Fact]
		public void TextMessageReachesTheListener()
		{
			FreeChatListener Listener = Run(9611, 1024);
			Assert.Equal("hello", SendAndReceive(9611, "hello"));
			Listener.Destroy();
		}

		[Fact]
		public void MessageLongerThanLoopMaxSizeArrivesWhole()
		{
			FreeChatListener Listener = Run(9612, 64);
			Random rnd = new Random(7);
			char[] chText = new char[3000];
			for(int i = 0; i < chText.Length; i++)
				chText[i] = (char)('a' + rnd.Next(26));
			Assert.Equal(new string(chText), SendAndReceive(9612, new string(chText)));
			Listener.Destroy();
		}

		[Fact]
		public void ConnectionTestLeavesTheListenerServing()
		{
			FreeChatListener Listener = Run(9613, 1024);
			Assert.Equal(0, Send(9613, FreeChatMessage.MessageType.ConnectionTester, null));
			Assert.Equal("after the test", SendAndReceive(9613, "after the test"));
			Listener.Destroy();
		}

		[Fact]
		public void DestroyedListenerGoesAwayCleanly()
		{
			Exception expThrown = null;
			UnhandledExceptionEventHandler OnUnhandled = delegate(object sender, UnhandledExceptionEventArgs e) { expThrown = (Exception)e.ExceptionObject; };
			AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
			Run(9614, 1024).Destroy();
			Thread.Sleep(500);
			AppDomain.CurrentDomain.UnhandledException -= OnUnhandled;
			Assert.Null(expThrown);
			Assert.Equal(-1, Send(9614, FreeChatMessage.MessageType.TextMessage, "nobody listens"));
		}
	}
}
