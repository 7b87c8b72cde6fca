/*
 * Declares a bool-returning callback type taking a sender, a quotation and a quotation state.
 */
using System.CodeDom;
using System.Windows.Forms;


namespace SvcGuide
{
    public delegate bool CheckIsValidChange(object sender,MdcCSApi.Mdcs_Quotation Quotation,MdcCSApi.QuotationState State);
}
