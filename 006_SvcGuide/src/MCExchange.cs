/*
 * Each instance holds one exchange's name pair, its ordered mapping rules and its symbol table,
 * and converts symbol names in both directions. Every conversion tries the MappItems in list
 * order: the first rule whose side verifies the name and yields a non-empty code wins. When no
 * rule fits, OriginalSymbol decides whether the name passes through unchanged or the result is
 * null. LoadSymbolFile builds a fresh symbol dictionary and swaps it in, so a reader sees either
 * the old table or the new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MdcCSApi;

namespace SvcGuide
{
    /// <summary>
    /// One exchange of SymbMapping.txt: its name on both sides, the name mappings and the symbols
    /// of its symbol file.
    /// </summary>
    public class MCExchange
    {
        public string ExchCode;             // 平台端交易所
        public string MdcExchCode;          // 行情端交易所
        public Dictionary<string, MiddSymbol> Symbols;
        public int StartForwardBuffer;
        public int EndBackwardBuffer;
        public bool OriginalSymbol;         // {*}: 商品代碼兩端相同
        /// <summary>
        /// List order matters, because the first fitting rule wins in every conversion.
        /// </summary>
        internal List<MappItem> Mappings;
        EnBrokerage brok_;

        public MCExchange(string mc, string mdc)
        {
            ExchCode = mc;
            MdcExchCode = mdc;
            Symbols = new Dictionary<string, MiddSymbol>();
            Mappings = new List<MappItem>();
        }

        /// <summary>
        /// Symb_[ExchCode].txt in the brokerage's data folder, one symbol a line:
        /// McName,McDesc,McRoot,McCate,MdcName,MdcField,MdcExpire,Currency,StrikePrice,OptType
        /// (McCate is the platform's category number, MdcField a DataField name, MdcExpire yyyymmdd or 0).
        /// Lines starting with '#' are comments. _Undefine_ reloads from the brokerage of the last load.
        /// </summary>
        public void LoadSymbolFile(EnBrokerage brok)
        {
            if (brok != EnBrokerage._Undefine_)
                brok_ = brok;

            // The table is built apart and assigned after the catch. A missing file gives an empty
            // table; a bad line ends reading but keeps the symbols read so far.
            Dictionary<string, MiddSymbol> symbols = new Dictionary<string, MiddSymbol>();
            try
            {
                foreach (string l in File.ReadAllLines(APILib.GetAppDataPath(brok_) + "Symb_" + ExchCode + ".txt"))
                {
                    string[] f = l.Split(',');
                    // Lines with fewer than ten fields are skipped, and so are '#' lines even when
                    // they have enough fields.
                    if (f.Length < 10 || l.StartsWith("#"))
                        continue;

                    // The strike price is parsed with the invariant culture, so "12.5" reads the
                    // same under every locale. An unknown DataField name or a bad number throws
                    // and stops the loop.
                    MiddSymbol s = new MiddSymbol(ExchCode, f[0], f[1], f[2], int.Parse(f[3]), MdcExchCode, f[4],
                        (DataField)Enum.Parse(typeof(DataField), f[5]), int.Parse(f[6]), Condition.Conditin_Default,
                        f[7], double.Parse(f[8], CultureInfo.InvariantCulture), f[9]);
                    // When a McName appears twice, the later line wins.
                    symbols[s.McName] = s;
                }
            }
            catch (Exception)
            {
            }
            Symbols = symbols;
        }

        public string McName2Mdc(string McName, out DataField Field)
        {
            string McCode;
            return McName2Mdc(McName, out McCode, out Field);
        }

        /// <summary>
        /// McCode gives the platform root of the name; a field suffix (_B1 ...) is cut off into Field.
        /// Null when no mapping fits.
        /// </summary>
        public string McName2Mdc(string McName, out string McCode, out DataField Field)
        {
            string name = McName;
            // name no longer carries the field suffix from here on, so the rules see only the bare
            // name.
            SymbolCenter.McName2Field(ref name, out Field);

            int yy, mm;
            foreach (MappItem m in Mappings)
            {
                if (m.Mc.Verify(name, out yy, out mm))
                {
                    // With an IsAll rule the root is taken from the name; otherwise it is the
                    // rule's fixed pureCode.
                    McCode = m.Mc.IsAll ? m.Mc.GetRootCode(name) : m.Mc.pureCode;
                    string mdc = m.Mdc.MakeCode(McCode, yy, mm);
                    // A rule that verifies but yields an empty code falls through to the next
                    // rule.
                    if (!string.IsNullOrEmpty(mdc))
                        return mdc;
                }
            }
            // With no match, McCode is the stripped name. Under OriginalSymbol the returned name
            // also lacks the field suffix.
            McCode = name;
            return OriginalSymbol ? name : null;
        }

        public string MdcName2Mc(string MdcName)
        {
            string McRoot;
            return MdcName2Mc(MdcName, out McRoot);
        }

        public string MdcName2Mc(string MdcName, out string McRoot)
        {
            int yy, mm;
            foreach (MappItem m in Mappings)
            {
                if (m.Mdc.Verify(MdcName, out yy, out mm))
                {
                    string root = m.Mdc.IsAll ? m.Mdc.GetRootCode(MdcName) : m.Mdc.pureCode;
                    string mc = m.Mc.MakeCode(root, yy, mm);
                    if (!string.IsNullOrEmpty(mc))
                    {
                        McRoot = m.Mc.IsAll ? root : m.Mc.pureCode;
                        return mc;
                    }
                }
            }
            McRoot = MdcName;
            return OriginalSymbol ? MdcName : null;
        }

        /// <summary>
        /// The server's root (CommodityRoot.Abbr) of an MDC name.
        /// </summary>
        internal string MdcRoot(string MdcName)
        {
            int yy, mm;
            foreach (MappItem m in Mappings)
            {
                // Unlike MdcName2Mc, the first rule that verifies gives the root even if building
                // the platform name would fail. An unmatched name is its own root.
                if (m.Mdc.Verify(MdcName, out yy, out mm))
                    return m.Mdc.IsAll ? m.Mdc.GetRootCode(MdcName) : m.Mdc.pureCode;
            }
            return MdcName;
        }
    }

    /// <summary>
    /// One "mc,mdc" line of SymbMapping.txt.
    /// </summary>
    internal class MappItem
    {
        internal CodeItem Mc;
        internal CodeItem Mdc;

        internal MappItem(CodeItem mc, CodeItem mdc)
        {
            Mc = mc;
            Mdc = mdc;
        }
    }

    /// <summary>
    /// A symbol on both sides: Mc* the platform's, Mdc* the market-data server's.
    /// </summary>
    public class MiddSymbol
    {
        public string McExch;
        public string McName;
        public string McDesc;
        public string McRoot;
        public int McCate;
        public string MdcExch;
        public string MdcName;
        public string MdcNameForHistory;
        public DataField MdcField;
        public int MdcExpire;
        public Condition MdcCondition;
        public string Currency;
        public double MdcStrikPrice;
        public string McOptType;
        public bool IsExtra;                // 成交/委託統計欄位
        public bool IsInOutVol;             // 內外盤量欄位
        public object Tag;

        public MiddSymbol(string mcExch, string mcName, string mcDesc, string mcRoot, int mcCate, string mdcExch, string mdcName,
            DataField mdcField, int mdcExpire, Condition mdcCondition, string currency, double mdcStrikPrice, string mcOptType)
        {
            McExch = mcExch;
            McName = mcName;
            McDesc = mcDesc;
            McRoot = mcRoot;
            McCate = mcCate;
            MdcExch = mdcExch;
            MdcName = mdcName;
            // Starts equal to MdcName.
            MdcNameForHistory = mdcName;
            MdcField = mdcField;
            MdcExpire = mdcExpire;
            MdcCondition = mdcCondition;
            Currency = currency;
            MdcStrikPrice = mdcStrikPrice;
            McOptType = mcOptType;
            // Relies on DataField's numeric order: every value from TDE_BidCnt through DDE_AskVol,
            // inclusive, counts as extra.
            IsExtra = mdcField >= DataField.TDE_BidCnt && mdcField <= DataField.DDE_AskVol;
            IsInOutVol = mdcField == DataField.TDE_InnVol || mdcField == DataField.TDE_OutVol;
        }
    }
}
