// Restores the lost values of the Resources.LocalizedStrings string table from their call sites:
// the accessors with index >= 3716, the AI_ properties used by SqlInsertRecordReader, and the data
// read by GetStringEntry4282..GetStringEntry4562 (Resources/LocalizedStrings.cs).
namespace Resources
{
    internal partial class LocalizedStrings
    {
        static readonly string?[] Cache = new string?[4563];
        static readonly byte[] EncodedData = BuildEncodedData();

        static string flm(int index, int offset, int length)
        {
            var text = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length);
            Cache[index] = text;
            return text;
        }

        // GetStringEntry4282..4562 decode fixed byte ranges: 125010 unused bytes, then the values below
        // back to back as UTF-8. Entries no code uses are blanks of their recorded length.
        static byte[] BuildEncodedData()
        {
            const int start = 125010;
            var bytes = System.Text.Encoding.UTF8.GetBytes(string.Concat(new[]
            {
                /* 4282 */ new string(' ', 11),
                /* 4283 */ new string(' ', 13),
                /* 4284 */ new string(' ', 17),
                /* 4285 */ new string(' ', 11),
                /* 4286 */ new string(' ', 13),
                /* 4287 */ new string(' ', 9),
                /* 4288 */ "Job_TablesSuccess",
                /* 4289 */ new string(' ', 19),
                /* 4290 */ "dorvaro-bundled-",
                /* 4291 */ ".part",
                /* 4292 */ "SQL DDL",
                /* 4293 */ "SQL INSERT",
                /* 4294 */ ".sql",
                /* 4295 */ "Job_TablesDone",
                /* 4296 */ "SQL script",
                /* 4297 */ "Job_TablesFailedCount",
                /* 4298 */ "Job_DataGenUnavailable",
                /* 4299 */ "Job_DataGenLoadFail",
                /* 4300 */ "Job_LayoutNoCols",
                /* 4301 */ "  - ",
                /* 4302 */ "Job_LayoutWarn",
                /* 4303 */ "Job_NoTargetTbl",
                /* 4304 */ "Identity: ",
                /* 4305 */ "Job_NoOutFile",
                /* 4306 */ "Job_GenToFileRun",
                /* 4307 */ "Job_GenToTableRun",
                /* 4308 */ "Job_GenDone",
                /* 4309 */ "Job_RowsGenerated",
                /* 4310 */ new string(' ', 11),
                /* 4311 */ new string(' ', 19),
                /* 4312 */ new string(' ', 18),
                /* 4313 */ new string(' ', 16),
                /* 4314 */ new string(' ', 12),
                /* 4315 */ new string(' ', 18),
                /* 4316 */ new string(' ', 18),
                /* 4317 */ new string(' ', 17),
                /* 4318 */ new string(' ', 13),
                /* 4319 */ new string(' ', 11),
                /* 4320 */ new string(' ', 14),
                /* 4321 */ new string(' ', 18),
                /* 4322 */ new string(' ', 16),
                /* 4323 */ new string(' ', 17),
                /* 4324 */ new string(' ', 16),
                /* 4325 */ new string(' ', 16),
                /* 4326 */ new string(' ', 19),
                /* 4327 */ new string(' ', 16),
                /* 4328 */ new string(' ', 5),
                /* 4329 */ new string(' ', 9),
                /* 4330 */ new string(' ', 16),
                /* 4331 */ new string(' ', 13),
                /* 4332 */ new string(' ', 9),
                /* 4333 */ new string(' ', 16),
                /* 4334 */ new string(' ', 20),
                /* 4335 */ new string(' ', 11),
                /* 4336 */ new string(' ', 8),
                /* 4337 */ new string(' ', 10),
                /* 4338 */ new string(' ', 5),
                /* 4339 */ new string(' ', 10),
                /* 4340 */ new string(' ', 10),
                /* 4341 */ new string(' ', 14),
                /* 4342 */ new string(' ', 16),
                /* 4343 */ new string(' ', 17),
                /* 4344 */ new string(' ', 9),
                /* 4345 */ new string(' ', 16),
                /* 4346 */ new string(' ', 11),
                /* 4347 */ new string(' ', 14),
                /* 4348 */ new string(' ', 9),
                /* 4349 */ new string(' ', 7),
                /* 4350 */ new string(' ', 7),
                /* 4351 */ new string(' ', 12),
                /* 4352 */ new string(' ', 8),
                /* 4353 */ new string(' ', 13),
                /* 4354 */ new string(' ', 14),
                /* 4355 */ new string(' ', 147),
                /* 4356 */ new string(' ', 13),
                /* 4357 */ new string(' ', 61),
                /* 4358 */ new string(' ', 9),
                /* 4359 */ new string(' ', 115),
                /* 4360 */ new string(' ', 19),
                /* 4361 */ new string(' ', 12),
                /* 4362 */ new string(' ', 23),
                /* 4363 */ new string(' ', 21),
                /* 4364 */ new string(' ', 47),
                /* 4365 */ new string(' ', 10),
                /* 4366 */ new string(' ', 97),
                /* 4367 */ new string(' ', 11),
                /* 4368 */ new string(' ', 10),
                /* 4369 */ new string(' ', 4),
                /* 4370 */ new string(' ', 10),
                /* 4371 */ new string(' ', 10),
                /* 4372 */ new string(' ', 6),
                /* 4373 */ new string(' ', 2982),
                /* 4374 */ new string(' ', 18),
                /* 4375 */ new string(' ', 6),
                /* 4376 */ new string(' ', 5),
                /* 4377 */ new string(' ', 9),
                /* 4378 */ new string(' ', 6),
                /* 4379 */ new string(' ', 12),
                /* 4380 */ new string(' ', 34),
                /* 4381 */ new string(' ', 8),
                /* 4382 */ new string(' ', 18),
                /* 4383 */ new string(' ', 18),
                /* 4384 */ new string(' ', 30),
                /* 4385 */ new string(' ', 27),
                /* 4386 */ new string(' ', 14),
                /* 4387 */ new string(' ', 20),
                /* 4388 */ new string(' ', 12),
                /* 4389 */ new string(' ', 40),
                /* 4390 */ new string(' ', 14),
                /* 4391 */ new string(' ', 7),
                /* 4392 */ new string(' ', 7),
                /* 4393 */ new string(' ', 11),
                /* 4394 */ new string(' ', 10),
                /* 4395 */ new string(' ', 8),
                /* 4396 */ new string(' ', 8),
                /* 4397 */ new string(' ', 17),
                /* 4398 */ new string(' ', 8),
                /* 4399 */ new string(' ', 10),
                /* 4400 */ new string(' ', 2),
                /* 4401 */ new string(' ', 3),
                /* 4402 */ new string(' ', 3),
                /* 4403 */ new string(' ', 4),
                /* 4404 */ new string(' ', 23),
                /* 4405 */ new string(' ', 19),
                /* 4406 */ new string(' ', 18),
                /* 4407 */ new string(' ', 17),
                /* 4408 */ new string(' ', 16),
                /* 4409 */ new string(' ', 24),
                /* 4410 */ new string(' ', 17),
                /* 4411 */ new string(' ', 15),
                /* 4412 */ new string(' ', 3),
                /* 4413 */ new string(' ', 17),
                /* 4414 */ new string(' ', 23),
                /* 4415 */ new string(' ', 20),
                /* 4416 */ new string(' ', 16),
                /* 4417 */ new string(' ', 6),
                /* 4418 */ new string(' ', 5),
                /* 4419 */ new string(' ', 16),
                /* 4420 */ "Could not append this sync run to the sync history store.",
                /* 4421 */ "reading",
                /* 4422 */ "update",
                /* 4423 */ "write rows",
                /* 4424 */ "Sync_StagingTurnedOff",
                /* 4425 */ new string(' ', 6),
                /* 4426 */ new string(' ', 9),
                /* 4427 */ new string(' ', 7),
                /* 4428 */ new string(' ', 17),
                /* 4429 */ new string(' ', 9),
                /* 4430 */ new string(' ', 8),
                /* 4431 */ new string(' ', 7),
                /* 4432 */ new string(' ', 9),
                /* 4433 */ new string(' ', 9),
                /* 4434 */ new string(' ', 7),
                /* 4435 */ new string(' ', 9),
                /* 4436 */ new string(' ', 15),
                /* 4437 */ new string(' ', 9),
                /* 4438 */ new string(' ', 9),
                /* 4439 */ new string(' ', 11),
                /* 4440 */ new string(' ', 9),
                /* 4441 */ new string(' ', 11),
                /* 4442 */ new string(' ', 9),
                /* 4443 */ new string(' ', 9),
                /* 4444 */ new string(' ', 12),
                /* 4445 */ new string(' ', 12),
                /* 4446 */ new string(' ', 9),
                /* 4447 */ new string(' ', 9),
                /* 4448 */ new string(' ', 9),
                /* 4449 */ new string(' ', 9),
                /* 4450 */ new string(' ', 9),
                /* 4451 */ new string(' ', 8),
                /* 4452 */ new string(' ', 9),
                /* 4453 */ new string(' ', 9),
                /* 4454 */ new string(' ', 9),
                /* 4455 */ new string(' ', 11),
                /* 4456 */ new string(' ', 9),
                /* 4457 */ new string(' ', 9),
                /* 4458 */ new string(' ', 9),
                /* 4459 */ new string(' ', 7),
                /* 4460 */ new string(' ', 9),
                /* 4461 */ new string(' ', 9),
                /* 4462 */ new string(' ', 9),
                /* 4463 */ new string(' ', 9),
                /* 4464 */ new string(' ', 16),
                /* 4465 */ new string(' ', 9),
                /* 4466 */ new string(' ', 13),
                /* 4467 */ new string(' ', 9),
                /* 4468 */ new string(' ', 9),
                /* 4469 */ "<?php\n$",
                /* 4470 */ " = [\n",
                /* 4471 */ "#nullable enable\nusing System.Collections.Generic;\n\npublic static class ",
                /* 4472 */ "Data\n{\n    public static readonly Dictionary<string, object?>[] Items =\n    {",
                /* 4473 */ "import java.math.BigDecimal;\n\n/** Rows exported by DorvaRo; decimal values keep their exact scale. */\npublic final class ",
                /* 4474 */ "Data {\n    private ",
                /* 4475 */ "Data() { }\n\n    public static final String[] COLUMNS = { ",
                /* 4476 */ " };\n\n    public static final Object[][] ROWS = {\n",
                /* 4477 */ "\n];",
                /* 4478 */ "\n];\nmodule.exports = ",
                /* 4479 */ ";\n",
                /* 4480 */ "\n    };\n}",
                /* 4481 */ "\n    [",
                /* 4482 */ " => ",
                /* 4483 */ "\n    ],",
                /* 4484 */ "\n  {",
                /* 4485 */ "\n  },",
                /* 4486 */ "\n        new()\n        {",
                /* 4487 */ "\n           [",
                /* 4488 */ "] = ",
                /* 4489 */ "\n        },",
                /* 4490 */ "        { ",
                /* 4491 */ " },\n",
                /* 4492 */ "(PK)",
                /* 4493 */ "column",
                /* 4494 */ "dataset",
                /* 4495 */ ":\\/?*[]",
                /* 4496 */ "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"",
                /* 4497 */ "\">\n<title>",
                /* 4498 */ "\n<style>\nbody{font-family:system-ui,sans-serif;margin:1.25rem;color:#222}\ntable{border-collapse:collapse}\nth,td{border:1px solid #ccc;padding:.25rem .75rem;text-align:left;vertical-align:top}\nth{background:#eee;color:#000}\ntd.null{color:#999;background:#fafafa}\n</style>\n</head>\n<body>",
                /* 4499 */ "</h1>",
                /* 4500 */ "<table>\n<thead><tr>",
                /* 4501 */ "</tr></thead>\n<tbody>",
                /* 4502 */ "</tbody>\n</table>\n</body>\n</html>",
                /* 4503 */ "<td class=\"null\"></td>",
                /* 4504 */ "</tr>",
                /* 4505 */ "ID",
                /* 4506 */ "SqlTableName = ",
                /* 4507 */ "SqlRowIdName = ",
                /* 4508 */ "///",
                /* 4509 */ "InterSystems IRIS persistent class ",
                /* 4510 */ "classes/",
                /* 4511 */ ".cls, then load and compile it in the target namespace with: do $SYSTEM.OBJ.Load(\"<file>\",\"ck\"); the table is then queryable through SQL.",
                /* 4512 */ "/// No Storage block: the global name would be longer than 31 characters, so IRIS generates its own storage when compiling.",
                /* 4513 */ "/// Generated by DorvaRo from the source table. Review the property types, MAXLEN values and indexes before you compile.</p>\nClass ",
                /* 4514 */ "/// The Storage block below pins the data, index and stream globals, so that recompiling keeps the existing rows.",
                /* 4515 */ "///<p>",
                /* 4516 */ " Extends %Persistent",
                /* 4517 */ " ]",
                /* 4518 */ "/// Row ID column \"",
                /* 4519 */ "\" (",
                /* 4520 */ ") is the object ID; it is not declared as a property.",
                /* 4521 */ "Required",
                /* 4522 */ "SqlFieldName = ",
                /* 4523 */ "Property ",
                /* 4524 */ " As ",
                /* 4525 */ "Index ",
                /* 4526 */ " On ",
                /* 4527 */ " [ PrimaryKey, Unique ];",
                /* 4528 */ "---",
                /* 4529 */ "# ",
                /* 4530 */ "| ",
                /* 4531 */ " |",
                /* 4532 */ "Rust model ",
                /* 4533 */ "cargo add serde --features derive, add the database crate imported by the use line below, then cargo build and use the code.",
                /* 4534 */ "cargo add serde --features derive, then write the queries for this database with its own crate.",
                /* 4535 */ "#![allow(dead_code, non_snake_case, non_camel_case_types, unused_variables)]",
                /* 4536 */ "// Field types follow the source column types; nullable columns become Option<T>. Review them before use.",
                /* 4537 */ "// Generated by DorvaRo. The struct derives std traits only; add serde derives when needed.",
                /* 4538 */ "#[derive(Debug, Clone, PartialEq)]",
                /* 4539 */ "pub struct ",
                /* 4540 */ " IN (NULL)",
                /* 4541 */ new string(' ', 8),
                /* 4542 */ new string(' ', 10),
                /* 4543 */ new string(' ', 4),
                /* 4544 */ new string(' ', 6),
                /* 4545 */ new string(' ', 15),
                /* 4546 */ new string(' ', 16),
                /* 4547 */ "Could not read FK values of {Column} from {RefTable}.{RefColumn}",
                /* 4548 */ "Data generation: wrote {Rows} rows to table {Table}.",
                /* 4549 */ "dorvaro_generated",
                /* 4550 */ "Gen_ProviderNotFound",
                /* 4551 */ "Data generation: wrote {Rows} rows to file {Path}.",
                /* 4552 */ new string(' ', 4),
                /* 4553 */ new string(' ', 6),
                /* 4554 */ new string(' ', 8),
                /* 4555 */ new string(' ', 2),
                /* 4556 */ new string(' ', 15),
                /* 4557 */ new string(' ', 8),
                /* 4558 */ new string(' ', 7),
                /* 4559 */ new string(' ', 9),
                /* 4560 */ new string(' ', 9),
                /* 4561 */ new string(' ', 9),
                /* 4562 */ new string(' ', 9),
            }));
            var data = new byte[start + bytes.Length];
            System.Buffer.BlockCopy(bytes, 0, data, start, bytes.Length);
            return data;
        }

        public static string ajM() => "    table = ";
        public static string ajm() => "    key = ";
        public static string ajN() => "    keyIsIdentity = () => { return ";
        public static string ajn() => "    };";
        public static string ajO() => "    request = async (method, id, body) => {";
        public static string ajo() => "      const route = document.getElementById('record-form')?.dataset.route || this.table;";
        public static string ajP() => "      const base = this.baseUrl.replace(/\\/?$/, '/') + encodeURIComponent(route);";
        public static string ajp() => "      const url = id === undefined || id === null || id === '' ? base : base + '/' + encodeURIComponent(String(id));";
        public static string ajQ() => "      const init = { method, headers: { Accept: 'application/json' } };";
        public static string ajq() => "      if (body !== undefined) init.headers['Content-Type'] = 'application/json';";
        public static string ajR() => "      if (body !== undefined) init.body = JSON.stringify(body);";
        public static string ajr() => "      const response = await fetch(url, init);";
        public static string ajS() => "      if (!response.ok) throw new Error(method + ' ' + url + ': ' + response.status + ' ' + response.statusText);";
        public static string ajs() => "      if (response.status === 204) return null;";
        public static string ajT() => "      const text = await response.text();";
        public static string ajt() => "      return text ? JSON.parse(text) : null;";
        public static string ajU() => "    fillForm = (row) => {";
        public static string aju() => "      const form = document.getElementById('record-form');";
        public static string ajV() => "      form.querySelectorAll('[name]').forEach((input) => {";
        public static string ajv() => "        if (input.name === '__mode') { input.value = 'update'; return; }";
        public static string ajW() => "        const value = row[input.name]; if (input.type === 'checkbox') input.checked = Boolean(value); else input.value = value ?? '';";
        public static string ajw() => "      });";
        public static string ajX() => "      form.scrollIntoView();";
        public static string ajx() => "    create = async () => {";
        public static string ajY() => "      const { __mode, ...data } = Object.fromEntries(new FormData(document.getElementById('record-form')));";
        public static string ajy() => "      await this.request('POST', undefined, this.keyIsIdentity() ? { ...data, [this.key]: undefined } : data);";
        public static string ajZ() => "      await this.load();";
        public static string ajz() => "    load = async () => {";
        public static string aKA() => "      render(await this.request('GET'));";
        public static string aKa() => "    update = async () => {";
        public static string aKB() => "      await this.request('PUT', data[this.key], data);";
        public static string aKb() => "    remove = async () => {";
        public static string aKC() => "      await this.request('DELETE', data[this.key]);";
        public static string aKc() => "    submit = async (event) => {";
        public static string aKD() => "      if (event) {";
        public static string aKd() => "        event.preventDefault();";
        public static string aKE() => "        }";
        public static string aKe() => "      if (!event || event.target.reportValidity()) {";
        public static string aKF() => "        await (event && event.target.elements.__mode?.value === 'update' ? this.update() : this.create());";
        public static string aKf() => "  const app = new ";
        public static string aKG() => "();";
        public static string aKg() => "  document.getElementById('record-form')?.addEventListener('submit', (event) => app.submit(event).catch(showError));";
        public static string aKH() => "  document.getElementById('delete-button')?.addEventListener('click', () => app.remove().catch(showError));";
        public static string aKh() => "  function render(rows) {";
        public static string aKI() => "    const body = document.querySelector('#rows tbody') || document.querySelector('table tbody');";
        public static string aKi() => "    const fragment = document.createDocumentFragment();";
        public static string aKJ() => "    const addRow = (row) => {";
        public static string aKj() => "      const tr = document.createElement('tr');";
        public static string aKK() => "      tr.addEventListener('click', () => app.fillForm(row));";
        public static string aKk() => "      tr.style.cursor = 'pointer';";
        public static string aKL() => "      for (const value of Object.values(row)) tr.insertCell().textContent = value == null ? '' : String(value);";
        public static string aKl() => "      fragment.appendChild(tr);";
        public static string aKM() => "    (Array.isArray(rows) ? rows : []).forEach(addRow); if (body) body.replaceChildren(fragment);";
        public static string aKm() => "  window.addEventListener('DOMContentLoaded', () => {";
        public static string aKN() => "    app.load().catch(showError);";
        public static string aKn() => "    const first = document.querySelector('#record-form [name]:not([type=hidden])');";
        public static string aKO() => "    if (first) first.focus();";
        public static string aKo() => "  }, { once: true });";
        public static string aKP() => "  function showError(error) { const status = document.getElementById('status'); if (status) status.textContent = error && error.message ? error.message : String(error); else console.error(error); }";
        public static string aKp() => "  </script>";
        public static string aKQ() => "  </main>";
        public static string aKq() => "</body></html>";
        public static string aKR() => "DorvaRo.Form.";
        public static string aKr() => "Open this page in a browser; the form posts its fields as JSON to the action URL.";
        public static string aKS() => "  <title>Form: ";
        public static string aKs() => " — data entry</title>";
        public static string aKT() => "  <form id=\"record-form\" method=\"post\" action=\"";
        public static string aKt() => "\" accept-charset=\"utf-8\">";
        public static string aKU() => "      <button type=\"submit\">Submit</button>";
        public static string aKu() => "      <button type=\"reset\">Clear</button>";
        public static string aKV() => "      <output id=\"form-result\"></output>";
        public static string aKv() => "  <table id=\"rows\" class=\"submitted\"><tbody></tbody></table>";
        public static string aKW() => "  const form = document.getElementById('record-form');";
        public static string aKw() => "  const endpoint = form.getAttribute('action') || location.pathname;";
        public static string aKX() => "  const send = (method, body) => fetch(endpoint, { method, headers: { 'Content-Type': 'application/json' }, body: body === undefined ? undefined : JSON.stringify(body) });";
        public static string aKx() => "  const reload = () => send('GET').then((response) => (response.ok ? response.json() : [])).then(renderRows);";
        public static string aKY() => "  window.addEventListener('load', () => reload().catch(() => renderRows([])));";
        public static string aKy() => "  function readForm() {";
        public static string aKZ() => "    return Object.fromEntries([...new FormData(form)].filter(([name]) => name !== '__mode'));";
        public static string aKz() => "  function renderRows(rows) {";
        public static string akA() => "    const fragment = new DocumentFragment();";
        public static string aka() => "      tr.addEventListener('click', () => Object.entries(row).forEach(([name, value]) => { const input = form.elements.namedItem(name); if (input) input.value = value ?? ''; }));";
        public static string akB() => "  form.addEventListener('submit', (event) => {";
        public static string akb() => "    event.preventDefault();";
        public static string akC() => "    send('POST', readForm()).then((response) => (response.ok ? reload() : response.text().then((text) => alert(text))));";
        public static string akc() => "  });";
        public static string akD() => " data-identity=\"true\" readonly";
        public static string akd() => "</small> <span class=\"optional\">(optional)</span>";
        public static string akE() => "</small> <span class=\"required\">*</span>";
        public static string ake() => "        <label for=\"";
        public static string akF() => " <small class=\"type\">";
        public static string akf() => "\" data-type=\"";
        public static string akG() => " type=\"number\" step=\"1\" />";
        public static string akg() => " type=\"number\" step=\"any\" />";
        public static string akH() => " type=\"date\" />";
        public static string akh() => " type=\"time\" step=\"1\" />";
        public static string akI() => " type=\"datetime-local\" step=\"1\" />";
        public static string aki() => " type=\"file\" />";
        public static string akJ() => "      <div class=\"field\">";
        public static string akj() => "Record";
        public static string akK() => "Data access class ";
        public static string akk() => "dotnet add package ";
        public static string akL() => " && dotnet build";
        public static string akl() => "using System;";
        public static string akM() => "using System.Collections.Generic;";
        public static string akm() => "using System.Data.Common;";
        public static string akN() => "using System.Threading.Tasks;";
        public static string akn() => "using ";
        public static string akO() => "public sealed class ";
        public static string ako() => "    public const string TableName = ";
        public static string akP() => "    public const string KeyColumn = ";
        public static string akp() => "    public required string ConnectionString { get; init; }";
        public static string akQ() => ": set ConnectionString, then call the async methods.";
        public static string akq() => "    /// <summary>Reads the rows whose column equals a value, ordered by the key.</summary>";
        public static string akR() => "    public async Task<List<Dictionary<string, object?>>> FindAsync(string column, object? value)";
        public static string akr() => "    {";
        public static string akS() => "        var sql = \"SELECT * FROM \" + Quote(TableName);";
        public static string aks() => "        ArgumentException.ThrowIfNullOrEmpty(column);";
        public static string akT() => "        var values = new Dictionary<string, object?> { [\"value\"] = value };";
        public static string akt() => "        sql += \" WHERE \" + Quote(column) + \" = ";
        public static string akU() => "value\";";
        public static string aku() => "        sql += \" ORDER BY \" + Quote(KeyColumn);";
        public static string akV() => "        var rows = new List<Dictionary<string, object?>>();";
        public static string akv() => "        await using var connection = new ";
        public static string akW() => "(ConnectionString);";
        public static string akw() => "        await connection.OpenAsync();";
        public static string akX() => "        // The command is disposed before the rows are returned.";
        public static string akx() => "        {";
        public static string akY() => "            await using var command = new ";
        public static string aky() => "(sql, connection);";
        public static string akZ() => "            AddParameters(command, values);";
        public static string akz() => "            await ReadAllAsync(command, rows);";
        public static string aLA() => "        return rows;";
        public static string aLa() => "    /// <summary>Counts the rows of the table.</summary>";
        public static string aLB() => "    public async Task<long> CountAsync()";
        public static string aLb() => "        var table = Quote(TableName);";
        public static string aLC() => "        var sql = \"SELECT COUNT(*) FROM \" + table;";
        public static string aLc() => "        await using var command = new ";
        public static string aLD() => "        var result = await command.ExecuteScalarAsync();";
        public static string aLd() => "        if (result is null || result is DBNull) return 0;";
        public static string aLE() => "        return Convert.ToInt64(result);";
        public static string aLe() => "    /// <summary>Deletes the row with the given key and returns the number of rows deleted.</summary>";
        public static string aLF() => "    public async Task<int> DeleteAsync(object id)";
        public static string aLf() => "        ArgumentNullException.ThrowIfNull(id);";
        public static string aLG() => "        var sql = \"DELETE FROM \" + table + \" WHERE \" + Quote(KeyColumn) + \" = ";
        public static string aLg() => "id\";";
        public static string aLH() => "        var idParameter = command.CreateParameter(); idParameter.ParameterName = \"";
        public static string aLh() => "id\"; idParameter.Value = id; command.Parameters.Add(idParameter);";
        public static string aLI() => "        return await command.ExecuteNonQueryAsync();";
        public static string aLi() => "    /// <summary>Reads the rows whose key lies between two values, both included.</summary>";
        public static string aLJ() => "    public async Task<List<Dictionary<string, object?>>> GetRangeAsync(object firstKey, object lastKey)";
        public static string aLj() => "        var values = new Dictionary<string, object?> { [\"first\"] = firstKey, [\"key\"] = lastKey };";
        public static string aLK() => "        var key = Quote(KeyColumn);";
        public static string aLk() => "        sql += \" WHERE \" + key + \" >= ";
        public static string aLL() => "first\";";
        public static string aLl() => "        sql += \" AND \" + key;";
        public static string aLM() => "        sql += \" <= ";
        public static string aLm() => "key ORDER BY \" + Quote(KeyColumn);";
        public static string aLN() => "    /// <summary>Reads the row with the given key; the list is empty when there is none.</summary>";
        public static string aLn() => "    public async Task<List<Dictionary<string, object?>>> GetByKeyAsync(object key)";
        public static string aLO() => "        sql += \" WHERE \" + Quote(KeyColumn) + \" = ";
        public static string aLo() => "            var keyParameter = command.CreateParameter();";
        public static string aLP() => "            keyParameter.ParameterName = \"";
        public static string aLp() => "key\";";
        public static string aLQ() => "            keyParameter.Value = key ?? DBNull.Value;";
        public static string aLq() => "            command.Parameters.Add(keyParameter);";
        public static string aLR() => "    private static void AddParameters(DbCommand command, IReadOnlyDictionary<string, object?> values)";
        public static string aLr() => "        foreach (var (name, value) in values)";
        public static string aLS() => "            var parameter = command.CreateParameter();";
        public static string aLs() => "            parameter.ParameterName = \"";
        public static string aLT() => "\" + name;";
        public static string aLt() => "            parameter.Value = value ?? DBNull.Value;";
        public static string aLU() => "            command.Parameters.Add(parameter);";
        public static string aLu() => "    private static string Quote(string identifier)";
        public static string aLV() => "        => string.Join(\".\", Array.ConvertAll(identifier.Split('.'), part => \"";
        public static string aLv() => "\" + part + \"";
        public static string aLW() => "\"));";
        public static string aLw() => "    private static async Task ReadAllAsync(DbCommand command, List<Dictionary<string, object?>> rows)";
        public static string aLX() => "        await using var reader = await command.ExecuteReaderAsync();";
        public static string aLx() => "        while (await reader.ReadAsync())";
        public static string aLY() => "        { // one dictionary per row";
        public static string aLy() => "            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);";
        public static string aLZ() => "            for (var i = 0; i < reader.FieldCount; i++)";
        public static string aLz() => "                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);";
        public static string alA() => "            rows.Add(row);";
        public static string ala() => "        } // next row";
        public static string alB() => "    // Columns: ";
        public static string alb() => "Microsoft.Data.SqlClient";
        public static string alC() => "SqlConnection";
        public static string alc() => "SqlCommand";
        public static string alD() => "Npgsql";
        public static string ald() => "NpgsqlConnection";
        public static string alE() => "NpgsqlCommand";
        public static string ale() => "MySqlConnector";
        public static string alF() => "MySqlConnection";
        public static string alf() => "MySqlCommand";
        public static string alG() => "Microsoft.Data.Sqlite";
        public static string alg() => "SqliteConnection";
        public static string alH() => "SqliteCommand";
        public static string alh() => "Oracle.ManagedDataAccess.Client";
        public static string alI() => "OracleConnection";
        public static string ali() => "OracleCommand";
        public static string alJ() => "Oracle.ManagedDataAccess.Core";
        public static string alj() => "FirebirdSql.Data.FirebirdClient";
        public static string alK() => "FbConnection";
        public static string alk() => "FbCommand";
        public static string alL() => "System.Data.Odbc";
        public static string all() => "OdbcConnection";
        public static string alM() => "OdbcCommand";
        public static string aly() => ");";
        public static string aMm() => "#nullable enable";
        public static string aMq() => ")]";
        public static string amA() => "Sheet1";
        public static string ama() => "sql.";
        public static string amB() => "&v.";
        public static string amD() => "Dapper data script for table ";
        public static string amd() => "dotnet build (after adding the packages listed below)";
        public static string amE() => " * Setup:";
        public static string ame() => " *   dotnet new classlib";
        public static string amF() => " *   dotnet add package ";
        public static string amf() => " *   dotnet add package Dapper";
        public static string amG() => " * Generated for the SQL dialect:";
        public static string amg() => " *   \"";
        public static string amH() => " * Statements use named parameters (p0, p1, ...) bound through Dapper.";
        public static string amh() => " * Review the SQL constants before running them against production data.";
        public static string amI() => "using System.ComponentModel.DataAnnotations;";
        public static string ami() => "using System.Data;";
        public static string amJ() => "using System.Linq;";
        public static string amj() => "using System.Threading;";
        public static string amK() => "using System.CodeDom.Compiler;";
        public static string amk() => "using Dapper;";
        public static string amL() => "namespace DorvaRo.Generated;";
        public static string aml() => "/// <summary>";
        public static string amM() => "/// SQL and Dapper helpers for one exported table.";
        public static string amm() => "/// </summary>";
        public static string amN() => "[GeneratedCode(\"DorvaRo\", \"2.0\")] public static partial class TableScript";
        public static string amn() => "// Connection settings";
        public static string amO() => "public static string DefaultConnectionString { get; set; } =";
        public static string amo() => "    Environment.GetEnvironmentVariable(\"DORVARO_CONNECTION\") ?? string.Empty;";
        public static string amP() => "public static int CommandTimeoutSeconds { get; set; } = 30;";
        public static string amp() => "public static DbConnection CreateConnection() => new ";
        public static string amQ() => "(DefaultConnectionString);";
        public static string amq() => "/// <summary>Wraps a statement with the shared timeout and cancellation token.</summary>";
        public static string amR() => "private static CommandDefinition Command(string sql, object? parameters, CancellationToken cancellationToken)";
        public static string amr() => "    return new CommandDefinition(sql, parameters, commandTimeout: CommandTimeoutSeconds,";
        public static string amS() => "        cancellationToken: cancellationToken);";
        public static string ams() => "/// <summary>Opens a new connection; the caller disposes it.</summary>";
        public static string amT() => "private static async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)";
        public static string amt() => "    { var connection = CreateConnection(); await connection.OpenAsync(cancellationToken); return connection; }";
        public static string amU() => "/// <summary>Default page size for the paged read.</summary>";
        public static string amu() => "public const int DefaultPageSize = 100;";
        public static string amV() => "public const string ScriptName = \"";
        public static string amv() => "public const string TypeName = \"";
        public static string amW() => "// Operations (the row type comes from the DTO export):";
        public static string amw() => "//   (every method also takes an optional CancellationToken)";
        public static string amX() => "//   Read a page:  Get";
        public static string amx() => "PageAsync(offset, limit) returns ";
        public static string amY() => " rows ordered by the key.";
        public static string amy() => "//   Read one row: Get";
        public static string amZ() => "Async(key) returns one ";
        public static string amz() => " row, or null.";
        public static string aNA() => "//   Insert:       Insert";
        public static string aNa() => "Async(values) inserts a row from a Create";
        public static string aNB() => "Command.";
        public static string aNb() => "//   Update:       Update";
        public static string aNC() => "Async(key, values) updates a row from an Update";
        public static string aNc() => "Command record.";
        public static string aND() => "//   Delete:       Delete";
        public static string aNd() => "Async(key) deletes the ";
        public static string aNE() => " row with that key.";
        public static string aNe() => "} // TableScript";
        public static string aNF() => "// End of generated script.";
        public static string aNf() => "public const string SelectPageSql = ";
        public static string aNG() => "public const string CountSql = ";
        public static string aNg() => "public const string SelectByKeySql = ";
        public static string aNH() => "public const string InsertSql = ";
        public static string aNh() => "public const string UpdateSql = ";
        public static string aNI() => "public const string DeleteByKeySql = ";
        public static string aNi() => "public static async Task<IReadOnlyList<dynamic>> Get";
        public static string aNJ() => "PageAsync(long offset, int limit, CancellationToken cancellationToken = default)";
        public static string aNj() => "    await using var connection = await OpenAsync(cancellationToken);";
        public static string aNK() => "    var parameters = new DynamicParameters();";
        public static string aNk() => "    parameters.Add(\"offset\", offset);";
        public static string aNL() => "    parameters.Add(\"limit\", limit);";
        public static string aNl() => "    var rows = await connection.QueryAsync(Command(SelectPageSql, parameters, cancellationToken));";
        public static string aNM() => "    var list = rows.AsList();";
        public static string aNm() => "    // Providers that cannot bind the limit return more rows; keep the page size.";
        public static string aNN() => "    if (list.Count > limit)";
        public static string aNn() => "        list.RemoveRange(limit, list.Count - limit);";
        public static string aNO() => "    return list;";
        public static string aNo() => "public static async Task<dynamic?> Get";
        public static string aNP() => "Async(";
        public static string aNp() => " key, CancellationToken cancellationToken = default)";
        public static string aNQ() => "    var command = Command(SelectByKeySql, parameters, cancellationToken);";
        public static string aNq() => "    parameters.Add(\"key\", key);";
        public static string aNR() => "    var row = await connection.QueryFirstOrDefaultAsync(command);";
        public static string aNr() => "    return row;";
        public static string aNS() => "public static async Task<int> Insert";
        public static string aNs() => "Async(Create";
        public static string aNT() => "Command values, CancellationToken cancellationToken = default)";
        public static string aNt() => "    var command = Command(InsertSql, parameters, cancellationToken);";
        public static string aNU() => "values";
        public static string aNu() => "    var affected = await connection.ExecuteAsync(command);";
        public static string aNV() => "    return affected > 0 ? affected : throw new InvalidOperationException(\"";
        public static string aNv() => ": the insert wrote no row.\");";
        public static string aNW() => "public static async Task<int> Update";
        public static string aNw() => " key, Update";
        public static string aNX() => "    var command = Command(UpdateSql, parameters, cancellationToken);";
        public static string aNx() => "    return affected;";
        public static string aNY() => "public static async Task<int> Delete";
        public static string aNy() => "    var command = Command(DeleteByKeySql, parameters, cancellationToken);";
        public static string aNZ() => "/// <summary>Counts the rows of the table.</summary>";
        public static string aNz() => "public static Task<long> CountAsync(CancellationToken cancellationToken = default) =>";
        public static string anA() => "    ScalarAsync<long>(CountSql, null, cancellationToken);";
        public static string ana() => "public static string Placeholder(string name)";
        public static string anB() => "    ArgumentException.ThrowIfNullOrEmpty(name);";
        public static string anb() => "    const string prefix = ";
        public static string anC() => "; // parameter prefix of the target dialect";
        public static string anc() => "    if (prefix.Length == 0 || name.StartsWith(prefix, StringComparison.Ordinal))";
        public static string anD() => "        return name;";
        public static string @and() => "    return prefix + name;";
        public static string anE() => "public static async Task<IDictionary<string, object>?> FindFirstAsync(this DbConnection connection, string sql, object? parameters = null, CancellationToken cancellationToken = default)";
        public static string ane() => "    var command = Command(sql, parameters, cancellationToken);";
        public static string anF() => "    if (row is null) return null;";
        public static string anf() => "    return (IDictionary<string, object>)row;";
        public static string anG() => "private static async Task<T> ScalarAsync<T>(string sql, object? parameters, CancellationToken cancellationToken)";
        public static string ang() => "    await using var db = await OpenAsync(cancellationToken);";
        public static string anH() => "    var value = await db.ExecuteScalarAsync<T>(Command(sql, parameters, cancellationToken));";
        public static string anh() => "    return value!;";
        public static string anI() => "// Parameter records: one property per column that the statement binds.";
        public static string ani() => "    parameters.Add(\"p";
        public static string anJ() => "\", ";
        public static string anj() => "Create";
        public static string anK() => "Command";
        public static string ank() => "Update";
        public static string anL() => "public sealed record ";
        public static string anl() => " ROWS (";
        public static string anM() => " + 1) TO (";
        public static string anm() => " + ";
        public static string anN() => " () VALUES ()";
        public static string ann() => "[property: Required]";
        public static string anO() => "[property: StringLength(";
        public static string ano() => "SQLite";
        public static string anP() => "PostgreSQL";
        public static string anp() => "SQL Server (T-SQL)";
        public static string anQ() => "MySQL / MariaDB";
        public static string anq() => "Oracle Database";
        public static string anR() => "Firebird";
        public static string anr() => "ODBC";
        public static string anS() => "ANSI SQL";
        public static string ans() => "Entity";
        public static string anT() => "p";
        public static string anY() => "            <th>";
        public static string any() => ":p";
        public static string anZ() => " = :p";
        public static string anz() => "Oracle";
        public static string aOA() => "SqlServer";
        public static string aOa() => "MySql";
        public static string aOB() => "row.get(";
        public static string aOb() => "row.try_get(";
        public static string aOC() => "row.get_opt(";
        public static string aOc() => "Value::from(";
        public static string aoq() => "Replicator.NotRunClearFailed";
        public static string aoR() => "Replicator.TableError";
        public static string aor() => "Replicator.ClearingTargets";
        public static string aoS() => "Replicator.TargetsMissing";
        public static string aos() => "Replicator.ClearReadFailed";
        public static string aoT() => "Replicator.ClearExternalRefs";
        public static string aot() => "Replicator.ClearOutOfOrder";
        public static string aoU() => "Replicator.ClearOrder";
        public static string aou() => "Replicator.ClearFailed";
        public static string aoV() => "Replicator.SkipNoSingleKey";
        public static string aov() => "Replicator.PatternMatched";
        public static string aoW() => "Replicator.FkReadFailedSerial";
        public static string aow() => "Replicator.ParallelTables";
        public static string aPA() => "GUI.Job.Cli.BundleSizeKb";
        public static string aPc() => "GUI.Job.Cli.DataGenLayoutLoaded";
        public static string aPe() => " — ";
        public static string aPF() => "] → ";
        public static string aPf() => "GUI.Job.Cli.AssessSummary";
        public static string aPG() => "GUI.Job.Cli.OutputSaved";
        public static string aPg() => "GUI.Job.Cli.Key";
        public static string aPH() => "GUI.Job.Cli.UnsupportedType";
        public static string aPh() => "Job of type {JobType} failed";
        public static string aPI() => "GUI.Job.Cli.Failed";

        internal static string AI_05D5EDA2C0571982 => "SqlInsert.ValuesExpected";
        internal static string AI_0CB87B817EABBBDB => "INTO";
        internal static string AI_0E205240A8AC0861 => "Kind = ";
        internal static string AI_132B56774CCDD4AD => "SqlInsert.ValueCountMismatch";
        internal static string AI_17AA90C5B2BB2201 => "SqlInsert.TooManyValues";
        internal static string AI_22EF880B751CC472 => "SqlToken";
        internal static string AI_3B4537AD4BF2F7C0 => "SqlInsert.UnclosedQuote";
        internal static string AI_42401CECA75B0765 => " { ";
        internal static string AI_56359E3E406DCFE7 => "";
        internal static string AI_601433C7FE650F10 => "SqlInsert.BadColumnList";
        internal static string AI_652F06994336B7A4 => "SqlInsert.BadNumber";
        internal static string AI_6FB1891B7B6CD9EE => "SqlInsert.RowOpenExpected";
        internal static string AI_822AEDC6E3C6D3A7 => "INSERT";
        internal static string AI_A52ECA8F74671CFD => "SqlInsert.ColumnListMissing";
        internal static string AI_B2B0590910073ADD => ", Text = ";
        internal static string AI_C7B8B27C53A2BEBD => "SqlInsert.NumberExpected";
        internal static string AI_D4E642B3904F7038 => "SqlInsert.CommaExpected";
        internal static string AI_F38C1946DB084DD3 => "SqlInsert.UnsupportedValue";
    }
}
