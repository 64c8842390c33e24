using System;
using System.Collections;
using System.Xml;

namespace POConfig
{
	public class POConfigFile : Framework.Config.IConfigFile
	{
		/// <summary>
		///   PocketOffice Server 설정 파일에서 PocketOffice 설정의 루트 XPath 입니다. (읽기 전용)
		/// </summary>
		private const string MS_POCKETOFFICE_ROOT_PATH = ".//Configuration/Applications/PocketOffice";

		/// <summary>
		///   PocketOffice Server의 설정 파일을 읽거나 쓸 때 참고 하는
		///   환경 변수 이름 입니다. (읽기 전용)
		/// </summary>
		private const string MS_POCONFIGVARNAME = "global:hostconfigfile";

		/// <summary>
		/// PocketOffice 설정 파일의 이름이 저장됩니다.
		/// </summary>
		private string configFileName = "";

		/// <summary>
		///   PocketOffice Server의 설정 정보를 담는 <see cref="System.Xml.XmlDocument"/> 
		///   개체 입니다.
		/// </summary>
		private XmlDocument configFile = null;

		/// <summary>
		///   PocketOffice Server의 설정 파일을 읽는 <see cref="POConfigFile"/>의 
		///   생성자 입니다.
		/// </summary>
		/// <remarks>
		///   PocketOffice Server의 설정 파일을 읽을 때 <see cref="POConfigFile"/>에서는 
		///   Windows 환경 변수인 Global:HostConfigFile의 값을 참조 합니다.
		///   만약 (Global:HostConfigFile)환경 변수의 값이 Unavailable을 반환하면
		///   PocketOffice Server에 문제가 생겼다는 뜻입니다.
		/// </remarks>
		public POConfigFile()
		{
			fwSystemSettingsNET.SystemSettingsClass systemSettings = null;
			
			try 
			{
				systemSettings = new fwSystemSettingsNET.SystemSettingsClass();
				// The constructor only stores the path. No file is opened until Load or GetSection
				// runs.
				configFileName = systemSettings.SettingGet(MS_POCONFIGVARNAME);

			}
			finally
			{
				systemSettings = null;
			}
		}

		/// <summary>
		///   PocketOffice Server의 설정 파일 이름을 반환 합니다.
		/// </summary>
		/// <returns>
		///   PocketOffice Server의 설정 파일 이름 입니다.
		/// </returns>
		public string getConfigFileName()
		{
			return configFileName;
		}

		/// <summary>
		///   PocketOffice Server의 설정 파일을 Load 합니다.
		/// </summary>
		/// <remarks>
		///   <see cref="POConfigFile"/> 클래스는 PocketOffice Server의 설정 파일을
		///   XML 형태로 Load 하여 설정 정보를 획득 합니다.
		///   호출 되기 전까지는 설정 파일을 Load 하지 않으며
		///   생성시 DOM의 생성은 하지 않습니다. 
		/// </remarks>
		///
		/// <example>
		///   Console 프로그램을 생각해 보겠습니다.
		/// 
		///   <code>          
		///     using System; 
		///     using POConfig;
		/// 
		///     class mainClass
		///     {
		///       public static void Main()
		///       {
		///          POConfigFile pf = new POConfigFile();
		///          
		///          Console.WriteLine("Load Xml");
		///          pf.Load();
		///          
		///          
		///          Console.WriteLine("실행...");
		///          Console.WriteLine("종료...");
		///       }
		///     }
		///   </code>
		/// 
		///   관련항목:
		///   <list type="bullet">
		///      <item>
		///       <description><see cref="GetSection"/>BrackMethod</description>
		///      </item>
		///      <item>
		///       <description><see cref="GetSectionArray"/>Method</description>
		///      </item>
		///   </list>  
		///
		/// </example>
		public void Load()
		{

			try 
			{
				configFile = new XmlDocument();
				// Turning off the resolver keeps loading from fetching external DTDs or entities
				// that the settings file refers to.
				configFile.XmlResolver = null;
				// The path comes from a system setting and is trimmed so stray spaces around it
				// are not read as part of the file name.
				configFile.Load(configFileName.Trim());
			} 
			catch (Exception e) 
			{
				// A failed load leaves no document, so the next call loads the file again.
				configFile = null;
				throw e; 
			}
		}


		/// <summary>
		///   PocketOffice Server 설정 파일의 환경설정 정보를 Hashtable로
		///   반환 합니다.
		/// </summary>
		/// <param name="sectionName">
		///   환경설정 정보를 읽고자 하는 섹션의 이름입니다.
		/// </param>
		/// <returns>
		///   해당 section의 환경설정 정보
		/// </returns>
		/// <remarks>
		///   PocketOffice service를 운영하는 서버에 문제가 발생 했거나
		///   전체 설정 파일을 파싱하는 이 함수를 호출한 클라이언트 응용 프로그램에
		///   문제가 있을 경우에 예외 처리하고 <see cref="System.Exception"/> 
		///   예외 개체를 반환 합니다.
		/// </remarks>
		///
		/// <example>
		///   Windows Form 프로그램의 DataGrid Control에 
		///   DataSource 속성에 반환 된 Hashtable Object를 설정 할 수 있습니다.
		///   <br/><br/>
		///   다음은 Form_Load 이벤트에 DataGrid Control을 바인딩 하는 코드 입니다.
		///   <br/><br/>
		/// 
		///   <code> 
		///     using System; 
		///     using System.Drawing;
		///     using System.Collections;
		///     using System.ComponentModel;
		///     using System.Windows.Forms;
		///     using System.Data;
		///  
		///     namespace MyForm
		///     {
		/// 
		///     public class Form1 : System.Windows.Forms.Form
		///     {
		///         private System.Windows.Forms.DataGrid dataGrid1;
		///   
		///         private void Form1_Load(object sender, System.EventArgs e)
		///         {
		///            POConfigFile pf = new POConfigFile();
		///            pf.Load();
		///            dataGrid1.DataSource = pf.GetSection("root");
		///         }
		///   </code>
		///
		///   <para><b>다른 예입니다.</b></para>
		///
		///   다음은 strKey 중 "SessionManager.ThreadMaxNumber" 값을 화면에 출력하는
		///   샘플 코드 입니다. 예시 프로그램은 Console 응용프로그램 형태 입니다.
		///   <br/><br/>
		///
		///   <code>   
		///     using System; 
		///     using System.Collections;
		///     using POConfig;
		/// 
		///     class _mainClass
		///     {
		///         static void Main(string[] args)
		///         {
		///            string strSection = "Session";
		///            string strKey = "SessionManager.ThreadMaxNumber";
		///            POConfigFile pf = new POConfigFile();
		///            Hashtable ht = null;
		///            string[] t = null;
		///  
		///           if ((pf.GetSection(strSection) != null) && 
		///               (pf.GetSection(strSection).Contains(strKey))) 
		///           {
		///               ht = pf.GetSection(strSection);
		///               t = ((string)ht[strKey]).Split(' ');
		///               Console.WriteLine("{0} = {1}", strKey, t[3].Trim());
		///           }
		///            
		///           Console.WriteLine("\n\n종료 하려면 Enter 키를 누르십시요.");
		///           Console.ReadLine();
		///         }
		///     }
		///   </code>
		/// </example>
		public Hashtable GetSection(string sectionName)
		{
			Hashtable retHashtable = null;

			// Lower-casing before the switch makes section names case-insensitive, so "Session"
			// and "SESSION" both match. A null name throws here, before any load.
			sectionName = sectionName.ToLower();

			try 
			{
				// The file is loaded once, on first use (again after a failed load). Later edits
				// to the file are not seen until Load is called again.
				if (configFile == null)
					Load();
			
				// An empty or whitespace-only name falls back to the root section.
				if (sectionName.Trim().Length == 0)
					sectionName = "root";

				switch (sectionName)
				{
					case "root":
						retHashtable = GetNodes(MS_POCKETOFFICE_ROOT_PATH + "/*");
						break;
					case "session":
						retHashtable = GetNodes(MS_POCKETOFFICE_ROOT_PATH + "/Session/*");
						break;
					// "userdb" reads the PocketOfficeProvisioningDB element, not an element named
					// UserDB.
					case "userdb":
						retHashtable = GetUserDBSection();
						break;
					default:
						// Any name other than root, session or userdb is rejected rather than
						// returning an empty table.
						throw new ArgumentException("No such section name.", "GetSection");
				}
			}
			catch (Exception e)
			{
				throw e;
			}

			return retHashtable;
		}

		/// <summary>
		///   PocketOffice 설정 파일에서 특정 섹션의 설정 정보 중
		///   자식노드가 없는 Node를 Hashtable 타입으로 반환 합니다.
		/// </summary>
		/// <param name="xPathString">
		///   XPath 문자열
		/// </param>
		/// <returns>
		///   Hashtable 타입의 설정 정보
		/// </returns>
		/// 
		private Hashtable GetNodes(string xPathString)
		{
			XmlNodeList xNodes;
			Hashtable retHashtable = new Hashtable();
			
			try 
			{
				xNodes = configFile.SelectNodes(xPathString);

				foreach (XmlNode xn in xNodes)
				{
					// Only nodes with zero or one child, such as a plain text value, become
					// entries. Elements with two or more children are skipped. Add throws if two
					// kept nodes share a name.
					if (xn.ChildNodes.Count < 2)
						retHashtable.Add(xn.Name, xn.InnerText);											
				}

			}
			finally
			{
				xNodes = null;
			}

			return retHashtable;
		}

		/// <summary>
		///   설정 파일의 UserDB와 ProvisioningDB 섹션용 함수
		/// </summary>
		/// <remarks>
		///   User Preferences Database의 UserDB와 Provisioning Database의 ProvisioningDB 는 일반적인 
		///   설정 Element들과는 다르게 N개의 요소가 존재할 수 있습니다. <see cref="GetSection"/> 함수는
		///   단일 요소에 대해서는 자식 노드가 없는 Node를 Key, 그 값을 Hashtable 타입으로 반환해 주지만
		///   Database 의 경우 자식 노드가 존재하며 N개의 요소가 존재할 수 있으므로 이 Section들에 대해서는
		///   별도의 함수를 만들어 처리하도록 합니다.
		/// </remarks>
		private Hashtable GetUserDBSection()
		{
			Hashtable retHashtable = new Hashtable();
			XmlNodeList xNodes;
			string strXmlPath = MS_POCKETOFFICE_ROOT_PATH + "/PocketOfficeProvisioningDB/*";

			try 
			{
				xNodes = configFile.SelectNodes(strXmlPath);
				
				foreach (XmlNode xn in xNodes)
				{
					// Database entries may have several child settings. Each child becomes its own
					// entry instead of being dropped as in GetNodes.
					if (xn.ChildNodes.Count < 2)											
						retHashtable.Add(xn.Name, xn.InnerText);											
					else
					{
						foreach (XmlNode xnChild in xn.ChildNodes)
						{
							// The key is "parent:child". For example, a Server child under a Db
							// element gives "Db:Server". A repeated child name under the same
							// parent makes Add throw.
							retHashtable.Add(xn.Name + ":" + xnChild.Name, xnChild.InnerText);
						}
					}
				}
			}
			finally
			{
				xNodes = null;
			}

			return retHashtable;
		}

		/// <summary>
		///   Section의 환경 설정 정보를 "키|#|값" 형태의 문자열 배열로 반환 합니다.
		/// </summary>
		/// <param name="sectionName">
		///   스트 형태로 Section Name을 입력 합니다.
		/// </param>
		/// <returns>
		///   String 타입의 배열로 Section의 환경 설정 정보를 반환 합니다.
		/// </returns>
		///
		/// <example>
		///
		///    다음은 Console Application에서 사용 가능한 예제 코드 입니다.
		///     <code>
		///      using System; 
		///      using POConfig;
		///
		///      namespace ConsoleApplication1
		///      {
		///          class Class1
		///          {
		///              static void Main(string[] args)
		///              {
		///                  POConfigFile pf = new POConfigFile();     
		///                  string[] arrSection = pf.GetSectionArray("root");
		///                  foreach (string str in arrSection)
		///                      Console.WriteLine(str);
		///              
		///                  Console.Write("ENTER를 누르면 완료 합니다.");
		///                  Console.ReadLine();
		///              }
		///          }
		///      }
		///   </code>
		/// </example>
		public string[] GetSectionArray(string sectionName)
		{
			string[] retString = null;
			Hashtable ht = null;
			int i = 0;

			try 
			{
				ht = GetSection(sectionName);

				// An empty section returns null rather than a zero-length array, so callers must
				// check for null.
				if (ht.Count > 0)
				{
					retString = new string[ht.Count];
					// Entries follow Hashtable enumeration order, not the order in the file.
					foreach (DictionaryEntry de in ht)
					{
						string[] strTemp = {de.Key.ToString(), de.Value.ToString()};
						// Each entry is joined as key, "|#|", value, e.g. "Port|#|8080". A value
						// that itself contains "|#|" cannot be split back unambiguously.
						retString[i] = String.Join("|#|", strTemp);
						i++;
					}
				}
			}
			finally
			{
				ht = null;
			}

			return retString;
		}
		
	}
}
