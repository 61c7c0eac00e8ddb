/*
 * Accepts TCP connections on the first address resolved for the local host name, reads one framed
 * message from each connection into a FreeChatMessage and raises GetMessage with it. Run binds and
 * listens, then starts a lowest-priority thread that loops on BeginAccept. Each pass waits on a
 * static ManualResetEvent that the accept callback sets as soon as it starts, so the next accept
 * is posted while the current connection is still being read. BackLog, Port and LoopMaxSize must
 * be set before Run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using FreeChat;

namespace FreeChatSocket
{
	/// <summary>
	/// FreeChatListener 的摘要说明。
	/// </summary>
	public class FreeChatListener : FreeChatBase
	{
		/// <summary>
		/// FreeChat_Listen的backlog属性
		/// </summary>
		private int iBackLog;

		/// <summary>
		/// FreeChat_Listen的Listen端口
		/// </summary>
		private int iPort;

		/// <summary>
		/// 每个数据循环包的最大量
		/// </summary>
		private int iLoopMaxSize;

		/// <summary>
		/// Listener的InlEndPoint
		/// </summary>
		private IPEndPoint endpointListener;

		/// <summary>
		/// 监听的Socket
		/// </summary>
		private Socket sockListener;

		/// <summary>
		/// 监听线程
		/// </summary>
		private Thread thListenerThread;

		/// <summary>
		/// ManualResetEvent,当创建的异步Accept回调被执行后，创建下一个Accpet
		/// ListenerProc被执行之后通知
		/// </summary>
		private static ManualResetEvent mrListener = new ManualResetEvent(false);

		#region 定义MessageProc事件需要的部分

		/// <summary>
		/// FreeChatMessage包的代理
		/// </summary>
		/// <param name="Msg"></param>
		public delegate void MessageProc(FreeChat.FreeChatMessage Msg);

		/// <summary>
		/// 关联到GetMessage事件的Event，实际上是一个delegate的封装
		/// 调用MessageProc
		/// </summary>
		public event MessageProc GetMessage;

		#endregion

		#region 属性

		/// <summary>
		///  FreeChat_Listen的backlog属性
		/// </summary>
		public int BackLog
		{
			get
			{
				return iBackLog;
			}
			set
			{
				iBackLog = value;
			}
		}

		/// <summary>
		/// FreeChat_Listen的Listen端口
		/// </summary>
		public int Port
		{
			get
			{
				return iPort;
			}
			set
			{
				// Port and BackLog are read only in InitListener, so changing them after Run has
				// no effect on the open socket.
				iPort = value;
			}
		}

		/// <summary>
		/// 每个数据循环包的最大量
		/// </summary>
		public int LoopMaxSize
		{
			get
			{
				return iLoopMaxSize;
			}
			set
			{
				// LoopMaxSize is read in every accept callback, so a change applies to connections
				// accepted afterwards.
				iLoopMaxSize = value;
			}
		}

		#endregion

		/// <summary>
		/// 构造函数
		/// </summary>
		public FreeChatListener()
		{
		}

		/// <summary>
		/// 创建监听的Socket
		/// </summary>
		/// <returns></returns>
		private int InitListener()
		{
			sockListener = new Socket( AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp );
			//IP类实例
			IPHostEntry hostEntry = Dns.GetHostByName( Dns.GetHostName() );
			//创建IPEndPoint的实例
			endpointListener	= new IPEndPoint( hostEntry.AddressList[0],iPort );
			//绑定
			sockListener.Bind( endpointListener );
			//使用Listen方法启动对传入连接请求的侦听
			sockListener.Listen( iBackLog );
			return 0;
		}
		/// <summary>
		/// 开始侦听请求后的异步回调实行的代码。
		/// 当Socket接受请求之后读取数据，并且
		/// </summary>
		/// <param name="sockConnection">异步监听的Socket</param>
		private void AsyncAcceptProc( IAsyncResult sockConnection )
		{
			//激发ManualResetEvent信号量，使得WorkProc函数循环
			mrListener.Set();
			//创建需要处理的包
			FreeChatMessage pkgRecv = new FreeChatMessage();
			//被监听的Socket
			Socket oldSocket = (Socket)sockConnection.AsyncState;
			//创建一个新的Socket用于与数据发送端进行交互
			Socket newSocket;
			//等待连接
			try
			{
				// An ObjectDisposedException here means Destroy closed the listening socket while
				// this accept was pending.
				newSocket = oldSocket.EndAccept( sockConnection );
			}
			catch( ObjectDisposedException )
			{
				//Listener已被摧毁
				return;
			}

			// This state reassembles a message that spans several Receive calls; iTotalPkgSize is
			// known only after the first call parses the header.
			int iReceiveCount = 0;
			bool bFirstTimeReceive = true;
			//初始化数据包的MemoryStream
			MemoryStream msMessageBuffer = new MemoryStream();
			//要读取的总数据量
			int iTotalPkgSize = 0;
			do
			{
				//创建缓冲
				byte[] byteBuffer = new byte[iLoopMaxSize];
				//读取数据
				int iLoopRecvCount;
				try
				{
					// Receive may return fewer bytes than requested; each pass uses a fresh
					// buffer, so earlier chunks already written to the stream stay intact.
					iLoopRecvCount = newSocket.Receive( byteBuffer, 0, iLoopMaxSize, SocketFlags.None );
				}
				catch( SocketException )
				{
					//发送端重置了连接
					newSocket.Close();
					return;
				}
				//如果是第一次循环，需要把读取的数据包放在packedMessage里
				if( bFirstTimeReceive )
				{
					//把读取的数据包放到FreeChatMessage里
					pkgRecv.PackedMessage = byteBuffer;
					//提取信息头部的域，可以得到整个数据包的长度
					pkgRecv.GetSubInfo();
					//得到要读取数据包的总长度
					iTotalPkgSize = pkgRecv.MessageLength + iByteLengthOfMessageLength
						+ iByteLengthOfMessageType + iByteLengthOfRemoteName;
					// The total adds 10+2+20 = 32 header bytes to the payload length; a 100-byte
					// payload gives 132, which with LoopMaxSize 1024 is delivered from the first
					// buffer alone.
					bFirstTimeReceive =false;
					//如果数据包的大小小于iLoopMaxSize，那么可以返回了
					if( iTotalPkgSize <= iLoopMaxSize )
					{
						// pkgRecv keeps the whole iLoopMaxSize-length buffer, including any unused
						// trailing bytes after iLoopRecvCount.
						newSocket.Close();
						// Handlers run on the thread executing this accept callback, not the
						// listener thread, and the event is invoked without a null check, so a
						// subscriber must exist.
						GetMessage( pkgRecv );
						return;
					}
					else
					{
						//否则，需要循环读取，并添加
						msMessageBuffer.Write( byteBuffer, 0, iLoopRecvCount );
						bFirstTimeReceive = false;
						iReceiveCount +=  iLoopRecvCount;
					}
				}
				else
				{
					//发送端在发完之前关闭了连接
					if( iLoopRecvCount == 0 )
					{
						newSocket.Close();
						return;
					}
					msMessageBuffer.Write( byteBuffer, 0, iLoopRecvCount );
					iReceiveCount += iLoopRecvCount;
				}
			}while( iReceiveCount < iTotalPkgSize );

			// The reassembled bytes replace the first buffer; GetSubInfo is not called again, so
			// the header fields still come from the first read.
			pkgRecv.PackedMessage = msMessageBuffer.ToArray();
			newSocket.Close();

			//激发GetMessage事件
			GetMessage( pkgRecv );
			return;
		}
		
		/// <summary>
		/// 循环调用的函数
		/// </summary>
		private void WorkProc()
		{
			// The loop ends only when BeginAccept throws ObjectDisposedException after Destroy
			// closes the socket, or when the thread is aborted.
			while( true )
			{
				//把信号量的状态设置为没有发生
				mrListener.Reset();
				//开始侦听连接请求,指定处理传入的连接请求的回调方法 和可能存储和连接相关的状态信息和其他信息的实例
				try
				{
					// sockListener is passed as the state object so AsyncAcceptProc can call
					// EndAccept on it.
					sockListener.BeginAccept(new AsyncCallback( AsyncAcceptProc), sockListener );
				}
				catch( ObjectDisposedException )
				{
					//Listener已被摧毁
					return;
				}
				//阻塞线程，直到AsyncAcceptProc异步函数返回
				mrListener.WaitOne();
			}
		}
		/// <summary>
		/// 运行Listener
		/// </summary>
		/// <returns></returns>
		public void Run()
		{
			//第一步创建Socket，并做初始化工作
			InitListener();
			//第二步，创建线程，并运行
			thListenerThread = new Thread( new ThreadStart(WorkProc) );
			// Lowest priority keeps this accept loop from competing with other threads; it spends
			// most of its time blocked in WaitOne anyway.
			thListenerThread.Priority = ThreadPriority.Lowest;
			thListenerThread.Start();
		}

		/// <summary>
		/// 摧毁Listener，释放线程，
		/// </summary>
		public void Destroy()
		{
			//使用最高级的关闭
			if(sockListener.Connected)
				sockListener.Shutdown(SocketShutdown.Both);
			//关闭Socket
			sockListener.Close();
			//释放线程
			thListenerThread.Abort();
		}
	}
}
