/*
 * Translates symbol names between the MC naming and the Mdc naming, exchange by exchange.
 * LoadMapping reads SymbMapping.txt from the brokerage's app-data folder. It fills two
 * dictionaries, one keyed by MC exchange name and one by Mdc exchange name, and both hold the same
 * MCExchange objects. Each lookup method either asks one named exchange or walks every exchange
 * until one returns a non-empty name. CodeItem parses one side of a mapping pattern such as
 * TX{YYMM}: it checks whether a concrete code fits, pulls out year and month, and rebuilds codes
 * from them. The static field tables convert between DataField values and the underscore suffix
 * carried on MC names.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using MdcCSApi;

namespace SvcGuide
{        
    /// <summary>
    /// Holds the exchange maps for one brokerage; the maps are rebuilt each time LoadMapping runs.
    /// </summary>
    public class SymbolCenter
    {
        /// <summary>
        /// Selects the app-data folder that LoadMapping reads; changing it has no effect until
        /// LoadMapping is called again.
        /// </summary>
        public EnBrokerage Brok;

        /// <summary>
        /// Brok must be set before LoadMapping, which builds its file path from it; after
        /// construction the maps are filled, or empty if the file could not be read.
        /// </summary>
        internal SymbolCenter(EnBrokerage bk)
        {
            Brok = bk;
            LoadMapping();
        }

        /// <summary>
        /// Keyed by the MC exchange name from a section header; every lookup method here searches
        /// this map, so an exchange is reached only by its MC name.
        /// </summary>
        public Dictionary<string, MCExchange> McExchanges { get; private set; }
        /// <summary>
        /// Keyed by the Mdc name, or by the MC name when the header gives only one; holds the same
        /// MCExchange objects as McExchanges.
        /// </summary>
        public Dictionary<string, MCExchange> MdcExchanges { get; private set; }

        /// <summary>
        /// File format: a line "[mc,mdc]" or "[mc]" starts an exchange, the next non-empty line is
        /// read as a start,end buffer pair, and later lines are either "{*}" or an
        /// "mcPattern,mdcPattern" pair. Lines before the first header are ignored.
        /// </summary>
        internal void LoadMapping()
        {
            // The new maps are made before the try, so a missing file or a bad line still leaves
            // them usable, holding whatever was added before the failure.
            McExchanges = new Dictionary<string, MCExchange>();
            MdcExchanges = new Dictionary<string, MCExchange>();

            // Any exception ends the whole load silently, including the ArgumentException that Add
            // throws on a repeated exchange name; exchanges after that point are not loaded.
            try
            {
                string path = APILib.GetAppDataPath(Brok) + "SymbMapping.txt";
                string[] lines = File.ReadAllLines(path);

                MCExchange mcExch = null;
                // Set by each header so that exactly one line after it is read as the buffer pair.
                bool isTime = false; // timediff extend next line

                foreach (string l in lines)
                {
                    string line = l.Trim();

                    if (string.IsNullOrEmpty(line))
                        continue;

                    // Example: "[EX1,EX2]" files one exchange under EX1 in McExchanges and EX2 in
                    // MdcExchanges; "[EX1]" uses EX1 for both.
                    if (line.Substring(0, 1) == "[" && line.Substring(line.Length - 1, 1) == "]")
                    {
                        string[] s = line.Substring(1, line.Length - 2).Split(',');

                        string mc;
                        string mdc = null;
                        mc = s[0];
                        if (s.Length > 1)
                            mdc = s[1];
                        else
                            mdc = mc;

                        mcExch = new MCExchange(mc, mdc);

                        McExchanges.Add(mc, mcExch);
                        MdcExchanges.Add(mdc, mcExch);
                        mcExch.LoadSymbolFile(Brok);
                        isTime = true;
                    }
                    else if (mcExch != null)
                    {
                        if (isTime)
                        {
                            // Cleared before parsing, so a line that is not two integers is still
                            // consumed and dropped, and the buffers are left unchanged.
                            isTime = false;

                            string[] Time = l.Split(',');

                            int StartForwardBuffer;
                            int EndBackwardBuffer;

                            // Example: "30,15" sets StartForwardBuffer to 30 and EndBackwardBuffer
                            // to 15; "30" or "a,15" changes nothing.
                            if (Time.Length == 2 &&
                                int.TryParse(Time[0], out StartForwardBuffer) &&
                                int.TryParse(Time[1], out EndBackwardBuffer))
                            {
                                mcExch.StartForwardBuffer = StartForwardBuffer;
                                mcExch.EndBackwardBuffer = EndBackwardBuffer;
                            }
                        }
                        else
                        {                            
                            string[] codes = l.Split(',');
                            if (codes.Length == 1)
                            {
                                // "{*}" alone on a line sets OriginalSymbol; any other
                                // single-field line is ignored.
                                if (codes[0] == "{*}")
                                    mcExch.OriginalSymbol = true;
                            }
                            else if (codes.Length == 2)
                            {
                                // A pair is kept only if both sides end in a known date sign. A
                                // side without a sign makes CreateCodeItem return null and the
                                // line is skipped; lines with three or more fields are ignored.
                                CodeItem mcCode = CodeItem.CreateCodeItem(codes[0]);
                                CodeItem mdcCode = CodeItem.CreateCodeItem(codes[1]);

                                if (mcCode != null && mdcCode != null)
                                    mcExch.Mappings.Add(new MappItem(mcCode, mdcCode));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Indexed by DataField value: entry n is the name suffix for field n, and the empty entry
        /// 0 means Tick has no suffix. The order must match the DataField numbering 0 to 19.
        /// </summary>
        internal static string[] FieldNames = new string[] {"",
                                    "B1",  "S1", "B2", "S2", "B3", "S3", "B4", "S4", "B5", "S5",
                                    "R", "TB", "TA", "DV", "UV", "BO", "AO", "BV", "AV"};

        /// <summary>
        /// Display labels in the same index order as FieldNames.
        /// </summary>
        internal static string[] FieldExtNames = new string[] {"",
                                    "買1", "賣1", "買2", "賣2", "買3", "賣3", "買4", "賣4", "買5", "賣5",
                                    "除權還原", "累計買成筆", "累計賣成筆", "內盤量", "外盤量", "委買筆", "委賣筆", "委買量", "委賣量"};

        /// <summary>
        /// Example: (Buy1, "ABC") gives "ABC(買1)"; Tick returns the name unchanged.
        /// </summary>
        public static string FieldCommodityName(DataField field, string CommodityName)
        {
            string ext = FieldExtNames[(int)field];
            if (string.IsNullOrEmpty(ext))
                return CommodityName;
            else
                return string.Format("{0}({1})", CommodityName, ext);
        }

        /// <summary>
        /// Example: (Buy1, "ABC") gives "ABC_B1"; Tick returns the code unchanged. McName2Field
        /// reverses this.
        /// </summary>
        public static string FieldCommodityCode(DataField field, string CommodityCode)
        {
            string suf = FieldNames[(int)field];
            if (string.IsNullOrEmpty(suf))
                return CommodityCode;
            else
                return string.Format("{0}_{1}", CommodityCode, suf);
        }

        /// <summary>
        /// Splits at the last underscore. "ABC_B1" becomes "ABC" with Buy1, and "ABC_AM" becomes
        /// "ABC" with Tick. "ABC" returns true with Tick and no change, while "ABC_XX" returns
        /// false and leaves McName as it was. "A_B_S2" becomes "A_B" with Sell2.
        /// </summary>
        public static bool McName2Field(ref string McName, out DataField field)
        {
            field = DataField.Tick;
            int i = McName.LastIndexOf('_');
            if (i == -1)
                return true;

            string suf = McName.Substring(i + 1);
            if (suf == "AM" || suf == "PM") // DTE
            {
                field = DataField.Tick;
                McName = McName.Substring(0, i);
                return true;
            }

            // for DDE
            for (int n = 1; n < FieldNames.Length; n++)
            {
                if (FieldNames[n] == suf)
                {
                    field = (DataField)n;
                    McName = McName.Substring(0, i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries exchanges in the dictionary's enumeration order and returns the first non-empty
        /// Mdc name, so if two exchanges could map the name, that order decides. Field ends as Tick
        /// on a miss.
        /// </summary>
        public string McName2Mdc(string McName, out DataField Field)
        {
            foreach (MCExchange exch in McExchanges.Values)            
            {
                string mdc = exch.McName2Mdc(McName, out Field);
                if (!string.IsNullOrEmpty(mdc))
                    return mdc;
            }
            Field = DataField.Tick;
            return null;
        }

        /// <summary>
        /// A null or empty exchange name falls back to searching all exchanges; an unknown exchange
        /// name gives null rather than a search of the others.
        /// </summary>
        public string McName2Mdc(string McExch, string McName, out DataField Field)
        {
            if (string.IsNullOrEmpty(McExch))
                return McName2Mdc(McName, out Field);

            MCExchange exch;
            if (McExchanges.TryGetValue(McExch, out exch))
            {
                string mdc = exch.McName2Mdc(McName, out Field);
                if (!string.IsNullOrEmpty(mdc))
                    return mdc;
            }
            Field = DataField.Tick;
            return null;        
        }

        /// <summary>
        /// Returns the first non-empty MC name found over all exchanges, or null.
        /// </summary>
        public string MdcName2Mc(string MdcName)
        {
            foreach (MCExchange exch in McExchanges.Values)            
            {
                string Mc = exch.MdcName2Mc(MdcName);
                if (!string.IsNullOrEmpty(Mc))
                    return Mc;
            }

            return null;
        }

        /// <summary>
        /// The exchange name comes first here; an empty one means search all, and an unknown one
        /// gives null.
        /// </summary>
        public string MdcName2Mc(string McExch, string MdcName)
        {
            if (string.IsNullOrEmpty(McExch))
                return MdcName2Mc(MdcName);

            MCExchange exch;
            if (McExchanges.TryGetValue(McExch, out exch))
            {
                string Mc = exch.MdcName2Mc(MdcName);
                if (!string.IsNullOrEmpty(Mc))
                    return Mc;
            }
            
            return null;
        }

        /// <summary>
        /// Also reports which exchange matched; McExch is null on a miss.
        /// </summary>
        public string MdcName2Mc(string MdcName, out MCExchange McExch)
        {
            foreach (MCExchange exch in McExchanges.Values)            
            {
                string Mc = exch.MdcName2Mc(MdcName);
                if (!string.IsNullOrEmpty(Mc))
                {
                    McExch = exch;
                    return Mc;
                }
            }

            McExch = null;
            return null;
        }

        /// <summary>
        /// McRoot comes from the exchange that matched; on a miss both results are null.
        /// </summary>
        public string MdcName2Mc(string MdcName, out string McRoot)
        {
            foreach (MCExchange exch in McExchanges.Values)            
            {
                string Mc = exch.MdcName2Mc(MdcName, out McRoot);
                if (!string.IsNullOrEmpty(Mc))
                    return Mc;
            }

            McRoot = null;
            return null;
        }

        /// <summary>
        /// The argument order is name then exchange, the reverse of MdcName2Mc(McExch, MdcName);
        /// both are strings, so swapping them still compiles but looks up the wrong thing.
        /// </summary>
        public string MdcName2Mc(string MdcName, string McExch, out string McRoot)
        {
            if (string.IsNullOrEmpty(McExch))
                return MdcName2Mc(MdcName, out McRoot);

            MCExchange exch;
            if (McExchanges.TryGetValue(McExch, out exch))
            {
                string Mc = exch.MdcName2Mc(MdcName, out McRoot);
                if (!string.IsNullOrEmpty(Mc))
                    return Mc;
            }

            McRoot = null;
            return null;
        }

        /// <summary>
        /// Returns the MC name together with its root and exchange, all three null on a miss.
        /// </summary>
        public string MdcName2Mc(string MdcName, out string McRoot, out MCExchange McExch)
        {
            foreach (MCExchange exch in McExchanges.Values)            
            {
                string Mc = exch.MdcName2Mc(MdcName, out McRoot);
                if (!string.IsNullOrEmpty(Mc))
                {
                    McExch = exch;
                    return Mc;
                }
            }

            McRoot = null;
            McExch = null;
            return null;
        }
    }

    /// <summary>
    /// The date pattern a CodeItem expects; the numeric values index FormatModeSign, so the order
    /// must match that array.
    /// </summary>
    internal enum FormatMode
    {
        unknow,
        YYMM,
        YMM,
        mYY,
        mY
    }

    /// <summary>
    /// One side of a mapping line: a root, or "*" for any root, followed by a date sign.
    /// </summary>
    internal class CodeItem
    {
        /// <summary>
        /// Index n holds the sign for FormatMode n. Each sign's length minus its two braces is the
        /// length of the date part: 4 for YYMM, 3 for YMM and mYY, 2 for mY. Verify and GetRootCode
        /// rely on this.
        /// </summary>
        internal static string[] FormatModeSign = new string[] {"{}", "{YYMM}", "{YMM}", "{mYY}", "{mY}"};
        /// <summary>
        /// Position plus one is the month, so H at index 2 means month 3.
        /// </summary>
        internal static string MonthSign_mYY = "FGHJKMNQUVXZ";
        /// <summary>
        /// Same rule for mY: C at index 2 means month 3.
        /// </summary>
        internal static string MonthSign_mY = "ABCDEFGHIJKL";
        
        public string Code;
        public string pureCode;
        public bool IsAll;
        public FormatMode Mode;

        /// <summary>
        /// Only reached through CreateCodeItem, which has already matched the sign. Example:
        /// "TX{YYMM}" gives pureCode "TX", and "*{mY}" gives pureCode "*" with IsAll true.
        /// </summary>
        CodeItem(string code, FormatMode mode)
        {
            Code = code;
            pureCode = code.Substring(0, code.Length - FormatModeSign[(int)mode].Length);
            Mode = mode;
            IsAll = pureCode == "*";
        }

        /// <summary>
        /// Checks length and prefix only, not the digits. Code still carries its sign, so
        /// Code.Length - 2 is root plus date part: "TX{YYMM}" (8) accepts "TX1503" (6). YYMM also
        /// accepts 7 characters, as in "TX.1503", and a code whose text before any underscore ends
        /// in 1 or 2 passes the length test too.
        /// </summary>
        public bool Verify(string code)
        {
            if (IsAll)
                return true;

            if ((code.Length == Code.Length - 2 ||
                 (Mode == FormatMode.YYMM && (code.Length == Code.Length - 1)) ||
                 chkContiFut(code)) && // 連三月 rootcode x1+code 共5碼, x2+code 共 6碼
                (code.Length > pureCode.Length) && // 因為 code 偶爾會出現長度低於 pureCode，故列入判斷
                code.Substring(0, pureCode.Length) == pureCode)
                return true;

            return false;
        }

        /// <summary>
        /// Uses the current year as the decade base for YMM and mY.
        /// </summary>
        public bool Verify(string code, out int yy, out int mm)
        {
            return Verify(code, DateTime.Now, out yy, out mm);
        }

        /// <summary>
        /// yy and mm start at -1. A code one character longer than the root, such as "TX1", gives
        /// yy 99 and mm from that last digit. Otherwise the date part is parsed per Mode, and the
        /// result is true only if yy was set and mm is 1 to 12. If that fails, an IsAll item still
        /// returns true with yy 99 and mm from the last character, which is -1 for a non-digit.
        /// </summary>
        public bool Verify(string code, DateTime baseYear, out int yy, out int mm)
        {
            yy = -1;
            mm = -1;

            if (Verify(code))
            {
                string yymm;

                if (IsAll)
                {
                    if ((code.Length - FormatModeSign[(int)Mode].Length + 2) <= 0 && chkContiFut(code)) // 連三月 RootCode
                    {
                        mm = (int)Char.GetNumericValue(code[code.Length - 1]);;
                        yy = 99;
                        return true;
                    }
                    // With IsAll the root length is unknown, so the date part is taken as the last
                    // (sign length - 2) characters: "ABC1503" under {YYMM} gives "1503".
                    yymm = code.Substring(code.Length - FormatModeSign[(int)Mode].Length + 2);
                }
                else
                {
                    // Example: root "TX" with "TX.1503" gives ".1503", which the YYMM case reads
                    // from index 1.
                    yymm = code.Substring(pureCode.Length);

                    if (code.Length == pureCode.Length + 1)
                    {
                        mm = (int)Char.GetNumericValue(code[code.Length - 1]);
                        yy = 99;
                        return true;
                    }
                }

                try
                {
                    switch (Mode)
                    {
                        case FormatMode.mYY :
                            // Example: "H15" gives yy 15 and mm 3; an unknown letter gives mm 0,
                            // which then fails the range check.
                            if (yymm.Length == 3 && int.TryParse(yymm.Substring(1,2), out yy))
                                mm = GetMonth_mYY(yymm.Substring(0, 1));
                            break;
                        case FormatMode.YMM :
                            // Only one year digit is stored, so the decade comes from baseYear:
                            // "503" in 2015 gives yy 5 + 1*10 = 15 and mm 3.
                            if (yymm.Length == 3 && int.TryParse(yymm.Substring(0,1), out yy))
                            {                                
                                yy = yy + (baseYear.Year / 10 % 10) * 10; // YMM 不做大於匯出年檢查，由 DTE.SymbolRoot 來檢查
                                int.TryParse(yymm.Substring(1,2), out mm);
                            }
                            break;
                        case FormatMode.YYMM :
                            // Five characters means a leading separator as in ".1503", four means
                            // "1503"; both give yy 15 and mm 3.
                            if (yymm.Length == 5)
                            {
                                if (int.TryParse(yymm.Substring(1, 2), out yy))
                                    int.TryParse(yymm.Substring(3,2), out mm);
                            }
                            else if (yymm.Length == 4)
                            {
                                if (int.TryParse(yymm.Substring(0, 2), out yy))
                                    int.TryParse(yymm.Substring(2,2), out mm);
                            }
                            break;
                        case FormatMode.mY :
                            // Example: "C5" in 2015 gives yy 15 and mm 3.
                            if (yymm.Length == 2 && int.TryParse(yymm.Substring(1,1), out yy))
                            {
                                yy = yy + (baseYear.Year / 10 % 10) * 10; // mY 十年內兩個字元識別完畢，不考慮大於匯出年檢查
                                mm = GetMonth_mY(yymm.Substring(0, 1));
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    // A parsing exception is absorbed; only an IsAll item returns from here, and
                    // others fall through to the checks below.
                    if (IsAll)
                    {
                        yy = 99;
                        mm = (int)Char.GetNumericValue(code[code.Length - 1]);;
                        return true;
                    }
                }
            }

            if (yy != -1 && mm >= 1 && mm <= 12)
                return true;

            if (IsAll)
            {
                yy = 99;
                mm = (int)Char.GetNumericValue(code[code.Length - 1]);;
                return true;
            }

            yy = -1;
            mm = -1;
            return false;

        }

        /// <summary>
        /// Looks at the text before the first underscore: "TX1" and "TX2_AM" pass, "TX3" does not.
        /// </summary>
        bool chkContiFut(string symbol)
        {
            string[] sym = symbol.Split('_');

            if (sym[0][sym[0].Length - 1] == '1' || sym[0][sym[0].Length - 1] == '2')
                return true;

            return false;
        }

        /// <summary>
        /// Inverse of Verify. yy 99 with mm 1 or 2 gives root plus digit, such as "TX1". Otherwise,
        /// for mm 1 to 12 and (TX,15,3): mYY gives "TXH15", YMM gives "TX503", YYMM gives "TX.1503"
        /// and mY gives "TXC5". Any other input, or Mode unknow, gives an empty string. IsAll items
        /// use the caller's RootCode in place of "*".
        /// </summary>
        public string MakeCode(string RootCode, int yy, int mm)
        {
            if (yy == 99 && mm >= 1 && mm <= 2)
            {
                string rc;
                if (IsAll)
                    rc = RootCode;
                else
                    rc = pureCode;

                return string.Format("{0}{1}", rc, mm);
            }
            else if (yy != -1 && mm >= 1 && mm <= 12)
            {
                string rc;
                if (IsAll)
                    rc = RootCode;
                else
                    rc = pureCode;

                switch (Mode)
                {
                    case FormatMode.mYY :
                        return string.Format("{0}{1}{2:D2}", rc, MonthSign_mYY.Substring(mm - 1, 1), yy);
                    case FormatMode.YMM :
                        // Only the last digit of the year is written.
                        return string.Format("{0}{1}{2:D2}", rc, (yy % 10), mm);
                    case FormatMode.YYMM :
                        return string.Format("{0}.{1:D2}{2:D2}", rc, yy, mm);
                    case FormatMode.mY :
                        return string.Format("{0}{1}{2}", rc, MonthSign_mY.Substring(mm - 1, 1), yy % 10);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Example: "TX1" with root "TX" drops its last character. "TX.1503" under YYMM loses 4
        /// characters to become "TX.", and the trailing dot is then removed, giving "TX".
        /// </summary>
        public string GetRootCode(string code)
        {
            if (code.Length == pureCode.Length + 1)
                return code.Substring(0, code.Length - 1);

            string rootCode = code.Substring(0, code.Length - FormatModeSign[(int)Mode].Length + 2);
            if (rootCode[rootCode.Length-1] == '.')
                rootCode = rootCode.Substring(0, rootCode.Length - 1);

            return  rootCode;
        }

        internal static int GetMonth_mYY(string sign)
        {
            int m = MonthSign_mYY.IndexOf(sign);
            if (m >= 0)
                return m + 1;

            return 0;
        }

        internal static int GetMonth_mY(string sign)
        {
            int m = MonthSign_mY.IndexOf(sign);
            if (m >= 0)
                return m + 1;

            return 0;
        }

        /// <summary>
        /// Tries the signs from index 1, so a code ending in "{}" yields unknow and CreateCodeItem
        /// returns null.
        /// </summary>
        public static FormatMode CodeMode(string code)
        {
            for (int n = 1; n < FormatModeSign.Length; n++)
            {
                if (code.Length >= FormatModeSign[n].Length &&
                    code.Substring(code.Length - FormatModeSign[n].Length) == FormatModeSign[n])
                    return (FormatMode)n;
            }
            return FormatMode.unknow;
        }

        /// <summary>
        /// Returns null for a code with no recognised sign; LoadMapping skips such pairs.
        /// </summary>
        public static CodeItem CreateCodeItem(string code)
        {
            FormatMode mode = CodeMode(code);

            if (mode == FormatMode.unknow)
                return null;

            return new CodeItem(code, mode);
        }
    }    
}
