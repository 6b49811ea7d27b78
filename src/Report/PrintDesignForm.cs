/*
 * Hosts a report designer ActiveX control in a Windows Forms window and syncs the report layout it
 * edits with a server, using the session's HTTP client. The designer and every handler share the
 * single `_report` object. Loading the form first pulls the layout into it, then fills the source
 * combo box from the server. The buttons can add server-supplied parameters and detail fields,
 * save the layout back, upload a file, or download one. After any change to `_report`, the
 * designer must be reloaded, and before reading it, designer edits must be posted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using gregn6Lib;
using Axgrdes6Lib;
using EvdeZa.Service;
using EvdeZa.Util;
using EvdeZa.View;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rundong.Infrastructure;

namespace EvdeZa.Report
{
	public class PrintDesignForm : Form
	{
		/// <summary>
		/// The report object bound to the designer, so loads, field edits and saves all act on what
		/// the user sees once the designer is reloaded.
		/// </summary>
		private readonly GridppReport _report = new GridppReportClass();
		private readonly string _sessionId;
		private readonly PrintDesignModel _designModel;
		/// <summary>
		/// The session's base URL, kept because `LoadFromURL` needs absolute URLs and does not go
		/// through the session's `HttpClient`.
		/// </summary>
		private readonly string _hostName;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonSave;
		private System.Windows.Forms.Button buttonUpload;
		private System.Windows.Forms.Button buttonDownload;
		private System.Windows.Forms.ComboBox comboBoxReportSource;
		private System.Windows.Forms.Button buttonGenParam;
		private System.Windows.Forms.Button buttonGenField;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private Axgrdes6Lib.AxGRDesigner axGRDesigner1;

		/// <summary>
		/// Runs first through `this()` from the public constructor, so the designer is bound to
		/// `_report` and its language set before the model and session are stored.
		/// </summary>
		private PrintDesignForm()
		{
			this.InitializeComponent();
			_report.Language = Extensions.GetCurrentLanguageForReport(this);
			axGRDesigner1.Report = _report;
			axGRDesigner1.UpdateLanguage();
		}

		public PrintDesignForm(PrintDesignModel model, string sessionId) : this()
		{
			Ensure.NotNull(model, "model");
			_sessionId = sessionId;
			// Derived once here from the session id; `LoadReportStyle` prefixes it to every layout
			// URL.
			_hostName = HttpClientFactory.Instance.GetBaseUrl(sessionId);
			_designModel = model;
		}

		private void PrintDesignForm_Load(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Maximized;
			LocalizationHelper.SetFormText(this, null);
			// Returns at once, because the loading work runs as a task through `RunTaskAsync`.
			PrintDesign(_designModel);
		}


		private void PrintDesignForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			// The designer control is disposed here, since `Dispose` below only handles
			// `components`.
			axGRDesigner1.Dispose();
		}

		/// <summary>
		/// Loads the layout first, then posts the report id and reads the source list from the
		/// `result` field of the JSON reply. The list is bound on the UI thread, because the
		/// continuation may run elsewhere.
		/// </summary>
		private void PrintDesign(PrintDesignModel model)
		{
			UtilHelper.RunTaskAsync(async () =>
			{
				await LoadReportStyle();
				var httpClient = HttpClientFactory.Instance.GetHttpClient(_sessionId);
				var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
				{
					new KeyValuePair<string, string>("reportId", model.ReportStyleId.ToString()),
				});
				using (var response = await httpClient.PostAsync("/Sys/ReportStyle/GetReportSourceList", param))
				{
					string content = await response.Content.ReadAsStringAsync();
					JObject jsonObj = (JObject)JsonConvert.DeserializeObject(content);
					List<ReportSourceModel> sourceList = jsonObj["result"].ToObject<List<ReportSourceModel>>();
					this.InvokeIfRequired(() =>
					{
						SetReportSourceList(sourceList);
					});
				}
			});
		}

		/// <summary>
		/// Each source's `UUID` becomes the combo value, which `buttonGenField_Click` sends as
		/// `reportSourceId`. That handler also casts `SelectedItem` back to `ReportSourceModel` to
		/// read its `XMLTableName`.
		/// </summary>
		private void SetReportSourceList(List<ReportSourceModel> list)
		{
			comboBoxReportSource.DataSource = list;
			comboBoxReportSource.ValueMember = "UUID";
			comboBoxReportSource.DisplayMember = "SourceName";
		}

		private async void buttonGenParam_Click(object sender, EventArgs e)
		{
			var httpClient = HttpClientFactory.Instance.GetHttpClient(_sessionId);
			var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("reportId", _designModel.ReportStyleId.ToString()),
			});
			using (var response = await httpClient.PostAsync("/Sys/ReportStyle/GetParamFields", param))
			{
				string content = await response.Content.ReadAsStringAsync();
				JObject jsonObj = (JObject)JsonConvert.DeserializeObject(content);
				List<ReportParamModel> list = jsonObj["result"].ToObject<List<ReportParamModel>>();
				// Only parameters whose `Value` is not already a report parameter are added, so
				// repeated clicks create no duplicates.
				foreach (var model in list.Where(t => _report.ParameterByName(t.Value) == null))
				{
					_report.AddParameter(model.Value, model.GRFieldType);
				}
				axGRDesigner1.Reload();
			}
		}

		private async void buttonGenField_Click(object sender, EventArgs e)
		{
			object reportSourceId = comboBoxReportSource.SelectedValue;
			var reportSource = (ReportSourceModel) comboBoxReportSource.SelectedItem;
			// With nothing selected, for example when the source list is empty, the click does
			// nothing.
			if (reportSourceId != null)
			{
				var httpClient = HttpClientFactory.Instance.GetHttpClient(_sessionId);
				var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
				{
					new KeyValuePair<string, string>("reportId", _designModel.ReportStyleId.ToString()),
					new KeyValuePair<string, string>("reportSourceId", reportSourceId.ToString()),
				});
				using (var response = await httpClient.PostAsync("/Sys/ReportStyle/GetSourceFields", param))
				{
					string content = await response.Content.ReadAsStringAsync();
					JObject jsonObj = (JObject)JsonConvert.DeserializeObject(content);
					List<ReportParamModel> list = jsonObj["result"].ToObject<List<ReportParamModel>>();
					SetReportFields(list, reportSource.XMLTableName);
				}
			}
		}

		private void SetReportFields(List<ReportParamModel> fields, string xmlTableName)
		{
			var regex = new Regex("(.+?Id)");
			// Copies pending designer edits into the report before it is changed, so those edits
			// survive the `Reload` at the end.
			axGRDesigner1.Post();
			// Walks backwards so removing an item does not shift the next one past the index. The
			// regex needs at least one character before "Id": "OrderId" is dropped, while "Id"
			// alone and "Name" are kept.
			for (var i = fields.Count - 1; i >= 0; i--)
			{
				if (regex.IsMatch(fields[i].Value) || fields[i].Value == "UUID" || fields[i].Value == "CreateBy" || fields[i].Value == "UpdateBy")
				{
					fields.Remove(fields[i]);
				}
			}

			var currentReport = _report;
			var subReportName = axGRDesigner1.DesigningSubReportName;
			// When the designer is inside a subreport, fields go to that subreport's report. If
			// its path cannot be resolved, a message is shown and nothing changes.
			if (!string.IsNullOrEmpty(subReportName))
			{
				var subReport = GetSubReport(axGRDesigner1.DesigningSubReportName);
				if (subReport == null)
				{
					UtilHelper.ShowMsg(this, "未找到子报表:" + subReportName + ",请保存后重试！", "星桥");
					return;
				}
				currentReport = subReport.Report;
			}

			currentReport.Font.Name = "Microsoft YaHei";
			if (currentReport.DetailGrid == null)
			{
				currentReport.InsertDetailGrid();
			}
			// Fields are matched by their display `Text`, and a missing one is added to the detail
			// grid's recordset under that name. `Value` becomes the database field name, and a
			// script is set only when one is given.
			for (var i = 0; i < fields.Count; i++)
			{
				var f = currentReport.FieldByName(fields[i].Text);
				if (f == null)
				{
					f = currentReport.DetailGrid.Recordset.AddField(fields[i].Text, fields[i].GRFieldType);
				}
				currentReport.DetailGrid.Recordset.XmlTableName = xmlTableName;
				f.Tag = fields[i].Text;
				f.DBFieldName = fields[i].Value;
				if (!string.IsNullOrEmpty(fields[i].JScript))
				{
					f.GetDisplayTextScript = fields[i].JScript;
				}
			}
			// `Reload` leaves any subreport the user was in, so the designer re-enters it to keep
			// the user's place.
			axGRDesigner1.Reload();
			if (!string.IsNullOrEmpty(subReportName))
			{
				axGRDesigner1.EnterSubReport(subReportName);
			}
		}
		
		/// <summary>
		/// Resolves a newline-separated path, one subreport control name per level. For "A\nB",
		/// control A is found in `_report`, then B in A's report, and B is returned. It returns
		/// null if any level is missing or the path has no names.
		/// </summary>
		private IGRSubReport GetSubReport(string subName)
		{
			var arr = subName.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
			IGridppReport report = _report;
			IGRSubReport subReport = null;
			foreach (var name in arr)
			{
				subReport = report.ControlByName(name)?.AsSubReport;
				if (subReport == null)
				{
					return null;
				}
				report = subReport.Report;
			}
			return subReport;
		}

		private void buttonSave_Click(object sender, EventArgs e)
		{
			// Posting and serializing happen on the UI thread before the task starts; the layout
			// text is sent as UTF-8.
			axGRDesigner1.Post();
			string reportData = _report.SaveToStr();
			UtilHelper.RunTaskAsync(async () =>
			{
				using (var response = await HttpClientFactory.Instance.GetHttpClient(_sessionId).PostAsync($"/Sys/ReportStyle/Save?reportId={_designModel.ReportStyleId}", new StringContent(reportData, Encoding.UTF8)))
				{
					string content = await response.Content.ReadAsStringAsync();
					// The designer reloads from the server only on success. On failure the server's
					// message is shown.
					if ((bool)JToken.Parse(content)["success"])
					{
						UtilHelper.RunOnGui(() => new Notification("报表:" + _designModel.ReportStyleName + "保存成功！."));
						await LoadReportStyle();
					}
					else
					{
						UtilHelper.RunOnGui(() => new Notification("报表:" + _designModel.ReportStyleName + "保存失败！" + JToken.Parse(content)["errorMessage"]));
					}
				}
			});
		}

		private async void buttonDownload_Click(object sender, EventArgs e)
		{
			saveFileDialog1.Filter = "grf files (*.grf)|*.grf";
			saveFileDialog1.FileName = UtilHelper.GetFixedFileName(_designModel.ReportStyleName + ".grf");
			if (saveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				var saveName = System.IO.Path.GetFileName(saveFileDialog1.FileName);
				var client = new ProgressHttpClient(_sessionId, false);
				// A timestamp is appended to the URL before downloading to the chosen file.
				await client.HttpClient.Download(UtilHelper.AppendTimestamp(_designModel.ReportStyleUrl), saveFileDialog1.FileName);
				UtilHelper.RunOnGui(() => new Notification("报表:" + saveName + "下载成功！."));
			}
		}

		private async void buttonUpload_Click(object sender, EventArgs e)
		{
			var fileDialog = new OpenFileDialog
			{
				Filter = "grf files (*.grf)|*.grf"
			};
			if (fileDialog.ShowDialog() == DialogResult.OK)
			{
				var fileName = fileDialog.FileName;
				var httpClient = new ProgressHttpClient(_sessionId, true);
				var url = "/Sys/ReportStyle/Upload?reportId=" + _designModel.ReportStyleId;
				await httpClient.HttpClient.Upload(url, fileName);
				// Reloads from the server so the designer shows the layout just uploaded.
				await LoadReportStyle();
			}
		}
		
		private async Task LoadReportStyle()
		{
			// The token is awaited before switching to the UI thread, where the report object is
			// used.
			var authKey = await HttpClientFactory.Instance.GetTokenAsync(_sessionId);
			this.InvokeIfRequired(() =>
			{
				_report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + "/Sys/ReportStyle/Logout"));
				// The Logout URL is loaded first, then the layout URL with the auth key. The key
				// is joined with "&", which relies on `ReportStyleUrl` already carrying a query
				// string.
				_report.LoadFromURL(UtilHelper.AppendTimestamp(_hostName + _designModel.ReportStyleUrl + "&auth-Key=" + authKey));
				axGRDesigner1.Reload();
			});
		}

		private void PrintDesignForm_Shown(object sender, EventArgs e)
		{
			TopMost = true;
			// With move and resize ignored, this only raises the window into the topmost layer,
			// matching `TopMost` above.
			UtilHelper.SetWindowPos(this.Handle, -1, 0, 0, 0, 0, SetWindowPosFlags.IgnoreResize | SetWindowPosFlags.IgnoreMove);
		}
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintDesignForm));
			this.buttonSave = new System.Windows.Forms.Button();
			this.buttonUpload = new System.Windows.Forms.Button();
			this.buttonDownload = new System.Windows.Forms.Button();
			this.buttonGenParam = new System.Windows.Forms.Button();
			this.buttonGenField = new System.Windows.Forms.Button();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.axGRDesigner1 = new Axgrdes6Lib.AxGRDesigner();
			this.comboBoxReportSource = new System.Windows.Forms.ComboBox();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.axGRDesigner1)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonSave
			// 
			this.buttonSave.Location = new System.Drawing.Point(8, 3);
			this.buttonSave.Name = "buttonSave";
			this.buttonSave.Size = new System.Drawing.Size(75, 23);
			this.buttonSave.TabIndex = 11;
			this.buttonSave.Text = "保存";
			this.buttonSave.UseVisualStyleBackColor = true;
			this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
			// 
			// buttonUpload
			// 
			this.buttonUpload.Location = new System.Drawing.Point(89, 3);
			this.buttonUpload.Name = "buttonUpload";
			this.buttonUpload.Size = new System.Drawing.Size(75, 23);
			this.buttonUpload.TabIndex = 12;
			this.buttonUpload.Text = "上传";
			this.buttonUpload.UseVisualStyleBackColor = true;
			this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
			// 
			// buttonDownload
			// 
			this.buttonDownload.Location = new System.Drawing.Point(170, 3);
			this.buttonDownload.Name = "buttonDownload";
			this.buttonDownload.Size = new System.Drawing.Size(75, 23);
			this.buttonDownload.TabIndex = 13;
			this.buttonDownload.Text = "下载";
			this.buttonDownload.UseVisualStyleBackColor = true;
			this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
			// 
			// buttonGenParam
			// 
			this.buttonGenParam.Location = new System.Drawing.Point(279, 4);
			this.buttonGenParam.Name = "buttonGenParam";
			this.buttonGenParam.Size = new System.Drawing.Size(97, 23);
			this.buttonGenParam.TabIndex = 16;
			this.buttonGenParam.Text = "生成参数";
			this.buttonGenParam.UseVisualStyleBackColor = true;
			this.buttonGenParam.Click += new System.EventHandler(this.buttonGenParam_Click);
			// 
			// buttonGenField
			// 
			this.buttonGenField.Location = new System.Drawing.Point(547, 4);
			this.buttonGenField.Name = "buttonGenField";
			this.buttonGenField.Size = new System.Drawing.Size(100, 23);
			this.buttonGenField.TabIndex = 17;
			this.buttonGenField.Text = "生成字段";
			this.buttonGenField.UseVisualStyleBackColor = true;
			this.buttonGenField.Click += new System.EventHandler(this.buttonGenField_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.buttonSave);
			this.panel1.Controls.Add(this.buttonUpload);
			this.panel1.Controls.Add(this.buttonGenField);
			this.panel1.Controls.Add(this.buttonDownload);
			this.panel1.Controls.Add(this.buttonGenParam);
			this.panel1.Controls.Add(this.comboBoxReportSource);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(1263, 33);
			this.panel1.TabIndex = 19;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.axGRDesigner1);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Location = new System.Drawing.Point(0, 33);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(1263, 740);
			this.panel2.TabIndex = 20;
			// 
			// axGRDesigner1
			// 
			this.axGRDesigner1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axGRDesigner1.Enabled = true;
			this.axGRDesigner1.Location = new System.Drawing.Point(0, 0);
			this.axGRDesigner1.Name = "axGRDesigner1";
			this.axGRDesigner1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axGRDesigner1.OcxState")));
			this.axGRDesigner1.Size = new System.Drawing.Size(1263, 740);
			this.axGRDesigner1.TabIndex = 0;
			// 
			// comboBoxReportSource
			// 
			this.comboBoxReportSource.FormattingEnabled = true;
			this.comboBoxReportSource.Location = new System.Drawing.Point(407, 6);
			this.comboBoxReportSource.Name = "comboBoxReportSource";
			this.comboBoxReportSource.Size = new System.Drawing.Size(121, 20);
			this.comboBoxReportSource.TabIndex = 15;
			// 
			// PrintDesignForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1263, 773);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "PrintDesignForm";
			this.Text = "报表设计";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PrintDesignForm_FormClosed);
			this.Load += new System.EventHandler(this.PrintDesignForm_Load);
			this.Shown += new System.EventHandler(this.PrintDesignForm_Shown);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.axGRDesigner1)).EndInit();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Only `components` is disposed here; the designer control was already disposed in
		/// `FormClosed`.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// `ReportStyleId` is sent as `reportId` in every request, and `ReportStyleUrl` is appended to
	/// the host name, so it must be host-relative.
	/// </summary>
	public class PrintDesignModel
	{
		public Guid ReportStyleId { get; set; }
		public string ReportStyleUrl { get; set; }
		public string ReportStyleName { get; set; }
	}
}
