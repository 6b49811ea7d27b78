/*
 * Drives the program's report commands end to end. Each test opens a logged-in Page and sends one
 * command (Export, ExportThumb, PrintDesign, PrintBillToPdf, TagMaterialDownloadFile, PrintBill or
 * PrintList), then checks what follows. That may be files written to the current directory or to
 * the server's DataDir, the text shown by a designer or viewer control, or the reply. Because the
 * program acts on its own UI thread and in its own time, forms are found and driven through OnGui
 * and every effect is polled with WaitFor. Columns and Records describe one list report that both
 * Export and PrintList must render, and AssertListReport checks that rendering. Tests close the
 * forms they open, so later Find and FindForm calls don't pick up stale ones.
 */
using EvdeZa.Report;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvdeZa.Tests
{
    [Collection("Program")]
    public class ReportTests
    {
        // Seeded in stubs/ErpServer/data.json: the sales order style and its bill, the tag material style and its bills.
        const string Order = "a22ee9b6-29e5-4edc-abe1-e5a9449f2124";
        const string OrderBill = "b52ada35-b10d-46cf-bcfb-a5b8ea0846d7";
        const string Tag = "bebff7a6-ba21-4710-b095-f1a088de77da";
        const string TagBill1 = "c229aa3f-d093-4200-9ff7-e89fde1fa32b";
        const string TagBill2 = "a202b766-f414-4f3b-9df1-b91aa72545f0";
        /// <summary>
        /// Sent as the template URL for the Order style and also fetched by LoadTemplate, to read
        /// back what the designer saved.
        /// </summary>
        const string OrderUrl = "/Sys/ReportStyle/Load?reportId=" + Order;

        /// <summary>
        /// The group with Items must flatten into its Color and Size children. Cost is hidden, so
        /// its header and values must not appear. ShipDate must lose its time part through Format,
        /// and Pic is an image column whose path gets the server's address.
        /// </summary>
        static readonly object[] Columns =
        {
            new { DataIndex = "Code", Text = "货号", Width = 100 },
            new { Text = "规格", Items = new object[] { new { DataIndex = "Color", Text = "颜色", Width = 50 }, new { DataIndex = "Size", Text = "尺码", Width = 50 } } },
            new { DataIndex = "Cost", Text = "成本", Width = 50, DataType = "float", Hidden = true },
            new { DataIndex = "ShipDate", Text = "发货日期", Width = 80, DataType = "date", Format = "yyyy-MM-dd" },
            new { DataIndex = "Pic", Text = "图片", Width = 80, IsImage = true },
        };

        /// <summary>
        /// K-100 has a relative picture path and K-200 an empty one; both ShipDate values carry a
        /// time that the yyyy-MM-dd format drops.
        /// </summary>
        const string Records = "[{\"Code\":\"K-100\",\"Color\":\"藏青\",\"Size\":\"XL\",\"Cost\":12.34,\"ShipDate\":\"2024-06-01T08:30:00\",\"Pic\":\"/Files/k100.png\"},"
            + "{\"Code\":\"K-200\",\"Color\":\"米白\",\"Size\":\"M\",\"Cost\":8.5,\"ShipDate\":\"2024-06-02T00:00:00\",\"Pic\":\"\"}]";

        private readonly ProgramFixture _fixture;

        public ReportTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Export_WritesTitleVisibleColumnsRecordsAndImageLinks_ThenCloses()
        {
            // Deleted first so that ReadWritten can't match a file left by an earlier run; Export
            // writes it to the current directory under its Title.
            File.Delete("出货清单.xlsx");
            using (var page = _fixture.OpenPage().Login())
            {
                page.SendOnly("Export", new { Title = "出货清单", ReportGrfUrl = OrderUrl, ReportInfo = Columns, PrintData = Records });
                // K-200 is the last record, so its presence means the whole sheet has been written
                // before the content is checked.
                AssertListReport(ReadWritten("出货清单.xlsx", "K-200"));
                // WaitFor needs a non-null result to stop, so a missing form is mapped to "closed"
                // and an open one to null; f => true accepts any ExportForm.
                Assert.NotNull(ProgramFixture.WaitFor(() => Find<ExportForm>(f => true) == null ? "closed" : null));
            }
        }

        [Fact]
        public void ExportThumb_StacksTheDisplayFieldsInTheTemplatesColumn()
        {
            File.Delete("图库.xls");
            using (var page = _fixture.OpenPage().Login())
            {
                page.SendOnly("ExportThumb", new
                {
                    Title = "图库",
                    ReportGrfUrl = OrderUrl,
                    ReportInfo = new { DisplayFields = new[] { new { DataIndex = "StyleNo", Text = "款号" }, new { DataIndex = "Memo", Text = "备注" } } },
                    PrintData = "[{\"Code\":\"T-1\",\"StyleNo\":\"ST-88\",\"Memo\":\"加厚款\"},{\"Code\":\"T-2\",\"StyleNo\":\"ST-99\",\"Memo\":\"薄款\"}]",
                });
                // Each record's row starts with its Code followed by the DisplayFields values,
                // joined with spaces in one cell, then a tab.
                Assert.Matches("\nT-1 ST-88 加厚款\t.*\r?\nT-2 ST-99 薄款\t", ReadWritten("图库.xls", "T-2"));
            }
        }

        [Fact]
        public void PrintDesign_AddsParamsOnceAndNonIdFields_AndSavesTheTemplate()
        {
            // The server stores the saved template here; it is deleted in finally so later tests
            // load the seeded style again.
            var stored = Path.Combine(_fixture.DataDir, "reportstyles", Order + ".json");
            PrintDesignForm form = null, unknown = null;
            try
            {
                using (var page = _fixture.OpenPage().Login())
                {
                    page.SendOnly("PrintDesign", new { ReportStyleUrl = OrderUrl, ReportStyleId = Order, ReportStyleName = "销售订单" });
                    form = _fixture.FindForm<PrintDesignForm>();
                    // The field line appears only once the template has loaded into the designer.
                    WaitText(form, "axGRDesigner1", "编码 (grftString) Code");
                    var sources = Control<ComboBox>(form, "comboBoxReportSource");
                    // Sources arrive after the form opens; an empty join means none yet, so the
                    // poll continues.
                    Assert.Equal("销售订单主表,销售订单明细", ProgramFixture.WaitFor(() =>
                    {
                        string names = null;
                        _fixture.OnGui(() => names = string.Join(",", sources.Items.Cast<ReportSourceModel>().Select(s => s.SourceName)));
                        return names != "" ? names : null;
                    }));

                    // Generating parameters twice must not duplicate them: the count below expects
                    // each of BillNo, CustomerName and Printer exactly once.
                    Click(form, "buttonGenParam");
                    WaitText(form, "axGRDesigner1", "  CustomerName (grftString)");
                    Click(form, "buttonGenParam");
                    // Index 0 picks the first source before fields are generated from it.
                    _fixture.OnGui(() => sources.SelectedIndex = 0);
                    Click(form, "buttonGenField");
                    WaitText(form, "axGRDesigner1", "客户 (grftString) CustomerName");
                    Thread.Sleep(500); // lets the second 生成参数 finish
                    var text = WaitText(form, "axGRDesigner1", "单号 (grftString) BillNo");
                    Assert.Contains("日期 (grftDateTime) OrderDate", text);
                    // Parameter lines start with two spaces and the name, so "(?m)^" with two
                    // spaces counts only parameters, not fields.
                    Assert.Equal(3, Regex.Matches(text, "(?m)^  (BillNo|CustomerName|Printer) \\(").Count);
                    // ID and audit columns of the source are not turned into fields.
                    Assert.DoesNotMatch("UUID|CustomerId|CreateBy", text);

                    Click(form, "buttonSave");
                    // Polls the server until the stored template includes the generated OrderDate
                    // field, meaning the save reached it.
                    var template = ProgramFixture.WaitFor(() => { var t = LoadTemplate(); return t.Contains("OrderDate") ? JObject.Parse(t) : null; });
                    Assert.Equal("Master", (string)template["DetailGrid"]["XmlTableName"]);
                    Assert.Equal("BillNo,Printer,CustomerName", string.Join(",", template["Parameters"].Select(p => p["Name"])));
                    // The template's own fields come first, then the generated ones in source
                    // order.
                    Assert.Equal("Code,Name,Qty,Price,Amount,BillNo,CustomerName,OrderDate", string.Join(",", template["DetailGrid"]["Fields"].Select(f => f["DBFieldName"])));
                    // Success is told in a separate form whose label carries the message.
                    Assert.NotNull(ProgramFixture.WaitFor(() => Find<Form>(f => f.Controls.OfType<Label>().Any(l => l.Text.Contains("保存成功")))));

                    // A save that the server refuses is told, with its message.
                    page.SendOnly("PrintDesign", new { ReportStyleUrl = OrderUrl, ReportStyleId = Guid.Empty, ReportStyleName = "未知" });
                    // f != form tells the second designer apart from the first, which is still
                    // open.
                    unknown = ProgramFixture.WaitFor(() => Find<PrintDesignForm>(f => f != form));
                    WaitText(unknown, "axGRDesigner1", "编码 (grftString) Code");
                    Click(unknown, "buttonSave");
                    Assert.NotNull(ProgramFixture.WaitFor(() => Find<Form>(f => f.Controls.OfType<Label>().Any(l => l.Text.Contains("报表:未知保存失败！报表样式不存在")))));
                }
            }
            finally
            {
                // Closing in finally means a failed assertion doesn't leave designers open for the
                // following tests' FindForm.
                foreach (var opened in new[] { form, unknown }.Where(f => f != null))
                {
                    _fixture.OnGui(opened.Close);
                }
                File.Delete(stored);
            }
        }

        [Fact]
        public void PrintBillToPdf_UploadsTheBillsPdfWithParams_AndRepliesTheServersAnswer()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                // Send waits for the reply, because the command answers only after the upload.
                var reply = JObject.Parse(page.Send("PrintBillToPdf", new { Param = new { ReportStyleId = Order, BillId = OrderBill, UpLoadUrl = "/Files/Upload", Title = "SO-2024-0001", UpLoadParams = new { folder = "bills" } } }));
                Assert.True((bool)reply["Success"]);
                // Each upload leaves an upload.json of its query and files; the one whose billId
                // query is this bill is picked, and Single fails if there are several or none.
                var upload = Directory.GetFiles(Path.Combine(_fixture.DataDir, "uploads"), "upload.json", SearchOption.AllDirectories)
                    .Select(f => JObject.Parse(File.ReadAllText(f))).Single(u => (string)u["Query"]["billId"] == OrderBill);
                Assert.Equal("bills", (string)upload["Query"]["folder"]);
                // The uploaded file is named after Title with ".pdf" appended.
                Assert.Equal("SO-2024-0001.pdf", (string)upload["Files"][0]["FileName"]);
                // The template's header and columns, and only this bill's records.
                Assert.Matches("^销售订单\r?\n编码\t名称\t数量\t单价\t金额\r?\nA001\t纯棉T恤\t10\t25.50\t255.00\r?\nA002\t牛仔裤[^\n]*\n$",
                    File.ReadAllText(Path.Combine(_fixture.DataDir, (string)upload["Files"][0]["Path"])));

                // The server's refusal and message come back to the page.
                reply = JObject.Parse(page.Send("PrintBillToPdf", new { Param = new { ReportStyleId = Order, BillId = OrderBill, UpLoadUrl = "/Sys/ReportStyle/Upload", Title = "x", UpLoadParams = new { reportId = Guid.Empty } } }));
                Assert.False((bool)reply["Success"]);
                // StartsWith, because the message may carry more after the server's text.
                Assert.StartsWith("报表样式不存在", (string)reply["ErrorMessage"]);

                // A bill whose data the server doesn't give ends with its message.
                reply = JObject.Parse(page.Send("PrintBillToPdf", new { Param = new { ReportStyleId = Guid.Empty, BillId = OrderBill, UpLoadUrl = "/Files/Upload", Title = "y" } }));
                // With Guid.Empty as the style, the bill data isn't given and the reply carries
                // this message.
                Assert.Equal("参数不正确:reportId或ids", (string)reply["ErrorMessage"]);
            }
        }

        [Fact]
        public void TagMaterialDownloadFile_UploadsOnePdfPerBill()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                // One parameter per bill, all with the same style; each bill's upload lands in its
                // own folder.
                var bills = new[] { TagBill1, TagBill2 }.Select(b => new { ReportStyleId = Tag, ReportStyleName = "标签物料效果确认单", BillId = b });
                Assert.Equal("{\"Success\":true,\"ErrorMessage\":null}", page.Send("TagMaterialDownloadFile", new { Params = bills }));
                // Reads the bill's upload folder, checks that its uuid query names the bill, and
                // returns the PDF file's content as text.
                string Pdf(string bill)
                {
                    var dir = Path.Combine(_fixture.DataDir, "uploads", "TagMaterialEffectsCheck", bill);
                    Assert.Equal(bill, (string)JObject.Parse(File.ReadAllText(Path.Combine(dir, "upload.json")))["Query"]["uuid"]);
                    return File.ReadAllText(Path.Combine(dir, bill + ".pdf"));
                }
                // A title line, one line left unchecked, then exactly the first bill's two
                // records.
                Assert.Matches("^标签物料效果确认单\r?\n.*\r?\nTAG-01\t织唛\t黑\t500\r?\nTAG-02\t吊牌\t白\t500\r?\n$", Pdf(TagBill1));
                Assert.Contains("TAG-03\t洗水唛", Pdf(TagBill2));
                // A Guid.Empty style fails the whole call with the same message that
                // PrintBillToPdf gives.
                Assert.Equal("{\"Success\":false,\"ErrorMessage\":\"参数不正确:reportId或ids\"}",
                    page.Send("TagMaterialDownloadFile", new { Params = new[] { new { ReportStyleId = Guid.Empty, ReportStyleName = "x", BillId = TagBill1 } } }));
            }
        }

        [Fact]
        public void PrintBill_PreviewsPrintsLogsBacksUp_AndDesignsOnlyWhenEditable()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                // Both calls send the same bill and differ only in CanEdit; ReportInfoDicts
                // supplies values the viewer shows as name: value lines.
                object Bill(bool canEdit) => new
                {
                    PrintData = "{\"Master\":[{\"BillNo\":\"SO-2024-0001\"}],\"Table\":[{\"Code\":\"A001\",\"Name\":\"纯棉T恤\",\"Qty\":10,\"Price\":25.5,\"Amount\":255}]}",
                    ReportStyleUrl = OrderUrl, ReportStyleName = "销售订单", ReportStyleId = Order, CanEdit = canEdit, FuncCode = "SO01",
                    PrintLogUrl = "/Sys/PrintLog/Add", ReportInfoDicts = new Dictionary<string, string> { { "BillNo", "SO-2024-0001" }, { "Printer", "张三" }, { "Other", "x" } },
                };
                page.SendOnly("PrintBill", Bill(true));
                var form = _fixture.FindForm<PrintBillForm>();
                // Price 25.5 must show as 25.50 and Amount 255 as 255.00.
                var text = WaitText(form, "axGRPrintViewer1", "A001\t纯棉T恤\t10\t25.50\t255.00");
                Assert.Contains("BillNo: SO-2024-0001", text);
                Assert.Contains("Printer: 张三", text);

                Click(form, "buttonPrint");
                // Printing adds a line with the style's id, its name and FuncCode to the server's
                // print log.
                ReadWritten(Path.Combine(_fixture.DataDir, "printlog.txt"), "ReportStyleId=" + Order + "\tReportStyleName=销售订单\tFuncCode=SO01");
                // The backup folder appears only on the first print, hence the existence check;
                // config.json turned backups on and pointed them at BackupDir.
                var backup = ProgramFixture.WaitFor(() => Directory.Exists(_fixture.BackupDir) ? Directory.GetFiles(_fixture.BackupDir, "销售订单_*.pdf").FirstOrDefault() : null);
                Assert.Contains("BillNo: SO-2024-0001", ReadWritten(backup, "A001\t纯棉T恤"));

                // The assertion runs inside OnGui, which throws any failure again on the test
                // thread.
                _fixture.OnGui(() => Assert.True(Control<Button>(form, "buttonDesign").Visible));
                Click(form, "buttonDesign");
                var designer = _fixture.FindForm<PrintDesignForm>();
                WaitText(designer, "axGRDesigner1", "编码 (grftString) Code");
                _fixture.OnGui(designer.Close);
                _fixture.OnGui(form.Close);

                page.SendOnly("PrintBill", Bill(false));
                // f != form keeps the closed first viewer from being taken for the new one.
                form = ProgramFixture.WaitFor(() => Find<PrintBillForm>(f => f != form));
                _fixture.OnGui(() => Assert.False(Control<Button>(form, "buttonDesign").Visible));
                _fixture.OnGui(form.Close);
            }
        }

        [Fact]
        public void PrintList_PreviewsTitleVisibleColumnsAndRecords_AndPrints()
        {
            using (var page = _fixture.OpenPage().Login())
            {
                // PrintList also carries AuthKey, which the other list command doesn't.
                page.SendOnly("PrintList", new { Title = "库存清单", ReportInfo = Columns, PrintData = Records, AuthKey = ProgramFixture.AuthKey });
                var form = _fixture.FindForm<PrintListForm>();
                var text = WaitText(form, "axGRPrintViewer1", "K-200");
                // The title comes before everything else in the viewer.
                Assert.StartsWith("库存清单", text);
                AssertListReport(text);
                Click(form, "buttonPrint");
                _fixture.OnGui(form.Close);
            }
        }

        /// <summary>
        /// The header follows Columns, with the group replaced by its children and the hidden Cost
        /// gone, along with its 12.34 value. Dates are cut to yyyy-MM-dd. A relative image path is
        /// prefixed with BaseUrl; "/+" lets one or more slashes join them.
        /// </summary>
        static void AssertListReport(string text)
        {
            Assert.Contains("货号\t颜色\t尺码\t发货日期\t图片", text);
            Assert.DoesNotContain("成本", text);
            Assert.DoesNotContain("12.34", text);
            Assert.Matches("K-100\t藏青\tXL\t2024-06-01\t" + Regex.Escape(ProgramFixture.BaseUrl) + "/+Files/k100.png", text);
            // A blank image stays blank.
            Assert.Matches("(?m)K-200\t米白\tM\t2024-06-02\t\r?$", text);
        }

        /// <summary>
        /// Polls until the file exists and contains expected. An IOException while the writer still
        /// holds the file counts as not yet. After 20 seconds the test fails, naming the path.
        /// </summary>
        static string ReadWritten(string path, string expected)
        {
            var text = ProgramFixture.WaitFor(() =>
            {
                try
                {
                    var written = File.Exists(path) ? File.ReadAllText(path) : "";
                    return written.Contains(expected) ? written : null;
                }
                catch (IOException)
                {
                    return null;
                }
            });
            Assert.True(text != null, path + " lacks " + expected);
            return text;
        }

        /// <summary>
        /// Logs in to the server with the auth-Key header; the cookie container carries the session
        /// cookie to the GET of the stored template. Result blocks until each call completes.
        /// </summary>
        static string LoadTemplate()
        {
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
            {
                var login = new HttpRequestMessage(HttpMethod.Post, ProgramFixture.BaseUrl + "/Sys/Default/LoginByToken");
                login.Headers.Add("auth-Key", ProgramFixture.AuthKey);
                client.SendAsync(login).Result.EnsureSuccessStatusCode();
                return client.GetStringAsync(ProgramFixture.BaseUrl + OrderUrl).Result;
            }
        }

        /// <summary>
        /// Looks once without waiting, and returns null if no open form of type T matches.
        /// </summary>
        T Find<T>(Func<T, bool> match) where T : Form
        {
            T form = null;
            _fixture.OnGui(() => form = Application.OpenForms.OfType<T>().FirstOrDefault(match));
            return form;
        }

        static T Control<T>(Form form, string name) where T : Control
        {
            // The search includes nested controls; Single throws unless exactly one control has
            // the name.
            return (T)form.Controls.Find(name, true).Single();
        }

        void Click(Form form, string button)
        {
            _fixture.OnGui(() => Control<Button>(form, button).PerformClick());
        }

        string WaitText(Form form, string control, string expected)
        {
            var text = ProgramFixture.WaitFor(() =>
            {
                string shown = null;
                // The designer and viewer controls show their content as the Text of their first
                // child control.
                _fixture.OnGui(() => shown = Control<Control>(form, control).Controls[0].Text);
                return shown.Contains(expected) ? shown : null;
            });
            // After 20 seconds without the text, the test fails, naming what was expected.
            Assert.True(text != null, "not shown: " + expected);
            return text;
        }
    }
}
