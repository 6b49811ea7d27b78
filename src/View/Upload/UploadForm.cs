/*
 * Collects local files through a browse dialog or by drag and drop, checks their extensions
 * against AllowFileExt, and lists them in a grid bound to UploadList. Confirm uploads every item
 * not yet uploaded, with all uploads running at once and sharing one cancellation token. Each task
 * sends progress and status back to its row on the grid's thread. When all items are uploaded, or
 * when the user closes a non-empty list, a result is sent through the WebSocket session named by
 * _sessionId under _sessionKey.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using EvdeZa.Service;
using System.ComponentModel;
using System.Text.RegularExpressions;
using EvdeZa.Server;
using Rundong.Infrastructure;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Web;
using System.Threading.Tasks;
using EvdeZa.Util;
using System.IO;
using System.Text;
using System.Drawing;

namespace EvdeZa.View.Upload
{
    public class UploadForm : Form
    {
        /// <summary>
        /// Cached extension pattern. The AllowFileExt setter clears it, and the Regex property
        /// rebuilds it on next use.
        /// </summary>
        private Regex _regex;
        /// <summary>
        /// Pipe-separated extensions. The same text is used as a regex alternation and is split to
        /// build the dialog filter.
        /// </summary>
        internal const string IMAGE_TYPE = "gif|bmp|jpg|jpeg|png|psd";
        internal const string ALL_FILE = "*.*";
        private string _allowFileExt;
        private readonly string _sessionId;
        private readonly string _uploadUrl;
        private readonly string _sessionKey;
        /// <summary>
        /// Exists only while a batch of uploads runs, and is null otherwise, so closing the form
        /// can only cancel a batch that is running.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        internal static bool FormShowed;

        private IContainer components;
        private Panel panel1;
        private Button btnClose;
        private Button btnConfirm;
        private Panel panel2;
        private Button btnRemoveAll;
        private Button btnRemove;
        private Button btnBrow;
        private DataGridView dataGridView1;
        private DataGridViewCheckBoxColumn dataGridViewCheckBoxColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewProgressColumn dataGridViewProgressColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private OpenFileDialog openFileDialog1;
        private DataGridViewCheckBoxColumn colChecked;
        private DataGridViewImageColumn colThumb;
        private DataGridViewTextBoxColumn colFileName;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewProgressColumn colProgress;
        private DataGridViewTextBoxColumn colFileSize;
        private DataGridViewTextBoxColumn colFileExt;
        private DataGridViewTextBoxColumn colDescription;

        public UploadForm()
        {
            // AllowFileExt is set after InitializeComponent because its setter writes
            // openFileDialog1.Filter.
            InitializeComponent();
            this.UploadList = new BindingList<UploadModel>();
            AllowFileExt = ALL_FILE;

            var headCell = new DatagridViewCheckBoxHeaderCell { Value = "" };
            colChecked.HeaderCell = headCell;
            headCell.OnCheckChange += ChkHeader_OnCheckBoxClicked;

            this.dataGridView1.DragEnter += DataGridView1_DragEnter;
            this.dataGridView1.DragDrop += DataGridView1_DragDrop;
            // With column generation off, only the designer columns show, each bound to an
            // UploadModel property by DataPropertyName.
            this.dataGridView1.AutoGenerateColumns = false;
            this.dataGridView1.DataSource = this.UploadList;
        }

        /// <summary>
        /// The parameterless constructor leaves the session id, key and URL null.
        /// </summary>
        internal UploadForm(string sessionId, string sessionKey, string uploadUrl) : this()
        {
            this._sessionId = sessionId;
            this._uploadUrl = uploadUrl;
            this._sessionKey = sessionKey;
        }
        private void ChkHeader_OnCheckBoxClicked(object sender, DataGridViewCheckBoxHeaderCellEventArgs e)
        {
            // Commits any checkbox still being edited before the loop overwrites column 0 in every
            // row.
            this.dataGridView1.EndEdit();
            foreach (DataGridViewRow each in this.dataGridView1.Rows)
            {
                each.Selected = e.Checked;
                each.Cells[0].Value = e.Checked;
            }
        }

        public BindingList<UploadModel> UploadList { get; }
        /// <summary>
        /// 如:
        /// "gif|bmp|jpg|jpeg|png|psd" 
        /// "*.*"
        /// </summary>
        public string AllowFileExt
        {
            get
            {
                return _allowFileExt;
            }
            // For example, "jpg|png" gives two filter pairs with the patterns "*.jpg" and "*.png",
            // one pair per extension. Empty entries are dropped, so "jpg||png" gives the same
            // result.
            set
            {
                _allowFileExt = value;
                _regex = null;
                if (_allowFileExt == ALL_FILE)
                {
                    this.openFileDialog1.Filter = "所有文件|*.*";
                }
                else
                {
                    string filter = "";
                    foreach (var each in _allowFileExt.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        filter += (filter.Length > 0 ? "|" : "") + each + "文件|*." + each;
                    }
                    this.openFileDialog1.Filter = filter;
                }
            }
        }
        /// <summary>
        /// 通过正则表达式验证文件后缀名
        /// </summary>
        protected Regex Regex => _regex ?? (_regex = new Regex("^.+?\\.(" + AllowFileExt + ")$", RegexOptions.IgnoreCase));

        private void DataGridView1_DragDrop(object sender, DragEventArgs e)
        {
            //文件拖动
            string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
            AddFiles(fileNames);
        }

        private void DataGridView1_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Any other data keeps the effect None, so it
            // cannot be dropped.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        private void btnBrow_Click(object sender, EventArgs e)
        {
            // The dialog is owned by a hidden, minimized, topmost form so that it opens in front
            // of other windows. The owner is disposed when the dialog closes.
            using (var owner = new Form { TopMost = true, WindowState = FormWindowState.Minimized })
            {
                if (openFileDialog1.ShowDialog(owner) == DialogResult.OK)
                {
                    AddFiles(openFileDialog1.FileNames);
                }
            }
        }


        /// <summary>
        /// A name rejected by the pattern shows its own warning and is skipped. A path that does
        /// not exist as a file, such as a dropped folder, is skipped without a message. Names are
        /// not checked for duplicates, so the same file can be listed twice.
        /// </summary>
        private void AddFiles(string[] files)
        {
            foreach (var each in files)
            {
                if (ALL_FILE != AllowFileExt && !Regex.IsMatch(each))
                {
                    MessageBox.Show("文件名：" + each + ",\r\n只允许上传:" + AllowFileExt, "提示:", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }
                FileInfo fileInfo = new FileInfo(each);
                if (fileInfo.Exists)
                {
                    this.UploadList.Add(new UploadModel(fileInfo));
                }
            }
        }
        private void btnRemove_Click(object sender, EventArgs e)
        {

            // Checked items are gathered first and removed afterwards, so the bound list and the
            // grid rows do not change while the rows are being walked.
            List<UploadModel> removed = new List<UploadModel>();
            foreach (DataGridViewRow each in this.dataGridView1.Rows)
            {
                // Column 0 is the checkbox column. A null or false value leaves the row in place.
                var check = each.Cells[0].Value as bool?;
                if (check == true)
                {
                    var item = (UploadModel)each.DataBoundItem;
                    removed.Add(item);
                }
            }
            this.UploadList.RemoveAll(a => removed.Contains(a));
        }

        private void btnRemoveAll_Click(object sender, EventArgs e)
        {
            this.UploadList.Clear();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // An empty list just closes. If any item is still pending, the user must confirm, and
            // the running batch, if any, is cancelled. In both cases the result is then sent to
            // the session, if it still exists.
            if (this.UploadList.Count > 0)
            {
                if ((this.UploadList.Any(a => !a.IsUploaded)))
                {
                    if (MessageBox.Show("有文件未上传,是否确定取消?", "请确认:", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    {
                        return;
                    }
                    this._tokenSource?.Cancel(true);
                }
                var session = WebSocketServer.Instance.GetWebSocketSession(_sessionId);
                session?.SendResult(this._sessionKey, true);
            }
            this.Close();
        }

        private async void btnConfirm_Click(object sender, EventArgs e)
        {
            // With nothing to upload, a message shows the form's own title text.
            if (this.UploadList.Count == 0)
            {
                MessageBox.Show(this.Text, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _tokenSource = new CancellationTokenSource();
            int index = 0;
            // ToList runs the query now, so each pending item starts exactly one task and gets the
            // next index: 1, 2, 3 and so on. A lazy query would start the tasks again, with new
            // indexes, each time it was enumerated.
            var jobs = this.UploadList.Where(a => !a.IsUploaded).Select(a => this.CreateUploadTask(a, _tokenSource.Token, ++index)).ToList();
            if (jobs.Count > 0)
            {
                // The button stays disabled until every task ends, so a second batch cannot
                // replace _tokenSource while the first is still using it.
                this.btnConfirm.Enabled = false;
                await Task.WhenAll(jobs);
                this.btnConfirm.Enabled = true;
                _tokenSource?.Dispose();
                _tokenSource = null;
                // The form closes and reports only when every item has uploaded. After a failure
                // it stays open, and pressing Confirm again retries only the items still pending.
                if ((this.UploadList.All(a => a.IsUploaded)))
                {
                    var session = WebSocketServer.Instance.GetWebSocketSession(_sessionId);
                    session?.SendResult(this._sessionKey, true);
                    this.Close();
                }
            }
        }

        private Task CreateUploadTask(UploadModel model, CancellationToken cancellationToken, int index)
        {
            // Each task catches its own exceptions, including cancellation, and shows them in the
            // row's Status, so one failed file does not stop the others.
            return UtilHelper.RunTaskAsync(async () =>
            {
                try
                {

                    // Every file gets its own client, and its progress events are marshalled to
                    // the grid thread before the model changes.
                    ProgressHttpClient client = new ProgressHttpClient(_sessionId, true);
                    client.Progress.ProgressChanged += (sender, e) =>
                    {
                        UtilHelper.InvokeIfRequired(this.dataGridView1, () => model.Progress = e);
                    };


                    HttpContent thumbContent = null;
                    if (model.ThumbStream != null)
                    {
                        // The thumbnail goes as a multipart part named _thumb with a fixed file
                        // name. Its MIME type comes from that name's extension.
                        thumbContent = new StreamContent(model.ThumbStream);
                        var fileName = "_thumb.emf";
                        thumbContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                        {
                            Name = "\"_thumb\"",
                            FileName = $"\"{fileName}\""
                        };
                        var mimeMapping = MimeMapping.GetMimeMapping(fileName);
                        thumbContent.Headers.ContentType = new MediaTypeHeaderValue(mimeMapping);
                    }

                    var formContent = new Dictionary<string, string>()
                        {
                            {"FileName",model.FileName },
                            {"FileExt",model.FileExt },
                            {"Description",model.Description },
                            {"Tags","" }
                        };
                    UtilHelper.InvokeIfRequired(this.dataGridView1, model.Uploading);
                    // Staggers the start of each upload by 10 ms per index: item 3 waits 30 ms.
                    // The delay watches the token, so a cancel before the upload starts ends in
                    // the catch block.
                    await Task.Delay(index * 10, cancellationToken);
                    // The callback adds each form field as a UTF-8 string part, and then the
                    // thumbnail part if there is one, to the multipart content.
                    await client.HttpClient.Upload(this._uploadUrl, model.FileInfo.FullName, cancellationToken, (m) =>
                    {
                        foreach (KeyValuePair<string, string> pair in formContent)
                        {
                            m.Add(new StringContent(pair.Value, Encoding.UTF8), pair.Key);
                        }
                        if (thumbContent != null)
                        {
                            m.Add(thumbContent);
                        }
                    });
                    UtilHelper.InvokeIfRequired(this.dataGridView1, model.Uploaded);
                }
                catch (Exception e)
                {
                    Logging.Error(e);
                    UtilHelper.InvokeIfRequired(this.dataGridView1, () => model.Status = "错误:" + e.Message);
                }
            });
        }

        private void UploadForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Clears the static flag when the form closes.
            FormShowed = false;
        }

        private void UploadForm_Shown(object sender, EventArgs e)
        {
            // In Win32, passing -1 as the insert-after handle makes the window topmost. The flags
            // keep its position and size.
            this.Handle.SetWindowPos(-1, 0, 0, 0, 0, SetWindowPosFlags.IgnoreResize | SetWindowPosFlags.IgnoreMove);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UploadForm));
            this.panel1 = new Panel();
            this.btnConfirm = new Button();
            this.btnClose = new Button();
            this.panel2 = new Panel();
            this.btnRemoveAll = new Button();
            this.btnRemove = new Button();
            this.btnBrow = new Button();
            this.dataGridView1 = new DataGridView();
            this.colChecked = new DataGridViewCheckBoxColumn();
            this.colThumb = new DataGridViewImageColumn();
            this.colFileName = new DataGridViewTextBoxColumn();
            this.colStatus = new DataGridViewTextBoxColumn();
            this.colProgress = new DataGridViewProgressColumn();
            this.colFileSize = new DataGridViewTextBoxColumn();
            this.colFileExt = new DataGridViewTextBoxColumn();
            this.colDescription = new DataGridViewTextBoxColumn();
            this.dataGridViewCheckBoxColumn1 = new DataGridViewCheckBoxColumn();
            this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            this.dataGridViewProgressColumn1 = new DataGridViewProgressColumn();
            this.dataGridViewTextBoxColumn2 = new DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn4 = new DataGridViewTextBoxColumn();
            this.openFileDialog1 = new OpenFileDialog();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((ISupportInitialize)this.dataGridView1).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnConfirm);
            this.panel1.Controls.Add(this.btnClose);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 458);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new Padding(10);
            this.panel1.Size = new Size(994, 47);
            this.panel1.TabIndex = 2;
            // 
            // btnConfirm
            // 
            this.btnConfirm.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnConfirm.DialogResult = DialogResult.OK;
            this.btnConfirm.Location = new Point(806, 10);
            this.btnConfirm.Margin = new Padding(10);
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.Size = new Size(80, 27);
            this.btnConfirm.TabIndex = 2;
            this.btnConfirm.Text = "确认";
            this.btnConfirm.UseVisualStyleBackColor = true;
            this.btnConfirm.Click += new EventHandler(this.btnConfirm_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.Dock = DockStyle.Right;
            this.btnClose.Location = new Point(904, 10);
            this.btnClose.Margin = new Padding(10);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(80, 27);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "取消";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnRemoveAll);
            this.panel2.Controls.Add(this.btnRemove);
            this.panel2.Controls.Add(this.btnBrow);
            this.panel2.Dock = DockStyle.Top;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Padding = new Padding(10);
            this.panel2.Size = new Size(994, 53);
            this.panel2.TabIndex = 3;
            // 
            // btnRemoveAll
            // 
            this.btnRemoveAll.Location = new Point(181, 10);
            this.btnRemoveAll.Margin = new Padding(10);
            this.btnRemoveAll.Name = "btnRemoveAll";
            this.btnRemoveAll.Size = new Size(68, 33);
            this.btnRemoveAll.TabIndex = 5;
            this.btnRemoveAll.Text = "删除全部";
            this.btnRemoveAll.UseVisualStyleBackColor = true;
            this.btnRemoveAll.Click += new EventHandler(this.btnRemoveAll_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new Point(110, 10);
            this.btnRemove.Margin = new Padding(10);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new Size(68, 33);
            this.btnRemove.TabIndex = 4;
            this.btnRemove.Text = "删除";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new EventHandler(this.btnRemove_Click);
            // 
            // btnBrow
            // 
            this.btnBrow.BackColor = SystemColors.ActiveCaption;
            this.btnBrow.BackgroundImageLayout = ImageLayout.Zoom;
            this.btnBrow.Dock = DockStyle.Left;
            this.btnBrow.Location = new Point(10, 10);
            this.btnBrow.Margin = new Padding(0);
            this.btnBrow.Name = "btnBrow";
            this.btnBrow.Size = new Size(80, 33);
            this.btnBrow.TabIndex = 3;
            this.btnBrow.Text = "浏览...";
            this.btnBrow.UseVisualStyleBackColor = false;
            this.btnBrow.Click += new EventHandler(this.btnBrow_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowDrop = true;
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.ColumnHeadersHeight = 40;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            this.colChecked,
            this.colThumb,
            this.colFileName,
            this.colStatus,
            this.colProgress,
            this.colFileSize,
            this.colFileExt,
            this.colDescription});
            this.dataGridView1.Dock = DockStyle.Fill;
            this.dataGridView1.Location = new Point(0, 53);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.RowHeadersWidth = 50;
            this.dataGridView1.RowTemplate.Height = 36;
            this.dataGridView1.Size = new Size(994, 405);
            this.dataGridView1.TabIndex = 4;
            // 
            // colChecked
            // 
            this.colChecked.HeaderText = "";
            this.colChecked.Name = "colChecked";
            this.colChecked.Resizable = DataGridViewTriState.False;
            this.colChecked.Width = 50;
            // 
            // colThumb
            // 
            this.colThumb.DataPropertyName = "Thumb";
            this.colThumb.HeaderText = "缩略图";
            this.colThumb.ImageLayout = DataGridViewImageCellLayout.Zoom;
            this.colThumb.Name = "colThumb";
            this.colThumb.Width = 80;
            // 
            // colFileName
            // 
            this.colFileName.DataPropertyName = "FileName";
            this.colFileName.HeaderText = "文件";
            this.colFileName.Name = "colFileName";
            this.colFileName.Width = 250;
            // 
            // colStatus
            // 
            this.colStatus.DataPropertyName = "Status";
            this.colStatus.HeaderText = "状态";
            this.colStatus.Name = "colStatus";
            // 
            // colProgress
            // 
            this.colProgress.DataPropertyName = "Progress";
            this.colProgress.HeaderText = "进度";
            this.colProgress.Name = "colProgress";
            this.colProgress.ProgressBarColor = Color.LawnGreen;
            this.colProgress.Resizable = DataGridViewTriState.True;
            // 
            // colFileSize
            // 
            this.colFileSize.DataPropertyName = "FileSize";
            this.colFileSize.HeaderText = "大小";
            this.colFileSize.Name = "colFileSize";
            // 
            // colFileExt
            // 
            this.colFileExt.DataPropertyName = "FileExt";
            this.colFileExt.HeaderText = "类型";
            this.colFileExt.Name = "colFileExt";
            // 
            // colDescription
            // 
            this.colDescription.DataPropertyName = "Description";
            this.colDescription.HeaderText = "备注";
            this.colDescription.Name = "colDescription";
            this.colDescription.Width = 200;
            // 
            // dataGridViewCheckBoxColumn1
            // 
            this.dataGridViewCheckBoxColumn1.HeaderText = "";
            this.dataGridViewCheckBoxColumn1.Name = "dataGridViewCheckBoxColumn1";
            this.dataGridViewCheckBoxColumn1.Resizable = DataGridViewTriState.False;
            this.dataGridViewCheckBoxColumn1.Width = 50;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.DataPropertyName = "FileName";
            this.dataGridViewTextBoxColumn1.HeaderText = "文件";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.Width = 200;
            // 
            // dataGridViewProgressColumn1
            // 
            this.dataGridViewProgressColumn1.DataPropertyName = "Progress";
            this.dataGridViewProgressColumn1.HeaderText = "进度";
            this.dataGridViewProgressColumn1.Name = "dataGridViewProgressColumn1";
            this.dataGridViewProgressColumn1.ProgressBarColor = Color.LawnGreen;
            this.dataGridViewProgressColumn1.Resizable = DataGridViewTriState.True;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.DataPropertyName = "FileSize";
            this.dataGridViewTextBoxColumn2.HeaderText = "大小";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.DataPropertyName = "FileExt";
            this.dataGridViewTextBoxColumn3.HeaderText = "类型";
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            // 
            // dataGridViewTextBoxColumn4
            // 
            this.dataGridViewTextBoxColumn4.DataPropertyName = "Description";
            this.dataGridViewTextBoxColumn4.HeaderText = "备注";
            this.dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
            this.dataGridViewTextBoxColumn4.Width = 200;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "所有文件|*.*";
            this.openFileDialog1.Multiselect = true;
            // 
            // UploadForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(994, 505);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MinimumSize = new Size(600, 400);
            this.Name = "UploadForm";
            this.Text = "请浏览或拖放上传文件:";
            this.FormClosed += new FormClosedEventHandler(this.UploadForm_FormClosed);
            this.Shown += new EventHandler(this.UploadForm_Shown);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            ((ISupportInitialize)this.dataGridView1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
