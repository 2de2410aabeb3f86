using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SetBoyConfig
{
    public class MainForm : Form
    {
        internal static string ConfigPath;

        private IContainer components = null;

        private TableLayoutPanel tableLayoutPanel1;

        private GroupBox groupBoxInfo;

        private TableLayoutPanel tableLayoutPanelInfo;

        private Label label1;

        private Label labelPath;

        private GroupBox groupBoxSettings;

        private TableLayoutPanel tableLayoutPanelSettings;

        private Label label2;

        private ComboBox comboBoxUseSlave;

        private Label label3;

        private TextBox textBoxSlaveName;

        private Label label4;

        private ComboBox comboBoxAppend;

        private Label label5;

        private ComboBox comboBoxAllowBreak;

        private Label label6;

        private ComboBox comboBoxAnyKeyBreak;

        private Label label7;

        private TextBox textBoxLogPath;

        private FlowLayoutPanel flowLayoutPanel1;

        private Button buttonSave;

        private Button buttonReload;

        private Button buttonClose;

        private List<string> originalLines = new List<string>();

        private Encoding configEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        private string originalNewLine = Environment.NewLine;

        public MainForm()
        {
            InitializeComponent();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            labelPath.Text = ConfigPath;
            BindOptions();
            LoadConfig();
        }

        private void BindOptions()
        {
            BindCombo(comboBoxUseSlave, new OptionItem[3]
            {
                new OptionItem
                {
                    Value = "",
                    Text = "默认"
                },
                new OptionItem
                {
                    Value = "0",
                    Text = "读屏通道"
                },
                new OptionItem
                {
                    Value = "1",
                    Text = "独立通道"
                }
            });

            BindCombo(comboBoxAppend, new OptionItem[3]
            {
                new OptionItem
                {
                    Value = "",
                    Text = "默认"
                },
                new OptionItem
                {
                    Value = "0",
                    Text = "始终打断朗读"
                },
                new OptionItem
                {
                    Value = "1",
                    Text = "始终排队朗读"
                }
            });

            BindBinaryCombo(comboBoxAllowBreak, allowEmpty: true, "不允许打断", "允许打断");
            BindBinaryCombo(comboBoxAnyKeyBreak, allowEmpty: true, "否", "是");
        }

        private void BindBinaryCombo(ComboBox comboBox, bool allowEmpty, string offText, string onText)
        {
            List<OptionItem> list = new List<OptionItem>();
            if (allowEmpty)
            {
                list.Add(new OptionItem
                {
                    Value = "",
                    Text = "默认"
                });
            }
            list.Add(new OptionItem
            {
                Value = "0",
                Text = offText
            });
            list.Add(new OptionItem
            {
                Value = "1",
                Text = onText
            });
            BindCombo(comboBox, list);
        }

        private void BindCombo(ComboBox comboBox, IEnumerable<OptionItem> items)
        {
            comboBox.Items.Clear();
            comboBox.Items.AddRange(items.ToArray());
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private void LoadConfig()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(ConfigPath);
                configEncoding = DetectEncoding(bytes);
                string content = GetEncodingContent(bytes, configEncoding);
                originalNewLine = DetectNewLine(content);
                originalLines = SplitLines(content);
                SetComboValue(comboBoxUseSlave, GetConfigValue("speak.useSlave"));
                textBoxSlaveName.Text = GetConfigValue("speak.slaveName");
                SetComboValue(comboBoxAppend, GetConfigValue("speak.append"));
                SetComboValue(comboBoxAllowBreak, GetConfigValue("speak.allowBreak"));
                SetComboValue(comboBoxAnyKeyBreak, GetConfigValue("anyKeyBreak"));
                textBoxLogPath.Text = GetConfigValue("logPath");
            }
            catch (Exception ex)
            {
                WindowForms.ErrorForm.ErrorMessageBox(ex.Message);
                Close();
            }

        }
        private Encoding DetectEncoding(byte[] bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191)
            {
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            }
            if (bytes.Length >= 2)
            {
                if (bytes[0] == 255 && bytes[1] == 254)
                {
                    return new UnicodeEncoding(bigEndian: false, byteOrderMark: true);
                }
                if (bytes[0] == 254 && bytes[1] == 255)
                {
                    return new UnicodeEncoding(bigEndian: true, byteOrderMark: true);
                }
            }
            try
            {
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                // Not UTF-8: GBK (code page 936), the local code page of Chinese Windows.
                return Encoding.GetEncoding(936);
            }
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }

        private string GetEncodingContent(byte[] bytes, Encoding encoding)
        {
            byte[] preamble = encoding.GetPreamble();
            if (preamble != null && preamble.Length != 0 && bytes.Length >= preamble.Length)
            {
                return encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length);
            }
            return encoding.GetString(bytes);
        }

        private string DetectNewLine(string content)
        {
            if (content.Contains("\r\n"))
            {
                return "\r\n";
            }
            if (content.Contains("\r"))
            {
                return "\r";
            }
            return "\n";
        }

        private List<string> SplitLines(string content)
        {
            return content.Replace("\r\n", "\n").Replace("\r", "\n").Split(new char[1]
            {
                '\n'
            }).ToList();
        }

        private string GetConfigValue(string key)
        {
            foreach (string line in originalLines)
            {
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("#") && trimmed.Length != 0)
                {
                    int equalsIndex = trimmed.IndexOf('=');
                    if (equalsIndex > 0 && string.Equals(trimmed.Substring(0, equalsIndex).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return trimmed.Substring(equalsIndex + 1).Trim();
                    }
                }
            }
            return string.Empty;
        }

        private void SetComboValue(ComboBox comboBox, string value)
        {
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (comboBox.Items[i] is OptionItem optionItem && optionItem.Value == value)
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
            comboBox.SelectedIndex = 0;
        }

        private string GetComboValue(ComboBox comboBox)
        {
            OptionItem optionItem = comboBox.SelectedItem as OptionItem;
            if (optionItem != null)
            {
                return optionItem.Value;
            }
            return string.Empty;
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            try
            {
                List<string> list = new List<string>(originalLines);
                SetConfigValue(list, "speak.useSlave", GetComboValue(comboBoxUseSlave));
                SetConfigValue(list, "speak.slaveName", textBoxSlaveName.Text.Trim());
                SetConfigValue(list, "speak.append", GetComboValue(comboBoxAppend));
                SetConfigValue(list, "speak.allowBreak", GetComboValue(comboBoxAllowBreak));
                SetConfigValue(list, "anyKeyBreak", GetComboValue(comboBoxAnyKeyBreak));
                SetConfigValue(list, "logPath", textBoxLogPath.Text.Trim());
                WriteAllLinesWithEncoding(ConfigPath, list, configEncoding, originalNewLine);
                originalLines = list;
                MessageBox.Show("设置已保存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception exception)
            {
                WindowForms.ErrorForm.ErrorMessageBox(exception.Message);
            }
        }

        private void WriteAllLinesWithEncoding(string path, List<string> lines, Encoding encoding, string newLine)
        {
            string s = string.Join(newLine, lines);
            byte[] preamble = encoding.GetPreamble();
            byte[] bytes = encoding.GetBytes(s);
            using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (preamble != null && preamble.Length != 0)
                {
                    fileStream.Write(preamble, 0, preamble.Length);
                }
                fileStream.Write(bytes, 0, bytes.Length);
            }
        }

        private void SetConfigValue(List<string> lines, string key, string value)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("#") && trimmed.Length != 0)
                {
                    int equalsIndex = trimmed.IndexOf('=');
                    if (equalsIndex > 0 && string.Equals(trimmed.Substring(0, equalsIndex).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = BuildUpdatedLine(line, line.IndexOf('='), value);
                        return;
                    }
                }
            }
            lines.Add(string.IsNullOrEmpty(value) ? (key + " = ") : (key + " = " + value));
        }

        private string BuildUpdatedLine(string rawLine, int equalsIndex, string value)
        {
            int valueStart = equalsIndex + 1;
            while (valueStart < rawLine.Length && char.IsWhiteSpace(rawLine[valueStart]))
            {
                valueStart++;
            }
            return rawLine.Substring(0, valueStart) + value;
        }

        private bool HasUnsavedChanges()
        {
            return !string.Equals(GetConfigValue("speak.useSlave"), GetComboValue(comboBoxUseSlave), StringComparison.Ordinal) || !string.Equals(GetConfigValue("speak.slaveName"), textBoxSlaveName.Text.Trim(), StringComparison.Ordinal) || !string.Equals(GetConfigValue("speak.append"), GetComboValue(comboBoxAppend), StringComparison.Ordinal) || !string.Equals(GetConfigValue("speak.allowBreak"), GetComboValue(comboBoxAllowBreak), StringComparison.Ordinal) || !string.Equals(GetConfigValue("anyKeyBreak"), GetComboValue(comboBoxAnyKeyBreak), StringComparison.Ordinal) || !string.Equals(GetConfigValue("logPath"), textBoxLogPath.Text.Trim(), StringComparison.Ordinal);
        }

        private bool ConfirmReloadIfDirty()
        {
            if (!HasUnsavedChanges())
            {
                return true;
            }
            return MessageBox.Show("当前有未保存的改动，重新加载将丢弃这些改动。是否继续？", "确认重新加载", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        private void buttonReload_Click(object sender, EventArgs e)
        {
            if (ConfirmReloadIfDirty())
            {
                LoadConfig();
            }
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
            tableLayoutPanel1 = new TableLayoutPanel();
            groupBoxInfo = new GroupBox();
            tableLayoutPanelInfo = new TableLayoutPanel();
            label1 = new Label();
            labelPath = new Label();
            groupBoxSettings = new GroupBox();
            tableLayoutPanelSettings = new TableLayoutPanel();
            label2 = new Label();
            comboBoxUseSlave = new ComboBox();
            label3 = new Label();
            textBoxSlaveName = new TextBox();
            label4 = new Label();
            comboBoxAppend = new ComboBox();
            label5 = new Label();
            comboBoxAllowBreak = new ComboBox();
            label6 = new Label();
            comboBoxAnyKeyBreak = new ComboBox();
            label7 = new Label();
            textBoxLogPath = new TextBox();
            flowLayoutPanel1 = new FlowLayoutPanel();
            buttonSave = new Button();
            buttonReload = new Button();
            buttonClose = new Button();
            tableLayoutPanel1.SuspendLayout();
            groupBoxInfo.SuspendLayout();
            tableLayoutPanelInfo.SuspendLayout();
            groupBoxSettings.SuspendLayout();
            tableLayoutPanelSettings.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.Controls.Add(groupBoxInfo, 0, 0);
            tableLayoutPanel1.Controls.Add(groupBoxSettings, 0, 1);
            tableLayoutPanel1.Controls.Add(flowLayoutPanel1, 0, 2);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.Padding = new Padding(12, 10, 12, 10);
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.Size = new Size(700, 400);
            tableLayoutPanel1.TabIndex = 0;
            groupBoxInfo.Controls.Add(tableLayoutPanelInfo);
            groupBoxInfo.Dock = DockStyle.Fill;
            groupBoxInfo.Location = new Point(15, 10);
            groupBoxInfo.Margin = new Padding(3, 0, 3, 8);
            groupBoxInfo.Name = "groupBoxInfo";
            groupBoxInfo.Padding = new Padding(10, 8, 10, 10);
            groupBoxInfo.Size = new Size(670, 88);
            groupBoxInfo.TabIndex = 0;
            groupBoxInfo.TabStop = false;
            groupBoxInfo.Text = "配置文件 (File)";
            tableLayoutPanelInfo.ColumnCount = 1;
            tableLayoutPanelInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLayoutPanelInfo.Controls.Add(label1, 0, 0);
            tableLayoutPanelInfo.Controls.Add(labelPath, 0, 1);
            tableLayoutPanelInfo.Dock = DockStyle.Fill;
            tableLayoutPanelInfo.Location = new Point(10, 22);
            tableLayoutPanelInfo.Name = "tableLayoutPanelInfo";
            tableLayoutPanelInfo.RowCount = 2;
            tableLayoutPanelInfo.RowStyles.Add(new RowStyle());
            tableLayoutPanelInfo.RowStyles.Add(new RowStyle());
            tableLayoutPanelInfo.Size = new Size(650, 56);
            tableLayoutPanelInfo.TabIndex = 0;
            label1.AutoSize = true;
            label1.Location = new Point(3, 0);
            label1.Margin = new Padding(3, 0, 3, 6);
            label1.Name = "label1";
            label1.Size = new Size(275, 12);
            label1.TabIndex = 0;
            label1.Text = "byctrl.conf";
            label1.AccessibleDescription = "当前配置文件名称 (Current file name).";
            labelPath.AutoEllipsis = true;
            labelPath.AutoSize = true;
            labelPath.ForeColor = SystemColors.GrayText;
            labelPath.Location = new Point(3, 18);
            labelPath.Name = "labelPath";
            labelPath.Size = new Size(29, 12);
            labelPath.TabIndex = 1;
            labelPath.Text = "路径 (Path)";
            labelPath.AccessibleDescription = "显示当前配置文件完整路径 (Current file path).";
            groupBoxSettings.Controls.Add(tableLayoutPanelSettings);
            groupBoxSettings.Dock = DockStyle.Fill;
            groupBoxSettings.Location = new Point(15, 106);
            groupBoxSettings.Margin = new Padding(3, 0, 3, 8);
            groupBoxSettings.Name = "groupBoxSettings";
            groupBoxSettings.Padding = new Padding(10, 8, 10, 10);
            groupBoxSettings.Size = new Size(670, 243);
            groupBoxSettings.TabIndex = 1;
            groupBoxSettings.TabStop = false;
            groupBoxSettings.Text = "设置 (Settings)";
            tableLayoutPanelSettings.ColumnCount = 2;
            tableLayoutPanelSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tableLayoutPanelSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLayoutPanelSettings.Controls.Add(label2, 0, 0);
            tableLayoutPanelSettings.Controls.Add(comboBoxUseSlave, 1, 0);
            tableLayoutPanelSettings.Controls.Add(label3, 0, 1);
            tableLayoutPanelSettings.Controls.Add(textBoxSlaveName, 1, 1);
            tableLayoutPanelSettings.Controls.Add(label4, 0, 2);
            tableLayoutPanelSettings.Controls.Add(comboBoxAppend, 1, 2);
            tableLayoutPanelSettings.Controls.Add(label5, 0, 3);
            tableLayoutPanelSettings.Controls.Add(comboBoxAllowBreak, 1, 3);
            tableLayoutPanelSettings.Controls.Add(label6, 0, 4);
            tableLayoutPanelSettings.Controls.Add(comboBoxAnyKeyBreak, 1, 4);
            tableLayoutPanelSettings.Controls.Add(label7, 0, 5);
            tableLayoutPanelSettings.Controls.Add(textBoxLogPath, 1, 5);
            tableLayoutPanelSettings.Dock = DockStyle.Fill;
            tableLayoutPanelSettings.Location = new Point(10, 22);
            tableLayoutPanelSettings.Name = "tableLayoutPanelSettings";
            tableLayoutPanelSettings.RowCount = 6;
            tableLayoutPanelSettings.RowStyles.Add(new RowStyle());
            tableLayoutPanelSettings.RowStyles.Add(new RowStyle());
            tableLayoutPanelSettings.RowStyles.Add(new RowStyle());
            tableLayoutPanelSettings.RowStyles.Add(new RowStyle());
            tableLayoutPanelSettings.RowStyles.Add(new RowStyle());
            tableLayoutPanelSettings.RowStyles.Add(new RowStyle());
            tableLayoutPanelSettings.Size = new Size(650, 211);
            tableLayoutPanelSettings.TabIndex = 0;
            label2.Anchor = AnchorStyles.Left;
            label2.AutoSize = true;
            label2.Location = new Point(3, 7);
            label2.Name = "label2";
            label2.Size = new Size(113, 12);
            label2.TabIndex = 0;
            label2.Text = "通道模式 (speak.useSlave)";
            label2.AccessibleDescription = "选择通道模式 (speak.useSlave).";
            comboBoxUseSlave.Dock = DockStyle.Top;
            comboBoxUseSlave.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxUseSlave.FormattingEnabled = true;
            comboBoxUseSlave.Location = new Point(193, 3);
            comboBoxUseSlave.Name = "comboBoxUseSlave";
            comboBoxUseSlave.Size = new Size(454, 20);
            comboBoxUseSlave.TabIndex = 1;
            comboBoxUseSlave.AccessibleDescription = "选择通道模式 (speak.useSlave).";
            label3.Anchor = AnchorStyles.Left;
            label3.AutoSize = true;
            label3.Location = new Point(3, 33);
            label3.Name = "label3";
            label3.Size = new Size(119, 12);
            label3.TabIndex = 2;
            label3.Text = "朗读通道名称 (speak.slaveName)";
            label3.AccessibleDescription = "输入朗读通道名称 (speak.slaveName).";
            textBoxSlaveName.Dock = DockStyle.Top;
            textBoxSlaveName.Location = new Point(193, 29);
            textBoxSlaveName.Name = "textBoxSlaveName";
            textBoxSlaveName.Size = new Size(454, 21);
            textBoxSlaveName.TabIndex = 3;
            textBoxSlaveName.AccessibleDescription = "输入朗读通道名称 (speak.slaveName).";
            label4.Anchor = AnchorStyles.Left;
            label4.AutoSize = true;
            label4.Location = new Point(3, 59);
            label4.Name = "label4";
            label4.Size = new Size(101, 12);
            label4.TabIndex = 4;
            label4.Text = "始终排队朗读 (speak.append)";
            label4.AccessibleDescription = "选择是否始终排队朗读 (speak.append).";
            comboBoxAppend.Dock = DockStyle.Top;
            comboBoxAppend.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxAppend.FormattingEnabled = true;
            comboBoxAppend.Location = new Point(193, 55);
            comboBoxAppend.Name = "comboBoxAppend";
            comboBoxAppend.Size = new Size(454, 20);
            comboBoxAppend.TabIndex = 5;
            comboBoxAppend.AccessibleDescription = "选择是否始终排队朗读 (speak.append).";
            label5.Anchor = AnchorStyles.Left;
            label5.AutoSize = true;
            label5.Location = new Point(3, 85);
            label5.Name = "label5";
            label5.Size = new Size(143, 12);
            label5.TabIndex = 6;
            label5.Text = "允许被打断 (speak.allowBreak)";
            label5.AccessibleDescription = "选择是否允许被打断 (speak.allowBreak).";
            comboBoxAllowBreak.Dock = DockStyle.Top;
            comboBoxAllowBreak.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxAllowBreak.FormattingEnabled = true;
            comboBoxAllowBreak.Location = new Point(193, 81);
            comboBoxAllowBreak.Name = "comboBoxAllowBreak";
            comboBoxAllowBreak.Size = new Size(454, 20);
            comboBoxAllowBreak.TabIndex = 7;
            comboBoxAllowBreak.AccessibleDescription = "选择是否允许被打断 (speak.allowBreak).";
            label6.Anchor = AnchorStyles.Left;
            label6.AutoSize = true;
            label6.Location = new Point(3, 111);
            label6.Name = "label6";
            label6.Size = new Size(137, 12);
            label6.TabIndex = 8;
            label6.Text = "任意键打断 (anyKeyBreak)";
            label6.AccessibleDescription = "选择是否启用任意键打断 (anyKeyBreak).";
            comboBoxAnyKeyBreak.Dock = DockStyle.Top;
            comboBoxAnyKeyBreak.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxAnyKeyBreak.FormattingEnabled = true;
            comboBoxAnyKeyBreak.Location = new Point(193, 107);
            comboBoxAnyKeyBreak.Name = "comboBoxAnyKeyBreak";
            comboBoxAnyKeyBreak.Size = new Size(454, 20);
            comboBoxAnyKeyBreak.TabIndex = 9;
            comboBoxAnyKeyBreak.AccessibleDescription = "选择是否启用任意键打断 (anyKeyBreak).";
            label7.Anchor = AnchorStyles.Left;
            label7.AutoSize = true;
            label7.Location = new Point(3, 137);
            label7.Name = "label7";
            label7.Size = new Size(113, 12);
            label7.TabIndex = 10;
            label7.Text = "日志路径 (logPath)";
            label7.AccessibleDescription = "输入日志文件路径 (logPath).";
            textBoxLogPath.Dock = DockStyle.Top;
            textBoxLogPath.Location = new Point(193, 133);
            textBoxLogPath.Name = "textBoxLogPath";
            textBoxLogPath.Size = new Size(454, 21);
            textBoxLogPath.TabIndex = 11;
            textBoxLogPath.AccessibleDescription = "输入日志文件路径 (logPath).";
            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.Controls.Add(buttonSave);
            flowLayoutPanel1.Controls.Add(buttonReload);
            flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.FlowDirection = FlowDirection.RightToLeft;
            flowLayoutPanel1.Location = new Point(15, 357);
            flowLayoutPanel1.Margin = new Padding(3, 0, 3, 0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(670, 33);
            flowLayoutPanel1.TabIndex = 2;
            flowLayoutPanel1.WrapContents = false;
            flowLayoutPanel1.AccessibleDescription = "操作按钮 (Actions).";
            buttonSave.AutoSize = true;
            buttonSave.Location = new Point(527, 3);
            buttonSave.Margin = new Padding(6, 3, 3, 3);
            buttonSave.MinimumSize = new Size(140, 28);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new Size(140, 28);
            buttonSave.TabIndex = 0;
            buttonSave.Text = "保存 (Save) (&S)";
            buttonSave.UseVisualStyleBackColor = true;
            buttonSave.AccessibleDescription = "保存当前设置 (Save settings).";
            buttonSave.Click += new EventHandler(buttonSave_Click);
            buttonReload.AutoSize = true;
            buttonReload.Location = new Point(378, 3);
            buttonReload.Margin = new Padding(3, 3, 6, 3);
            buttonReload.MinimumSize = new Size(140, 28);
            buttonReload.Name = "buttonReload";
            buttonReload.Size = new Size(143, 28);
            buttonReload.TabIndex = 1;
            buttonReload.Text = "重新加载 (Reload) (&R)";
            buttonReload.UseVisualStyleBackColor = true;
            buttonReload.AccessibleDescription = "重新加载配置 (Reload config).";
            buttonReload.Click += new EventHandler(buttonReload_Click);
            buttonClose.AutoSize = true;
            buttonClose.Location = new Point(229, 3);
            buttonClose.MinimumSize = new Size(140, 28);
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new Size(140, 28);
            buttonClose.TabIndex = 2;
            buttonClose.Text = "关闭 (Close) (&C)";
            buttonClose.UseVisualStyleBackColor = true;
            buttonClose.AccessibleDescription = "关闭当前窗口 (Close window).";
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            AcceptButton = buttonSave;
            MaximizeBox = true;
            SizeGripStyle = SizeGripStyle.Show;
            ClientSize = new Size(700, 400);
            Controls.Add(tableLayoutPanel1);
            MinimumSize = new Size(716, 439);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "保益语音设置 (Boy)";
            Load += new EventHandler(MainForm_Load);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            groupBoxInfo.ResumeLayout(false);
            tableLayoutPanelInfo.ResumeLayout(false);
            tableLayoutPanelInfo.PerformLayout();
            groupBoxSettings.ResumeLayout(false);
            tableLayoutPanelSettings.ResumeLayout(false);
            tableLayoutPanelSettings.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }



        private sealed class OptionItem
        {
            internal string Value
            {
                get;
                set;
            }

            internal string Text
            {
                get;
                set;
            }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
