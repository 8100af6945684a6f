/*
 * Each call starts a separate sidecar process, and the printer file links those processes within a
 * test. The stub appends each command the printer accepts to that file and replays it when a port
 * is opened, so invoice numbers, tax rates, unpaid documents and Z closures carry from one run to
 * the next. Item lines are read by the stub as a rate character, ten digits of price in hundredths
 * and eight of quantity in thousandths. The amounts below are worked from those fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Each test starts the built sidecar as its users do, against a fresh copy of stubs/printer.txt,
// and reads the one JSON line it prints.
public class SidecarTests : IDisposable
{
	static readonly string Bin = AppContext.BaseDirectory;
	/// <summary>
	/// Sells 2 x 100.00 at the general rate, 50.00 reduced, 10.00 additional and 25.00 exempt, then
	/// pays with means 01. At the stub's default 16, 8 and 31 percent the taxes come to 32, 4 and
	/// 3.1.
	/// </summary>
	const string Invoice = """{"commands":["iS*Ana","!000001000000002000Cafe","\"000000500000001000Pan","#000000100000001000Ron"," 000000250000001000Agua","101"]}""";
	/// <summary>
	/// GetTempFileName leaves an empty file, which the constructor overwrites. Left empty, it would
	/// be a printer that does not answer.
	/// </summary>
	readonly string printer = Path.GetTempFileName();
	readonly string folder = Directory.CreateTempSubdirectory().FullName;

	public SidecarTests()
	{
		File.Copy(Path.Combine(Bin, "printer.txt"), printer, true);
	}

	public void Dispose()
	{
		File.Delete(printer);
		Directory.Delete(folder, true);
	}

	/// <summary>
	/// Standard input is closed after writing so the sidecar sees its end even when nothing was
	/// sent. Output is read to the end before WaitForExit so a full pipe cannot hold the child.
	/// Parse accepts a single JSON value.
	/// </summary>
	static JsonElement RunFrom(string dll, string input, params string[] args)
	{
		var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
		psi.ArgumentList.Add(dll);
		foreach (var a in args) psi.ArgumentList.Add(a);
		using var p = Process.Start(psi);
		p.StandardInput.Write(input);
		p.StandardInput.Close();
		var output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		return JsonDocument.Parse(output).RootElement;
	}

	JsonElement Run(string input, params string[] args)
	{
		return RunFrom(Path.Combine(Bin, "hka-sidecar.dll"), input, ["--port", printer, .. args]);
	}

	/// <summary>
	/// ToString returns a number's JSON text as written, so amounts compare as 3.1 and 24, not 3.10
	/// or 24.00.
	/// </summary>
	static string Text(JsonElement json, string name)
	{
		return json.GetProperty(name).ToString();
	}

	[Fact]
	public void ConnectionTestReportsPrinterAndMissingPort()
	{
		// With no flags and empty input, the sidecar only tests the connection, so send_result
		// stays null.
		var r = Run("");
		Assert.True(r.GetProperty("ok").GetBoolean());
		Assert.True(r.GetProperty("port_opened").GetBoolean());
		Assert.True(r.GetProperty("printer_connected").GetBoolean());
		Assert.Equal(4, r.GetProperty("status").GetInt32());
		Assert.Equal(JsonValueKind.Null, r.GetProperty("send_result").ValueKind);

		var missing = Path.Combine(folder, "none.txt");
		r = RunFrom(Path.Combine(Bin, "hka-sidecar.dll"), "", "--port", missing);
		Assert.False(r.GetProperty("port_opened").GetBoolean());
		Assert.Equal("No se pudo abrir el puerto " + missing, Text(r, "message"));
	}

	[Fact]
	public void RawCommandGivesSendResult()
	{
		// The i line is accepted without effect. The payment 101 is refused because no document is
		// open.
		Assert.Equal(1, Run("", "--cmd", "iS*Ana").GetProperty("send_result").GetInt32());
		Assert.Equal(0, Run("", "--cmd", "101").GetProperty("send_result").GetInt32());
	}

	[Fact]
	public void ConfigSetsTheRatesAndStopsAtARejectedCommand()
	{
		var file = Path.Combine(folder, "config.json");
		// The digits split into three groups of four in hundredths of a percent. The second
		// command sets 12, 6 and 20, so the Invoice taxes become 200 x 12% = 24, 50 x 6% = 3 and
		// 10 x 20% = 2.
		File.WriteAllText(file, """{"commands":["PT100005000200","PT120006002000"]}""");
		var r = Run("", "--config", "--config-file", file);
		Assert.True(r.GetProperty("ok").GetBoolean());
		Assert.Equal(2, r.GetProperty("sent").GetInt32());
		Run(Invoice, "--emit");
		var x = Run("", "--report", "X");
		Assert.Equal("24", Text(x, "general_rate1_tax"));
		Assert.Equal("3", Text(x, "reduced_rate2_tax"));
		Assert.Equal("2", Text(x, "additional_rate3_tax"));

		// PT16 carries 2 digits where the stub needs 12, so it is refused after one command was
		// sent.
		r = Run("""{"commands":["PT160008003100","PT16"]}""", "--config");
		Assert.False(r.GetProperty("ok").GetBoolean());
		Assert.Equal(1, r.GetProperty("sent").GetInt32());
		Assert.Equal("La impresora rechazo el comando: PT16", Text(r, "message"));

		Assert.Equal("No hay comandos de configuracion", Text(Run("""{"commands":[]}""", "--config"), "message"));
	}

	[Fact]
	public void EmitNumbersEachKindOfDocument()
	{
		var r = Run(Invoice, "--emit");
		Assert.Equal(1, r.GetProperty("invoice_number").GetInt64());
		r = Run(Invoice, "--emit");
		Assert.True(r.GetProperty("success").GetBoolean());
		Assert.Equal(2, r.GetProperty("invoice_number").GetInt64());
		Assert.Equal(1, r.GetProperty("prev_number").GetInt64());
		Assert.Equal(2, r.GetProperty("post_number").GetInt64());
		r = Run("""{"commands":["!000001000000001000Caf\u00e9 [x2]","\"000000500000001000Pan","101"]}""", "--emit");
		Assert.Equal("Factura N 3", Text(r, "message"));
		Assert.Contains("\t!000001000000001000Café [x2]\n", File.ReadAllText(printer));

		// Credit and debit notes keep their own counters, so each starts at 1 after three
		// invoices.
		Assert.Equal("Nota de credito N 1", Text(Run("""{"commands":["d1000001000000001000Cafe","101"]}""", "--emit"), "message"));
		var file = Path.Combine(folder, "debit.json");
		File.WriteAllText(file, """{"commands":["`1000000500000001000Ajuste","101"]}""");
		Assert.Equal("Nota de debito N 1", Text(Run("", "--emit", "--emit-file", file), "message"));
	}

	[Fact]
	public void ReportXTotalsTheSalesByRate()
	{
		Run(Invoice, "--emit");
		var x = Run("", "--report", "X");
		Assert.Equal("X", Text(x, "report"));
		Assert.Equal("25", Text(x, "free_sales"));
		Assert.Equal("200", Text(x, "general_rate1_sale"));
		Assert.Equal("32", Text(x, "general_rate1_tax"));
		Assert.Equal("50", Text(x, "reduced_rate2_sale"));
		Assert.Equal("4", Text(x, "reduced_rate2_tax"));
		Assert.Equal("10", Text(x, "additional_rate3_sale"));
		Assert.Equal("3.1", Text(x, "additional_rate3_tax"));
		Assert.Equal("0", Text(x, "last_z_number"));

		// Before any Z closure, the stub's last Z report is a blank ReportData, so every figure
		// reads 0.
		var z = Run("", "--report", "Z");
		Assert.True(z.GetProperty("ok").GetBoolean());
		Assert.Equal("0", Text(z, "last_z_number"));
		Assert.Equal("0", Text(z, "general_rate1_sale"));
	}

	[Fact]
	public void CloseZKeepsTheDayOnce()
	{
		Run(Invoice, "--emit");
		var z = Run("", "--close-z");
		Assert.Equal("Cierre Z realizado", Text(z, "message"));
		Assert.Equal("1", Text(z, "last_z_number"));
		Assert.Equal("200", Text(z, "general_rate1_sale"));
		// Replaying the logged Z clears the day, so this run finds no fiscal document since the
		// closure.
		Assert.StartsWith("Cierre Z rechazado", Text(Run("", "--close-z"), "message"));
	}

	[Fact]
	public void PrintXIsRejectedWithADocumentOpen()
	{
		Assert.Equal("Reporte X impreso", Text(Run("", "--print-x"), "message"));
		// This item opens an invoice that is never paid. Because the line is logged, the next
		// process still has a document open.
		Run("", "--cmd", "!000001000000001000Cafe");
		Assert.StartsWith("Impresión del Reporte X rechazada", Text(Run("", "--print-x"), "message"));
	}

	[Fact]
	public void DllFlagLoadsTheSdkFromAnotherFolder()
	{
		// TfhkaNet.dll is left out of the copy, so the SDK can be reached only through --dll.
		foreach (var name in new[] { "hka-sidecar.dll", "hka-sidecar.runtimeconfig.json" })
			File.Copy(Path.Combine(Bin, name), Path.Combine(folder, name));
		var r = RunFrom(Path.Combine(folder, "hka-sidecar.dll"), "", "--port", printer, "--dll", Path.Combine(Bin, "TfhkaNet.dll"));
		Assert.Equal("Impresora conectada", Text(r, "message"));
	}

	[Fact]
	public void EmitFailuresAreReported()
	{
		// The second line has 17 characters after the rate where 18 are needed. The invoice is
		// left unpaid, with its number still 0.
		var r = Run("""{"commands":["!000001000000001000Cafe","!00000100000000100","101"]}""", "--emit");
		Assert.False(r.GetProperty("success").GetBoolean());
		Assert.Equal("La impresora rechazo el comando: !00000100000000100", Text(r, "message"));
		Assert.Equal(0, r.GetProperty("post_number").GetInt64());

		// The invoice left open above takes one more item, but without a payment its number cannot
		// advance.
		r = Run("""{"commands":["!000001000000001000Cafe"]}""", "--emit");
		Assert.Equal("El documento no se completo (correlativo no avanzo)", Text(r, "message"));
		Assert.Equal("La factura no tiene lineas", Text(Run("""{"commands":[]}""", "--emit"), "message"));
	}

	[Fact]
	public void SilentPrinterIsReported()
	{
		// An empty file lacks the machine number and RIF lines, so the stub raises error 137 on
		// each call.
		File.WriteAllText(printer, "");
		Assert.Equal("Impresora NO responde", Text(Run(""), "message"));
		Assert.StartsWith("La impresora no respondio (137)", Text(Run("", "--cmd", "iS*Ana"), "message"));
	}

	[Fact]
	public void ForeignCurrencyPaymentChargesIgtf()
	{
		// Means 20 counts as foreign currency, so IGTF applies. The document total is 100 + 16 =
		// 116, and 3% of it is 3.48.
		Run("""{"commands":["!000001000000001000Cafe","120"]}""", "--emit");
		var x = Run("", "--report", "X");
		Assert.Equal("116", Text(x, "igtf_base"));
		Assert.Equal("3.48", Text(x, "igtf_value"));
	}
}
