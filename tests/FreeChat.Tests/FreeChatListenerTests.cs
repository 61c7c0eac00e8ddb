/*
 * Starts a FreeChatListener on a fixed port of this machine, sends packets to it through
 * FreeChatSender or a raw socket, and checks what reaches the GetMessage handler. GetMessage
 * stores each complete text in msgReceived and sets mrReceived; Received waits on that event,
 * resets it and checks the sender name, so each delivered text needs one Received before the next.
 * Parallel test runs are turned off for the whole assembly because tests bind fixed ports, start
 * the FreeChat program and, through the window fixture, change the process working directory. Each
 * test that starts a listener ends by calling its Destroy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
		/// <summary>
		/// Written in GetMessage and read in Received only after mrReceived is signalled, so the
		/// event orders the write before the read.
		/// </summary>
		private FreeChatMessage msgReceived;
		/// <summary>
		/// Manual reset, so a message that arrives before Received starts waiting still leaves the
		/// event set and is not lost.
		/// </summary>
		private ManualResetEvent mrReceived = new ManualResetEvent(false);

		/// <summary>
		/// send a message to this machine as FreeChatMainForm.SendProc does, but with no SendOK or SendError handler
		/// </summary>
		/// <returns>what FreeChatSender.Send returns</returns>
		public static int Send(int iPort, FreeChatMessage.MessageType Type, string strText)
		{
			FreeChatMessage Msg = new FreeChatMessage();
			Msg.Message = strText;
			// This machine's name goes in as the remote name, which Received later compares.
			Msg.Pack((int)Type, Dns.GetHostName());
			FreeChatSender Sender = new FreeChatSender();
			Sender.Port = iPort;
			// Tests read the result as follows: above zero for a delivered text, 0 for a
			// connection test, and -1 when nothing listens on the port.
			int iResult = Sender.Send(Msg);
			Sender.Destroy();
			return iResult;
		}

		/// <summary>
		/// run Proc and give the last exception that went unhandled meanwhile on another thread
		/// </summary>
		public static Exception Unhandled(ThreadStart Proc)
		{
			Exception expThrown = null;
			// Keeps only the last exception if more than one goes unhandled.
			UnhandledExceptionEventHandler OnUnhandled = delegate(object sender, UnhandledExceptionEventArgs e) { expThrown = (Exception)e.ExceptionObject; };
			AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
			Proc();
			// The handler is removed as soon as Proc returns, so Proc must itself wait, as its
			// callers do with Thread.Sleep, long enough for a failing thread to throw.
			AppDomain.CurrentDomain.UnhandledException -= OnUnhandled;
			return expThrown;
		}

		private static string RandomText(int iSeed)
		{
			// The fixed seed gives the same 3000 letters for the same seed, so a test builds the
			// expected text by calling again; 3000 is far above the LoopMaxSize of 64 the
			// long-message tests use.
			Random rnd = new Random(iSeed);
			char[] chText = new char[3000];
			for(int i = 0; i < chText.Length; i++)
				chText[i] = (char)('a' + rnd.Next(26));
			return new string(chText);
		}

		/// <summary>
		/// connect to the listener and send the first iLength bytes of a packet
		/// </summary>
		private static Socket Connect(int iPort, byte[] btPacket, int iLength)
		{
			Socket sockPeer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			sockPeer.Connect(Dns.GetHostName(), iPort);
			// Only the first iLength bytes go out and the socket stays open, leaving the listener
			// with a partial packet until the caller sends the rest or closes.
			sockPeer.Send(btPacket, 0, iLength, SocketFlags.None);
			return sockPeer;
		}

		private static void AssertClosedByListener(Socket sockPeer)
		{
			// With the send side shut, a Receive that returns 0 within five seconds shows the
			// listener closed its end; a timeout throws instead.
			sockPeer.Shutdown(SocketShutdown.Send);
			sockPeer.ReceiveTimeout = 5000;
			Assert.Equal(0, sockPeer.Receive(new byte[1]));
			sockPeer.Close();
		}

		private FreeChatListener Run(int iPort, int iLoopMaxSize)
		{
			FreeChatListener Listener = new FreeChatListener();
			Listener.BackLog = 10;
			Listener.Port = iPort;
			Listener.LoopMaxSize = iLoopMaxSize;
			// The handler is attached before Run so no message can arrive without it.
			Listener.GetMessage += new FreeChatListener.MessageProc(GetMessage);
			Listener.Run();
			return Listener;
		}

		private void GetMessage(FreeChatMessage Msg)
		{
			// Only a text message for which GetRealMessage returns 0 wakes Received; connection
			// tests and incomplete packets are passed over.
			if(Msg.Type == (int)FreeChatMessage.MessageType.TextMessage && Msg.GetRealMessage() == 0)
			{
				msgReceived = Msg;
				mrReceived.Set();
			}
		}

		private string Received()
		{
			// Waits up to ten seconds, then resets so the next call waits for a new message.
			Assert.True(mrReceived.WaitOne(10000));
			mrReceived.Reset();
			Assert.Equal(Dns.GetHostName(), msgReceived.RemoteName);
			return msgReceived.Message;
		}

		private string SendAndReceive(int iPort, string strText)
		{
			Assert.True(Send(iPort, FreeChatMessage.MessageType.TextMessage, strText) > 0);
			return Received();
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
			Assert.Equal(RandomText(7), SendAndReceive(9612, RandomText(7)));
			Listener.Destroy();
		}

		[Fact]
		public void InterleavedLongMessagesArriveWhole()
		{
			FreeChatListener Listener = Run(9615, 64);
			byte[] btFirst = FreeChatMessageTests.PackedText(RandomText(1), Dns.GetHostName());
			// The first sender stops after 100 bytes and the sleep lets the listener take it up;
			// the second text must then arrive whole while the first is still unfinished.
			Socket sockFirst = Connect(9615, btFirst, 100);
			Thread.Sleep(500);
			Assert.Equal(RandomText(2), SendAndReceive(9615, RandomText(2)));
			// Sending the remaining bytes and closing must bring the first text through whole as
			// well.
			sockFirst.Send(btFirst, 100, btFirst.Length - 100, SocketFlags.None);
			sockFirst.Close();
			Assert.Equal(RandomText(1), Received());
			Listener.Destroy();
		}

		[Fact]
		public void ListenerLetsEachConnectionGo()
		{
			FreeChatListener Listener = Run(9616, 64);
			byte[] btShort = FreeChatMessageTests.PackedText("hi", Dns.GetHostName()), btLong = FreeChatMessageTests.PackedText(RandomText(3), Dns.GetHostName());
			// Both a short and a long message must be read and their connections closed by the
			// listener.
			AssertClosedByListener(Connect(9616, btShort, btShort.Length));
			Assert.Equal("hi", Received());
			AssertClosedByListener(Connect(9616, btLong, btLong.Length));
			Assert.Equal(RandomText(3), Received());

			// a sender that leaves before the whole long message is sent
			AssertClosedByListener(Connect(9616, btLong, 100));
			// New connections are still served after a half-sent one was dropped.
			Assert.Equal("still served", SendAndReceive(9616, "still served"));
			Listener.Destroy();
		}

		[Fact]
		public void FreeChatOutlivesASenderThatResetsTheConnection()
		{
			// the program itself: the test host lets an exception on a pool thread pass unseen
			ProcessStartInfo psiFreeChat = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeChat.exe"));
			psiFreeChat.WorkingDirectory = FreeChatWindow.NewFolder();
			psiFreeChat.UseShellExecute = false;
			Process pFreeChat = Process.Start(psiFreeChat);
			try
			{
				// Polls with connection tests until Send returns 0, meaning the program listens on
				// 9527, for up to about 20 seconds.
				Assert.True(FreeChatWindow.WaitFor(delegate { return Send(9527, FreeChatMessage.MessageType.ConnectionTester, null) == 0; }));
				// Only the first 1500 bytes of a long packet are sent, so the program is left
				// reading an unfinished message.
				Socket sockReset = Connect(9527, FreeChatMessageTests.PackedText(RandomText(4), Dns.GetHostName()), 1500);
				Thread.Sleep(500);
				// A linger time of zero makes Close reset the connection instead of closing it
				// gracefully.
				sockReset.LingerState = new LingerOption(true, 0);
				sockReset.Close();
				// The wait gives a failure in the program time to end it; HasExited must still be
				// false.
				Thread.Sleep(1000);
				Assert.False(pFreeChat.HasExited);
			}
			finally
			{
				// The program is killed whether or not the asserts passed, so it does not keep
				// port 9527 for later tests.
				if(!pFreeChat.HasExited)
					pFreeChat.Kill();
			}
		}

		[Fact]
		public void ConnectionTestLeavesTheListenerServing()
		{
			FreeChatListener Listener = Run(9613, 1024);
			// The connection test must give 0 and leave the listener taking the next text.
			Assert.Equal(0, Send(9613, FreeChatMessage.MessageType.ConnectionTester, null));
			Assert.Equal("after the test", SendAndReceive(9613, "after the test"));
			Listener.Destroy();
		}

		[Fact]
		public void DestroyedListenerGoesAwayCleanly()
		{
			Assert.Null(Unhandled(delegate
			{
				Run(9614, 1024).Destroy();
				// Keeps the handler attached while the listener winds down after Destroy.
				Thread.Sleep(500);
			}));
			// -1 shows nothing listens on the port any more.
			Assert.Equal(-1, Send(9614, FreeChatMessage.MessageType.TextMessage, "nobody listens"));
		}
	}
}
