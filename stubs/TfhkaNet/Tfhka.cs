// Stand-in for the printer maker's TfhkaNet.dll and for the fiscal printer behind it, written from
// what src/Program.cs calls. The printer is a text file and the port is its path: line 1 holds the
// registered machine number, line 2 the RIF, and every later line the time, a tab and a command that
// the printer accepted (X or Z for a report). Opening the port replays those lines to rebuild the
// printer's memory. A file without the first two lines is a printer that does not answer (code 137).
using System;
using System.Globalization;
using System.IO;
using TfhkaNet.IF;

namespace TfhkaNet.IF.VE
{
	public class Tfhka
	{
		const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		string path, machineNumber, rif;
		bool answers, newlineOwed;
		// Tax rates in percent, by rate: exempt, general, reduced, additional.
		readonly decimal[] rates = { 0m, 16m, 8m, 31m };
		// Kinds of document: 0 invoice, 1 credit note, 2 debit note, 3 non-fiscal.
		readonly int[] lastNumber = new int[4];
		int open = -1, zCount;
		bool closedSinceZ;
		DateTime? lastInvoiceDate;
		// Amounts of the open document by rate, and of the day by kind and rate; IGTF by kind.
		decimal[] docBase, docTax;
		decimal[,] dayBase = new decimal[3, 4], dayTax = new decimal[3, 4];
		decimal[] igtfBase = new decimal[3], igtfTax = new decimal[3];
		ReportData lastZ = new ReportData();

		public bool OpenFpCtrl(string port)
		{
			if (!File.Exists(port)) return false;
			path = port;
			var text = File.ReadAllText(port);
			var lines = text.Replace("\r", "").Split('\n');
			answers = lines.Length >= 2 && lines[0].Trim() != "" && lines[1].Trim() != "";
			if (!answers) return true;
			machineNumber = lines[0].Trim();
			rif = lines[1].Trim();
			newlineOwed = !text.EndsWith("\n");
			for (int i = 2; i < lines.Length; i++) {
				var tab = lines[i].IndexOf('\t');
				if (tab < 0) continue;
				var time = DateTime.ParseExact(lines[i].Substring(0, tab), TimeFormat, Inv);
				var cmd = lines[i].Substring(tab + 1);
				if (cmd == "Z") CloseDay(time);
				else if (cmd != "X") Execute(cmd, time);
			}
			return true;
		}

		public void CloseFpCtrl()
		{
			path = null;
			answers = false;
		}

		public bool CheckFPrinter()
		{
			return answers;
		}

		public bool SendCmd(string cmd)
		{
			Answer();
			var now = Now();
			if (!Execute(cmd, now)) return false;
			Log(cmd, now);
			return true;
		}

		public PrinterStatus GetPrinterStatus()
		{
			Answer();
			return new PrinterStatus { PrinterStatusCode = open < 0 ? 4 : open == 3 ? 6 : 5 };
		}

		public S1PrinterData GetS1PrinterData()
		{
			Answer();
			return new S1PrinterData {
				RegisteredMachineNumber = machineNumber,
				RIF = rif,
				CurrentPrinterDateTime = Now(),
				DailyClosureCounter = zCount,
				LastInvoiceNumber = lastNumber[0],
				LastCreditNoteNumber = lastNumber[1],
				LastDebitNoteNumber = lastNumber[2]
			};
		}

		public ReportData GetXReport()
		{
			Answer();
			return Report(zCount + 1, null);
		}

		public ReportData GetZReport()
		{
			Answer();
			return lastZ;
		}

		public void PrintXReport()
		{
			Answer();
			if (open >= 0) throw new InvalidOperationException("Hay un documento abierto");
			Log("X", Now());
		}

		public void PrintZReport()
		{
			Answer();
			if (open >= 0) throw new InvalidOperationException("Hay un documento abierto");
			if (!closedSinceZ) throw new InvalidOperationException("No hay documentos fiscales desde el ultimo cierre Z");
			var now = Now();
			CloseDay(now);
			Log("Z", now);
		}

		void Answer()
		{
			if (!answers) throw new IOException("Error 137: sin respuesta de la impresora");
		}

		static DateTime Now()
		{
			var now = DateTime.Now;
			return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
		}

		static decimal Round(decimal amount)
		{
			return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
		}

		void Log(string cmd, DateTime time)
		{
			File.AppendAllText(path, (newlineOwed ? "\n" : "") + time.ToString(TimeFormat, Inv) + "\t" + cmd + "\n");
			newlineOwed = false;
		}

		// Applies one command to the printer's state; a rejected command changes nothing.
		bool Execute(string c, DateTime time)
		{
			if (c.Length == 0 || c.Contains('\n') || c.Contains('\r')) return false;
			if (c[0] == 'i') return true;
			if (c.StartsWith("PT", StringComparison.Ordinal)) return open < 0 && SetRates(c.Substring(2));
			if (c == "7") {
				if (open < 0) return false;
				open = -1;
				return true;
			}
			if (c.StartsWith("80", StringComparison.Ordinal)) {
				if (open >= 0 && open != 3) return false;
				open = 3;
				return true;
			}
			if (c.StartsWith("81", StringComparison.Ordinal)) {
				if (open != 3) return false;
				open = -1;
				lastNumber[3]++;
				return true;
			}
			if (c.Length == 3 && c[0] == '1') return Pay(c.Substring(1), time);
			return Item(c);
		}

		bool SetRates(string digits)
		{
			if (digits.Length != 12) return false;
			var parsed = new decimal[4];
			for (int r = 1; r <= 3; r++) {
				int hundredths;
				if (!int.TryParse(digits.Substring((r - 1) * 4, 4), NumberStyles.None, Inv, out hundredths)) return false;
				parsed[r] = hundredths / 100m;
			}
			Array.Copy(parsed, 1, rates, 1, 3);
			return true;
		}

		bool Item(string c)
		{
			int kind, rate;
			if ((c[0] == 'd' || c[0] == '`') && c.Length > 1) {
				kind = c[0] == 'd' ? 1 : 2;
				rate = c[1] - '0';
				c = c.Substring(2);
			} else {
				kind = 0;
				rate = " !\"#".IndexOf(c[0]);
				c = c.Substring(1);
			}
			long price, quantity;
			if (rate < 0 || rate > 3 || c.Length < 18 || (open >= 0 && open != kind)
				|| !long.TryParse(c.Substring(0, 10), NumberStyles.None, Inv, out price)
				|| !long.TryParse(c.Substring(10, 8), NumberStyles.None, Inv, out quantity)
				|| quantity == 0) return false;
			if (open < 0) {
				open = kind;
				docBase = new decimal[4];
				docTax = new decimal[4];
			}
			var amount = Round(price / 100m * (quantity / 1000m));
			docBase[rate] += amount;
			docTax[rate] += Round(amount * rates[rate] / 100m);
			return true;
		}

		bool Pay(string means, DateTime time)
		{
			int m;
			if (open < 0 || open == 3 || !int.TryParse(means, NumberStyles.None, Inv, out m) || m < 1 || m > 24) return false;
			decimal total = 0;
			for (int r = 0; r < 4; r++) {
				dayBase[open, r] += docBase[r];
				dayTax[open, r] += docTax[r];
				total += docBase[r] + docTax[r];
			}
			// Foreign currency (means 20 to 24) is charged IGTF of 3% of the document's total.
			if (m >= 20) {
				igtfBase[open] += total;
				igtfTax[open] += Round(total * 3m / 100m);
			}
			lastNumber[open]++;
			if (open == 0) lastInvoiceDate = time;
			closedSinceZ = true;
			open = -1;
			return true;
		}

		void CloseDay(DateTime time)
		{
			zCount++;
			lastZ = Report(zCount, time);
			dayBase = new decimal[3, 4];
			dayTax = new decimal[3, 4];
			igtfBase = new decimal[3];
			igtfTax = new decimal[3];
			closedSinceZ = false;
		}

		ReportData Report(int zNumber, DateTime? zDate)
		{
			return new ReportData {
				NumberOfLastZReport = zNumber,
				ZReportDate = zDate,
				LastInvoiceDate = lastInvoiceDate,
				FreeSalesTax = dayBase[0, 0],
				GeneralRate1Sale = dayBase[0, 1],
				GeneralRate1Tax = dayTax[0, 1],
				ReducedRate2Sale = dayBase[0, 2],
				ReducedRate2Tax = dayTax[0, 2],
				AdditionalRate3Sale = dayBase[0, 3],
				AdditionalRate3Tax = dayTax[0, 3],
				FreeTaxDevolution = dayBase[1, 0],
				GeneralRateDevolution = dayBase[1, 1],
				GeneralRateTaxDevolution = dayTax[1, 1],
				ReducedRateDevolution = dayBase[1, 2],
				ReducedRateTaxDevolution = dayTax[1, 2],
				AdditionalRateDevolution = dayBase[1, 3],
				AdditionalRateTaxDevolution = dayTax[1, 3],
				FreeTaxDebit = dayBase[2, 0],
				GeneralRateDebit = dayBase[2, 1],
				GeneralRateTaxDebit = dayTax[2, 1],
				ReducedRateDebit = dayBase[2, 2],
				ReducedRateTaxDebit = dayTax[2, 2],
				AdditionalRateDebit = dayBase[2, 3],
				AdditionalRateTaxDebit = dayTax[2, 3],
				IgtfRateSales = igtfBase[0],
				IgtfRateTaxSales = igtfTax[0],
				IgtfRateDevolution = igtfBase[1],
				IgtfRateTaxDevolution = igtfTax[1],
				IgtfRateDebit = igtfBase[2],
				IgtfRateTaxDebit = igtfTax[2],
				NumberOfLastInvoice = lastNumber[0],
				NumberOfLastCreditNote = lastNumber[1],
				NumberOfLastDebitNote = lastNumber[2],
				NumberOfLastNonFiscal = lastNumber[3]
			};
		}
	}
}
