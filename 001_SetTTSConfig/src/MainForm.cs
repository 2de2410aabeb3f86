/*
 * Shows a settings window for the speech engine held in the static Tts field, which Program fills
 * from the command-line argument before this form runs. On load it reads the stored configuration
 * and lists the engine's voices. It then copies the engine's voice, speed, volume and pitch into a
 * combo box and three 0–100 sliders. Each change the user makes goes straight to the engine and
 * speaks a short sample, while Save hands the engine's values back to Config and writes them out.
 * Closing the form closes the engine and clears Tts, so every handler checks it for null first.
 */
namespace SetTTSConfig
{
	using MireRia.API_Speech;
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using WindowForms;
	using static MireRia.API_Speech.Function_API;

	/// <summary>
	/// TTS Setting's Form.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// TTS Class.
		/// </summary>
		internal static ITTS Tts;

		#region 控件
		private IContainer components;
		private TableLayoutPanel tableLayoutPanel1;
		private GroupBox groupBoxVoice;
		private TableLayoutPanel tableLayoutPanelVoice;
		private Label label2;
		private ComboBox comboBox2;
		private Label labelTip;
		private GroupBox groupBoxParams;
		private TableLayoutPanel tableLayoutPanelParams;
		private Label label3;
		/// <summary>
		/// Speed slider; the designer gives it a range of 0–100 and a start of 50, which Load then
		/// replaces with the engine's value.
		/// </summary>
		private TrackBar trackBar1;
		private Label labelSpeedValue;
		private Label label4;
		private TrackBar trackBar2;
		private Label labelVolumeValue;
		private Label label5;
		private TrackBar trackBar3;
		private Label labelPitchValue;
		private FlowLayoutPanel flowLayoutPanel1;
		private Button button2;
		private Button button1;
		private Button button3;
		#endregion 控件

		/// <summary>
		/// Initializes a new instance of the <see cref="MainForm"/> class.
		/// </summary>
		public MainForm()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Override default close selectors.
		/// </summary>
		/// <param name="msg">Information that need to be close.</param>
		/// <param name="keyData">Key selectors.</param>
		/// <returns>True is if the button is close selector.</returns>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Escape is caught here so it closes the form, and with it the engine through CloseF,
			// whichever control has focus; returning true marks the key as handled.
			if (keyData == Keys.Escape)
			{
				this.Close();
				return true;
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// Handles the Load event of the <see cref="MainForm"/> control.
		/// </summary>
		/// <param name="sender">Object that trigger load event.</param>
		/// <param name="e">Information about the event of load.</param>
		private void MainForm_Load(object sender, EventArgs e)
		{
			try
			{
				// Config is read before GetTTSConfig is called with the engine, and the controls
				// are filled only after that, from the engine's own properties.
				Config.Read();
				// Voices are added before Text is set, because with the DropDownList style setting
				// Text can only select an item that already exists.
				this.comboBox2.Items.AddRange(Tts.GetVoices());
				Config.GetTTSConfig(Tts);
				// When the name matches an item, this changes the selection and raises
				// SelectedIndexChanged, which sets the voice again and speaks its name.
				this.comboBox2.Text = Tts.Voice;
				// The uint values are cast to int; anything above the sliders' maximum of 100
				// makes the Value setter throw, which lands in the catch below and leaves the
				// later sliders and labels at their designer defaults.
				this.trackBar1.Value = (int)Tts.Speed;
				this.trackBar2.Value = (int)Tts.Volume;
				this.trackBar3.Value = (int)Tts.Pitch;
				// Setting Value from code does not raise Scroll, so the value labels are updated
				// by hand here.
				this.labelSpeedValue.Text = this.trackBar1.Value.ToString();
				this.labelVolumeValue.Text = this.trackBar2.Value.ToString();
				this.labelPitchValue.Text = this.trackBar3.Value.ToString();
			}
			catch (Exception ex)
			{
				// The failure is reported, but the form still opens with whatever was filled in
				// before it.
				ErrorForm.ErrorMessageBox("初始化失败：" + ex.Message);
			}
		}

		/// <summary>
		/// Closes the TTS engine safely.
		/// </summary>
		private void CloseTTS()
		{
			if (Tts != null)
			{
				Tts.Close();
				// Cleared so that events arriving during or after closing find no engine and
				// return early.
				Tts = null;
			}
		}

		/// <summary>
		/// Previews the current voice, speed, volume and pitch settings.
		/// </summary>
		private void SpeakPreview()
		{
			if (Tts != null)
			{
				// With voice A and all sliders at 50, this speaks "发音人A，语速50，音量50，音高50。".
				Tts.Speak(
					"发音人" + this.comboBox2.Text +
					"，语速" + this.trackBar1.Value.ToString() +
					"，音量" + this.trackBar2.Value.ToString() +
					"，音高" + this.trackBar3.Value.ToString() + "。",
					true);
			}
		}

		/// <summary>
		/// Speaks one parameter name followed by its numeric value.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <param name="value">Parameter value.</param>
		private void SpeakParameterPreview(string parameterName, int value)
		{
			if (Tts != null)
			{
				// For example, ("语速", 70) speaks "语速70".
				Tts.Speak(parameterName + value.ToString(), true);
			}
		}

		/// <summary>
		/// Handles the Click event of the button1 control.
		/// </summary>
		/// <param name="sender">Object that trigger load event.</param>
		/// <param name="e">Information about the event of click.</param>
		private void button1_Click(object sender, EventArgs e)
		{
			this.SpeakPreview();
		}

		/// <summary>
		/// Handles the Click event of the button2 control.
		/// </summary>
		/// <param name="sender">Object that trigger click event.</param>
		/// <param name="e">Information about the event of click.</param>
		private void button2_Click(object sender, EventArgs e)
		{
			try
			{
				// If the engine is already closed, Save does nothing and shows no message.
				if (Tts != null)
				{
					// The engine's current values go to Config first and are written only then, so
					// Write persists the values last applied through the controls.
					Config.SetTTSConfig(Tts);
					Config.Write();
					MessageBox.Show("设置已保存。\r\n如果目标程序正在运行，请重启后生效。", "提示 (Info)", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			catch (Exception ex)
			{
				ErrorForm.ErrorMessageBox(ex.Message);
			}
		}

		/// <summary>
		/// Handles the Scroll event of the trackBar1 control.
		/// </summary>
		/// <param name="sender">Object that trigger scroll event.</param>
		/// <param name="e">Information about the event of scroll.</param>
		private void trackBar1_Scroll(object sender, EventArgs e)
		{
			if (Tts == null)
			{
				return;
			}

			// This handler is shared by the Scroll events of all three sliders; the sender decides
			// which engine property changes.
			var trackBar = sender as TrackBar;
			if (trackBar == null)
			{
				return;
			}

			if (trackBar == this.trackBar1)
			{
				// Slider values stay within 0–100, so this cast to uint never sees a negative
				// number.
				Tts.Speed = (uint)trackBar.Value;
				this.labelSpeedValue.Text = trackBar.Value.ToString();
				this.SpeakParameterPreview("语速", trackBar.Value);
				return;
			}

			if (trackBar == this.trackBar2)
			{
				Tts.Volume = (uint)trackBar.Value;
				this.labelVolumeValue.Text = trackBar.Value.ToString();
				this.SpeakParameterPreview("音量", trackBar.Value);
				return;
			}

			// Any other slider is treated as pitch, so a new slider wired to this handler needs
			// its own branch above this line.
			Tts.Pitch = (uint)trackBar.Value;
			this.labelPitchValue.Text = trackBar.Value.ToString();
			this.SpeakParameterPreview("音高", trackBar.Value);
		}

		/// <summary>
		/// Handles the FormClosing event of the <see cref="CloseF"/> control.
		/// </summary>
		/// <param name="sender">Object that trigger close form event.</param>
		/// <param name="e">Information about the event of close form.</param>
		private void CloseF(object sender, FormClosingEventArgs e)
		{
			// Runs on FormClosing for every way of closing, including Escape and the window's
			// close button.
			this.CloseTTS();
		}

		/// <summary>
		/// Handles the MouseUp event of the trackBar control.
		/// </summary>
		/// <param name="sender">Object that trigger mouse up event.</param>
		/// <param name="e">Information about the event of mouse up.</param>
		private void trackBar_MouseUp(object sender, MouseEventArgs e)
		{
		}

		/// <summary>
		/// Handles the SelectedIndexChanged event of the <see cref="comboBox2"/> control.
		/// </summary>
		/// <param name="sender">Object that trigger index change event.</param>
		/// <param name="e">Information about the event of index change.</param>
		private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				if (Tts == null)
				{
					return;
				}

				// Runs both for picks the user makes and for the selection Load makes, so the
				// chosen voice is spoken once when the form opens.
				Tts.Voice = this.comboBox2.Text;
				Tts.Speak(this.comboBox2.Text, true);
			}
			catch (Exception ex)
			{
				ErrorForm.ErrorMessageBox(ex.Message);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// The container is disposed only on an explicit Dispose call, not from a finalizer.
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tableLayoutPanel1 = new TableLayoutPanel();
			this.groupBoxVoice = new GroupBox();
			this.tableLayoutPanelVoice = new TableLayoutPanel();
			this.label2 = new Label();
			this.comboBox2 = new ComboBox();
			this.labelTip = new Label();
			this.groupBoxParams = new GroupBox();
			this.tableLayoutPanelParams = new TableLayoutPanel();
			this.label3 = new Label();
			this.trackBar1 = new TrackBar();
			this.labelSpeedValue = new Label();
			this.label4 = new Label();
			this.trackBar2 = new TrackBar();
			this.labelVolumeValue = new Label();
			this.label5 = new Label();
			this.trackBar3 = new TrackBar();
			this.labelPitchValue = new Label();
			this.flowLayoutPanel1 = new FlowLayoutPanel();
			this.button2 = new Button();
			this.button1 = new Button();
			this.button3 = new Button();
			this.tableLayoutPanel1.SuspendLayout();
			this.groupBoxVoice.SuspendLayout();
			this.tableLayoutPanelVoice.SuspendLayout();
			this.groupBoxParams.SuspendLayout();
			this.tableLayoutPanelParams.SuspendLayout();
			((ISupportInitialize)this.trackBar1).BeginInit();
			((ISupportInitialize)this.trackBar2).BeginInit();
			((ISupportInitialize)this.trackBar3).BeginInit();
			this.flowLayoutPanel1.SuspendLayout();
			this.SuspendLayout();

			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 1;
			this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this.groupBoxVoice, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this.groupBoxParams, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 0, 2);
			this.tableLayoutPanel1.Dock = DockStyle.Fill;
			this.tableLayoutPanel1.Location = new Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.Padding = new Padding(12, 10, 12, 10);
			this.tableLayoutPanel1.RowCount = 3;
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
			this.tableLayoutPanel1.Size = new Size(520, 306);
			this.tableLayoutPanel1.TabIndex = 0;

			// 
			// groupBoxVoice
			// 
			this.groupBoxVoice.Controls.Add(this.tableLayoutPanelVoice);
			this.groupBoxVoice.Dock = DockStyle.Fill;
			this.groupBoxVoice.Location = new Point(15, 10);
			this.groupBoxVoice.Margin = new Padding(3, 0, 3, 8);
			this.groupBoxVoice.Name = "groupBoxVoice";
			this.groupBoxVoice.Padding = new Padding(10, 8, 10, 10);
			this.groupBoxVoice.Size = new Size(490, 87);
			this.groupBoxVoice.TabIndex = 0;
			this.groupBoxVoice.TabStop = false;
			this.groupBoxVoice.Text = "发音人 (Voice)";

			// 
			// tableLayoutPanelVoice
			// 
			this.tableLayoutPanelVoice.ColumnCount = 1;
			this.tableLayoutPanelVoice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.tableLayoutPanelVoice.Controls.Add(this.label2, 0, 0);
			this.tableLayoutPanelVoice.Controls.Add(this.comboBox2, 0, 1);
			this.tableLayoutPanelVoice.Controls.Add(this.labelTip, 0, 2);
			this.tableLayoutPanelVoice.Dock = DockStyle.Fill;
			this.tableLayoutPanelVoice.Location = new Point(10, 22);
			this.tableLayoutPanelVoice.Name = "tableLayoutPanelVoice";
			this.tableLayoutPanelVoice.RowCount = 3;
			this.tableLayoutPanelVoice.RowStyles.Add(new RowStyle());
			this.tableLayoutPanelVoice.RowStyles.Add(new RowStyle());
			this.tableLayoutPanelVoice.RowStyles.Add(new RowStyle());
			this.tableLayoutPanelVoice.Size = new Size(470, 55);
			this.tableLayoutPanelVoice.TabIndex = 0;

			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Dock = DockStyle.Left;
			this.label2.Location = new Point(3, 0);
			this.label2.Margin = new Padding(3, 0, 3, 4);
			this.label2.Name = "label2";
			this.label2.Size = new Size(83, 12);
			this.label2.TabIndex = 0;
			this.label2.Text = "发音人 (Voice)";

			// 
			// comboBox2
			// 
			this.comboBox2.Dock = DockStyle.Top;
			this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBox2.FormattingEnabled = true;
			this.comboBox2.Location = new Point(3, 16);
			this.comboBox2.Margin = new Padding(3, 0, 3, 6);
			this.comboBox2.Name = "comboBox2";
			this.comboBox2.Size = new Size(464, 20);
			this.comboBox2.TabIndex = 1;
			this.comboBox2.SelectedIndexChanged += new EventHandler(this.comboBox2_SelectedIndexChanged);

			// 
			// labelTip
			// 
			this.labelTip.AutoSize = true;
			this.labelTip.ForeColor = SystemColors.GrayText;
			this.labelTip.Location = new Point(3, 42);
			this.labelTip.Name = "labelTip";
			this.labelTip.Size = new Size(305, 12);
			this.labelTip.TabIndex = 2;
			this.labelTip.Text = "修改参数后请保存 (Save after changes).";

			// 
			// groupBoxParams
			// 
			this.groupBoxParams.Controls.Add(this.tableLayoutPanelParams);
			this.groupBoxParams.Dock = DockStyle.Fill;
			this.groupBoxParams.Location = new Point(15, 105);
			this.groupBoxParams.Margin = new Padding(3, 0, 3, 8);
			this.groupBoxParams.Name = "groupBoxParams";
			this.groupBoxParams.Padding = new Padding(10, 8, 10, 10);
			this.groupBoxParams.Size = new Size(490, 150);
			this.groupBoxParams.TabIndex = 1;
			this.groupBoxParams.TabStop = false;
			this.groupBoxParams.Text = "语音参数 (Parameters)";

			// 
			// tableLayoutPanelParams
			// 
			this.tableLayoutPanelParams.ColumnCount = 3;
			this.tableLayoutPanelParams.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
			this.tableLayoutPanelParams.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			this.tableLayoutPanelParams.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
			this.tableLayoutPanelParams.Controls.Add(this.label3, 0, 0);
			this.tableLayoutPanelParams.Controls.Add(this.trackBar1, 1, 0);
			this.tableLayoutPanelParams.Controls.Add(this.labelSpeedValue, 2, 0);
			this.tableLayoutPanelParams.Controls.Add(this.label4, 0, 1);
			this.tableLayoutPanelParams.Controls.Add(this.trackBar2, 1, 1);
			this.tableLayoutPanelParams.Controls.Add(this.labelVolumeValue, 2, 1);
			this.tableLayoutPanelParams.Controls.Add(this.label5, 0, 2);
			this.tableLayoutPanelParams.Controls.Add(this.trackBar3, 1, 2);
			this.tableLayoutPanelParams.Controls.Add(this.labelPitchValue, 2, 2);
			this.tableLayoutPanelParams.Dock = DockStyle.Fill;
			this.tableLayoutPanelParams.Location = new Point(10, 22);
			this.tableLayoutPanelParams.Name = "tableLayoutPanelParams";
			this.tableLayoutPanelParams.RowCount = 3;
			this.tableLayoutPanelParams.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33333F));
			this.tableLayoutPanelParams.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33333F));
			this.tableLayoutPanelParams.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33333F));
			this.tableLayoutPanelParams.Size = new Size(470, 118);
			this.tableLayoutPanelParams.TabIndex = 0;

			// 
			// label3
			// 
			this.label3.Anchor = AnchorStyles.Left;
			this.label3.AutoSize = true;
			this.label3.Location = new Point(3, 13);
			this.label3.Name = "label3";
			this.label3.Size = new Size(71, 12);
			this.label3.TabIndex = 0;
			this.label3.Text = "语速 (Speed)";

			// 
			// trackBar1
			// 
			this.trackBar1.Dock = DockStyle.Fill;
			this.trackBar1.LargeChange = 10;
			this.trackBar1.Location = new Point(99, 3);
			this.trackBar1.Margin = new Padding(3, 3, 8, 0);
			this.trackBar1.Maximum = 100;
			this.trackBar1.Name = "trackBar1";
			this.trackBar1.Size = new Size(315, 36);
			this.trackBar1.TabIndex = 1;
			this.trackBar1.Value = 50;
			this.trackBar1.Scroll += new EventHandler(this.trackBar1_Scroll);
			this.trackBar1.MouseUp += new MouseEventHandler(this.trackBar_MouseUp);

			// 
			// labelSpeedValue
			// 
			this.labelSpeedValue.Anchor = AnchorStyles.Right;
			this.labelSpeedValue.AutoSize = true;
			this.labelSpeedValue.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134)));
			this.labelSpeedValue.Location = new Point(432, 12);
			this.labelSpeedValue.MinimumSize = new Size(35, 0);
			this.labelSpeedValue.Name = "labelSpeedValue";
			this.labelSpeedValue.Size = new Size(35, 15);
			this.labelSpeedValue.TabIndex = 2;
			this.labelSpeedValue.Text = "50";
			this.labelSpeedValue.TextAlign = ContentAlignment.MiddleRight;

			// 
			// label4
			// 
			this.label4.Anchor = AnchorStyles.Left;
			this.label4.AutoSize = true;
			this.label4.Location = new Point(3, 52);
			this.label4.Name = "label4";
			this.label4.Size = new Size(77, 12);
			this.label4.TabIndex = 3;
			this.label4.Text = "音量 (Volume)";

			// 
			// trackBar2
			// 
			this.trackBar2.Dock = DockStyle.Fill;
			this.trackBar2.LargeChange = 10;
			this.trackBar2.Location = new Point(99, 42);
			this.trackBar2.Margin = new Padding(3, 3, 8, 0);
			this.trackBar2.Maximum = 100;
			this.trackBar2.Name = "trackBar2";
			this.trackBar2.Size = new Size(315, 36);
			this.trackBar2.TabIndex = 4;
			this.trackBar2.Value = 50;
			this.trackBar2.Scroll += new EventHandler(this.trackBar1_Scroll);
			this.trackBar2.MouseUp += new MouseEventHandler(this.trackBar_MouseUp);

			// 
			// labelVolumeValue
			// 
			this.labelVolumeValue.Anchor = AnchorStyles.Right;
			this.labelVolumeValue.AutoSize = true;
			this.labelVolumeValue.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134)));
			this.labelVolumeValue.Location = new Point(432, 51);
			this.labelVolumeValue.MinimumSize = new Size(35, 0);
			this.labelVolumeValue.Name = "labelVolumeValue";
			this.labelVolumeValue.Size = new Size(35, 15);
			this.labelVolumeValue.TabIndex = 5;
			this.labelVolumeValue.Text = "50";
			this.labelVolumeValue.TextAlign = ContentAlignment.MiddleRight;

			// 
			// label5
			// 
			this.label5.Anchor = AnchorStyles.Left;
			this.label5.AutoSize = true;
			this.label5.Location = new Point(3, 91);
			this.label5.Name = "label5";
			this.label5.Size = new Size(71, 12);
			this.label5.TabIndex = 6;
			this.label5.Text = "音高 (Pitch)";

			// 
			// trackBar3
			// 
			this.trackBar3.Dock = DockStyle.Fill;
			this.trackBar3.LargeChange = 10;
			this.trackBar3.Location = new Point(99, 81);
			this.trackBar3.Margin = new Padding(3, 3, 8, 0);
			this.trackBar3.Maximum = 100;
			this.trackBar3.Name = "trackBar3";
			this.trackBar3.Size = new Size(315, 37);
			this.trackBar3.TabIndex = 7;
			this.trackBar3.Value = 50;
			this.trackBar3.Scroll += new EventHandler(this.trackBar1_Scroll);
			this.trackBar3.MouseUp += new MouseEventHandler(this.trackBar_MouseUp);

			// 
			// labelPitchValue
			// 
			this.labelPitchValue.Anchor = AnchorStyles.Right;
			this.labelPitchValue.AutoSize = true;
			this.labelPitchValue.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134)));
			this.labelPitchValue.Location = new Point(432, 90);
			this.labelPitchValue.MinimumSize = new Size(35, 0);
			this.labelPitchValue.Name = "labelPitchValue";
			this.labelPitchValue.Size = new Size(35, 15);
			this.labelPitchValue.TabIndex = 8;
			this.labelPitchValue.Text = "50";
			this.labelPitchValue.TextAlign = ContentAlignment.MiddleRight;

			// 
			// flowLayoutPanel1
			// 
			this.flowLayoutPanel1.AutoSize = true;
			this.flowLayoutPanel1.Controls.Add(this.button2);
			this.flowLayoutPanel1.Controls.Add(this.button1);
			this.flowLayoutPanel1.Dock = DockStyle.Fill;
			this.flowLayoutPanel1.FlowDirection = FlowDirection.RightToLeft;
			this.flowLayoutPanel1.Location = new Point(15, 263);
			this.flowLayoutPanel1.Margin = new Padding(3, 0, 3, 0);
			this.flowLayoutPanel1.Name = "flowLayoutPanel1";
			this.flowLayoutPanel1.Size = new Size(490, 33);
			this.flowLayoutPanel1.TabIndex = 2;
			this.flowLayoutPanel1.WrapContents = false;

			// 
			// button2
			// 
			this.button2.AutoSize = true;
			this.button2.Location = new Point(347, 3);
			this.button2.Margin = new Padding(6, 3, 3, 3);
			this.button2.MinimumSize = new Size(140, 28);
			this.button2.Name = "button2";
			this.button2.Size = new Size(140, 28);
			this.button2.TabIndex = 2;
			this.button2.Text = "保存设置 (Save) (&S)";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new EventHandler(this.button2_Click);

			// 
			// button1
			// 
			this.button1.AutoSize = true;
			this.button1.Location = new Point(198, 3);
			this.button1.Margin = new Padding(3, 3, 6, 3);
			this.button1.MinimumSize = new Size(140, 28);
			this.button1.Name = "button1";
			this.button1.Size = new Size(143, 28);
			this.button1.TabIndex = 1;
			this.button1.Text = "试听语音 (Play) (&P)";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new EventHandler(this.button1_Click);

			// 
			// button3
			// 
			this.button3.AutoSize = true;
			this.button3.Location = new Point(59, 3);
			this.button3.Margin = new Padding(3, 3, 6, 3);
			this.button3.MinimumSize = new Size(130, 28);
			this.button3.Name = "button3";
			this.button3.Size = new Size(130, 28);
			this.button3.TabIndex = 0;
			this.button3.Text = "关闭 (Close)";
			this.button3.UseVisualStyleBackColor = true;

			// 
			// MainForm
			// 
			this.AcceptButton = this.button2;
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(520, 306);
			this.Controls.Add(this.tableLayoutPanel1);
			this.FormBorderStyle = FormBorderStyle.Sizable;
			this.MinimumSize = new Size(520, 345);
			this.Name = "MainForm";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "TTS 设置 (TTS Settings)";
			this.FormClosing += new FormClosingEventHandler(this.CloseF);
			this.Load += new EventHandler(this.MainForm_Load);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			this.groupBoxVoice.ResumeLayout(false);
			this.tableLayoutPanelVoice.ResumeLayout(false);
			this.tableLayoutPanelVoice.PerformLayout();
			this.groupBoxParams.ResumeLayout(false);
			this.tableLayoutPanelParams.ResumeLayout(false);
			this.tableLayoutPanelParams.PerformLayout();
			((ISupportInitialize)this.trackBar1).EndInit();
			((ISupportInitialize)this.trackBar2).EndInit();
			((ISupportInitialize)this.trackBar3).EndInit();
			this.flowLayoutPanel1.ResumeLayout(false);
			this.flowLayoutPanel1.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
