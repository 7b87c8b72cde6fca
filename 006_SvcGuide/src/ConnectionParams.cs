/*
 * Holds one brokerage's login and connection settings and persists them between runs.
 * LoadFromStorage applies Preset defaults, overlays the values FromString parses from the
 * encrypted settings file (or deserializes the older XML file), and honours a reset.txt marker. It
 * then takes the account from the registry for non-default brokerages and the inter address from a
 * separate per-id file. SaveToStorage reverses this: it encrypts ToString output with Key(brok),
 * then writes the inter address file and the refresh value to the registry. File names come from
 * APILib.GetAppDataPath, registry paths from RegPath, and two static counters bound the IO
 * retries.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace SvcGuide
{
    /// <summary>
    /// Public fields and the parameterless constructor let XmlSerializer read the older settings
    /// file in LoadFromStorage.
    /// </summary>
    [Serializable]
    public class ConnectionParams
    {
        /// <summary>
        /// Current settings file, holding ToString text encrypted with APILib.Encrypt.
        /// </summary>
        private const String StoredDataFileName = "kwayv2.cfg";
        /// <summary>
        /// Older XML-serialized settings file, read only when the current file is absent.
        /// </summary>
        private const String OldStoreDataFileName = "kwayv2_setting.cfg";
        private const String FutureFileName = "Dictionary.ucs3.csv"; 

        /// <summary>
        /// Encryption password returned by Key for EB_FENVIVIA.
        /// </summary>
        const string pws_key = "KEY_PLACEHOLDER_DEFAULT";

        /// <summary>
        /// Upper-cased by the full constructor. When loading, Account and Pws are replaced from the
        /// registry for every brokerage other than EB_FENVIVIA.
        /// </summary>
        public String Account;
        public String Pws;
        //refresh
        public Int16 Refresh;
        //是否使用台灣時間
        public Boolean IsTWMinute;
        //是否找最大與最小值
        public Boolean FindLimit;
        //預約交易品質伺服器IP
        public String ArkIP;
        //雙網路卡時使用此預約交易品質伺服器IP
        public String ArkAddress_Inter;
        //台灣連線
        public Boolean TWConnect;
        //大陸連線
        public Boolean INTERConnect;
        //台灣伺服器ID
        public String SerID;
        //大陸伺服器ID
        public String SerID_Inter;
        /// <summary>
        /// Written and parsed under the name FilterRTdata, not the field name.
        /// </summary>
        public Boolean blFilterRTdata;
        //盤後伺服器IP
        public String AfterIP;
        //盤後連線
        public Boolean TWAfterConnect;
        //盤後伺服器ID
        public String SerID_After;

        /// <summary>
        /// Retry counters shared by all calls. Each is reset to 0 when its save or load finishes,
        /// so every top-level call gets up to 10 retries.
        /// </summary>
        static int _saveTryNum = 0;
        static int _readTryNum = 0;

        /// <summary>
        /// Credentials start empty and every other field comes from Preset for EB_FENVIVIA.
        /// XmlSerializer and LoadFromStorage both build instances through this constructor.
        /// </summary>
        public ConnectionParams()
        {
            Account = String.Empty;
            Pws = String.Empty;
            Preset();
        }

        public ConnectionParams(String account, String pws, Int16 refresh,
            Boolean isTWMinute, Boolean findLimit,
            String arkIP, String interAddr, String afterIP,
            Boolean twConnect, Boolean interRConnect,
            Boolean afterConnect, String serID, String InterSerID, String afterID, Boolean blFilterRTdata)
        {
            // A null account throws here, because ToUpper is called on it.
            Account = account.ToUpper();
            Pws = pws;
            Refresh = refresh;
            IsTWMinute = isTWMinute;
            FindLimit = findLimit;
            ArkIP = arkIP;
            ArkAddress_Inter = interAddr;
            TWConnect = twConnect;
            INTERConnect = interRConnect;
            SerID = serID;
            SerID_Inter = InterSerID;
            this.blFilterRTdata = blFilterRTdata;
            AfterIP = afterIP;
            TWAfterConnect = afterConnect;
            SerID_After = afterID;

            // When both ids map to the default brokerage, e.g. QUOTE_DS_KW and QUOTE_FF_KW, the
            // given interAddr is replaced by LoadInterAddress, which returns an empty string for
            // that brokerage.
            if (APILib.ToBrokerage(serID) == EnBrokerage.EB_FENVIVIA && APILib.ToInterBrokerage(InterSerID) == EnBrokerage.EB_FENVIVIA)
            {
                ArkAddress_Inter = LoadInterAddress(EnBrokerage.EB_FENVIVIA, EnBrokerage.EB_FENVIVIA);
            }
        }

        //使用預設的連線設定
        public void Preset(EnBrokerage brok = EnBrokerage.EB_FENVIVIA)
        {
            // Resets the connection fields for brok but never touches Account or Pws, so a reset
            // keeps credentials that were already loaded.
            Refresh = 50;
            IsTWMinute = true;
            FindLimit = true;
            ArkAddress_Inter = String.Empty;
            TWConnect = true;

            // Only EB_OBBERA and EB_CAPITAL start with the inter connection on.
            if (brok == EnBrokerage.EB_OBBERA || brok == EnBrokerage.EB_CAPITAL)
            {
                INTERConnect = true;
            }
            else
            {
                INTERConnect = false;
            }
            TWAfterConnect = false;

            // For EB_FENVIVIA, a SerID_Inter that is already set is kept, so the chosen inter
            // server survives a reset; any other brokerage always takes its own inter id. Example:
            // Preset(EB_CAPITAL) gives SerID MK, SerID_Inter MKF and INTERConnect true.
            SerID = APILib.ToSerID(brok);
            /// 若 brok 已經變更 則 InserInter 設定需要配合這次 brok的設定 調整
            if (String.IsNullOrEmpty(SerID_Inter) || brok != EnBrokerage.EB_FENVIVIA)
            {
                SerID_Inter = APILib.ToInterSerID(brok);
            }
            /// 若是 SerID_After 和 之前設定相同則 不調整 因為不同的券商都是相同的盤後IP 
            if (String.IsNullOrEmpty(SerID_After))
            {
                // An existing SerID_After survives; only a null or empty one becomes AF3.
                SerID_After = "AF3";
            }
            
            ArkIP = "svc-a12.example:21490;svc-a22.example:21490";
            // reset true makes LoadInterAddress skip any saved file and return the built-in
            // address for the inter brokerage chosen above.
            ArkAddress_Inter = LoadInterAddress(brok, APILib.ToInterBrokerage(SerID_Inter), true);
            
            AfterIP = "after01.example:21490";
            blFilterRTdata = true;
        }

        public static void SaveToStorage(ConnectionParams connectionParams, EnBrokerage brok)
        {
            try
            {
                // The whole record, password included, is formatted by ToString and encrypted with
                // Key(brok), so LoadFromStorage must decrypt with the same Key(brok).
                string content = connectionParams.ToString();
                byte[] contentTemp;

                contentTemp = Encoding.UTF8.GetBytes(content);

                lock (contentTemp)
                {
                    try
                    {
                        File.WriteAllBytes(ConnectionParams.SettingsFileName(brok), APILib.Encrypt(contentTemp, Key(brok)));
					}
					catch (IOException ex)
					{
						// An IOException, which includes a locked file and a missing folder, is
						// retried by recursion up to 10 times, 100 ms apart. The recursive call
						// finishes the save and resets the counter, and return stops this frame
						// from repeating the later steps. After the tenth retry, the exception
						// goes to the outer catch.
						if (_saveTryNum < 10) 
						{
							_saveTryNum++;
							System.Threading.Thread.Sleep(100);
							SaveToStorage(connectionParams, brok);
							return;
						}
						else
						{
						    throw ex;
        					
						}
					}

                    ///存 不同登入的ip
                    try
                    {

                        // The inter address is written as plain text to its own file in brok's
                        // folder, named after SerID_Inter's inter id. A failure here is ignored,
                        // so the main settings file stays written.
                        SaveInterAddress(brok, APILib.ToInterBrokerage(connectionParams.SerID_Inter), connectionParams.ArkAddress_Inter);

                    }
                    catch (Exception sex)
                    {
                        ///避免 不存在寫不出 導致 使用者 除提示訊息 如若因此導致其他影響後果 再 揭露
                    }
                }
                //for 自動登出後快速登入,保留refresh值
                APILib.SaveToRegString(RegPath(brok), "RefreshPeriod", connectionParams.Refresh.ToString());


            }
            catch (Exception ex)
            {                
                // Errors are shown to the user rather than rethrown, so callers cannot tell
                // whether the save succeeded.
                MessageBox.Show(ex.ToString());
            }

            _saveTryNum = 0;
        }

        public static ConnectionParams LoadFromStorage(EnBrokerage brok)
        {
            ConnectionParams result = null;
            // reset.txt in the brokerage folder acts as a one-shot marker: while it exists, loaded
            // settings are replaced by Preset values and saved, and the marker is deleted before
            // returning.
            string resetPath = APILib.GetAppDataPath(brok) + @"\reset.txt";

            try
            {
                if (File.Exists(ConnectionParams.SettingsFileName(brok)))
                {
                    Byte[] encriptedData = File.ReadAllBytes(ConnectionParams.SettingsFileName(brok));
					string decryptedData = Encoding.UTF8.GetString(APILib.Decrypt(encriptedData, Key(brok)));

                    // Preset runs before FromString, so any field that is missing or empty in the
                    // file keeps its default for brok.
                    result = new ConnectionParams();
                    result.Preset(brok);
                    result.FromString(decryptedData);

                    //重設所有設定檔
                    if (File.Exists(resetPath))
                    {                        
                        result.Preset(brok);
                        ConnectionParams.SaveToStorage(result, brok);
                    } 
                }

                else if (File.Exists(ConnectionParams.SettingsOldFileName(brok)))
                {
                    // The older file is decrypted with the same Key and read as XML through
                    // DeSerialize. Fields absent from it keep the EB_FENVIVIA defaults from the
                    // parameterless constructor, not those of brok.
                    byte[] encriptedData = File.ReadAllBytes(ConnectionParams.SettingsOldFileName(brok));
                    byte[] decryptedData = APILib.Decrypt(encriptedData, Key(brok));
                    using (MemoryStream ms = new MemoryStream(decryptedData))
                    {
                        result = APILib.DeSerialize<ConnectionParams>(ms);

                        //重設所有設定檔
                        if (File.Exists(resetPath))
                        {
                            result.Preset(brok);
                            ConnectionParams.SaveToStorage(result, brok);
                        } 
                    }
                }
            }
            catch (IOException ex)
            {
				// Only IOException is retried, up to 10 times, 100 ms apart. Errors from
				// decryption or from parsing Refresh are not caught here and reach the caller.
				if (_readTryNum < 10) 
				{
					System.Threading.Thread.Sleep(100);
					_readTryNum++;
					return LoadFromStorage(brok);
				}
				else
				{
					// After the last retry, the error is shown and loading continues with result
					// still null, so the defaults below are used.
					MessageBox.Show(ex.ToString());				
				}

            }

            /// 如果讀不到 連線設定檔 (表示沒執行過；設定檔在卻讀不到時不覆寫)
            if (result == null)
            {
                result = new ConnectionParams();
                result.Preset(brok);
                if (!File.Exists(SettingsFileName(brok)) && !File.Exists(SettingsOldFileName(brok)))
                    ConnectionParams.SaveToStorage(result, brok);
            }
            //非預設登入，以註冊表登入資訊為主
            if (brok != EnBrokerage.EB_FENVIVIA)
            {
                // The registry copy of Account and Pws replaces the file's values, decrypted with
                // the first comma-separated part of Key(brok). This call is outside the try, so a
                // registry or decryption error propagates.
                GetAccountInfoFromReg(RegPath(brok), Key(brok), out result.Account, out result.Pws);
            }

            
            /// 將對應 券商的 券商設定檔 值 存入 乾淨 連線設定
            if (brok == EnBrokerage.EB_FENVIVIA)
            {                
                // The default brokerage reads the address file of its chosen inter id, and any
                // other brokerage reads its own. Either way, the address from the main file is
                // overwritten here.
                result.ArkAddress_Inter = ConnectionParams.LoadInterAddress(brok, APILib.ToInterBrokerage(result.SerID_Inter));
            }
            else
            {
                result.ArkAddress_Inter = ConnectionParams.LoadInterAddress(brok, brok);
            }

            // Cleared only on this path; in a retried load, the innermost call clears it.
            _readTryNum = 0;
            
            if (File.Exists(resetPath))
            {
                // Removing the marker after the reset lets the next load keep the user's settings.
                File.Delete(resetPath);
            }

            return result;
        }

        /// <summary>
        /// 讀取儲存的不同登入IP
        /// </summary>
        /// <param name="filebrok">設定檔所處資料夾</param>
        /// <param name="brok"></param>
        public static string LoadInterAddress(EnBrokerage filebrok, EnBrokerage brok, bool reset = false)
        {
            // The default brokerage has no separate inter address.
            if (brok == EnBrokerage.EB_FENVIVIA)
            {
                return "";
            }

            // A saved, non-empty file wins unless reset is true, and an empty file counts as
            // absent. Example: LoadInterAddress(EB_FENVIVIA, EB_CAPITAL) reads MKF.cfg in the
            // default folder, and if that file is missing or empty it returns the EB_CAPITAL entry
            // below.
            if (!reset && File.Exists(ConnectionParams.InterAddressFileName(filebrok, brok)))
            {
                string reTextContent = File.ReadAllText(ConnectionParams.InterAddressFileName(filebrok, brok));

                if (reTextContent.Length > 0)
                {
                    return reTextContent;
                }
            }

            //for 重置
            switch (brok)
            {
                // Built-in addresses, also used by Preset through reset. Several brokerages share
                // one entry, and unlisted values get an empty string.
                case EnBrokerage.EB_CONCORD:
                    return "ark-t21.example:21490";

                case EnBrokerage.EB_TALLALIO:
                    return "ark-c21.example:21490";

                case EnBrokerage.EB_OBBERA:
                    return "ark2.broker-b.example:21490";

                case EnBrokerage.EB_CAPITAL:
                    return "srvark01.broker-c.example:21490";

                case EnBrokerage.EB_PRESIDENT:
                    return "ark-c21.example:21490";

                case EnBrokerage.EB_EVTAVIK:
                    return "mctark.broker-d.example:21490";

                case EnBrokerage.EB_MEGA:
                    return "ark-c21.example:21490";                    

                case EnBrokerage.EB_SOLVITEC:
                    return "ark-c21.example:21490";

                case EnBrokerage.EB_JALVIRIO:
                    return "ark-c21.example:21490";

                default:
                    return "";
            }
        }

        /// <summary>
        /// 儲存 對應 設定檔 的不同登入IP
        /// </summary>
        /// <param name="pathBrok">設定檔路徑</param>
        /// <param name="brok">券商名稱</param>
        /// <param name="address">不同登入IP</param>
        public static void SaveInterAddress(EnBrokerage pathBrok, EnBrokerage brok, string address)
        {
            // Replaces the whole file. An empty address leaves an empty file, which
            // LoadInterAddress treats as absent. The folder must already exist, or WriteAllText
            // throws DirectoryNotFoundException.
            File.WriteAllText(ConnectionParams.InterAddressFileName(pathBrok, brok), address);
        }

        public String ToInfoString()
        {
            // Short summary that leaves out the password and the server settings.
            return string.Format("Account={0} Refresh={1} TWMinute={2}",
                Account, Refresh, IsTWMinute);
        }      

        public override string ToString()
        {
            // Writes every persisted field as Name=value, joined by commas in a fixed order.
            // Booleans come out as True or False, the only spelling FromString reads as true. Null
            // strings appear as empty values, which FromString skips.
            return "" +
                "Account=" + Account + "," +
                "Pws=" + Pws + "," +
                string.Format("Refresh={0},", Refresh) +
                string.Format("IsTWMinute={0},", IsTWMinute) +
                string.Format("FindLimit={0},", FindLimit) +
                "ArkIP=" + ArkIP + "," +
                "ArkAddress_Inter=" + ArkAddress_Inter + "," +
                string.Format("TWConnect={0},", TWConnect) +
                string.Format("INTERConnect={0},", INTERConnect) +
                "SerID=" + SerID + "," +
                "SerID_Inter=" + SerID_Inter + "," +
                string.Format("FilterRTdata={0},", blFilterRTdata) +
                "AfterIP=" + AfterIP + "," +
                string.Format("TWAfterConnect={0},", TWAfterConnect) +
                "SerID_After=" + SerID_After;
        }

        public void FromString(string txt)
        {
            // 只在後接欄位名稱與'='的逗號處分段，值中的','與'='(如密碼)保留
            var cfgList = Regex.Split(txt, ",(?=(?:Account|Pws|Refresh|IsTWMinute|FindLimit|ArkIP|ArkAddress_Inter|TWConnect|INTERConnect|SerID|SerID_Inter|FilterRTdata|AfterIP|TWAfterConnect|SerID_After)=)");

            // Example: "Account=AB,Pws=p,q=r,Refresh=50" splits into Account=AB, Pws=p,q=r and
            // Refresh=50. Split with a count of 2 cuts each piece only at its first '=', so Pws
            // gets p,q=r. A value containing a comma directly followed by a listed name and '=' is
            // still cut there.
            foreach (var key in cfgList)
            {
                string[] keyValue = key.Split(new char[] { '=' }, 2);
                // Pieces without '=' or with an empty value are skipped, so the field keeps its
                // Preset or earlier value; unknown names fall through the switch.
                if ((keyValue.Length == 2) && (!keyValue[1].Equals("")))
                {

                    switch (keyValue[0])
                    {
                        case "Account":
                            Account = keyValue[1];
                            break;
                        case "Pws":
                            Pws = keyValue[1];
                            break;
                        case "Refresh":
                            // Non-numeric text, or a number outside -32768..32767, makes
                            // Convert.ToInt16 throw, and this method does not catch it.
                            Refresh = Convert.ToInt16(keyValue[1]);
                            break;
                        case "IsTWMinute":
                            // Only the exact text True gives true; "true", "1" or any other text
                            // gives false.
                            IsTWMinute = (keyValue[1].Equals("True") ? true : false);
                            break;
                        case "FindLimit":
                            FindLimit = (keyValue[1].Equals("True") ? true : false);
                            break;
                        case "ArkIP":
                            ArkIP = keyValue[1];
                            break;
                        case "ArkAddress_Inter":
                            ArkAddress_Inter = keyValue[1];
                            break;
                        case "TWConnect":
                            TWConnect = (keyValue[1].Equals("True") ? true : false);
                            break;
                        case "INTERConnect":
                            INTERConnect = (keyValue[1].Equals("True") ? true : false);
                            break;
                        case "SerID":
                            SerID = keyValue[1];
                            break;
                        case "SerID_Inter":
                            SerID_Inter = keyValue[1];
                            break;
                        case "AfterIP":
                            AfterIP = keyValue[1];
                            break;
                        case "TWAfterConnect":
                            TWAfterConnect = (keyValue[1].Equals("True") ? true : false);
                            break;
                        case "SerID_After":
                            SerID_After = "AF3";
                            break;
                        case "FilterRTdata":
                            blFilterRTdata = (keyValue[1].Equals("True") ? true : false);
                            break;
                    }
                }
            }
            // Leaves SerID_Inter non-null after parsing.
            if (SerID_Inter == null)
            {
                SerID_Inter = "";
            }
        }    

        /// <summary>
        /// Joins the brokerage folder from APILib.GetAppDataPath with the fixed current file name.
        /// </summary>
        public static String SettingsFileName(EnBrokerage brok)
        {
            return APILib.GetAppDataPath(brok) + @"\" + StoredDataFileName;
        }
        public static String SettingsOldFileName(EnBrokerage bork)
        {
            return APILib.GetAppDataPath(bork) + @"\" + OldStoreDataFileName;
        }
        public static string InterAddressFileName(EnBrokerage pathbrok, EnBrokerage brok)
        {
            // Example: pathbrok EB_FENVIVIA with brok EB_CAPITAL gives MKF.cfg in the default
            // folder, and brok EB_FENVIVIA gives QUOTE_FF_KW.cfg.
            return APILib.GetAppDataPath(pathbrok) + @"\" + APILib.ToInterSerID(brok) + ".cfg";
        }
        public static string RegPath(EnBrokerage brok)
        {
            // Returns a path relative to HKCU\SOFTWARE, the root that SaveToRegString and
            // GetAccountInfoFromReg prepend. It mirrors GetAppDataPath's folder names, and
            // EB_FENVIVIA, EB_MEGA and any other value take the final branch.
            if (brok == EnBrokerage.EB_CONCORD)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\Concord MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\Concord MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_OBBERA)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\Obbera MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\Obbera MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_TALLALIO)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\TallaLio MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\TallaLio MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_PRESIDENT)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\President MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\President MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_SOLVITEC)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\SolviTec MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\SolviTec MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_JALVIRIO)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\Jalvirio MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\Jalvirio MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_CAPITAL)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\Capital MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\Capital MultiCharts\DataFeeds\FENVIVIA\");
            }
            else if (brok == EnBrokerage.EB_EVTAVIK)
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\EVTAVIK MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\EVTAVIK MultiCharts\DataFeeds\FENVIVIA\");
            }
            else
            {
                if (APILib.IsWin64())
                {
                    return string.Format(@"TS Support\MultiCharts64\DataFeeds\FENVIVIA\");
                }
                return string.Format(@"TS Support\MultiCharts\DataFeeds\FENVIVIA\");
            }
        }     

        public static String Key(EnBrokerage brok)
        {
            // Password for APILib.Encrypt and Decrypt on the settings file, also split on commas
            // by GetAccountInfoFromReg. EB_SOLVITEC and EB_JALVIRIO share one, and a brokerage
            // without a case, such as EB_MEGA, gets an empty string.
            switch (brok)
            {
                case EnBrokerage.EB_FENVIVIA:
                    return pws_key;
                case EnBrokerage.EB_CONCORD:
                    return "KEY_PLACEHOLDER_A";
                case EnBrokerage.EB_OBBERA:
                    return "KEY_PLACEHOLDER_B";
                case EnBrokerage.EB_CAPITAL:
                    return "KEY_PLACEHOLDER_C";
                case EnBrokerage.EB_TALLALIO:
                    return "KEY_PLACEHOLDER_D";
                case EnBrokerage.EB_PRESIDENT:
                    return "KEY_PLACEHOLDER_E";
                case EnBrokerage.EB_EVTAVIK:
                    return "KEY_PLACEHOLDER_F";
                case EnBrokerage.EB_SOLVITEC:
                    return "KEY_PLACEHOLDER_G";
                case EnBrokerage.EB_JALVIRIO:
                    return "KEY_PLACEHOLDER_G";
                default:
                    return "";
            }
        }

        /// <summary>
        /// 2016/7/3 6.4.5.1 NEW 取得 登入時會用到的帳號和密碼
        /// </summary>
        /// <param name="path"> 讀取帳號密碼的註冊表位置</param>
        /// <param name="key"> 密鑰</param>
        /// <param name="account"> 帳號</param>
        /// <param name="password"> 密碼</param>
        public static void GetAccountInfoFromReg(string path, string key, out string account, out string password)
        {
            // Only the part of key before the first comma is used for decryption; a key with no
            // comma is used whole.
            string[] arr = key.Split(',');
            RegistryKey hkml = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
            // CreateSubKey opens the path under HKCU\SOFTWARE and creates it if missing, so a
            // first run finds no values instead of failing.
            RegistryKey instHKML = hkml.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The default "" is a string, so a missing value, or one not stored as binary, casts
            // to null and yields an empty account.
            byte[] t = instHKML.GetValue("Account", "", RegistryValueOptions.None) as byte[];

            if (t == null)
            {
                account = "";
            }
            else
            {
                byte[] p = decrypt(t, arr[0]);
                // Decrypted bytes are decoded with Encoding.Default, the runtime's default
                // encoding, rather than explicitly with UTF-8.
                account = Encoding.Default.GetString(p, 0, p.Length);
            }

            byte[] x = instHKML.GetValue("Password", "", RegistryValueOptions.None) as byte[];
            if (x == null)
            {
                password = "";
            }
            else
            {
                byte[] st = decrypt(x, arr[0]);
                password = Encoding.Default.GetString(st, 0, st.Length);
            }
        }

        /// <summary>
        /// 7/9 解密
        /// </summary>
        /// <param name="byte_ciphertext">已加密的資料</param>
        /// <param name="_pwd">密鑰</param>
        /// <returns> 解密過後的明碼 </returns>
        private static byte[] decrypt(byte[] byte_ciphertext, string _pwd)
        {
            // 取出 加密字串(filesText) 並將它轉成 byte Array
            byte[] byte_key = Encoding.UTF8.GetBytes(_pwd);
            // Same derivation as APILib.Decrypt: the MD5 of the UTF-8 password is both the AES key
            // and the IV, so the registry values must have been encrypted that way with the same
            // password part.
            MD5CryptoServiceProvider md5CSP2 = new MD5CryptoServiceProvider();
            byte[] byte_passwordkey2;
            // 將 key 值修改為 md5加密後密碼
            byte_passwordkey2 = md5CSP2.ComputeHash(byte_key);
            RijndaelManaged rijndaelDecrypt = new RijndaelManaged();
            return rijndaelDecrypt.CreateDecryptor(byte_passwordkey2, byte_passwordkey2).TransformFinalBlock(byte_ciphertext, 0, byte_ciphertext.Length);
        }
    }

}
