// Stand-in for the data objects of the printer maker's TfhkaNet.dll, with only the members that
// src/Program.cs reads. The printer stand-in (Tfhka.cs) fills them.
using System;

namespace TfhkaNet.IF
{
	public class PrinterStatus
	{
		// 4 idle, 5 with a fiscal document open, 6 with a non-fiscal one open.
		public int PrinterStatusCode { get; internal set; }
	}

	public class S1PrinterData
	{
		public string RegisteredMachineNumber { get; internal set; }
		public string RIF { get; internal set; }
		public DateTime CurrentPrinterDateTime { get; internal set; }
		public int DailyClosureCounter { get; internal set; }
		public int LastInvoiceNumber { get; internal set; }
		public int LastCreditNoteNumber { get; internal set; }
		public int LastDebitNoteNumber { get; internal set; }
	}

	/// <summary>Totals of an X report (since the last Z) or of a Z report.</summary>
	public class ReportData
	{
		public int NumberOfLastZReport { get; internal set; }
		public DateTime? ZReportDate { get; internal set; }
		public DateTime? LastInvoiceDate { get; internal set; }
		public decimal FreeSalesTax { get; internal set; }
		public decimal GeneralRate1Sale { get; internal set; }
		public decimal GeneralRate1Tax { get; internal set; }
		public decimal ReducedRate2Sale { get; internal set; }
		public decimal ReducedRate2Tax { get; internal set; }
		public decimal AdditionalRate3Sale { get; internal set; }
		public decimal AdditionalRate3Tax { get; internal set; }
		public decimal FreeTaxDebit { get; internal set; }
		public decimal GeneralRateDebit { get; internal set; }
		public decimal GeneralRateTaxDebit { get; internal set; }
		public decimal ReducedRateDebit { get; internal set; }
		public decimal ReducedRateTaxDebit { get; internal set; }
		public decimal AdditionalRateDebit { get; internal set; }
		public decimal AdditionalRateTaxDebit { get; internal set; }
		public decimal FreeTaxDevolution { get; internal set; }
		public decimal GeneralRateDevolution { get; internal set; }
		public decimal GeneralRateTaxDevolution { get; internal set; }
		public decimal ReducedRateDevolution { get; internal set; }
		public decimal ReducedRateTaxDevolution { get; internal set; }
		public decimal AdditionalRateDevolution { get; internal set; }
		public decimal AdditionalRateTaxDevolution { get; internal set; }
		public decimal IgtfRateSales { get; internal set; }
		public decimal IgtfRateTaxSales { get; internal set; }
		public decimal IgtfRateDevolution { get; internal set; }
		public decimal IgtfRateTaxDevolution { get; internal set; }
		public decimal IgtfRateDebit { get; internal set; }
		public decimal IgtfRateTaxDebit { get; internal set; }
		public int NumberOfLastInvoice { get; internal set; }
		public int NumberOfLastCreditNote { get; internal set; }
		public int NumberOfLastDebitNote { get; internal set; }
		public int NumberOfLastNonFiscal { get; internal set; }
	}
}
