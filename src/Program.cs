using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using TfhkaNet.IF;
using TfhkaNet.IF.VE;

/// <summary>
/// Puente de comandos y emision de factura (TFHKA / VETFHKA, Sucesor VE) → JSON en stdout.
///
/// Uso:
///   hka-sidecar.exe --port COM1                 → prueba no destructiva
///   hka-sidecar.exe --port COM1 --cmd "iS"      → lectura segura
///   hka-sidecar.exe --port COM1 --config        → config TLV al fiscal (lee un JSON
///                                                 {"commands":[...]} por stdin)
///   hka-sidecar.exe --port COM1 --emit          → emite una factura (lee un JSON
///                                                 {"commands":[...]} por stdin)
///   hka-sidecar.exe --port COM1 --report X|Z    → lee el reporte X o Z
///   hka-sidecar.exe --port COM1 --close-z       → cierre Z
///   hka-sidecar.exe --port COM1 --print-x       → imprime el reporte X
///
/// Si el flag --dll <ruta> se envia, carga TfhkaNet.dll desde esa ruta.
///
/// ESTRATEGIA DE EMISION: cada comando TLV se envia como una linea `Tfhka.SendCmd`
/// dentro de un solo proceso. El resultado reporta el correlativo de la impresora
/// antes (prev) y despues (post); el documento se da por emitido solo si algun
/// correlativo fiscal avanzo.
/// </summary>
class HkaSidecar
{
	static int Main(string[] args)
	{
		// Resolvemos la TfhkaNet.dll desde la ruta recibida en --dll a mano.
		var dllPath = ArgValue(args, "--dll");
		if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath)) {
			// The handler is registered before any method that uses Tfhka is called, because the
			// runtime resolves TfhkaNet when such a method is first compiled. It is added only
			// when the file exists; otherwise the default probing applies.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => {
				// Every request whose name starts with TfhkaNet, case-insensitively, is answered
				// with the same file.
				if (e.Name.StartsWith("TfhkaNet", StringComparison.OrdinalIgnoreCase))
					return Assembly.LoadFrom(dllPath);
				return null;
			};
		}

		// Without --port, COM1 is used. ArgValue ignores a flag given as the last argument, since
		// it has no value after it.
		var port = ArgValue(args, "--port") ?? "COM1";
		var wantsEmit = HasFlag(args, "--emit");
		var wantsConfig = HasFlag(args, "--config");
		var cmd = ArgValue(args, "--cmd");
		var report = ArgValue(args, "--report");
		var wantsCloseZ = HasFlag(args, "--close-z");
		var wantsPrintX = HasFlag(args, "--print-x");

		int exitCode;
		// Flags are checked in a fixed priority order: close-z, print-x, report, config, emit,
		// then the non-destructive test. When several flags are given, only the first of these
		// runs.
		if (wantsCloseZ) exitCode = CloseZ(port);
		else if (wantsPrintX) exitCode = PrintX(port);
		else if (!string.IsNullOrEmpty(report)) exitCode = ReadReport(port, report);
		else if (wantsConfig) exitCode = RunConfig(port, ArgValue(args, "--config-file"));
		else if (wantsEmit) exitCode = EmitInvoice(port, ArgValue(args, "--emit-file"));
		else exitCode = OneShot(port, cmd);

		// Flushing first makes sure the JSON line reaches stdout before Environment.Exit ends the
		// process.
		Console.Out.Flush();
		// Salida rapida: el SDK del fiscal puede dejar hilos de fondo que mantienen el
		// proceso vivo. El resultado ya se imprimio por stdout, asi que terminamos de
		// inmediato.
		Environment.Exit(exitCode);
		// This return is never reached, because Environment.Exit does not return. It only
		// satisfies the compiler.
		return exitCode;
	}

	// --- Prueba no destructiva: CheckFPrinter + lectura de estado ---

	static int OneShot(string port, string cmd)
	{
		var fp = new Tfhka();
		var portOpened = false;
		var printerConnected = false;
		var status = 0;
		int? sendResult = null;

		try {
			portOpened = fp.OpenFpCtrl(port);
			if (!portOpened) {
				PrintCmd(false, false, false, 0, 0, null, "No se pudo abrir el puerto " + port);
				// Every path returns 0, including failures. The caller must read "ok" and "error"
				// from the JSON, not the exit code.
				return 0;
			}

			try {
				// A failed connection check or status read is recorded as false or 0 rather than
				// aborting, so the JSON still reports that the port opened.
				printerConnected = fp.CheckFPrinter();
			} catch {
				printerConnected = false;
			}

			try {
				status = Convert.ToInt32(fp.GetPrinterStatus().PrinterStatusCode);
			} catch {
				status = 0;
			}

			if (!string.IsNullOrEmpty(cmd)) {
				// The raw command is sent whether or not the printer answered the check.
				// send_result stays null when no --cmd was given.
				var ok = fp.SendCmd(cmd);
				sendResult = ok ? 1 : 0;
			}

			var msg = printerConnected ? "Impresora conectada" : "Impresora NO responde";
			PrintCmd(printerConnected, portOpened, printerConnected, status, 0, sendResult, msg);
			return 0;
		} catch (Exception ex) {
			PrintCmd(false, portOpened, printerConnected, status, 1, sendResult, Describe(ex));
			return 0;
		} finally {
			try {
				fp.CloseFpCtrl();
			} catch {
			}
		}
	}

	// --- Emision de factura (un solo proceso; cada comando es un SendCmd) ---

	static int EmitInvoice(string port, string emitFile)
	{
		List<string> commands = new List<string>();
		try {
			// The --emit-file path takes priority over stdin. Either source must hold the
			// {"commands":[...]} form.
			var json = emitFile != null ? File.ReadAllText(emitFile) : Console.In.ReadToEnd();
			commands = ParseCommands(json);
		} catch (Exception ex) {
			PrintEmit(false, null, 0, 0, 0, 1, "No se pudo leer la factura: " + ex.Message);
			return 0;
		}
		// An empty or unrecognised payload is rejected before the port is opened, so nothing
		// reaches the printer.
		if (commands.Count == 0) {
			PrintEmit(false, null, 0, 0, 0, 1, "La factura no tiene lineas");
			return 0;
		}

		var fp = new Tfhka();
		try {
			if (!fp.OpenFpCtrl(port)) {
				PrintEmit(false, null, 0, 0, 0, 1, "No se pudo abrir el puerto " + port);
				return 0;
			}

			long prevInvoice, prevCredit, prevDebit;
			// Counters are read before any command is sent, because success is decided only by
			// comparing them with the values read after the loop. If the read throws, nothing is
			// sent and the read's error is reported.
			ReadCorrelativos(fp, out prevInvoice, out prevCredit, out prevDebit);

			bool allOk = true;
			string sendError = null;
			foreach (var c in commands) {
				bool ok;
				try {
					ok = fp.SendCmd(c);
				} catch (Exception ex) {
					ok = false;
					// The exception text takes priority over the generic rejection message set
					// below.
					sendError = Describe(ex) + " (cmd: " + c + ")";
				}
				if (!ok) {
					allOk = false;
					if (sendError == null) sendError = "La impresora rechazo el comando: " + c;
					// Sending stops at the first rejected command, and the message names that
					// command. Commands after it are never sent.
					break;
				}
			}

			long postInvoice, postCredit, postDebit;
			// This read runs even after a rejected command, so a partially printed document can
			// still show up in prev_number and post_number. If it throws, the read's error is
			// reported.
			ReadCorrelativos(fp, out postInvoice, out postCredit, out postDebit);

			// Determinar cual correlativo fiscal avanzo con este envio
			long docPrev, docPost;
			string label;
			bool advanced;
			// Counters are checked in a fixed order, invoice then credit note then debit note, and
			// the first one that grew names the document. If none grew, the invoice pair is still
			// reported so prev_number and post_number are never left unset.
			if (postInvoice > prevInvoice) { docPrev = prevInvoice; docPost = postInvoice; label = "Factura"; advanced = true; }
			else if (postCredit > prevCredit) { docPrev = prevCredit; docPost = postCredit; label = "Nota de credito"; advanced = true; }
			else if (postDebit > prevDebit) { docPrev = prevDebit; docPost = postDebit; label = "Nota de debito"; advanced = true; }
			else { docPrev = prevInvoice; docPost = postInvoice; label = "Documento"; advanced = false; }

			// Both conditions are required. A clean send that leaves every counter unchanged is a
			// failure, and a counter that advanced after a rejected command is also reported as a
			// failure, keeping the rejection message.
			var success = allOk && advanced;
			var message = success ? label + " N " + docPost : (sendError ?? "El documento no se completo (correlativo no avanzo)");
			PrintEmit(success, success ? docPost : null, docPrev, docPost, 0, success ? 0 : 1, message);
			return 0;
		} catch (Exception ex) {
			PrintEmit(false, null, 0, 0, 0, 1, Describe(ex));
			return 0;
		} finally {
			try {
				fp.CloseFpCtrl();
			} catch {
			}
		}
	}

	// --- Configuracion del fiscal (TLV) ---

	/// <summary>
	/// Envia comandos TLV de configuracion al fiscal, analogo a <see cref="EmitInvoice"/>:
	/// abre el puerto, ejecuta cada comando con <c>SendCmd</c> (se detiene en el primero
	/// que falle) y reporta el resultado en una linea JSON.
	/// </summary>
	static int RunConfig(string port, string configFile)
	{
		List<string> commands = new List<string>();
		try {
			var json = configFile != null ? File.ReadAllText(configFile) : Console.In.ReadToEnd();
			commands = ParseCommands(json);
		} catch (Exception ex) {
			PrintConfig(false, 0, "No se pudo leer la configuracion: " + ex.Message);
			return 0;
		}
		if (commands.Count == 0) {
			PrintConfig(false, 0, "No hay comandos de configuracion");
			return 0;
		}

		var fp = new Tfhka();
		try {
			if (!fp.OpenFpCtrl(port)) {
				PrintConfig(false, 0, "No se pudo abrir el puerto " + port);
				return 0;
			}

			var allOk = true;
			string sendError = null;
			var sent = 0;
			foreach (var c in commands) {
				bool ok;
				try {
					ok = fp.SendCmd(c);
				} catch (Exception ex) {
					ok = false;
					sendError = Describe(ex) + " (cmd: " + c + ")";
				}
				if (!ok) {
					allOk = false;
					if (sendError == null) sendError = "La impresora rechazo el comando: " + c;
					break;
				}
				// This counts only accepted commands. On failure, "sent" equals the index of the
				// rejected command.
				sent++;
			}

			PrintConfig(allOk, sent, allOk
				? "Configuracion aplicada (" + sent + " comandos)"
				: sendError);
			return 0;
		} catch (Exception ex) {
			PrintConfig(false, 0, Describe(ex));
			return 0;
		} finally {
			try {
				fp.CloseFpCtrl();
			} catch {
			}
		}
	}

	static void PrintConfig(bool ok, int sent, string message)
	{
		var sb = new StringBuilder();
		sb.Append("{");
		sb.Append("\"ok\":").Append(ok ? "true" : "false");
		sb.Append(",\"sent\":").Append(sent);
		sb.Append(",\"error\":").Append(ok ? 0 : 1);
		sb.Append(",\"message\":").Append(JsonStr(message));
		sb.Append("}");
		Console.WriteLine(sb.ToString());
	}

	/// <summary>
	/// Lee los correlativos fiscales reportados por la impresora (factura, nota de
	/// credito y nota de debito) a partir de los datos S1.
	/// </summary>
	static void ReadCorrelativos(Tfhka p, out long invoice, out long credit, out long debit)
	{
		// A failed S1 read throws to the caller, which reports its error: zeros in place of the
		// counters would make the before and after comparison report a wrong result.
		var s1 = p.GetS1PrinterData();
		invoice = Convert.ToInt64(s1.LastInvoiceNumber);
		credit = Convert.ToInt64(s1.LastCreditNoteNumber);
		debit = Convert.ToInt64(s1.LastDebitNoteNumber);
	}

	// --- Lectura/impresion de reportes X y Z ---

	/// <summary>Lee el Reporte X o Z del fiscal.</summary>
	static int ReadReport(string port, string kind)
	{
		// Any value other than "Z", compared after trimming and ignoring case, reads the X report.
		bool isZ = kind.Trim().ToUpperInvariant() == "Z";
		var fp = new Tfhka();
		try {
			if (!fp.OpenFpCtrl(port)) {
				PrintReportError("No se pudo abrir el puerto " + port);
				return 0;
			}

			// S1 para serial de máquina, RIF y cierre diario (referencia para el historial)
			string machineSerial = "", rif = "", printerDt = "", closureCounter = "";
			try {
				var s1 = fp.GetS1PrinterData();
				machineSerial = InvariantText(s1.RegisteredMachineNumber);
				rif = InvariantText(s1.RIF);
				printerDt = InvariantText(s1.CurrentPrinterDateTime);
				closureCounter = InvariantText(s1.DailyClosureCounter);
			} catch {
			}

			// Unlike the S1 read, a failure here is not swallowed. It ends in the outer catch as
			// an error line.
			var r = isZ ? fp.GetZReport() : fp.GetXReport();
			PrintReport(isZ ? "Z" : "X", machineSerial, rif, printerDt, closureCounter, r, "Reporte " + (isZ ? "Z" : "X") + " leído");
			return 0;
		} catch (Exception ex) {
			PrintReportError(Describe(ex));
			return 0;
		} finally {
			try {
				fp.CloseFpCtrl();
			} catch {
			}
		}
	}

	/// <summary>Ejecuta el cierre Z (PrintZReport) y luego lee el reporte Z.</summary>
	static int CloseZ(string port)
	{
		var fp = new Tfhka();
		try {
			if (!fp.OpenFpCtrl(port)) {
				PrintReportError("No se pudo abrir el puerto " + port);
				return 0;
			}
			try {
				// If the close is rejected, the method returns without reading the Z report, so no
				// report data goes out for a close that did not happen.
				fp.PrintZReport();
			} catch (Exception ex) {
				PrintReportError("Cierre Z rechazado (¿ya se cerró hoy o no hay ventas?): " + Describe(ex));
				return 0;
			}

			string machineSerial = "", rif = "", printerDt = "", closureCounter = "";
			try {
				var s1 = fp.GetS1PrinterData();
				machineSerial = InvariantText(s1.RegisteredMachineNumber);
				rif = InvariantText(s1.RIF);
				printerDt = InvariantText(s1.CurrentPrinterDateTime);
				closureCounter = InvariantText(s1.DailyClosureCounter);
			} catch {
			}

			var r = fp.GetZReport();
			PrintReport("Z", machineSerial, rif, printerDt, closureCounter, r, "Cierre Z realizado");
			return 0;
		} catch (Exception ex) {
			PrintReportError(Describe(ex));
			return 0;
		} finally {
			try {
				fp.CloseFpCtrl();
			} catch {
			}
		}
	}

	/// <summary>Imprime el Reporte X del fiscal (PrintXReport) y luego lo lee.</summary>
	static int PrintX(string port)
	{
		var fp = new Tfhka();
		try {
			if (!fp.OpenFpCtrl(port)) {
				PrintReportError("No se pudo abrir el puerto " + port);
				return 0;
			}
			try {
				fp.PrintXReport();
			} catch (Exception ex) {
				PrintReportError("Impresión del Reporte X rechazada: " + Describe(ex));
				return 0;
			}

			string machineSerial = "", rif = "", printerDt = "", closureCounter = "";
			try {
				var s1 = fp.GetS1PrinterData();
				machineSerial = InvariantText(s1.RegisteredMachineNumber);
				rif = InvariantText(s1.RIF);
				printerDt = InvariantText(s1.CurrentPrinterDateTime);
				closureCounter = InvariantText(s1.DailyClosureCounter);
			} catch {
			}

			var r = fp.GetXReport();
			PrintReport("X", machineSerial, rif, printerDt, closureCounter, r, "Reporte X impreso");
			return 0;
		} catch (Exception ex) {
			PrintReportError(Describe(ex));
			return 0;
		} finally {
			try {
				fp.CloseFpCtrl();
			} catch {
			}
		}
	}

	/// <summary>Convierte cualquier valor del reporte (entero, decimal, fecha) a texto invariante.</summary>
	static string InvariantText(object o)
	{
		// Null becomes an empty string, which PropsDump then skips.
		if (o == null) return "";
		try {
			return Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
		} catch {
			return o.ToString();
		}
	}

	/// <summary>
	/// Emite la respuesta del sidecar para un reporte X/Z.
	///
	/// Incluye:
	///  - Campos del reporte con nombre fijo
	///  - report_props: dump de las propiedades publicas del ReportData por
	///    reflexion, por si el SDK expone valores que no mapeamos.
	/// </summary>
	static void PrintReport(string kind, string serial, string rif, string printerDt, string closureCounter, ReportData r, string message)
	{
		var sb = new StringBuilder();
		sb.Append("{");
		sb.Append("\"ok\":true");
		sb.Append(",\"report\":").Append(JsonStr(kind));
		sb.Append(",\"machine_serial\":").Append(JsonStr(serial));
		sb.Append(",\"rif\":").Append(JsonStr(rif));
		sb.Append(",\"printer_datetime\":").Append(JsonStr(printerDt));
		sb.Append(",\"daily_closure_counter\":").Append(JsonStr(closureCounter));
		sb.Append(",\"last_z_number\":").Append(JsonStr(LastZNumber(kind, InvariantText(r.NumberOfLastZReport))));
		sb.Append(",\"z_report_date\":").Append(JsonStr(InvariantText(r.ZReportDate)));
		sb.Append(",\"last_invoice_date\":").Append(JsonStr(InvariantText(r.LastInvoiceDate)));
		sb.Append(",\"free_sales\":").Append(JsonStr(InvariantText(r.FreeSalesTax)));
		sb.Append(",\"general_rate1_sale\":").Append(JsonStr(InvariantText(r.GeneralRate1Sale)));
		sb.Append(",\"general_rate1_tax\":").Append(JsonStr(InvariantText(r.GeneralRate1Tax)));
		sb.Append(",\"reduced_rate2_sale\":").Append(JsonStr(InvariantText(r.ReducedRate2Sale)));
		sb.Append(",\"reduced_rate2_tax\":").Append(JsonStr(InvariantText(r.ReducedRate2Tax)));
		sb.Append(",\"additional_rate3_sale\":").Append(JsonStr(InvariantText(r.AdditionalRate3Sale)));
		sb.Append(",\"additional_rate3_tax\":").Append(JsonStr(InvariantText(r.AdditionalRate3Tax)));
		sb.Append(",\"free_debit\":").Append(JsonStr(InvariantText(r.FreeTaxDebit)));
		sb.Append(",\"general_rate1_debit\":").Append(JsonStr(InvariantText(r.GeneralRateDebit)));
		sb.Append(",\"general_rate1_tax_debit\":").Append(JsonStr(InvariantText(r.GeneralRateTaxDebit)));
		sb.Append(",\"reduced_rate2_debit\":").Append(JsonStr(InvariantText(r.ReducedRateDebit)));
		sb.Append(",\"reduced_rate2_tax_debit\":").Append(JsonStr(InvariantText(r.ReducedRateTaxDebit)));
		sb.Append(",\"additional_rate3_debit\":").Append(JsonStr(InvariantText(r.AdditionalRateDebit)));
		sb.Append(",\"additional_rate3_tax_debit\":").Append(JsonStr(InvariantText(r.AdditionalRateTaxDebit)));
		sb.Append(",\"free_devolution\":").Append(JsonStr(InvariantText(r.FreeTaxDevolution)));
		sb.Append(",\"general_rate_devolution\":").Append(JsonStr(InvariantText(r.GeneralRateDevolution)));
		sb.Append(",\"general_rate_tax_devolution\":").Append(JsonStr(InvariantText(r.GeneralRateTaxDevolution)));
		sb.Append(",\"reduced_rate_devolution\":").Append(JsonStr(InvariantText(r.ReducedRateDevolution)));
		sb.Append(",\"reduced_rate_tax_devolution\":").Append(JsonStr(InvariantText(r.ReducedRateTaxDevolution)));
		sb.Append(",\"additional_rate_devolution\":").Append(JsonStr(InvariantText(r.AdditionalRateDevolution)));
		sb.Append(",\"additional_rate_tax_devolution\":").Append(JsonStr(InvariantText(r.AdditionalRateTaxDevolution)));
		sb.Append(",\"igtf_base\":").Append(JsonStr(InvariantText(r.IgtfRateSales)));
		sb.Append(",\"igtf_value\":").Append(JsonStr(InvariantText(r.IgtfRateTaxSales)));
		sb.Append(",\"igtf_base_devolution\":").Append(JsonStr(InvariantText(r.IgtfRateDevolution)));
		sb.Append(",\"igtf_value_devolution\":").Append(JsonStr(InvariantText(r.IgtfRateTaxDevolution)));
		sb.Append(",\"igtf_base_debit\":").Append(JsonStr(InvariantText(r.IgtfRateDebit)));
		sb.Append(",\"igtf_value_debit\":").Append(JsonStr(InvariantText(r.IgtfRateTaxDebit)));
		sb.Append(",\"last_invoice_number\":").Append(JsonStr(InvariantText(r.NumberOfLastInvoice)));
		sb.Append(",\"last_credit_note_number\":").Append(JsonStr(InvariantText(r.NumberOfLastCreditNote)));
		sb.Append(",\"last_debit_note_number\":").Append(JsonStr(InvariantText(r.NumberOfLastDebitNote)));
		sb.Append(",\"last_non_fiscal_number\":").Append(JsonStr(InvariantText(r.NumberOfLastNonFiscal)));
		sb.Append(",\"report_props\":").Append(PropsDump(r));
		sb.Append(",\"error\":0");
		sb.Append(",\"message\":").Append(JsonStr(message));
		sb.Append("}");
		Console.WriteLine(sb.ToString());
	}

	/// <summary>
	/// En Reporte X se resta 1 al numero de ultimo Z reportado (sin bajar de 0); si el
	/// valor no es numerico, o el reporte es Z, se devuelve tal cual.
	/// </summary>
	static string LastZNumber(string kind, string raw)
	{
		// The adjustment only applies when the caller passes exactly "X". PrintReport always
		// receives "X" or "Z" in upper case.
		if (kind != "X") return raw;
		long n;
		if (!long.TryParse((raw ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n)) return raw;
		// In an X report the last Z number is lowered by one and never goes below 0. For example,
		// raw "15" gives "14" and raw "0" gives "0". Text that does not parse is returned
		// unchanged.
		return (n > 0 ? n - 1 : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Recorre TODAS las propiedades públicas del ReportData y devuelve un dump
	/// {Nombre: valor}, omitiendo valores vacios o en cero.
	/// </summary>
	static string PropsDump(ReportData r)
	{
		var sb = new StringBuilder();
		sb.Append("{");
		bool first = true;
		foreach (var p in r.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
			// Indexers are skipped because GetValue with null arguments would fail for them.
			if (p.GetIndexParameters().Length > 0) continue;
			string val;
			try {
				val = InvariantText(p.GetValue(r, null));
			} catch {
				continue;
			}
			if (string.IsNullOrEmpty(val)) continue;
			// Zero values are dropped in both decimal separators. Values such as "0.000" still
			// pass through.
			if (val == "0" || val == "0.00" || val == "0,00") continue; // evita ruido
			if (!first) sb.Append(",");
			first = false;
			sb.Append(JsonStr(p.Name)).Append(":").Append(JsonStr(val));
		}
		sb.Append("}");
		return sb.ToString();
	}

	static void PrintReportError(string message)
	{
		var sb = new StringBuilder();
		sb.Append("{\"ok\":false,\"error\":1,\"message\":").Append(JsonStr(message)).Append("}");
		Console.WriteLine(sb.ToString());
	}

	// --- Salida JSON ---

	static void PrintCmd(bool ok, bool portOpened, bool printerConnected, int status, int error, int? sendResult, string message)
	{
		var sb = new StringBuilder();
		sb.Append("{");
		sb.Append("\"ok\":").Append(ok ? "true" : "false");
		sb.Append(",\"port_opened\":").Append(portOpened ? "true" : "false");
		sb.Append(",\"printer_connected\":").Append(printerConnected ? "true" : "false");
		sb.Append(",\"status\":").Append(status);
		sb.Append(",\"error\":").Append(error);
		sb.Append(",\"send_result\":").Append(sendResult.HasValue ? sendResult.Value.ToString() : "null");
		sb.Append(",\"message\":").Append(JsonStr(message));
		sb.Append("}");
		Console.WriteLine(sb.ToString());
	}

	static void PrintEmit(bool success, long? invoiceNumber, long prev, long post, int status, int error, string message)
	{
		var sb = new StringBuilder();
		sb.Append("{");
		sb.Append("\"success\":").Append(success ? "true" : "false");
		sb.Append(",\"invoice_number\":").Append(invoiceNumber.HasValue ? invoiceNumber.Value.ToString() : "null");
		sb.Append(",\"prev_number\":").Append(prev);
		sb.Append(",\"post_number\":").Append(post);
		sb.Append(",\"status\":").Append(status);
		sb.Append(",\"error\":").Append(error);
		sb.Append(",\"message\":").Append(JsonStr(message));
		sb.Append("}");
		Console.WriteLine(sb.ToString());
	}

	// --- Auxiliares ---

	static string Describe(Exception ex)
	{
		var msg = ex.Message ?? ex.GetType().Name;
		// Any message containing the substring "137" gets the no-response prefix.
		if (msg.IndexOf("137", StringComparison.Ordinal) >= 0)
			msg = "La impresora no respondio (137). " + msg;
		return msg;
	}

	static string ArgValue(string[] args, string flag)
	{
		for (int i = 0; i < args.Length - 1; i++)
			if (args[i] == flag) return args[i + 1];
		return null;
	}

	static bool HasFlag(string[] args, string flag)
	{
		foreach (var a in args) if (a == flag) return true;
		return false;
	}

	static string JsonStr(string s)
	{
		// Null is written as an empty JSON string, never as null.
		if (s == null) return "\"\"";
		var sb = new StringBuilder("\"");
		foreach (char ch in s) {
			switch (ch) {
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				default:
					if (ch < 32)
						sb.Append("\\u").Append(((int)ch).ToString("x4"));
					else
						sb.Append(ch);
					break;
			}
		}
		sb.Append("\"");
		return sb.ToString();
	}

	/// <summary>
	/// Extrae el arreglo de comandos del JSON que manda el backend.
	/// Formato: { "commands": ["eFp", "BIA\tDescripcion", ...] }
	/// </summary>
	static List<string> ParseCommands(string json)
	{
		var result = new List<string>();

		// This is a minimal scan, not a JSON parser. It takes the first "commands" key, then the
		// first '[' after it, and keeps only the string literals found up to the first ']'
		// outside a string. Without that ']', no command is kept.
		var idx = json.IndexOf("\"commands\"", StringComparison.Ordinal);
		if (idx < 0) return result;

		var start = json.IndexOf('[', idx);
		if (start < 0) return result;

		var body = json.Substring(start + 1);
		bool inString = false;
		var current = new StringBuilder();

		for (int i = 0; i < body.Length; i++) {
			char ch = body[i];

			if (inString) {
				if (ch == '\\' && i + 1 < body.Length) {
					char next = body[++i];
					switch (next) {
						case 'n': current.Append('\n'); break;
						case 'r': current.Append('\r'); break;
						case 't': current.Append('\t'); break;
						case '"': current.Append('"'); break;
						case '\\': current.Append('\\'); break;
						case '/': current.Append('/'); break;
						case 'u': current.Append((char)Convert.ToInt32(body.Substring(i + 1, 4), 16)); i += 4; break;
						default: current.Append(next); break;
					}
					continue;
				}
				if (ch == '"') {
					result.Add(current.ToString());
					current.Clear();
					inString = false;
					continue;
				}
				current.Append(ch);
			} else {
				// Outside a string, commas, whitespace and non-string tokens are ignored, so
				// numbers or nulls in the array produce no command.
				if (ch == '"') inString = true;
				else if (ch == ']') return result;
			}
		}

		return new List<string>();
	}
}
