/*
 * Keeps the member list and the settings in static DataTables loaded from MemberList.config and
 * FreeChat.config, creating each file from a fixed XML skeleton when it is absent. It also appends
 * timestamped entries to one log file per day. Static flags make each load method read its file
 * once per process, so later calls return the cached table. Member edits reach disk only through
 * SaveMemberList. LoadConfigByName reads rows by position, so it needs LoadConfig to have run and
 * the config file to list its elements in ConfigIndex order.
 */
using System.IO;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Xml;

namespace FreeChat
{
	/// <summary>
	/// FreeChat应用Form的基类公共类
	/// 保存了XML文件的存储方式,记录Log和Message
	/// </summary>
	public class FreeChatBaseForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// 保存了Member列表的XML文档的头定义
		/// </summary>
		protected const string MEMBERROOT = "<?xml version=\"1.0\" encoding=\"GB2312\" ?>" +
			"<FreeChatRoot>" +
			"<Memebers></Memebers>" +
			"</FreeChatRoot>";

		/// <summary>
		/// 保存了设置信息的XML文档的头定义
		/// </summary>
		protected const string CONFIGROOT = "<?xml version=\"1.0\" encoding=\"GB2312\" ?>" +
			"<FreeChatConfigRoot>" +
			"</FreeChatConfigRoot>";

		/// <summary>
		/// 记录的路径
		/// </summary>
		protected static string strRecordPath = "Log/";
		/// <summary>
		/// 记录的文件名
		/// </summary>
		protected static string strFileName = "Log.txt";

		/// <summary>
		/// 保存Member的DataTable
		/// </summary>
		protected static DataTable dtMemberList;

		/// <summary>
		/// 保存配置信息的DataTable
		/// </summary>
		protected static DataTable dtConfigList;

		/// <summary>
		/// 布尔变量，用于判断是否第一次加载MemberList信息
		/// </summary>
		private static bool IsFirstTimeLoadMember = true;

		/// <summary>
		/// 布尔变量，用于判断是否第一次加载ConfigList信息
		/// </summary>
		private static bool IsFirstTimeLoadConfig = true;

		/// <summary>
		/// 配置文件里各值的索引
		/// </summary>
		public enum ConfigIndex
		{
			/// <summary>
			/// BackLog
			/// </summary>
			BackLog,
			/// <summary>
			/// ListenerPort
			/// </summary>
			ListenerPort,
			/// <summary>
			/// LoopMaxSize
			/// </summary>
			LoopMaxSize,
			/// <summary>
			/// ByteLengthOfMessageType 
			/// </summary>
			ByteLengthOfMessageType
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		public FreeChatBaseForm()
		{
		}

		#region MemberList相关的方法
		/// <summary>
		/// 初始化MemberList文件
		/// </summary>
		private void InitMemberFile()
		{
			// The relative path resolves against the process's current working directory; the same
			// holds for every file name in this class.
			if(!File.Exists("MemberList.config"))
			{
				XmlDocument doc = new XmlDocument();
				// MEMBERROOT parses to an empty Memebers element, so a freshly created file loads
				// as zero member rows.
				doc.LoadXml(MEMBERROOT);
				doc.Save("MemberList.config");
			}
		}
		/// <summary>
		/// 把MemberList里的内容加载到DataTable中
		/// </summary>
		/// <returns>加载是否成功</returns>
		protected int LoadMember()
		{
			InitMemberFile();
			// The flag is static, so all forms deriving from this class share one table and only
			// the first call in the process reads the file.
			if(IsFirstTimeLoadMember)
			{
				XmlTextReader reader = new XmlTextReader("MemberList.config");
				dtMemberList = new DataTable("MemberList");
				dtMemberList.Columns.Add("MemberName");
				dtMemberList.Columns.Add("State");
				dtMemberList.Columns.Add("Address");
				// Any element named Member anywhere in the document becomes a row; its parent
				// element is not checked.
				while(reader.Read())
				{
					if(reader.NodeType == XmlNodeType.Element &&
						reader.Name == "Member")
					{
						// If an attribute is absent, MoveToAttribute returns false and leaves the
						// reader where it was, so Value repeats the previously read attribute, or
						// is empty when still on the element.
						reader.MoveToAttribute("MemberName");
						string strMemberName = reader.Value;
						reader.MoveToAttribute("State");
						string strState = reader.Value;
						reader.MoveToAttribute("Address");
						string strAddress = reader.Value;
						DataRow newRow = dtMemberList.NewRow();
						newRow["MemberName"] = strMemberName;
						newRow["State"] = strState;
						newRow["Address"] = strAddress;
						dtMemberList.Rows.Add(newRow);
					}
				}
				IsFirstTimeLoadMember = false;
				reader.Close();
				// Both branches return 0, so the result carries no failure information; read
				// errors surface only as exceptions.
				return 0;
			}
			else
				//如果不是第一次载入了，直接返回
				return 0;
		}

		/// <summary>
		/// 把dtMemberList 里的内容保存到MemberList.config文件中
		/// </summary>
		/// <returns>保存是否成功</returns>
		protected int SaveMemberList()
		{
			//如果已经存在文件了，那么就把文件先删除掉
			if(File.Exists("MemberList.config"))
				File.Delete("MemberList.config");
			//根据DataTable里的内容生成XMLDocument
			StringBuilder xmlMemberList = new StringBuilder();
			// The header matches MEMBERROOT opened up, so the saved file keeps the same root and
			// wrapper element.
			xmlMemberList.Append("<?xml version=\"1.0\" encoding=\"GB2312\" ?>" +
				"<FreeChatRoot>" +
				"<Memebers>");
			int cnt = dtMemberList.Rows.Count;
			for(int i=0; i < cnt; i++)
			{
				// SecurityElement.Escape replaces <, >, &, quotes and apostrophes so values cannot
				// break the attribute markup; Convert.ToString turns a DBNull cell into an empty
				// string.
				string str = "<Member " +
					"MemberName=\"" + System.Security.SecurityElement.Escape(System.Convert.ToString(dtMemberList.Rows[i]["MemberName"])) + "\" " +
					"State=\"" + System.Security.SecurityElement.Escape(System.Convert.ToString(dtMemberList.Rows[i]["State"])) + "\" " +
					"Address=\"" + System.Security.SecurityElement.Escape(System.Convert.ToString(dtMemberList.Rows[i]["Address"])) + "\">" +
					"</Member>";
				xmlMemberList.Append(str);
			}
			xmlMemberList.Append(
				"</Memebers>" +
				"</FreeChatRoot>");
			XmlDocument doc = new XmlDocument();
			// The old file has already been deleted here, so a parse or save exception leaves no
			// MemberList.config until InitMemberFile recreates an empty one.
			doc.LoadXml(xmlMemberList.ToString());
			// Save writes with the GB2312 encoding named in the XML declaration.
			doc.Save("MemberList.config");
			return 0;
		}
		#endregion
		
		#region 关于记录的方法
		/// <summary>
		/// 记录接收的字串，并保存到记录下。
		/// </summary>
		/// <param name="strMessage">需要记录的信息</param>
		protected void RecordMessage(string strMessage)
		{
			//创建目录
			Directory.CreateDirectory(strRecordPath);
			//得到现在时间
			System.DateTime dt = System.DateTime.Now;
			// The file name uses only the date, so every entry from one calendar day appends to
			// the same file and the next day starts a new one.
			string strRecordTime = dt.ToString("yyyy-MM-dd");
			// "ff" is hundredths of a second, so the detail stamp shows hours, minutes and
			// hundredths with no seconds field.
			string strRecordDetail = dt.ToString("yyyy-MM-dd:HH:mm:ff");
			//判断是否需要另开新文件来记录
			StreamWriter w = new StreamWriter(Path.Combine(strRecordPath, strRecordTime + ".txt"),true,Encoding.UTF8);
			//写必要的信息
			w.WriteLine("RecordTime:" + strRecordDetail);
			w.WriteLine("------------------------------------------------------------------");
			w.Write(strMessage);
			// Write adds no line ending after the message, so these two newlines separate one
			// entry from the next.
			w.Write("\n\n");
			w.Close();
		}

		#endregion

		#region Config相关的方法

		/// <summary>
		/// 初始化配置文件
		/// </summary>
		private void InitConfigFile()
		{
			if(!File.Exists("FreeChat.config"))
			{
				XmlDocument XMLDoc = new XmlDocument();
				// CONFIGROOT has an empty root, so a fresh config file loads zero rows and
				// LoadConfigByName then returns null.
				XMLDoc.LoadXml(CONFIGROOT);
				XMLDoc.Save("FreeChat.config");
			}
		}

		/// <summary>
		/// 从Xml文件中读入字段，生成DataTable
		/// </summary>
		/// <returns>生成是否成功</returns>
		protected int LoadConfig()
		{
			//初始化配置文件
			InitConfigFile();
			//如果是第一次加载
			if(IsFirstTimeLoadConfig)
			{
				XmlTextReader reader = new XmlTextReader("FreeChat.config");
				dtConfigList = new DataTable("Config");
				dtConfigList.Columns.Add("Name");
				dtConfigList.Columns.Add("Value");
				while(reader.Read())
				{
					// Every element with at least one attribute becomes a row named by its tag,
					// keeping only its first attribute's value; rows follow document order, which
					// LoadConfigByName relies on.
					if(reader.NodeType == XmlNodeType.Element &&
						reader.AttributeCount != 0 )
					{
						//读取标签名
						string name = reader.Name;
						//定位到第一个属性
						reader.MoveToAttribute(0);
						string strValue = reader.Value;
						DataRow newRow = dtConfigList.NewRow();
						newRow["Name"] = name;
						newRow["Value"] = strValue;
						dtConfigList.Rows.Add(newRow);
					}
				}
				IsFirstTimeLoadConfig = false;
			}
			// Returns 0 whether or not the file was read on this call.
			return 0;
		}
		
		/// <summary>
		/// 根据指定的名称读取配置文件中相应的值
		/// </summary>
		/// <param name="Name">在配置文件中的名称</param>
		/// <returns>配置文件中对应Name的值</returns>
		protected string LoadConfigByName( ConfigIndex Name )
		{
			//如果还没有载入数据
			if(dtConfigList == null || dtConfigList.Rows.Count == 0)
				return null;
			// The index is the enum ordinal, not a name lookup: ListenerPort is 1, so the second
			// row is read whatever its Name column says. A table with fewer rows throws
			// IndexOutOfRangeException. An unset Value cell holds DBNull rather than null, so it
			// yields an empty string from the next line.
			if(dtConfigList.Rows[(int)Name][1] == null)
				return null;
			return dtConfigList.Rows[(int)Name][1].ToString();
		}
		#endregion
	}
}
