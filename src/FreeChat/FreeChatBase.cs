/*
 * Holds the byte widths of the message header fields that subclasses share: type, length and
 * remote name. It also has static helpers that deflate and inflate a whole byte array with
 * SharpZipLib, in 1024-byte steps. Both helpers return an empty array instead of throwing when
 * they fail, so callers must treat a zero-length result as failure.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace FreeChat
{
	/// <summary>
	/// 类名：   FreeChatBase.cs
	/// 功能描述: 定义一些FreeChat应用中用到的常量
	/// </summary>
	public class FreeChatBase
	{
		/// <summary>
		/// 消息包中，表示消息类型的字节长
		/// </summary>
		protected static int iByteLengthOfMessageType = 2;

		/// <summary>
		/// 消息包中，表示消息长度的字节长
		/// .NET Socket不允许无界限传送，所以需要先发送待发送数据的长度
		/// </summary>
		protected static int iByteLengthOfMessageLength = 10;

		/// <summary>
		/// 消息包中，描述远程名的字节长
		/// </summary>
		protected static int iByteLengthOfRemoteName = 20;
		public static byte[] Compress(byte[] pData)
		{
			// Finish() after SetInput tells the deflater that no more input follows, which is what
			// lets IsFinished become true and end the loop below.
			Deflater Compr = new Deflater(Deflater.BEST_COMPRESSION);
			Compr.SetInput(pData);
			Compr.Finish();
			MemoryStream ms = new MemoryStream();
			try
			{
				byte[] Buffer = new byte[1024];
				while (!Compr.IsFinished)
				{
					int Size = Compr.Deflate(Buffer);
					ms.Write(Buffer, 0, Size);
				}
			}
			catch (System.Exception)
			{
				ms.Close();
				return new byte[0];
			}
			return ms.ToArray();
		}

		public static byte[] Decompress(byte[] pData)
		{
			Inflater DeCompr = new Inflater();
			DeCompr.SetInput(pData);
			// pData.Length is only the initial capacity; the stream grows as inflated output
			// exceeds it.
			MemoryStream ms = new MemoryStream(pData.Length);
			try
			{
				byte[] Buffer = new byte[1024];
				while (!DeCompr.IsFinished)
				{
					// Without the zero-size check, truncated input would make Inflate return 0
					// forever while IsFinished stays false.
					int Size = DeCompr.Inflate(Buffer);
					//压缩数据不完整，无法解压完
					if (Size == 0 && !DeCompr.IsFinished)
					{
						ms.Close();
						return new byte[0];
					}
					ms.Write(Buffer, 0, Size);
				}
			}
			catch (System.Exception)
			{
				ms.Close();
				return new byte[0];
			}
			return ms.ToArray();
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		public FreeChatBase()
		{
		}
	}
}
