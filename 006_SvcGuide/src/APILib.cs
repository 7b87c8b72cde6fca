/*
 * Maps brokerage enum values to and from the short server-id strings and display labels used by
 * the settings code. It also supplies shared helpers: password-derived AES encryption, MD5 hex
 * digests, XML (de)serialization over caller-owned streams, string access under HKCU\SOFTWARE, and
 * per-brokerage folder paths. All members are static and keep no state. The id maps come in pairs
 * (ToSerID with ToBrokerage, ToInterSerID with ToInterBrokerage) so a stored id can be turned back
 * into a brokerage, and unknown input falls to EB_FENVIVIA or its ids. GetAppDataPath and
 * setDataFeedLogPath pick 64-bit or 32-bit folder names through IsWin64.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace SvcGuide
{
    public class APILib
    {
        /// <summary>
        /// 轉換AftersLV成AFID
        /// </summary>
        public static string ToAfterSerID(string sLV = "")
        {
            // Any input other than LV1 and LV2, including the empty default and null, yields AF3.
            // The match is exact and case-sensitive: "LV2" gives "AF2", but "lv2" gives "AF3".
            switch (sLV)
            {
                //若有變動 請 通知主程式改 格式為xxx
                //沒有給的話 提供完整版
                case "LV1":
                    return "AF1";
                case "LV2":
                    return "AF2";
                case "LV3":
                    return "AF3";
                default:
                    return "AF3";
            }
        }
        /// <summary>
        /// 轉換brok成SerID
        /// </summary>
        public static string ToSerID(EnBrokerage brok)
        {
            // EB_SOLVITEC and EB_JALVIRIO both give ML, and ToBrokerage reads ML back as
            // EB_JALVIRIO. EB_FENVIVIA, EB_MEGA and any other value reach default and get
            // QUOTE_DS_KW, which ToBrokerage maps to EB_FENVIVIA.
            switch (brok)
            {
                case EnBrokerage.EB_CONCORD:
                    return "MO";
                case EnBrokerage.EB_OBBERA:
                    return "MY";
                case EnBrokerage.EB_CAPITAL:
                    return "MK";
                case EnBrokerage.EB_TALLALIO:
                    return "MH";
                case EnBrokerage.EB_PRESIDENT:
                    return "MP";
                case EnBrokerage.EB_EVTAVIK:
                    return "MG";
                case EnBrokerage.EB_SOLVITEC:
                    return "ML";
                case EnBrokerage.EB_JALVIRIO:
                    return "ML";
                default:
                    return "QUOTE_DS_KW";
            }
        }

        /// <summary>
        /// 2016/6/30 NEW 轉換brok成InterSerID 
        /// </summary>
        public static string ToInterSerID(EnBrokerage brok)
        {
            // Most inter ids are the ToSerID code plus an F (MK becomes MKF). EB_MEGA and the
            // default use full QUOTE_FF names instead. ToInterBrokerage reverses this map, and
            // ConnectionParams.InterAddressFileName uses the result as a file name.
            switch (brok)
            {
                case EnBrokerage.EB_FENVIVIA:
                    return "QUOTE_FF_KW";
                case EnBrokerage.EB_CONCORD:
                    return "MOF";
                case EnBrokerage.EB_OBBERA:
                    return "MYF";
                case EnBrokerage.EB_CAPITAL:
                    return "MKF";
                case EnBrokerage.EB_TALLALIO:
                    return "MHF";
                case EnBrokerage.EB_PRESIDENT:
                    return "MPF";
                case EnBrokerage.EB_EVTAVIK:
                    return "MGF";
                case EnBrokerage.EB_MEGA:
                    return "QUOTE_FF_MG";
                case EnBrokerage.EB_SOLVITEC:
                    return "MLF";
                 case EnBrokerage.EB_JALVIRIO:
                    return "MLF";
                default:
                    return "QUOTE_FF_KW";
            }
        }

        /// <summary>
        /// 2016/9/19 NEW 轉換brok成 顯示內容
        /// </summary>
        public static string ToAnnGrades(EnBrokerage brok)
        {
            // Returns the label shown for a brokerage; EB_FENVIVIA and any unlisted value share
            // the same default label.
            switch (brok)
            {
                case EnBrokerage.EB_FENVIVIA:
                    return "專業版";
                case EnBrokerage.EB_CONCORD:
                    return "券商A";
                case EnBrokerage.EB_OBBERA:
                    return "券商B";
                case EnBrokerage.EB_CAPITAL:
                    return "券商C";
                case EnBrokerage.EB_TALLALIO:
                    return "券商D";
                case EnBrokerage.EB_PRESIDENT:
                    return "券商E";
                case EnBrokerage.EB_EVTAVIK:
                    return "券商F";
                case EnBrokerage.EB_MEGA:
                    return "券商G";
                case EnBrokerage.EB_SOLVITEC:
                    return "券商H";
                case EnBrokerage.EB_JALVIRIO:
                    return "券商I";
                default:
                    return "專業版";
            }
        }

        /// <summary>
        /// 2016/5/12 另寫函式前端登入別請求參數和後台TcpGuide處理函數有差異
        /// </summary>
        public static string ToInterSerID(int ibrok)
        {
            // Overload keyed by an integer code instead of the enum: 1 to 4 map to four of the
            // inter ids, and 0, negatives or anything above 4 give QUOTE_FF_KW. For example, 2
            // gives MKF, the same as ToInterSerID(EB_CAPITAL).
            switch (ibrok)
            {
                case 1:
                    return "MYF";
                case 2:
                    return "MKF";
                case 3:
                    return "MGF";
                case 4:
                    return "QUOTE_FF_MG";
                default:
                    return "QUOTE_FF_KW";
            }
        }

        /// <summary>
        /// 轉換serID成brok
        /// </summary>
        public static EnBrokerage ToBrokerage(string serID)
        {
            // Inverse of ToSerID with exact, case-sensitive matching; null, empty, unknown ids and
            // QUOTE_DS_KW all give EB_FENVIVIA.
            switch (serID)
            {
                case "MO":
                    return EnBrokerage.EB_CONCORD;
                case "MY":
                    return EnBrokerage.EB_OBBERA;
                case "MK":
                    return EnBrokerage.EB_CAPITAL;
                case "MH":
                    return EnBrokerage.EB_TALLALIO;
                case "MP":
                    return EnBrokerage.EB_PRESIDENT;
                case "MG":
                    return EnBrokerage.EB_EVTAVIK;
                case "ML":					//新增
                    return EnBrokerage.EB_JALVIRIO;
                default:
                    return EnBrokerage.EB_FENVIVIA;
            }
            
        }

        /// <summary>
        /// 將SerID 轉換成 InterBrokerage 
        /// </summary>
        public static EnBrokerage ToInterBrokerage(string serID)
        {
            // Inverse of ToInterSerID(EnBrokerage). QUOTE_FF_KW, null, empty and unknown ids give
            // EB_FENVIVIA, for which ConnectionParams.LoadInterAddress returns an empty address.
            switch (serID)
            {
                case "MYF":
                    return EnBrokerage.EB_OBBERA;
                case "MKF":
                    return EnBrokerage.EB_CAPITAL;
                case "MPF":
                    return EnBrokerage.EB_PRESIDENT;
                case "MHF":
                    return EnBrokerage.EB_TALLALIO;
                case "MOF":
                    return EnBrokerage.EB_CONCORD;
                case "MGF":
                    return EnBrokerage.EB_EVTAVIK;
                case "QUOTE_FF_MG":
                    return EnBrokerage.EB_MEGA;
                case "MLF":							//新增
                    return EnBrokerage.EB_JALVIRIO;
                default:
                    return EnBrokerage.EB_FENVIVIA;
            }


        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="_secretContent">欲加密文字</param>
        /// <param name="_pwd">密鑰</param>
        /// <returns>加密資料</returns>
        /// 
        public static byte[] Encrypt(byte[] _secretContent, string _pwd)
        {
            // 取出需要加密的 欲加密檔案 byte
            byte[] byte_ciphertext = _secretContent;            
            // 加密前byte => 密碼 =PASSWORD=
            byte[] byte_key = System.Text.Encoding.UTF8.GetBytes(_pwd);
            // The password is reduced to its 16-byte MD5 digest, which RijndaelManaged takes as a
            // 128-bit key. With the default 128-bit block, the same digest is also a valid IV.
            // Decrypt must derive the identical digest from the same password to reverse the data.
            MD5CryptoServiceProvider md5CSP1 = new MD5CryptoServiceProvider();
            // 取key值
            byte[] byte_passwordkey;
            // 將 key 值修改為 md5加密後密碼
            byte_passwordkey = md5CSP1.ComputeHash(byte_key);
            // Default CBC mode with PKCS7 padding is used, so the output is the input rounded up
            // to the next 16-byte multiple: 20 bytes become 32, and 16 bytes also become 32
            // because a whole padding block is added.
            RijndaelManaged rijndaelEncrypt = new RijndaelManaged();
            // 加密動作(key, 向量 , 原始資料陣列 , 數值)
            return rijndaelEncrypt.CreateEncryptor(byte_passwordkey, byte_passwordkey).TransformFinalBlock(byte_ciphertext, 0, byte_ciphertext.Length);
        }

		public static string EncryptUTF8(string value_)
		{
            // Produces a one-way MD5 digest, not reversible data: the UTF-8 bytes are hashed and
            // each of the 16 digest bytes is written as two uppercase hex digits, giving 32
            // characters. A null value_ makes GetBytes throw ArgumentNullException.
            MD5 md5 = new MD5CryptoServiceProvider();
            //32位加密时utf-8 
			byte[] b1 = Encoding.UTF8.GetBytes(value_);
			byte[] b2 = md5.ComputeHash(b1);
			// ret starts as null; concatenating null with a string yields just that string, so the
			// first pass stores the first byte's two digits. Under X2, byte 0x0A becomes "0A".
			string ret = null;
			for (int i = 0; i < b2.Length; i++)
			{
				ret = ret + b2[i].ToString("X2");
			}
			return ret;
		}

		public static string EncryptBIG5(string value_)
		{
            // Same MD5-to-hex steps as EncryptUTF8, but the text is first encoded with code page
            // 950 (Big5). Non-ASCII text therefore hashes differently, while pure ASCII input
            // gives the same result as EncryptUTF8.
            MD5 md5 = new MD5CryptoServiceProvider();
            
            //32位加密时Big5
			byte[] b1 = Encoding.GetEncoding(950).GetBytes(value_);
			byte[] b2 = md5.ComputeHash(b1);
			string ret = null;
			for (int i = 0; i < b2.Length; i++)
			{
				ret = ret + b2[i].ToString("X2");
			}
			return ret;
		}

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="_ciphertext">加密字-元陣列</param>
        /// <param name="_pwd">密鑰</param>
        /// <returns></returns>
        public static byte[] Decrypt(byte[] byte_ciphertext, string _pwd)
        {
            // 取出 加密字串(filesText) 並將它轉成 byte Array
            byte[] byte_key = Encoding.UTF8.GetBytes(_pwd);
            // Needs the same password as Encrypt so the MD5 digest used as both key and IV
            // matches. TransformFinalBlock also strips the padding, so the output has the original
            // plaintext length.
            MD5CryptoServiceProvider md5CSP2 = new MD5CryptoServiceProvider();
            byte[] byte_passwordkey2;
            // 將 key 值修改為 md5加密後密碼
            byte_passwordkey2 = md5CSP2.ComputeHash(byte_key);
            RijndaelManaged rijndaelDecrypt = new RijndaelManaged();
            return rijndaelDecrypt.CreateDecryptor(byte_passwordkey2, byte_passwordkey2).TransformFinalBlock(byte_ciphertext, 0, byte_ciphertext.Length);
        }

        /// <summary>
        /// 將 XML 資料反串列化成 Obj 物件 (Train_info.xml --> train_info)
        /// Train_info 必須為 類別 和 Train_info.xml 資料格式相同
        /// </summary>        
        public static TObj DeSerialize<TObj>(Stream _stream)
        {
            // TObj needs a public parameterless constructor and public members matching the XML
            // elements, as XmlSerializer requires.
            XmlSerializer x = new XmlSerializer(typeof(TObj));
            //串列化用物件 與 型態
            XmlTextReader xmlReader = new XmlTextReader(_stream);
            // Prohibiting DTDs makes a stream that contains a DOCTYPE fail with an XmlException
            // instead of being processed. The null resolver stops any external resource from being
            // fetched. The reader is not closed here, so the caller still owns the stream.
            xmlReader.DtdProcessing = DtdProcessing.Prohibit;
            xmlReader.XmlResolver = null;
            //XML 串列讀取器
            return (TObj)x.Deserialize(xmlReader);
            //轉換成物件 傳回錵
        }

        /// <summary>
        /// 已Object格式存入XML (Train_info.xml <-- train_info)
        /// Train_info 必須為 類別 和 Train_info xml 資料格式相同
        /// </summary>       
        public static void Serialize<TObj>(TObj Val, Stream _stream)
        {
            // A null encoding makes the writer emit UTF-8. The writer is flushed but not closed,
            // so the XML reaches the stream while the stream stays open for the caller; without
            // Flush, part of the output could remain in the writer's buffer.
            XmlTextWriter xmlWriter = new XmlTextWriter(_stream, null);
            //XML串列寫出器
            new XmlSerializer(typeof(TObj)).Serialize(xmlWriter, Val);
            //以XML格式寫到檔案        
            xmlWriter.Flush();
            //清空快取
        }

        /// <summary>
        /// 寫入註冊表
        /// </summary>
        /// <param name="path">HKEY_CURRENT_USER\SOFTWARE之下的路徑</param>
        /// <param name="key">機碼名稱</param>
        /// <param name="value">要寫入的值，如果為空值則寫入""</param>
        /// <returns></returns>
        public static bool SaveToRegString(String path, String key, String value)
        {
            // Any exception, such as a null value (SetValue rejects null), missing write access or
            // an invalid path, is swallowed and reported as false.
            try
            {
                // HKCU\SOFTWARE is opened writable, and CreateSubKey then opens path or creates
                // every missing level, so the first write also succeeds. Example: path "A\B" with
                // key "K" writes value K under HKCU\SOFTWARE\A\B.
                RegistryKey hkml = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                RegistryKey instHKML = hkml.CreateSubKey(path,
RegistryKeyPermissionCheck.ReadWriteSubTree);
                instHKML.SetValue(key, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 讀取註冊表
        /// </summary>
        /// <param name="path">HKEY_CURRENT_USER\SOFTWARE之下的路徑</param>
        /// <param name="key">機碼名稱</param>
        /// <param name="value">找到的值，如果不存在則為""</param>
        /// <returns></returns>
        public static bool LoadFromRegString(String path, String key, out String value)
        {
            // Assigned before the try so the out value is "" on every false return.
            value = "";
            try
            {
                RegistryKey hkml = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                // OpenSubKey returns null when path does not exist. The following GetValue then
                // throws, and the catch returns false, the same result as a missing value.
                RegistryKey instHKML = hkml.OpenSubKey(path,
RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (instHKML.GetValue(key) != null)
                {
                    // Non-string values become text through ToString; for example, a DWORD of 50
                    // gives "50".
                    value = instHKML.GetValue(key).ToString();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsWin64()
        {
            // Tests the pointer size of the running process, not the OS. A 32-bit process on
            // 64-bit Windows returns false and picks the non-64 folder and registry names.
            if (IntPtr.Size == 8)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 取得設定檔路徑
        /// </summary>
        /// <returns></returns>
        public static String GetAppDataPath(EnBrokerage brok = EnBrokerage.EB_FENVIVIA)
        {
            // Starts from the all-users application data folder and appends a per-brokerage
            // folder, taking the 64 variant when IsWin64 is true; each branch's folder ends in a
            // separator. Brokerages without a branch, such as EB_MEGA, get the bare common folder
            // with no trailing separator.
            String path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (brok == EnBrokerage.EB_FENVIVIA)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_CONCORD)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\Concord MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\Concord MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_OBBERA)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\Obbera MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\Obbera MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_TALLALIO)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\TallaLio MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\TallaLio MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_PRESIDENT)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\President MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\President MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_CAPITAL)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\Capital MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\Capital MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_EVTAVIK)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\EVTAVIK MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\EVTAVIK MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_SOLVITEC)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\SolviTec MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\SolviTec MultiCharts\";
                }
            }
            else if (brok == EnBrokerage.EB_JALVIRIO)
            {
                if (APILib.IsWin64())
                {
                    path = path + @"\TS Support\Jalvirio MultiCharts64\";
                }
                else
                {
                    path = path + @"\TS Support\Jalvirio MultiCharts\";
                }
            }

            return path;
        }

        //設定DataFeed logging資料儲存位置
        public static string setDataFeedLogPath() {

            // Picks the first drive in GetDrives order that is ready and is fixed or removable. If
            // none qualifies, the root stays C:\.
            DriveInfo[] s_drivesInfo = DriveInfo.GetDrives();

            String returnRootPath = "C:\\";
            String returnPath;
            String dateStr;
            foreach (DriveInfo d in s_drivesInfo)
            {
                if (d.IsReady)
                {
                    //判斷磁碟類型為硬碟(DriveType.Fixed)或隨身碟(DriveType.Removable)
                    if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                    {
                                                
                        returnRootPath = d.Name;
                        break;
                    }                   
                }
                
            }

            // The trailing separator is trimmed so it can be added back explicitly. Example: D:\
            // becomes D:, then D:\DataFeedLog_x86\ followed by the yyyyMMdd date folder for a
            // 32-bit process.
            returnRootPath = returnRootPath.TrimEnd(Path.DirectorySeparatorChar);
            // The date comes from local time on each call, so a call made after midnight lands in
            // a new day folder.
            dateStr= System.DateTime.Now.ToString("yyyyMMdd");
            if (IsWin64())
            {
                returnPath = (returnRootPath + Path.DirectorySeparatorChar + "DataFeedLog_x64");
                // The base folder and then the day folder are created on first use.
                // CreateDirectory throws if a folder cannot be made, and nothing in this method
                // catches that.
                if (!System.IO.Directory.Exists(returnPath))
                {
                    //若過去不紀錄主程式 無DataFeedLog_x64存在  則建之
                    System.IO.Directory.CreateDirectory(returnPath);
                }
                returnPath = (returnRootPath + Path.DirectorySeparatorChar + "DataFeedLog_x64"
                    + Path.DirectorySeparatorChar + dateStr);
                if (!System.IO.Directory.Exists(returnPath))
                {
                    //若在該日無記錄 無該天檔案存在 則 創一目錄
                    System.IO.Directory.CreateDirectory(returnPath);
                }
            }
            else
            {
                returnPath = (returnRootPath + Path.DirectorySeparatorChar + "DataFeedLog_x86");
                if (!System.IO.Directory.Exists(returnPath))
                {
                    //若過去不紀錄主程式 無DataFeedLog_x86存在  則建之
                    System.IO.Directory.CreateDirectory(returnPath);
                }
                returnPath = (returnRootPath + Path.DirectorySeparatorChar + "DataFeedLog_x86"
                    + Path.DirectorySeparatorChar + dateStr);
                if (!System.IO.Directory.Exists(returnPath))
                {
                    //若在該日無記錄 無該天檔案存在 則 創一目錄
                    System.IO.Directory.CreateDirectory(returnPath);
                }
            }


            return returnPath;
        }
    }
}
